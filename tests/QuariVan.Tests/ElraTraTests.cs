using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuariVan.Tests;

/// <summary>
/// E1 ElraTra OBD (CTK), E2 ElraTra G0 and E3 TKStar through the running program, one gateway for the class; its L1 cache
/// is off so a test can age a cached report in Redis.
/// </summary>
public class ElraTraTests : IClassFixture<ElraTraTests.Fixture>
{
    public sealed class Fixture : IDisposable
    {
        public Gateway Gateway { get; } = Gateway.Start(new[] { "ObdCTK", "ElraTraG0", "ObdTKS" }, new() { ["OutboundPollIntervalSeconds"] = 1, ["L1CacheEnabled"] = false });
        public void Dispose() => Gateway.Dispose();
    }

    readonly Gateway _gw;
    public ElraTraTests(Fixture fixture) => _gw = fixture.Gateway;

    static readonly Random Rng = Random.Shared;
    static byte[] Hex(string hex) => Convert.FromHexString(hex);
    static byte Xor(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));
    static string ChinaBcd(DateTime chinaTime) => chinaTime.ToString("ddMMyyHHmmss", CultureInfo.InvariantCulture);
    static DateTime ChinaNow => DateTime.UtcNow.AddHours(8);

    static byte[] NewCtkId()
    {
        var id = new byte[6];
        for (int i = 0; i < 6; i++) id[i] = (byte)Rng.Next(0x40, 0xF0);
        return id;
    }

    // CTK frame: 28 | escaped(device id 6, command word 2, length 2 big-endian, content) | XOR of the unescaped bytes | 29.
    // A spare byte closes the content (every reader skips it) and is picked so that the checksum is neither 28 nor 29.
    internal static byte[] Ctk(byte[] id, string command, byte[] content, bool badChecksum = false)
    {
        for (byte spare = 0; ; spare++)
        {
            var body = content.Append(spare).ToArray();
            var payload = id.Concat(Hex(command)).Concat(new[] { (byte)(body.Length >> 8), (byte)body.Length }).Concat(body).ToArray();
            byte checksum = (byte)(Xor(payload) ^ (badChecksum ? 0x5A : 0));
            if (checksum is 0x28 or 0x29) continue;
            var escaped = payload.SelectMany(b => b switch { 0x28 => new byte[] { 0x3D, 0x15 }, 0x29 => new byte[] { 0x3D, 0x14 }, 0x3D => new byte[] { 0x3D, 0x00 }, _ => new[] { b } });
            return new byte[] { 0x28 }.Concat(escaped).Append(checksum).Append((byte)0x29).ToArray();
        }
    }

    static byte[] Unescape(byte[] data)
    {
        var result = new List<byte>();
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == 0x3D && i + 1 < data.Length && data[i + 1] is 0x15 or 0x14 or 0x00)
                result.Add(data[++i] switch { 0x15 => 0x28, 0x14 => 0x29, _ => 0x3D });
            else
                result.Add(data[i]);
        }
        return result.ToArray();
    }

    /// <summary>Reads one reply frame and checks it is the time sync for the device, its whole body escaped: 000C, length 7, 01 + China time.</summary>
    static void AssertTimeSync(Device device, byte[] id)
    {
        var got = new List<byte>();
        while (!(got.Count >= 20 && got[^1] == 0x29 && Unescape(got.Skip(1).SkipLast(2).ToArray()).Length >= 17))
        {
            var chunk = device.Receive(1);
            Assert.True(chunk.Length > 0, "no time sync reply: " + Convert.ToHexString(got.ToArray()));
            got.AddRange(chunk);
        }
        var inner = Unescape(got.Skip(1).SkipLast(2).ToArray());
        Assert.Equal(0x28, got[0]);
        Assert.DoesNotContain(got.Skip(1).SkipLast(2), b => b is 0x28 or 0x29);
        Assert.Equal(Convert.ToHexString(id) + "000C000701", Convert.ToHexString(inner[..11]));
        Assert.Equal(Xor(inner), got[^2]);
        var sent = DateTime.ParseExact(Convert.ToHexString(inner[11..17]), "ddMMyyHHmmss", CultureInfo.InvariantCulture);
        Assert.InRange(sent, ChinaNow.AddMinutes(-2), ChinaNow.AddMinutes(2));
    }

    // 2084 content (48 bytes): type, journey, China time (BCD ddMMyyHHmmss), latitude BCD DDMMMMMM, longitude BCD DDDMMMMMM + bearing nibble,
    // speed, direction / 2, satellites, GSM, mileage, status, load, coolant + 40, engine speed x 4, OBD speed, ... ; 28 and 3D inside exercise escaping.
    static byte[] GpsMixed(byte speed, string lat = "14359707", string lon = "1205906805", int minutes = 0)
    {
        var d = new byte[48];
        Hex(ChinaBcd(ChinaNow.AddMinutes(minutes))).CopyTo(d, 3);
        Hex(lat).CopyTo(d, 9);
        Hex(lon).CopyTo(d, 13);
        d[18] = speed; d[19] = 45; d[20] = 9; d[21] = 0x3D; d[27] = 255; d[28] = 130; d[29] = 0x1F; d[30] = 0x40; d[31] = 0x28;
        return d;
    }

    static int DeviceId(string imei) => Convert.ToInt32(Db.WaitRows(@"SELECT ""ID"" FROM ""Device"" WHERE ""IMEI"" = @i", 1, 15000, ("i", imei)).Single()["ID"]);

    const string Reports = @"SELECT l.""ID"", l.""Type"", l.""DeleteFlag"", m.""Latitude"", m.""Longitude"", m.""Speed"", m.""Direction""
        FROM ""LocationReport"" l LEFT JOIN ""MainReport"" m ON m.""Report_ID"" = l.""ID"" WHERE l.""Device_ID"" = @d ORDER BY l.""ID""";

    [Fact]
    public void ObdCtk_GpsMixedInfo_StoresLocationMainAndObdRows_PublishesAndSendsTheTimeSync()
    {
        var id = NewCtkId();
        string imei = Convert.ToHexString(id);
        using var mq = new MqTap();
        using var device = new Device(_gw.Port("ObdCTK"));

        device.Send(Ctk(id, "2084", GpsMixed(60)));

        AssertTimeSync(device, id);
        int deviceId = DeviceId(imei);
        var row = Db.WaitRows(@"SELECT l.""Type"", m.""Latitude"", m.""Longitude"", m.""Speed"", o.speed, o.engine_speed, o.coolant_temperature,
            o.obd_vehicle_speed, o.gsm_signal, o.calculated_load FROM ""LocationReport"" l JOIN ""MainReport"" m ON m.""Report_ID"" = l.""ID""
            JOIN ""ObdDiagnostics"" o ON o.report_id = l.""ID"" WHERE l.""Device_ID"" = @d", 1, 15000, ("d", deviceId)).Single();
        Assert.Equal(12, row["Type"]);
        Assert.Equal("14.59951", row["Latitude"]);
        Assert.Equal("120.98447", row["Longitude"]);
        Assert.Equal(60000.0, row["Speed"]);
        Assert.Equal((60, 2000f, 90, 40, 61, 100f),
            ((int)row["speed"], (float)row["engine_speed"], (int)row["coolant_temperature"], (int)row["obd_vehicle_speed"], (int)row["gsm_signal"], (float)row["calculated_load"]));
        var sms = Db.WaitRows(@"SELECT ""Sender"", ""MessageText"" FROM ""OutboundSMS"" WHERE ""Destination"" = @i AND ""Status"" = 4", 1, 15000, ("i", imei));
        Assert.Equal("#OBDConnector#", sms[0]["Sender"]);
        Assert.StartsWith("000C|01", (string)sms[0]["MessageText"]);
        Assert.Single(mq.WaitFor(m => m.Body.Contains("\"model\":\"LocationReport\"") && m.Body.Contains($"\"IMEI\":\"{imei}\"")));
        Assert.Single(mq.WaitFor(m => m.RoutingKey == "fleet.connection" && m.Body.Contains(imei) && m.Body.Contains("\"connected\"")));
    }

    [Fact]
    public void ObdCtk_PositionIgnitionAndDrivingReports_StoredByKind()
    {
        var id = NewCtkId();
        string imei = Convert.ToHexString(id);
        using var device = new Device(_gw.Port("ObdCTK"));
        using var ignition = new Device(_gw.Port("ObdCTK"));

        device.Send(Ctk(id, "2084", GpsMixed(0)));
        int deviceId = DeviceId(imei);
        Db.WaitRows(Reports, 1, 15000, ("d", deviceId));
        device.Send(Ctk(id, "2084", GpsMixed(0, "00000000", "0000000000", minutes: 1)));
        Db.WaitRows(Reports, 2, 15000, ("d", deviceId));
        // 3089: status, journey, China time, latitude, longitude; each one queues a time sync and sends it framed.
        foreach (byte status in new byte[] { 1, 0 })
        {
            ignition.Send(Ctk(id, "3089", new byte[] { status, 0, 7 }.Concat(Hex(ChinaBcd(ChinaNow) + "14359707" + "1205906805")).ToArray()));
            AssertTimeSync(ignition, id);
        }
        // 3088 (77 bytes): journey, ignition on and off (China BCD), journey time, fuel, mileage, ..., idle seconds at 70.
        var trip = new byte[77];
        Hex("010524100000" + "020524110000").CopyTo(trip, 2);
        Hex("00003039").CopyTo(trip, 20);
        Hex("0E10").CopyTo(trip, 70);
        device.Send(Ctk(id, "3088", trip));

        var rows = Db.WaitRows(Reports, 5, 15000, ("d", deviceId));
        Assert.Equal(new[] { 11, 11, 5, 6, 1 }, rows.Select(r => (int)r["Type"]));
        Assert.Null(rows[0]["Direction"]);
        Assert.True((bool)rows[1]["DeleteFlag"], "a 0,0 position is stored deleted");
        Assert.Equal(new object[] { "14.59951", "120.98447" }, new[] { rows[2]["Latitude"], rows[2]["Longitude"] });
        Assert.Single(Db.Rows(@"SELECT id FROM ""ObdDiagnostics"" WHERE device_id = @d", ("d", deviceId)));
        var tripRow = Db.Rows(@"SELECT t.* FROM ""TripReport"" t WHERE t.""Report_ID"" = @r", ("r", rows[4]["ID"])).Single();
        Assert.Equal(("02:00", "03:00", "01:01:00", "01:00", 12345f, "14.59951"), ((string)tripRow["Start_Time"], (string)tripRow["End_Time"],
            (string)tripRow["Trip_Time"], (string)tripRow["Idle_Time"], (float)tripRow["Trip_Distance"], (string)tripRow["Start_Latitude"]));
    }

    [Fact]
    public void ObdCtk_KnownDevice_GetsOneTimeSync_NotOneAFrame()
    {
        var id = NewCtkId();
        id[0] = 0x29; // escaped in the reply too
        string imei = Convert.ToHexString(id);
        using var device = new Device(_gw.Port("ObdCTK"));

        device.Send(Ctk(id, "2084", GpsMixed(0)));
        AssertTimeSync(device, id);
        int deviceId = DeviceId(imei);
        for (int n = 2; n <= 3; n++)
        {
            device.Send(Ctk(id, "2084", GpsMixed(0)));
            Db.WaitRows(Reports, n, 15000, ("d", deviceId));
        }

        Assert.Single(Db.WaitRows(@"SELECT 1 FROM ""OutboundSMS"" WHERE ""Destination"" = @i AND ""Status"" = 4 AND ""DateSent"" IS NOT NULL", 1, 15000, ("i", imei)));
        Assert.Single(Db.Rows(@"SELECT 1 FROM ""OutboundSMS"" WHERE ""Destination"" = @i", ("i", imei)));
    }

    [Fact]
    public void ObdCtk_TripClosedInline_StoredOnce_StoppedReportPublished_ShortTripDropped()
    {
        var id = NewCtkId();
        string imei = Convert.ToHexString(id);
        using var mq = new MqTap();
        using var device = new Device(_gw.Port("ObdCTK"));
        Func<(string RoutingKey, string Body), bool> mine = m => m.Body.Contains("\"model\":\"LocationReport\"") && m.Body.Contains($"\"IMEI\":\"{imei}\"");

        // Moving 10 and 5 minutes ago, one minute of latitude apart: the trip opens and runs 5 minutes over 1.8 km.
        device.Send(Ctk(id, "2084", GpsMixed(60, minutes: -10)));
        mq.WaitFor(mine);
        device.Send(Ctk(id, "2084", GpsMixed(60, "14369707", minutes: -5)));
        mq.WaitFor(mine, 2);
        int deviceId = DeviceId(imei);
        // The last moving report came in 20 minutes ago.
        TripCache.AgeLastMoving(deviceId, 20);

        // Stopped closes the trip; stopped again finds no trip open.
        device.Send(Ctk(id, "2084", GpsMixed(0, "14369707")));
        Db.WaitRows(Reports, 4, 15000, ("d", deviceId));
        device.Send(Ctk(id, "2084", GpsMixed(0, "14369707")));

        var published = mq.WaitFor(mine, 5).Select(m => (int)JObject.Parse(m.Body)["data"]["Type"]);
        Assert.Equal(new[] { 12, 12, 11, 1, 11 }, published);
        Assert.Equal(new[] { 12, 12, 11, 1, 11 }, Db.Rows(Reports, ("d", deviceId)).Select(r => (int)r["Type"]));

        // A trip of no time that stops 9 m further fails the filter: neither stored nor published.
        device.Send(Ctk(id, "2084", GpsMixed(60, "14369707")));
        mq.WaitFor(mine, 6);
        TripCache.AgeLastMoving(deviceId, 20);
        device.Send(Ctk(id, "2084", GpsMixed(0, "14369756")));
        device.Send(Ctk(id, "2084", GpsMixed(0, "14369756")));
        Assert.Equal(new[] { 12, 12, 11, 1, 11, 12, 11, 11 }, mq.WaitFor(mine, 8).Select(m => (int)JObject.Parse(m.Body)["data"]["Type"]));
        Assert.Single(Db.Rows(Reports, ("d", deviceId)).Where(r => (int)r["Type"] == 1));
    }

    [Fact]
    public void ObdCtk_DtcImeiHeartbeatAndBadChecksum()
    {
        var id = NewCtkId();
        string imei = Convert.ToHexString(id);
        using var device = new Device(_gw.Port("ObdCTK"));

        // 3087: 3-byte codes; the first nibble picks P0..U3, a third byte 02 leaves the code out.
        device.Send(Ctk(id, "3087", Hex("012300" + "432100" + "C10002")));
        int deviceId = DeviceId(imei);
        var dtc = Db.WaitRows(@"SELECT details FROM ""ObdDtc"" WHERE device_id = @d", 1, 15000, ("d", deviceId));
        Assert.Equal("[\"P0123\",\"C0321\"]", dtc.Single()["details"]);

        var heartbeat = Ctk(id, "1088", Array.Empty<byte>());
        device.Send(heartbeat);
        var bad = NewCtkId();
        device.Send(Ctk(bad, "2084", GpsMixed(60), badChecksum: true));
        string log = null;
        for (int i = 0; i < 60 && !(log ?? "").Contains(Convert.ToHexString(heartbeat)); i++, Thread.Sleep(250))
            log = string.Concat(Directory.GetFiles(Path.Combine(_gw.Folder, "logs"), $"device_{deviceId}_*.log").Select(File.ReadAllText));
        Assert.Contains(Convert.ToHexString(heartbeat), log);
        for (int i = 0; i < 60 && !_gw.Output.Contains("Invalid checksum"); i++) Thread.Sleep(250);
        Assert.Contains("Invalid checksum", _gw.Output);
        Assert.Empty(Db.Rows(@"SELECT ""ID"" FROM ""Device"" WHERE ""IMEI"" = @i", ("i", Convert.ToHexString(bad))));
        Assert.Empty(Db.Rows(Reports, ("d", deviceId)));

        // 1086: the 8 content bytes, as hex, become the device IMEI; a bad frame before it in the same read does not stop it.
        device.Send(Ctk(bad, "2084", GpsMixed(60), badChecksum: true).Concat(Ctk(id, "1086", Hex("0861234567890123"))).ToArray());
        Assert.Single(Db.WaitRows(@"SELECT 1 FROM ""Device"" WHERE ""ID"" = @d AND ""IMEI"" = '0861234567890123'", 1, 15000, ("d", deviceId)));
    }

    // ---- E2 ElraTra G0 ----

    static string NewG0Imei() => Rng.NextInt64(1_000_000_000, 9_999_999_999).ToString();

    static int _second;
    // V1 with the time a few seconds later than the previous one, so the cached ignition state never sees an older report.
    static string V1(string imei, string knots, string status)
    {
        var t = DateTime.UtcNow.AddSeconds(Interlocked.Increment(ref _second));
        return $"*HQ,{imei},V1,{t:HHmmss},A,1435.97070,N,12059.06800,E,{knots},90,{t:ddMMyy},{status}#";
    }

    /// <summary>Reads frames up to '#' until <paramref name="count"/> came.</summary>
    static string[] ReadG0(Device device, int count)
    {
        var text = new StringBuilder();
        while (text.ToString().Count(c => c == '#') < count)
        {
            var chunk = device.ReceiveText(1);
            Assert.True(chunk.Length > 0, "missing reply after: " + text);
            text.Append(chunk);
        }
        return text.ToString().Split('#', StringSplitOptions.RemoveEmptyEntries).Select(f => f + "#").ToArray();
    }

    [Fact]
    public void ElraTraG0_LoginEchoedWithStupOnce_PositionStoredAndPublished_PendingCommandFramed()
    {
        string imei = NewG0Imei();
        using var mq = new MqTap();
        using var device = new Device(_gw.Port("ElraTraG0"));

        device.Send($"*HQ,{imei},V0#");
        var replies = ReadG0(device, 2);
        Assert.Equal($"*HQ,{imei},V0#", replies[0]);
        Assert.Matches($@"^\*HQ,{imei},STUP,\d{{6}},60#$", replies[1]);
        Thread.Sleep(300); // the STUP timestamp is cached only after the send

        device.Send(V1(imei, "20.0", "FFFF6440"));
        int deviceId = DeviceId(imei);
        var row = Db.WaitRows(Reports, 1, 15000, ("d", deviceId)).Single();
        Assert.Equal((5, "14.59951", "120.98447"), ((int)row["Type"], (string)row["Latitude"], (string)row["Longitude"]));
        Assert.Equal(37040, (double)row["Speed"], 3); // 20 knots = 37.04 km/h, stored x 1000
        Assert.Single(mq.WaitFor(m => m.Body.Contains("\"model\":\"LocationReport\"") && m.Body.Contains($"\"IMEI\":\"{imei}\"")));

        int msgId = Convert.ToInt32(Db.Scalar(@"INSERT INTO ""OutboundSMS"" (""Destination"", ""MessageText"", ""Status"", ""RetryNo"", ""Priority"", ""DateCreated"")
            VALUES (@i, 'RESET', 0, 0, 0, @t) RETURNING ""Msg_ID""", ("i", imei), ("t", DateTime.UtcNow)));
        Thread.Sleep(2500); // the pool reloads every OutboundPollIntervalSeconds (1 s)
        device.Send($"*HQ,{imei},HTBT#");
        // The heartbeat echo, then the pending command; STUP does not come again within the hour.
        Assert.Equal(new[] { $"*HQ,{imei},HTBT#", $"*HQ,{imei},RESET#" }, ReadG0(device, 2));
        Assert.Single(Db.WaitRows(@"SELECT 1 FROM ""OutboundSMS"" WHERE ""Msg_ID"" = @m AND ""Status"" = 4 AND ""DateSent"" IS NOT NULL", 1, 15000, ("m", msgId)));
        Assert.Single(mq.WaitFor(m => m.Body.Contains("\"model\":\"OutboundCommand\"") && m.Body.Contains($"\"outboundCommandId\":{msgId}")));
    }

    [Fact]
    public void ElraTraG0_StatusBits_PickTheReportType_AndBatteryIsReportedOncePerChange()
    {
        string imei = NewG0Imei();
        using var device = new Device(_gw.Port("ElraTraG0"));
        // Status hex: byte 0 bit 10 clear = power cut; byte 2: 04 = ACC on, 40 / 20 clear = harsh acceleration / cornering;
        // byte 3 bit 40 clear = harsh braking. FFFF6440 = ACC on, nothing else.
        var frames = new[]
        {
            (V1(imei, "0", "FFFF6440"), new[] { 5 }),       // first ACC state: ignition on
            (V1(imei, "0", "FFFF6440"), new[] { 13 }),      // parked, no trip yet
            (V1(imei, "10.0", "FFFF6440"), new[] { 12 }),   // moving
            (V1(imei, "10.0", "FFFF2440"), new[] { 17 }),   // harsh acceleration
            (V1(imei, "10.0", "FFFF4440"), new[] { 62 }),   // harsh cornering
            (V1(imei, "10.0", "FFFF6400"), new[] { 18 }),   // harsh braking
            (V1(imei, "0", "FFFF6440"), new[] { 11 }),      // stopped, a trip is open
            (V1(imei, "0", "EFFF6440"), new[] { 11, 66 }),  // power cut: a second row
            (V1(imei, "0", "EFFF6440"), new[] { 11 }),      // still cut: no new power-cut row
            (V1(imei, "0", "FFFF6040"), new[] { 6, 1 }),    // ignition off, and the trip check closes the trip
        };
        int expected = 0;
        var types = new List<int>();
        int deviceId = 0;
        foreach (var (frame, rowTypes) in frames)
        {
            device.Send(frame);
            if (deviceId == 0) deviceId = DeviceId(imei);
            expected += rowTypes.Length;
            types.AddRange(rowTypes);
            Db.WaitRows(Reports, expected, 15000, ("d", deviceId));
        }
        Assert.Equal(types, Db.Rows(Reports, ("d", deviceId)).Select(r => (int)r["Type"]));

        const string battery = @"SELECT i.""Info_Details"" FROM ""LocationReport"" l JOIN ""InfoReport"" i ON i.""Report_ID"" = l.""ID""
            WHERE l.""Device_ID"" = @d AND l.""Type"" = 0 ORDER BY l.""ID""";
        foreach (var level in new[] { "85", "85", "80" })
        {
            device.Send($"*HQ,{imei},HTBT,{level}#");
            Thread.Sleep(500); // frames are handled concurrently: keep them in order
        }
        Assert.Equal(new[] { "Status: Battery: 85%", "Status: Battery: 80%" }, Db.WaitRows(battery, 2, 15000, ("d", deviceId)).Select(r => (string)r["Info_Details"]));
    }

    [Fact]
    public void ElraTraG0_WithoutForcedDefaults_LoginGetsNoStup()
    {
        using var gw = Gateway.Start(new[] { "ElraTraG0" }, new() { ["ElraTraG0ForceDefaultSettingsEnabled"] = false });
        string imei = NewG0Imei();
        using var device = new Device(gw.Port("ElraTraG0"));
        device.Send($"*HQ,{imei},V0#");
        Assert.Equal($"*HQ,{imei},V0#", device.ReceiveText(1));
        Assert.Empty(device.Receive(1, 1500));
    }

    // ---- E3 TKStar ----

    [Fact]
    public void TKStar_FrameIsLoggedForTheDevice_ConnectAndDisconnectPublished()
    {
        string id = Rng.NextInt64(10_000_000_000_000, 99_999_999_999_999).ToString();
        string frame = $"[GW*{id}*0e36*LK,4348,009]";
        using var mq = new MqTap();
        using (var device = new Device(_gw.Port("ObdTKS")))
        {
            device.Send(frame);
            Assert.Single(mq.WaitFor(m => m.RoutingKey == "fleet.connection" && m.Body.Contains(id) && m.Body.Contains("\"connected\"")));
        }
        Assert.Single(mq.WaitFor(m => m.RoutingKey == "fleet.connection" && m.Body.Contains(id) && m.Body.Contains("\"disconnected\"")));
        int deviceId = DeviceId(id);
        var log = string.Concat(Directory.GetFiles(Path.Combine(_gw.Folder, "logs"), $"device_{deviceId}_*.log").Select(File.ReadAllText));
        Assert.Contains(Convert.ToHexString(Encoding.ASCII.GetBytes(frame)), log);
    }
}
