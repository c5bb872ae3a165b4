/*
 * Maps a row of the LocationReport table and its one-to-one links to the typed detail records.
 * Clone builds an unsaved copy for a staging table: it copies the scalar fields and duplicates the
 * attached detail records. GetExtendedReport gives callers an extended report to write into,
 * creating one on demand.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    //defines the table LocationReport, and its relations to MainReport, InfoReport, TripReport, CanbusReport

    [Table("LocationReport")]
    public class LocationReport
    {
        #region properties

        public long ID { get; set; }
        public int Device_ID { get; set; }

        public int Type { get; set; }
        public string HeaderString { get; set; }
        public Nullable<System.DateTime> DateTime_Received { get; set; }
        public Nullable<System.DateTime> DateTime_Actual { get; set; }
        public bool IsOldPositionFlag { get; set; }
        public string NearestLocationStrings { get; set; }
        public Nullable<int> SMSId { get; set; }
        public Nullable<int> AssetId { get; set; }
        public Nullable<bool> DeleteFlag { get; set; }
        public Nullable<bool> AlertFlag { get; set; }
        public string OtherInfo { get; set; }
        public Nullable<int> SequenceNumber { get; set; }
        public Nullable<int> Sequence { get; set; }
        public Nullable<int> DriverID { get; set; }
        public Nullable<System.DateTime> Generated_Utc { get; set; }
        #endregion properties
        #region related records

        //every Report (e.g. LocationReport) has related 'type' depending on the information it holds
        public virtual MainReport MainReportCore { get; set; }
        public virtual InfoReport InfoReportCore { get; set; }
        public virtual TripReport TripReportCore { get; set; }
        public virtual CanbusReport CanbusReportCore { get; set; }
        public virtual M2M_ReportCompact M2M_ReportCompactCore { get; set; }
        public virtual ExtendedReport ExtendedReportCore { get; set; }
        #endregion related records

        #region methods

        // only used to make a copy of the current record, to be inserted to the staging table
        public LocationReport Clone()
        {
            // ID is not copied, so the copy keeps the default 0 rather than the source record's
            // key.
            LocationReport record = new LocationReport();
            record.Device_ID = Device_ID;
            record.Type = Type;
            record.HeaderString = HeaderString;
            record.DateTime_Received = DateTime_Received;
            record.DateTime_Actual = DateTime_Actual;
            record.IsOldPositionFlag = IsOldPositionFlag;
            record.NearestLocationStrings = NearestLocationStrings;
            record.SMSId = SMSId;
            record.AssetId = AssetId;
            record.DeleteFlag = DeleteFlag;
            record.AlertFlag = AlertFlag;
            record.OtherInfo = OtherInfo;
            record.SequenceNumber = SequenceNumber;
            record.Sequence = Sequence;
            record.DriverID = DriverID;
            record.Generated_Utc = Generated_Utc;

            // Only one typed detail is copied, picked in the order Main, Info, Canbus, Trip. For
            // example, a record carrying both a Main and a Trip report yields a copy with only the
            // Main one. M2M_ReportCompactCore is never copied.
            if (this.MainReportCore != null)
            {
                record.MainReportCore = this.MainReportCore.Clone();
            }
            else if (this.InfoReportCore != null)
            {
                record.InfoReportCore = this.InfoReportCore.Clone();
            }
            else if (this.CanbusReportCore != null)
            {
                record.CanbusReportCore = this.CanbusReportCore.Clone();
            }
            else if (this.TripReportCore != null)
            {
                record.TripReportCore = this.TripReportCore.Clone();
            }

            // The extended report is checked on its own, outside the chain above, so it is copied
            // alongside whichever typed detail was chosen, or alone when none is attached.
            if (this.ExtendedReportCore != null)
            {
                record.ExtendedReportCore = this.ExtendedReportCore.Clone();
            }

            return record;
        }
        /// <summary>
        /// Never returns null. When no extended report is attached, a new empty one is created and
        /// attached to this record, so later calls return that same instance and data added to it
        /// stays with the record.
        /// </summary>
        public ExtendedReport GetExtendedReport()
        {
            var my = this.ExtendedReportCore;
            if (my == null)
            {
                my = new ExtendedReport();
                this.ExtendedReportCore = my;
            }
            return my;
        }
        #endregion methods
    }
}
