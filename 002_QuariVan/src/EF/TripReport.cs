using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// Trip detail of a LocationReport: start and end of the trip, its length, time and speeds.
    /// </summary>
    [Table("TripReport")]
    public class TripReport
    {
        #region properties

        public long ID { get; set; }
        public string Start_Time { get; set; }
        public Nullable<float> Start_Distance { get; set; }
        public string Start_Bearing { get; set; }
        public string Start_Landmark { get; set; }
        public string Start_Latitude { get; set; }
        public string Start_Longitude { get; set; }
        public string End_Time { get; set; }
        public Nullable<float> End_Distance { get; set; }
        public string End_Bearing { get; set; }
        public string End_Landmark { get; set; }
        public string End_Latitude { get; set; }
        public string End_Longitude { get; set; }
        public Nullable<float> Avg_Speed { get; set; }
        public Nullable<float> Max_Speed { get; set; }
        public string Trip_Time { get; set; }
        public string Idle_Time { get; set; }
        public Nullable<float> Trip_Distance { get; set; }
        public Nullable<System.DateTime> Generated_Utc { get; set; }

        [ForeignKey("LocationReport")]
        public long Report_ID { get; set; }
        public virtual LocationReport LocationReportCore { get; set; }

        #endregion properties

        // only used to make a copy of the current record, to be inserted to the staging table
        public TripReport Clone()
        {
            // ID and Generated_Utc are left at their defaults; Report_ID still names the source report.
            return new TripReport()
            {
                Start_Time = Start_Time,
                Start_Distance = Start_Distance,
                Start_Bearing = Start_Bearing,
                Start_Landmark = Start_Landmark,
                Start_Latitude = Start_Latitude,
                Start_Longitude = Start_Longitude,
                End_Time = End_Time,
                End_Distance = End_Distance,
                End_Bearing = End_Bearing,
                End_Landmark = End_Landmark,
                End_Latitude = End_Latitude,
                End_Longitude = End_Longitude,
                Avg_Speed = Avg_Speed,
                Max_Speed = Max_Speed,
                Trip_Time = Trip_Time,
                Idle_Time = Idle_Time,
                Trip_Distance = Trip_Distance,
                Report_ID = Report_ID,
            };
        }
    }
}
