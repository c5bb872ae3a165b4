using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace QuariVan.EF
{
    /// <summary>
    /// Position detail of a LocationReport. Latitude and Longitude are kept as the text the device
    /// sent; Speed is in metres per hour.
    /// </summary>
    [Table("MainReport")]
    public class MainReport
    {
        #region properties

        public long ID { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public Nullable<double> Speed { get; set; }
        public string Direction { get; set; }
        public Nullable<double> Distance { get; set; }
        public string Bearing { get; set; }
        public string Landmark { get; set; }
        public string Force { get; set; }
        public string Info_Details { get; set; }
        public Nullable<System.DateTime> Generated_Utc { get; set; }

        [ForeignKey("LocationReport")]
        public long Report_ID { get; set; }
        public virtual LocationReport LocationReportCore { get; set; }

        #endregion properties

        #region methods

        /// <summary>
        /// Latitude as a number, or null when it is empty or not a number.
        /// </summary>
        public decimal? GetLatitudeDecimal()
        {
            return toDecimal(Latitude);
        }

        /// <summary>
        /// Longitude as a number, or null when it is empty or not a number.
        /// </summary>
        public decimal? GetLongitudeDecimal()
        {
            return toDecimal(Longitude);
        }

        private static decimal? toDecimal(string value)
        {
            decimal result;
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;
            return null;
        }

        // only used to make a copy of the current record, to be inserted to the staging table
        public MainReport Clone()
        {
            // ID and Generated_Utc are left at their defaults; Report_ID still names the source report.
            return new MainReport()
            {
                Latitude = Latitude,
                Longitude = Longitude,
                Speed = Speed,
                Direction = Direction,
                Distance = Distance,
                Bearing = Bearing,
                Landmark = Landmark,
                Force = Force,
                Info_Details = Info_Details,
                Report_ID = Report_ID,
            };
        }

        #endregion methods
    }
}
