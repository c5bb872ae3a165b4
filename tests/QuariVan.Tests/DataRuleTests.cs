using System.Globalization;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Xunit;

namespace QuariVan.Tests;

/// <summary>
/// C8 data rules, each through a family that calls it: ElraTra CTK (DbHelper zones and landmarks), ElraTra G0
/// (TripReportCheckServiceV2, IgnitionPeriodService, the in-memory/V2 device repository), Queclink (SpeedCheckService,
/// TripReportCheckService V1 and its timer) and Tramigo (CheckIsGpsJump). One gateway; the L1 cache is off so the
/// test can age a cached report in Redis. Auto-add through DeviceRepository and AutoAddDevices=false are in TramigoTests
/// and QueclinkTests.
/// </summary>
public class DataRuleTests : IClassFixture<DataRuleTests.Fixture>
{
    public sealed class Fixture : IDisposable
    {
        // Tramigo senders known before the start, so their device ids can be listed in TramigoGpsJumpCheckDeviceIds.
        public int Stable = NewSender(), Unstable = NewSender(), Unlisted = NewSender();
        public Gateway Gateway { get; }

        public Fixture()
        {
            int Add(int sender) => (int)Db.Scalar(@"INSERT INTO ""Device"" (""IMEI"", ""Name"", ""DeviceType"", ""Enabled"", ""DateTimeCreated"", ""DateTimeLastModified"")
                VALUES (@i, @i, 32, true, now(), now()) RETURNING ""ID""", ("i", sender.ToString("D8")));
            string listed = $"{Add(Stable)},{Add(Unstable)}";
            Add(Unlisted);
            Gateway = Gateway.Start(new[] { "ObdCTK", "ElraTraG0", "ObdQLK", "Tramigo" },
                new() { ["L1CacheEnabled"] = false, ["TramigoGpsJumpCheckDeviceIds"] = listed });
        }

        public void Dispose() => Gateway.Dispose();
    }

    readonly Fixture _f;
    public DataRuleTests(Fixture fixture) => _f = fixture;

    static int NewSender() => Random.Shared.Next(10_000_000, 99_999_999);
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
    static byte[] I32(int v) => BitConverter.GetBytes(v);
    static DateTime Minute(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
    static int Id(string imei) => (int)Db.WaitRows(@"SELECT ""ID"" FROM ""Device"" WHERE ""IMEI"" = @i", 1, 15000, ("i", imei)).Single()["ID"];
    static string Minutes(double value) => $"{(int)value:D2}{value % 1 * 60 * 10000:000000}";   // DDMMmmmm or DDDMMmmmm (minutes x 10^4)
    static double Metres(double degreesOfLatitude) => degreesOfLatitude * Math.PI / 180 * 6_371_000;
    static string Number(object text) => Convert.ToDouble(text, CultureInfo.InvariantCulture).ToString("0.#####", CultureInfo.InvariantCulture);

    const string Rows = @"SELECT l.""Type"", l.""DateTime_Actual"", m.""Latitude"", m.""Landmark"", m.""Distance"", m.""Bearing"", m.""Info_Details"", e.data,
        t.""Start_Time"", t.""End_Time"", t.""Trip_Time"", t.""Trip_Distance"", t.""Max_Speed"", t.""Avg_Speed"", t.""Start_Latitude"", t.""End_Latitude""
        FROM ""LocationReport"" l LEFT JOIN ""MainReport"" m ON m.""Report_ID"" = l.""ID"" LEFT JOIN extended_reports e ON e.report_id = l.""ID""
        LEFT JOIN ""TripReport"" t ON t.""Report_ID"" = l.""ID"" WHERE l.""Device_ID"" = @d ORDER BY l.""ID""";

    static List<Dictionary<string, object>> Stored(int deviceId, int count, int timeoutMs = 15000)
    {
        var rows = Db.WaitRows(Rows, count, timeoutMs, ("d", deviceId));
        Assert.True(rows.Count >= count, $"{rows.Count} rows, types {string.Join(",", rows.Select(r => r["Type"]))}");
        return rows;
    }

    [Fact]
    public void ObdCtk_ZoneInOnceThenOutOnce_AndTheClosestLandmarkWithinTenKilometresNamesThePosition()
    {
        var id = new byte[6];
        Random.Shared.NextBytes(id);
        id[0] = 0x41;
        int deviceId = (int)Db.Scalar(@"INSERT INTO ""Device"" (""IMEI"", ""Name"", ""DeviceType"", ""Enabled"", ""DateTimeCreated"", ""DateTimeLastModified"")
            VALUES (@i, @i, 43, true, now(), now()) RETURNING ""ID""", ("i", Convert.ToHexString(id)));
        // A square zone of either crossing (ZoneType null) and two landmarks, all linked to the device.
        int zone = (int)Db.Scalar(@"INSERT INTO ""Zone"" (""ZoneType"", ""Deleted"") VALUES (NULL, false) RETURNING ""ID""");
        foreach (var (seq, lat, lon) in new[] { (1, 14.55, 120.95), (2, 14.55, 121.0), (3, 14.65, 121.0), (4, 14.65, 120.95) })
            Db.Execute(@"INSERT INTO ""ZonePoint"" (""ZoneID"", ""Sequence"", ""Latitude"", ""Longitude"") VALUES (@z, @s, @a, @o)", ("z", zone), ("s", seq), ("a", lat), ("o", lon));
        Db.Execute(@"INSERT INTO ""RL_Zone_Device"" (""ZoneID"", ""DeviceID"") VALUES (@z, @d)", ("z", zone), ("d", deviceId));
        foreach (var (name, lat) in new[] { ("Depot", 14.59), ("Gate", 14.7) })
            Db.Execute(@"WITH c AS (INSERT INTO ""CustomLandmark"" (""PlaceName"", ""Latitude"", ""Longitude"", ""IsEnabled"", ""Radius"") VALUES (@n, @a, 120.98, true, 50) RETURNING ""ID"")
                INSERT INTO ""RL_CustomLandmark_Device"" (""Device_ID"", ""LD_ID"") SELECT @d, ""ID"" FROM c", ("n", name), ("a", lat), ("d", deviceId));

        // 2084 frames (CTK layout, see ElraTraTests): China time, latitude and longitude in degrees and minutes, speed 40 km/h.
        using var device = new Device(_f.Gateway.Port("ObdCTK"));
        var start = DateTime.UtcNow.AddHours(7);
        var positions = new[] { (14.6, 120.98), (14.61, 120.98), (14.7, 120.98), (15.5, 121.5) };   // in, in, out at the gate, far out
        var expected = new[] { new[] { 12, 68 }, new[] { 12 }, new[] { 12, 69 }, new[] { 12 } };
        int count = 0;
        for (int i = 0; i < positions.Length; i++)
        {
            var d = new byte[48];
            Convert.FromHexString(start.AddMinutes(i).ToString("ddMMyyHHmmss")).CopyTo(d, 3);
            Convert.FromHexString(Minutes(positions[i].Item1)).CopyTo(d, 9);
            Convert.FromHexString(Minutes(positions[i].Item2) + "5").CopyTo(d, 13);
            d[18] = 40;
            device.Send(ElraTraTests.Ctk(id, "2084", d));
            Stored(deviceId, count += expected[i].Length);
        }
        var rows = Stored(deviceId, count);
        Assert.Equal(expected.SelectMany(t => t), rows.Select(r => (int)r["Type"]));

        // Depot is 0.01 degree south of the first position: "of", the distance in metres and the bearing from the landmark.
        Assert.Equal(("of Depot", "N"), ((string)rows[0]["Landmark"], (string)rows[0]["Bearing"]));
        Assert.InRange((double)rows[0]["Distance"], Metres(0.01) - 5, Metres(0.01) + 5);
        Assert.Equal("of Depot", rows[2]["Landmark"]);
        // Within 10 m: "at", no distance; over 10 km from every landmark: none.
        Assert.Equal(("at Gate", null), ((string)rows[3]["Landmark"], rows[3]["Distance"]));
        Assert.Null(rows[5]["Landmark"]);
        // The zone rows carry the position of the report that crossed.
        Assert.Equal(new[] { "14.6", "14.7" }, new[] { rows[1], rows[4] }.Select(r => Number(r["Latitude"])));
    }

    [Fact]
    public void ElraTraG0_V2TripStartAndTripReport_ThenTheIgnitionOnPeriod_ForAnAutoAddedDevice()
    {
        string imei = Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString();
        using var device = new Device(_f.Gateway.Port("ElraTraG0"));
        var t0 = Minute(DateTime.UtcNow.AddHours(-3));
        // (minute, knots, latitude DDMM.MMMMM, ACC on) -> stored types: ignition on; moving, which opens the trip; moving;
        // moving 5 min after the start (3 or more between start and last): trip start; stopped 6 min after the last moving
        // (5 or more): stopped and the trip report; ACC off 95 min after it went on.
        var frames = new[]
        {
            (0, "0", "2230.00000", true, new[] { 5 }),
            (1, "20.0", "2230.00000", true, new[] { 12 }),
            (5, "40.0", "2230.60000", true, new[] { 12 }),
            (6, "30.0", "2231.20000", true, new[] { 12, 2 }),
            (12, "0", "2231.20000", true, new[] { 11, 1 }),
            (95, "0", "2231.20000", false, new[] { 6 }),
        };
        int deviceId = 0, count = 0;
        foreach (var (minute, knots, lat, acc, types) in frames)
        {
            var t = t0.AddMinutes(minute);
            device.Send($"*HQ,{imei},V1,{t:HHmmss},A,{lat},N,11400.00000,E,{knots},0,{t:ddMMyy},FFFF{(acc ? "64" : "60")}40#");
            if (deviceId == 0) deviceId = Id(imei);
            Stored(deviceId, count += types.Length);
        }
        var rows = Stored(deviceId, count);
        Assert.Equal(frames.SelectMany(f => f.Item5), rows.Select(r => (int)r["Type"]));

        // The trip start carries the start position (the first moving report), stamped with the last report's time.
        Assert.Equal(("22.5", t0.AddMinutes(5)), (Number(rows[4]["Latitude"]), (DateTime)rows[4]["DateTime_Actual"]));
        // The trip: start and end times and positions, 0.02 degree driven, top and mean speed (km/h x 1000) of the reports after the start.
        var trip = rows[6];
        Assert.Equal((t0.AddMinutes(1).ToString("HH:mm"), t0.AddMinutes(6).ToString("HH:mm"), "00:05", "22.5", "22.52"),
            ((string)trip["Start_Time"], (string)trip["End_Time"], (string)trip["Trip_Time"], Number(trip["Start_Latitude"]), Number(trip["End_Latitude"])));
        Assert.InRange((float)trip["Trip_Distance"], Metres(0.02) - 10, Metres(0.02) + 10);
        Assert.Equal(40 * 1852, (float)trip["Max_Speed"], 1);
        Assert.Equal((40 + 30) * 1852 / 2, (float)trip["Avg_Speed"], 1);

        // Ignition off: the on period (95 min) in the main report's details and the extended data.
        Assert.Equal("IgnitionOnPeriod: 01:35", rows[7]["Info_Details"]);
        Assert.Equal("01:35", (string)JObject.Parse((string)rows[7]["data"])["IgnOnPeriod"]);

        // Added through the in-memory / V2 repository: its Permission, linked to the Administrators group.
        Assert.Equal(1L, Db.Scalar(@"SELECT count(*) FROM ""Permission"" p JOIN ""RL_UserGroup_Permission"" r ON r.""Access_ID"" = p.""Access_ID""
            JOIN ""UserGroup"" g ON g.""User_Group_ID"" = r.""UserGroup_ID"" WHERE p.""Access_Value"" = @v AND g.""User_Group_Desc"" = 'Administrators'",
            ("v", deviceId.ToString())));
    }

    [Fact]
    public void Queclink_SpeedLimitFromControlCenterOnce_AndV1TripStartAndReportFromTheTimer()
    {
        string imei = "86" + Random.Shared.NextInt64(1_000_000_000_000, 9_999_999_999_999);
        using var device = new Device(_f.Gateway.Port(QueclinkTests.Family));
        var t0 = Minute(DateTime.UtcNow.AddMinutes(-30));
        int deviceId = 0, count = 0;
        void Fri(int minute, int kmh, string lat, string sack, int rows)
        {
            string fix = t0.AddMinutes(minute).ToString("yyyyMMddHHmmss");
            device.Send($"+RESP:GTFRI,060100,{imei},,GV500,12500,10,1,1,{kmh},90,25.0,-121.724290,{lat},{fix},0302,0410,ab1f,FECE,00,1234.5,0012:30:00,,,,220100,2100,8.5,60,{fix},{sack}$");
            Assert.Equal($"+SACK:{sack}$", device.ReceiveText(11));
            if (deviceId == 0) deviceId = Id(imei);
            Stored(deviceId, count += rows);
        }

        // 42 km/h opens the trip; the limit is then 50 (from control_center, not the default 100): 60 crosses it once, 70 does not repeat it.
        Fri(0, 42, "37.360000", "6A01", 1);
        Db.Execute(@"INSERT INTO control_center (device_id, speed) VALUES (@d, '{""value"": 50}')", ("d", deviceId));
        Fri(5, 60, "37.370000", "6A02", 2);
        Fri(10, 70, "37.380000", "6A03", 1);
        var rows = Stored(deviceId, count);
        Assert.Equal(new[] { 12, 12, 10, 12 }, rows.Select(r => (int)r["Type"]));
        Assert.Equal(t0.AddMinutes(5), rows[2]["DateTime_Actual"]);

        // Five quiet minutes since the last moving report came in, played by ageing its receive time in the cache;
        // the service's minute timer then writes the trip start and the trip report.
        using var redis = ConnectionMultiplexer.Connect("127.0.0.1:6379");
        var cache = redis.GetDatabase();
        string key = "last_moving_location_" + deviceId;
        for (int i = 0; i < 50 && !cache.StringGet(key).ToString().Contains(t0.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:00")); i++) Thread.Sleep(100);
        TripCache.AgeLastMoving(deviceId, 10);

        rows = Stored(deviceId, count + 2, 75000);
        Assert.Equal(new[] { 2, 1 }, rows.Skip(count).Select(r => (int)r["Type"]));
        Assert.Equal("37.36", Number(rows[4]["Latitude"]));
        var trip = rows[5];
        Assert.Equal((t0.ToString("HH:mm"), t0.AddMinutes(10).ToString("HH:mm"), "00:10", "37.36", "37.38"),
            ((string)trip["Start_Time"], (string)trip["End_Time"], (string)trip["Trip_Time"], Number(trip["Start_Latitude"]), Number(trip["End_Latitude"])));
        Assert.InRange((float)trip["Trip_Distance"], Metres(0.02) - 10, Metres(0.02) + 10);
        Assert.Equal((70000f, 65000f), ((float)trip["Max_Speed"], (float)trip["Avg_Speed"]));
    }

    [Fact]
    public void Tramigo_GpsJumpIsRejectedOnlyForAListedDeviceStableForFiveReports()
    {
        using var tap = new MqTap();
        using var device = new Device(_f.Gateway.Port("Tramigo"));
        int time = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600;
        // M2Mv2 basic sub-report (TramigoTests layout) at a latitude in 1e-5 degrees; two degrees north is over 100 km.
        byte[] Basic(int lat) => Cat(new byte[] { 0x00 }, U16(1), I32(0), U16(0x100), I32(lat), I32(12098422), U16(42), U16(90),
            new byte[] { 20, 30, 90 }, U16(5), I32(0), U16(0), I32(0), I32(time += 10), new byte[] { 0 });
        // One report a frame, each sent once the one before is published.
        List<bool> DeleteFlags(int sender, int stable)
        {
            var lats = Enumerable.Repeat(1459951, stable).Append(1659951).ToArray();
            for (int i = 0; i < lats.Length; i++)
            {
                var body = Basic(lats[i]);
                device.Send(Cat(new byte[] { 0x02 }, U16(15 + body.Length), U16(0), U16(i + 1), I32(sender), I32(time), body));
                tap.WaitFor(m => m.Body.Contains($"\"IMEI\":\"{sender:D8}\""), i + 1);
            }
            return tap.Messages.Where(m => m.Body.Contains($"\"IMEI\":\"{sender:D8}\""))
                .Select(m => (bool?)JObject.Parse(m.Body)["data"]["DeleteFlag"] == true).ToList();
        }

        Assert.Equal(new[] { false, false, false, false, false, true }, DeleteFlags(_f.Stable, 5));
        Assert.Equal(new[] { false, false, false, false, false }, DeleteFlags(_f.Unstable, 4));
        Assert.Equal(new[] { false, false, false, false, false, false }, DeleteFlags(_f.Unlisted, 5));
    }
}
