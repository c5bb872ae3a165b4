/*
 * Maps an extended_reports row that keeps free-form key/value data as a JSON object string, tied
 * one-to-one to a LocationReport through report_id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations.Schema;


namespace QuariVan.EF
{
    [Table("extended_reports")]
    public class ExtendedReport
    {
        public long id { get; set; }
        public string data { get; set; }
        public DateTime? Generated_Utc { get; set; }

        /// <summary>
        /// Foreign Key
        /// </summary>
        [ForeignKey("LocationReport")]
        public long report_id { get; set; }
        public virtual LocationReport LocationReportCore { get; set; }

        /// <summary>
        /// Parses data, sets the key and writes the whole object back; v must be a string or null
        /// or the cast throws, and an existing key is overwritten. E.g. {"a":"1"} plus ("b","2")
        /// becomes {"a":"1","b":"2"}.
        /// </summary>
        public void AddData(string key, object v)
        {
            JObject dataObj = GetDataObject();

            dataObj[key] = (string)v;

            data = JsonConvert.SerializeObject(dataObj);
        }


        public bool HasData() {
            return !string.IsNullOrEmpty(data);
        }

        public JObject GetDataObject()
        {
            if(string.IsNullOrEmpty(data)) return new JObject();

            return JObject.Parse(data);
        }

        public ExtendedReport Clone()
        {
            return new ExtendedReport
            {
                report_id = this.report_id,
                data = this.data
            };
        }
    }
}
