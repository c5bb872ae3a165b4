using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuariVan.Tests;

/// <summary>
/// G1 G501, G2 G500M and G3 G900LS through the running program, one gateway for the class; frames built to the layouts the
/// received-data classes read, replies computed here from those layouts. The L1 cache is off so a test can age a cached report in Redis.
/// </summary>
public class GFamilyTests : IClassFixture<GFamilyTests.Fixture>
{
    public sealed class Fixture : IDisposable
    {
        public Gateway Gateway { get; } = Gateway.Start(new[] { "G501", "G500M", "G900LS" }, new() { ["OutboundPollIntervalSeconds"] = 1, ["L1CacheEnabled"] = false });
        public void Dispose() => Gateway.Dispose();
    }

    readonly Gateway _gw;
    public GFamilyTests(Fixture fixture) => _gw = fixture.Gateway;

    static byte[] Hex(string hex) => Convert.FromHexString(hex);
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
    static byte[] U32(long v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    static string Digits(int n) => string.Concat(Enumerable.Range(0, n).Select(i => (char)('0' + Random.Shared.Next(i == 0 ? 1 : 0, 10))));

    static int DeviceId(string imei) => Convert.ToInt32(Db.WaitRows(@"SELECT ""ID"" FROM ""Device"" WHERE ""IMEI"" = @i", 1, 15000, ("i", imei)).Single()["ID"]);

    const string Reports = @"SELECT l.""ID"", l.""Type"", l.""HeaderString"", l.""IsOldPositionFlag"", m.""Latitude"", m.""Longitude"", m.""Speed"", m.""Direction"",
        i.""Info_Details"", e.data FROM ""LocationReport"" l LEFT JOIN ""MainReport"" m ON m.""Report_ID"" = l.""ID""
        LEFT JOIN ""InfoReport"" i ON i.""Report_ID"" = l.""ID"" LEFT JOIN extended_reports e ON e.report_id = l.""ID"" WHERE l.""Device_ID"" = @d ORDER BY l.""ID""";

    static bool Published(MqTap mq, string imei, int count = 1) =>
        mq.WaitFor(m => m.Body.Contains("\"model\":\"LocationReport\"") && m.Body.Contains($"\"IMEI\":\"{imei}\""), count).Count == count;

    static int PendingCommand(string imei, string text) =>
        Convert.ToInt32(Db.Scalar(@"INSERT INTO ""OutboundSMS"" (""Destination"", ""MessageText"", ""Status"", ""RetryNo"", ""Priority"", ""DateCreated"")
            VALUES (@i, @t, 0, 0, 0, @c) RETURNING ""Msg_ID""", ("i", imei), ("t", text), ("c", DateTime.UtcNow)));

    // ---- G1 G501: 7E | message id, body length, mobile number (6 BCD), serial | body | XOR | 7E ----

    static byte Xor(byte[] data) => data.Aggregate((byte)0, (x, b) => (byte)(x ^ b));

    /// <summary>A frame either way: 7E | escaped(id, length, mobile, serial, body, XOR), 7E -> 7D 02, 7D -> 7D 01 | 7E.</summary>
    static byte[] G501(string messageId, byte[] mobile, int serial, byte[] body)
    {
        var inner = Cat(Hex(messageId), U16(body.Length), mobile, U16(serial), body);
        inner = inner.Append(Xor(inner)).ToArray();
        return new byte[] { 0x7E }.Concat(inner.SelectMany(b => b switch { 0x7E => new byte[] { 0x7D, 0x02 }, 0x7D => new byte[] { 0x7D, 0x01 }, _ => new[] { b } })).Append((byte)0x7E).ToArray();
    }

    static byte[] Universal(string replyId, byte[] mobile, int serial) => G501(replyId, mobile, serial, Cat(U16(serial), new byte[] { 0, 0, 0 }));

    static void AssertReply(Device device, byte[] expected) =>
        Assert.Equal(Convert.ToHexString(expected), Convert.ToHexString(device.Receive(expected.Length)));

    // Position body (28): alarm, status (1 ACC, 2 fix, 4 south, 8 west), latitude / longitude in 1e-6 degrees, altitude,
    // speed (x 100 = stored speed), direction, time BCD ddMMyyHHmmss.
    static byte[] Position(int status, int speed, int latitude = 14599512, int minutes = 0) =>
        Cat(U32(0), U32(status), U32(latitude), U32(120984222), U16(16), U16(speed), U16(90), Hex(DateTime.UtcNow.AddMinutes(minutes).ToString("ddMMyyHHmmss")));

    [Fact]
    public void G501_LoginAndPosition_RepliedStoredAndPublished()
    {
        string imei = Digits(12);
        var mobile = Hex(imei);
        using var mq = new MqTap();
        using var device = new Device(_gw.Port("G501"));

        // Login body: country, city, factory id, device type (20), id (7), colour, car number (8).
        device.Send(G501("0100", mobile, 1, new byte[45]));
        AssertReply(device, G501("8100", mobile, 1, Cat(U16(1), new byte[] { 0 }, Encoding.ASCII.GetBytes("TR20171018090017"))));
        // ACC and a GPS fix: a fresh position, moving with its speed.
        device.Send(G501("0200", mobile, 2, Position(0x03, 50)));
        AssertReply(device, Universal("8001", mobile, 2));

        var rows = Db.WaitRows(Reports, 2, 15000, ("d", DeviceId(imei)));
        Assert.Equal((128, "Handshake requested"), ((int)rows[0]["Type"], (string)rows[0]["Info_Details"]));
        Assert.Equal((12, false, "14.599512", "120.984222", 5000.0, "E"), ((int)rows[1]["Type"], (bool)rows[1]["IsOldPositionFlag"],
            (string)rows[1]["Latitude"], (string)rows[1]["Longitude"], (double)rows[1]["Speed"], (string)rows[1]["Direction"]));
        Assert.True(Published(mq, imei, 2));
    }

    [Fact]
    public void G501_TimeSyncTextAndSouthWestStop_GetTheirRepliesAndRows()
    {
        string imei = Digits(12);
        var mobile = Hex(imei);
        using var device = new Device(_gw.Port("G501"));

        device.Send(G501("0F01", mobile, 7, Array.Empty<byte>()));
        AssertReply(device, Universal("8F01", mobile, 7));
        device.Send(G501("0300", mobile, 8, Encoding.ASCII.GetBytes("hello")));
        AssertReply(device, Universal("8300", mobile, 8));
        device.Send(G501("0200", mobile, 9, Position(0x0C, 0)));
        AssertReply(device, Universal("8001", mobile, 9));

        var row = Db.WaitRows(Reports, 1, 15000, ("d", DeviceId(imei))).Single();
        Assert.Equal((13, "-14.599512", "-120.984222", null), ((int)row["Type"], (string)row["Latitude"], (string)row["Longitude"], row["Speed"]));
    }

    [Fact]
    public void G501_PositionWithAnEscapedByte_StoredAndAcked()
    {
        string imei = Digits(12);
        var mobile = Hex(imei);
        using var device = new Device(_gw.Port("G501"));

        // Latitude 0x00DE7E58 goes on the wire as 00 DE 7D 02 58.
        device.Send(G501("0200", mobile, 3, Position(0x02, 0, 0xDE7E58)));
        AssertReply(device, Universal("8001", mobile, 3));
        Assert.Equal("14.581336", (string)Db.WaitRows(Reports, 1, 15000, ("d", DeviceId(imei))).Single()["Latitude"]);
    }

    [Fact]
    public void G501_TripClosedByAStoppedPosition_StoredAndPublished()
    {
        string imei = Digits(12);
        var mobile = Hex(imei);
        using var mq = new MqTap();
        using var device = new Device(_gw.Port("G501"));

        // Moving over 9 minutes, then quiet for 10 since the last one came in; a stopped position closes the trip.
        for (int k = 0; k < 4; k++)
        {
            device.Send(G501("0200", mobile, k + 1, Position(0x03, 50, 14599512 + 1000 * k, 3 * k - 9)));
            AssertReply(device, Universal("8001", mobile, k + 1));
        }
        TripCache.AgeLastMoving(DeviceId(imei), 10);
        device.Send(G501("0200", mobile, 5, Position(0x03, 0, 14602512)));
        AssertReply(device, Universal("8001", mobile, 5));

        var trip = Db.WaitRows(@"SELECT t.""Trip_Time"" FROM ""TripReport"" t JOIN ""LocationReport"" l ON l.""ID"" = t.""Report_ID"" WHERE l.""Device_ID"" = @d",
            1, 15000, ("d", DeviceId(imei)));
        Assert.Equal("00:09", trip.Single()["Trip_Time"]);
        Assert.Single(mq.WaitFor(m => m.Body.Contains($"\"IMEI\":\"{imei}\"") && (int?)JObject.Parse(m.Body)["data"]?["Type"] == 1));
    }

    // ---- G2 G500M: start 78 78 | protocol | length | serial | body; acks echo start, protocol, 00 02, serial ----

    static byte[] G500M(byte protocol, int serial, byte[] body) => Cat(new byte[] { 0x78, 0x78, protocol }, U16(body.Length), U16(serial), body);

    static int _g500mSecond;
    // GPS body (25): epoch, latitude / longitude in 1/30000 minute, speed, course, cell data (9), status (1 fix, 2 ACC).
    static byte[] G500MGps(int speed, int status) =>
        Cat(U32(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Interlocked.Increment(ref _g500mSecond)), U32(26100000), U32(217800000),
            new[] { (byte)speed }, U16(90), new byte[9], new[] { (byte)status });

    static string G500MLogin(Device device)
    {
        string imei = Digits(15);
        device.Send(G500M(0x01, 1, Hex("0" + imei + "01")));
        Assert.Equal("7878010002" + "0001", Convert.ToHexString(device.Receive(7)));
        return imei;
    }

    [Fact]
    public void G500M_LoginGpsHeartbeat_AckedStoredPublished_PendingCommandSentRaw()
    {
        using var mq = new MqTap();
        using var device = new Device(_gw.Port("G500M"));
        string imei = G500MLogin(device);

        device.Send(G500M(0x02, 2, G500MGps(0, 0x03)));
        var row = Db.WaitRows(Reports, 1, 15000, ("d", DeviceId(imei))).Single();
        Assert.Equal((5, 14.5, 121.0, false),
            ((int)row["Type"], double.Parse((string)row["Latitude"]), double.Parse((string)row["Longitude"]), (bool)row["IsOldPositionFlag"]));
        Assert.True(Published(mq, imei));

        int msgId = PendingCommand(imei, "STATUS#");
        Thread.Sleep(2500); // the pool reloads every OutboundPollIntervalSeconds (1 s)
        device.Send(G500M(0x03, 3, new byte[] { 0x40 }));
        Assert.Equal("7878030002" + "0003" + Convert.ToHexString(Encoding.ASCII.GetBytes("STATUS#")), Convert.ToHexString(device.Receive(14)));
        Assert.Single(Db.WaitRows(@"SELECT 1 FROM ""OutboundSMS"" WHERE ""Msg_ID"" = @m AND ""Status"" = 4", 1, 15000, ("m", msgId)));
    }

    [Fact]
    public void G500M_AccChangesAndSpeed_PickTheReportType()
    {
        using var device = new Device(_gw.Port("G500M"));
        string imei = G500MLogin(device);
        int deviceId = DeviceId(imei);
        // (speed, status) -> type: first ACC state gives ignition on; moving opens a trip, so a halt is "stopped";
        // no fix marks the position old; ACC off gives ignition off.
        var steps = new[] { (0, 0x03, 5), (30, 0x03, 12), (0, 0x03, 11), (0, 0x02, 11), (0, 0x01, 6) };
        for (int i = 0; i < steps.Length; i++)
        {
            device.Send(G500M(0x02, 10 + i, G500MGps(steps[i].Item1, steps[i].Item2)));
            Db.WaitRows(Reports, i + 1, 15000, ("d", deviceId));
        }
        var rows = Db.Rows(Reports, ("d", deviceId));
        Assert.Equal(steps.Select(s => s.Item3), rows.Select(r => (int)r["Type"]));
        Assert.Equal((30000.0, "E"), ((double)rows[1]["Speed"], (string)rows[1]["Direction"]));
        Assert.Equal(new[] { false, false, false, true, false }, rows.Select(r => (bool)r["IsOldPositionFlag"]));
    }

    // ---- G3 G900LS: 78 78 | length | protocol | body | serial | CRC-ITU of length..serial | 0D 0A ----

    static byte[] Crc(byte[] data) => U16(Frames.CrcItu(data));

    static byte[] G900(byte protocol, int serial, byte[] body)
    {
        var inner = Cat(new[] { (byte)(body.Length + 5), protocol }, body, U16(serial));
        return Cat(new byte[] { 0x78, 0x78 }, inner, Crc(inner), new byte[] { 0x0D, 0x0A });
    }

    static string G900Ack(byte protocol, int serial) => Convert.ToHexString(G900(protocol, serial, Array.Empty<byte>()));

    // GPS body (26): time YY MM DD hh mm ss, satellites, latitude / longitude in 1/1800000 degree, speed,
    // course + status (10 fix, 08 west, 04 north), MCC, MNC, LAC, cell id.
    static byte[] G900Gps(int speed, int flags)
    {
        for (var t = DateTime.UtcNow; ; t = t.AddMinutes(-1)) // a 0D 0A inside the time would end the frame
        {
            var time = new[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
            if (time.Zip(time.Skip(1)).Any(p => p == (0x0D, 0x0A))) continue;
            return Cat(time, new byte[] { 9 }, U32(26279122), U32(217771600), new[] { (byte)speed, (byte)flags, (byte)90 }, Hex("0123" + "05" + "1234" + "00ABCD"));
        }
    }

    static string G900Login(Device device)
    {
        string imei = Digits(15);
        device.Send(G900(0x01, 1, Hex("0" + imei)));
        Assert.Equal("787805010001D9DC0D0A", Convert.ToHexString(device.Receive(10)));
        return imei;
    }

    [Fact]
    public void G900LS_LoginAckedWithCrc_GpsStoredWithAllFieldsAndPublished()
    {
        using var mq = new MqTap();
        using var device = new Device(_gw.Port("G900LS"));
        string imei = G900Login(device);

        device.Send(G900(0x12, 2, G900Gps(40, 0x14)));
        var row = Db.WaitRows(Reports, 1, 15000, ("d", DeviceId(imei))).Single();
        Assert.Equal((12, "Moving", "14.599512", "120.984222", 40000.0, "E", false),
            ((int)row["Type"], (string)row["HeaderString"], (string)row["Latitude"], (string)row["Longitude"], (double)row["Speed"], (string)row["Direction"], (bool)row["IsOldPositionFlag"]));
        var data = JObject.Parse((string)row["data"]);
        Assert.Equal(("9", "0123", "5", "1234", "00ABCD", "90", "True", "True"),
            ((string)data["NumberOfSatellites"], (string)data["HexMcc"], (string)data["Mnc"], (string)data["HexLac"], (string)data["HexCellIdBytes"],
             (string)data["Course"], (string)data["GpsHasPositioned"], (string)data["NorthLatitude"]));
        Assert.True(Published(mq, imei));
    }

    [Fact]
    public void G900LS_StopAndStatusPackets_IgnitionOnAccChange_BatteryOncePerChange()
    {
        using var device = new Device(_gw.Port("G900LS"));
        string imei = G900Login(device);
        int deviceId = DeviceId(imei);

        // 0x22, no fix, west, south: stopped, old position, both coordinates negative.
        device.Send(G900(0x22, 2, G900Gps(0, 0x08)));
        Db.WaitRows(Reports, 1, 15000, ("d", deviceId));
        // 0x13 body: -, terminal info (02 = ACC on), voltage level, GSM, language; each is acked.
        var status = new[] { (0x02, 4), (0x00, 4), (0x02, 5), (0x02, 3) };
        for (int i = 0; i < status.Length; i++)
        {
            device.Send(G900(0x13, 10 + i, new byte[] { 0, (byte)status[i].Item1, (byte)status[i].Item2, 4, 0 }));
            Assert.Equal(G900Ack(0x13, 10 + i), Convert.ToHexString(device.Receive(10)));
        }
        // A serial of 0D 0A does not end the frame: the length byte places the stop marker.
        device.Send(G900(0x13, 0x0D0A, new byte[] { 0, 0x02, 3, 4, 0 }));
        Assert.Equal(G900Ack(0x13, 0x0D0A), Convert.ToHexString(device.Receive(10)));
        var rows = Db.WaitRows(Reports, 5, 15000, ("d", deviceId));
        Assert.Equal((11, "Stopped", true, "-14.599512", "-120.984222"),
            ((int)rows[0]["Type"], (string)rows[0]["HeaderString"], (bool)rows[0]["IsOldPositionFlag"], (string)rows[0]["Latitude"], (string)rows[0]["Longitude"]));
        // First status: ACC only seeded, battery new; ACC off; ACC on (battery change not reported beside it); battery change.
        Assert.Equal(new[] { "0:Status: Voltage Level: 4/6", "6:", "5:", "0:Status: Voltage Level: 3/6" },
            rows.Skip(1).Select(r => $"{r["Type"]}:{r["Info_Details"]}"));
    }
}
