/*
 * Entity Framework mapping of the M2M_ReportCompact table, holding one row per M2M report with
 * each field in its own column. Every value column is nullable, so a field the report lacked is
 * stored as null. Report_ID ties the row to its LocationReport.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// The M2M v1 report fields stored as they came, one column each.
    /// </summary>
    [Table("M2M_ReportCompact")]
    public class M2M_ReportCompact
    {
        #region properties

        /// <summary>
        /// Entity Framework takes a property named ID as the table's key by convention.
        /// </summary>
        public long ID { get; set; }
        public Nullable<int> Report_Trigger { get; set; }
        public Nullable<int> State_Flag { get; set; }
        public Nullable<float> Latitude { get; set; }
        public Nullable<float> Longitude { get; set; }
        public Nullable<int> Altitude { get; set; }
        public Nullable<int> Satellite_Fix { get; set; }
        public Nullable<int> Satellite_Track { get; set; }
        public Nullable<int> GPS_Antenna_State { get; set; }
        public Nullable<int> Speed { get; set; }
        public Nullable<int> Direction { get; set; }
        public Nullable<int> Distance { get; set; }
        public Nullable<int> Battery_Voltage { get; set; }
        public Nullable<int> Battery_ChargerStatus { get; set; }
        /// <summary>
        /// The fix time is kept as a plain integer, while Generated_Utc below is a DateTime.
        /// </summary>
        public Nullable<int> Fix_TimeStamp { get; set; }
        public Nullable<int> Status_Flag { get; set; }
        public Nullable<int> GSM_MCC { get; set; }
        public Nullable<int> GSM_MNC { get; set; }
        public Nullable<int> GSM_LAC { get; set; }
        public Nullable<int> GSM_CID { get; set; }
        public Nullable<int> GSM_NetworkStat { get; set; }
        public Nullable<int> GSM_ModuleTemp { get; set; }
        public Nullable<int> Max_Speed { get; set; }
        public Nullable<int> Min_Speed { get; set; }
        public Nullable<int> Reserved { get; set; }
        public Nullable<int> TLD_RefID { get; set; }
        public Nullable<int> Bearing { get; set; }
        public Nullable<int> Distance_Ref { get; set; }
        public string Country_Code { get; set; }
        public string Name1 { get; set; }
        public string Name2 { get; set; }
        public string Name3 { get; set; }
        public Nullable<int> AnalogData { get; set; }
        public Nullable<long> OdometerData { get; set; }
        public string Info_Details { get; set; }
        public Nullable<System.DateTime> Generated_Utc { get; set; }

        /// <summary>
        /// Report_ID is not nullable, so every row must point at a report.
        /// </summary>
        [ForeignKey("LocationReport")]
        public long Report_ID { get; set; }
        /// <summary>
        /// Because the property is virtual, Entity Framework can load the linked report lazily when
        /// proxies are on.
        /// </summary>
        public virtual LocationReport LocationReportCore { get; set; }

        #endregion properties
    }
}
