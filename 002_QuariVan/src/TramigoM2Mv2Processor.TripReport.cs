/*
 * Decodes a fixed-layout binary trip report into dest.ContentObject, reading each field at a fixed
 * byte offset with BitConverter in the host's byte order. For the start and end of the trip, it
 * reads a timestamp, a location reference, a bearing, a distance and a coordinate pair. It then
 * reads the trip distance, the average and maximum speeds and the idle time. Most values are
 * stored twice, once as the raw number and once as a display form built by Helper methods or
 * ToString.
 */
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;

namespace QuariVan;

public partial class TramigoM2Mv2Processor : TramigoProcessor
{
    // ReSharper disable once UnusedMember.Global
    public static void processTripReport(byte[] bytes, TramigoProcessedData dest)
    {
        // Ignition
        dest.ContentObject.Type = (int) TRIP_ACTION.Ignition;
        // Reading byte 0 makes an empty array throw here, before any field on dest is written; the
        // value itself is discarded.
        _ = bytes[0];

        //Start Date & Time
        int startTimeStamp = BitConverter.ToInt32(bytes, 1);
        dest.ContentObject.StartTimeStamp = startTimeStamp;

        // The timestamp counts seconds since the Unix epoch. FromUnixTimeSeconds gives a
        // zero-offset value, and SpecifyKind marks it as UTC, so 0 becomes 1970-01-01 00:00:00 and
        // is shown as "00:00:00".
        DateTimeOffset startDateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(startTimeStamp);
        DateTime startDateTime = DateTime.SpecifyKind(startDateTimeOffset.DateTime, DateTimeKind.Utc);
        dest.ContentObject.StartDateTimeObj = startDateTime;
        dest.ContentObject.Start_Time = startDateTime.ToString("HH:mm:ss");
        
        //Start Location
        int startLocationTldRefId = BitConverter.ToInt32(bytes, 5);
        dest.ContentObject.StartLocationTldRefId = startLocationTldRefId;

        // ToInt16 reads two bytes and sign-extends them, so a raw 0xFFFF reaches the direction
        // helper as -1.
        int bearingToStartLocation = BitConverter.ToInt16(bytes, 9);
        dest.ContentObject.BearingToStartLocation = bearingToStartLocation;
        dest.ContentObject.Start_Bearing = Helper.degreeToDirection(bearingToStartLocation);

        //Distance To Start Location
        int distanceToStartLocation = BitConverter.ToInt16(bytes, MSG_TSTMP_OFFSET);
        dest.ContentObject.DistanceToStartLocation = distanceToStartLocation;
        dest.ContentObject.Start_Distance = distanceToStartLocation;

        // The raw coordinate is in hundred-thousandths of a degree, so 4512345 gives 45.12345.
        // Rounding to six places strips binary floating-point residue before ToString.
        double startLat = Math.Round(BitConverter.ToInt32(bytes, 13) * .00001, 6);
        dest.ContentObject.Start_Latitude = startLat.ToString();

        double startLon = Math.Round(BitConverter.ToInt32(bytes, 17) * .00001, 6);
        dest.ContentObject.Start_Longitude = startLon.ToString();

        //End Date & Time
        int endStateTimeStamp = BitConverter.ToInt32(bytes, 21);
        dest.ContentObject.EndTimeStamp = endStateTimeStamp;

        DateTimeOffset endDateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(endStateTimeStamp);
        DateTime endDateTime = DateTime.SpecifyKind(endDateTimeOffset.DateTime, DateTimeKind.Utc);
        dest.ContentObject.EndDateTimeObj = endDateTime;
        dest.ContentObject.End_Time = endDateTime.ToString("HH:mm:ss");

        // The duration is end minus start, and it is negative when the end timestamp is earlier
        // than the start.
        dest.ContentObject.TotalTimeObj = (endDateTime - startDateTime);
        dest.ContentObject.Trip_Time = Helper.getHourMinutesFromTimeSpan(endDateTime - startDateTime);
        
        //End Location
        int endLocationTldRefId = BitConverter.ToInt32(bytes, 25);
        dest.ContentObject.EndLocationTldRefId = endLocationTldRefId;
        
        int bearingToEndlocation = BitConverter.ToInt16(bytes, 29);
        dest.ContentObject.BearingToEndlocation = bearingToEndlocation;
        dest.ContentObject.End_Bearing = Helper.degreeToDirection(bearingToEndlocation);

        //Distance To End Location
        int distanceToEndLocation = BitConverter.ToInt16(bytes, 31);
        dest.ContentObject.DistanceToEndLocation = distanceToEndLocation;
        dest.ContentObject.End_Distance = distanceToEndLocation;
       
        double endLat = Math.Round(BitConverter.ToInt32(bytes, 33) * .00001, 6);
        dest.ContentObject.End_Latitude = endLat.ToString();

        double endLon = Math.Round(BitConverter.ToInt32(bytes, 37) * .00001, 6);
        dest.ContentObject.End_Longitude = endLon.ToString();
        
        int tripDistance = BitConverter.ToInt32(bytes, 41);
        dest.ContentObject.Trip_Distance = (float)tripDistance;
        
        // avg speed
        int tripAvgSpeed = BitConverter.ToInt16(bytes, 45);
        // The raw value is multiplied by 100 in integer arithmetic, so Math.Round leaves it
        // unchanged: a raw 12 gives 1200.
        dest.ContentObject.Avg_Speed = Math.Round(((float)(tripAvgSpeed * 100)), 2);

        // max speed
        int tripMaxSpeed = BitConverter.ToInt16(bytes, 47);
        dest.ContentObject.Max_Speed = Math.Round((float) (tripMaxSpeed * 100), 2);

        // The last field ends at byte 52, so the array needs at least 53 bytes or BitConverter
        // throws. The helper receives the idle time as a count of seconds.
        int idletime = BitConverter.ToInt32(bytes, 49) ;
        dest.ContentObject.IdleTime = idletime;
        dest.ContentObject.Idle_Time = Helper.secondsToDaysHoursMinutes(idletime);
    }
}
