using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// Additional report data of a LocationReport, stored as a JSON object
    /// </summary>
    [Table("extended_reports")]
    public class ExtendedReport
    {
        #region properties

        public long id { get; set; }
        public string data { get; set; }
        public Nullable<System.DateTime> Generated_Utc { get; set; }

        [ForeignKey("LocationReport")]
        public long report_id { get; set; }
        public virtual LocationReport LocationReportCore { get; set; }
        #endregion properties
        #region methods

        /// <summary>
        /// The value must be a string or null, or the cast throws. An existing key is overwritten
        /// and data is rewritten as a whole.
        /// </summary>
        public void AddData(string key, object v)
        {
            JObject obj = GetDataObject();
            obj[key] = (string)v;
            this.data = JsonConvert.SerializeObject(obj);
        }

        public bool HasData()
        {
            if (string.IsNullOrEmpty(this.data))
                return false;
            return true;
        }

        public JObject GetDataObject()
        {
            if (string.IsNullOrEmpty(this.data))
                return new JObject();
            // Non-empty data must be a JSON object, or parsing throws.
            return JObject.Parse(this.data);
        }

        // only used to make a copy of the current record, to be inserted to the staging table
        public ExtendedReport Clone()
        {
            // id and Generated_Utc stay at their defaults, and report_id still names the source
            // report.
            return new ExtendedReport
            {
                report_id = this.report_id,
                data = data,
            };
        }
        #endregion methods
    }
}
