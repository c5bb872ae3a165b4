using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static QuariVan.Tests.Frames;

namespace QuariVan.Tests;

/// <summary>
/// The GT06-style families (J1 C32, J2 Jimi, J3 BlackRock) through the running program. Frames are built from the
/// 78 78 | length | protocol | body | serial | CRC-ITU | 0D 0A layout; acks and commands are computed here from it.
/// </summary>
public class JimiTests
{
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] BE32(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    // 78 78 | length (protocol..CRC) | protocol | body | serial | CRC over length..serial | 0D 0A; an ack is the frame with no body.
    // A 79 79 start takes a two-byte length.
    static byte[] Frame(int protocol, byte[] body, int serial, byte start = 0x78)
    {
        var inner = Cat(start == 0x79 ? new byte[] { 0 } : Array.Empty<byte>(), new[] { (byte)(body.Length + 5), (byte)protocol }, body, new[] { (byte)(serial >> 8), (byte)serial });
        ushort crc = Frames.CrcItu(inner);
        return Cat(new byte[] { start, start }, inner, new[] { (byte)(crc >> 8), (byte)crc, (byte)0x0D, (byte)0x0A });
    }

    static byte[] Ack(int protocol, int serial) => Frame(protocol, Array.Empty<byte>(), serial);

    // Terminal id: a pad nibble then the 15 IMEI digits in BCD.
    static byte[] Bcd(string imei) => Convert.FromHexString("0" + imei);

    // Yesterday 08:20 + k minutes as YY MM DD hh mm ss (these bytes never form a 0D 0A pair).
    static readonly DateTime Day = DateTime.UtcNow.Date.AddDays(-1).AddHours(8).AddMinutes(20);
    static byte[] Time(int k)
    {
        var t = Day.AddMinutes(k);
        return new[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
    }

    // GPS block: time, satellites, 14.6 / 121.0 in 1/1,800,000 degree, speed km/h, course word (0x1400: fixed, north; course 90).
    static byte[] Gps(int k, int speed, int status = 0x14) =>
        Cat(Time(k), new byte[] { 0xC8 }, BE32(26_280_000), BE32(217_800_000), new[] { (byte)speed, (byte)status, (byte)0x5A });

    static readonly byte[] Lbs = { 0x01, 0xCC, 0x00, 0x28, 0x7D, 0x00, 0x1F, 0xB8 };

    // Position frame body: GPS, LBS, ACC byte.
    static byte[] Position(int k, int speed, bool acc) => Cat(Gps(k, speed), Lbs, new[] { (byte)(acc ? 1 : 0) });

    // Status / heartbeat body: terminal information, voltage level, GSM signal, language.
    static byte[] Status(byte info, byte voltage) => new byte[] { info, voltage, 0x04, 0x00, 0x02 };

    // Alarm body: GPS, LBS block with its length byte, then terminal information, voltage, GSM, alarm code, language.
    static byte[] Alarm(int k, byte info, byte code) => Cat(Gps(k, 0), new byte[] { 0x09 }, Lbs, new byte[] { info, 0x04, 0x04, code, 0x02 });

    // Server command 0x80: command length | server flag 00 00 + serial | text | language 00 02, with the serial that carried it.
    static byte[] Command(string text, int serial) =>
        Frame(0x80, Cat(new[] { (byte)(4 + text.Length), (byte)0, (byte)0, (byte)(serial >> 8), (byte)serial }, Encoding.ASCII.GetBytes(text), new byte[] { 0, 2 }), serial);

    static int DeviceId(string imei, int type) =>
        (int)Db.WaitRows(@"SELECT ""ID"" FROM ""Device"" WHERE ""IMEI"" = @i AND ""DeviceType"" = @t", 1, 15000, ("i", imei), ("t", type)).Single()["ID"];

    // Each stored report but trip ones (types 1, 2) as "type header [info details]", in order.
    static List<string> Reports(int deviceId, int count) =>
        Db.WaitRows(@"SELECT l.""Type"", l.""HeaderString"", i.""Info_Details"" FROM ""LocationReport"" l
            LEFT JOIN ""InfoReport"" i ON i.""Report_ID"" = l.""ID"" WHERE l.""Device_ID"" = @d AND l.""Type"" NOT IN (1, 2) ORDER BY l.""ID""", count, 15000, ("d", deviceId))
          .Select(r => $"{r["Type"]} {r["HeaderString"]} {r["Info_Details"]}".Trim()).ToList();

    // The server handles each read of a connection on its own task, so a frame waits for its effect before the
    // next is sent: its ack (sent after the inline queue stored it), or its stored report.
    static void SendStored(Device device, byte[] frame, int deviceId, int reports)
    {
        device.Send(frame);
        Assert.Equal(reports, Reports(deviceId, reports).Count);
    }

    static int Pending(string imei, string text) => (int)Db.Scalar(@"INSERT INTO ""OutboundSMS"" (""Destination"", ""MessageText"", ""Priority"", ""Status"", ""RetryNo"", ""DateCreated"")
        VALUES (@d, @m, 0, 0, 0, @t) RETURNING ""Msg_ID""", ("d", imei), ("m", text), ("t", DateTime.UtcNow));

    // Heartbeats until the pending command follows an ack (the pool reloads every second); returns what came after the ack and its serial.
    static (byte[] Sent, int Serial) AwaitCommand(Device device, string text)
    {
        for (int serial = 0x100; serial < 0x108; serial++)
        {
            device.Send(Frame(0x13, Status(0x44, 4), serial));
            var got = device.Receive(27 + text.Length, 1500);
            Assert.Equal(Ack(0x13, serial), got.Take(10).ToArray());
            if (got.Length > 10) return (got.Skip(10).ToArray(), serial);
        }
        return (Array.Empty<byte>(), 0);
    }

    static void AssertSentAndMarked(MqTap tap, int msgId)
    {
        Assert.Single(Db.WaitRows(@"SELECT 1 FROM ""OutboundSMS"" WHERE ""Msg_ID"" = @m AND ""Status"" = 4 AND ""DateSent"" IS NOT NULL", 1, 15000, ("m", msgId)));
        Assert.Single(tap.WaitFor(m => m.Body.Contains("\"model\":\"OutboundCommand\"") && m.Body.Contains($"\"outboundCommandId\":{msgId},")));
    }

    [Fact]
    public void C32_LoginGpsStatus_AckedStoredAndPublished()
    {
        using var gateway = Gateway.Start(new[] { "C32" });
        using var tap = new MqTap();
        using var device = new Device(gateway.Port("C32"));
        string imei = NewImei();

        // The login ack for serial 1, CRC-ITU of 05 01 00 01 written out: 78 78 05 01 00 01 D9 DC 0D 0A.
        device.Send(Frame(0x01, Bcd(imei), 1));
        Assert.Equal(Convert.FromHexString("787805010001D9DC0D0A"), device.Receive(10));
        int id = DeviceId(imei, 18);

        // GPS 0x12 is stored but never acked: the next bytes are the status ack.
        SendStored(device, Frame(0x12, Cat(Gps(0, 60), Lbs), 2), id, 1);
        device.Send(Frame(0x13, Status(0x46, 4), 3));
        Assert.Equal(Ack(0x13, 3), device.Receive(11, 1500));

        Assert.Equal(new[] { "12", "0 Status Status: Voltage Level: 4/6" }, Reports(id, 2));
        // The GPS has a fix (course word bit 0x1000): not an old position.
        Assert.False((bool)Db.Rows(@"SELECT ""IsOldPositionFlag"" FROM ""LocationReport"" WHERE ""Device_ID"" = @d AND ""Type"" = 12", ("d", id)).Single()["IsOldPositionFlag"]);
        Assert.True(tap.WaitFor(m => m.RoutingKey == "fleet.location" && m.Body.Contains($"\"IMEI\":\"{imei}\""), 2).Count >= 2);
    }

    [Fact]
    public void C32_Worker_ParkedMovingStopped_BatteryOncePerLevel()
    {
        using var gateway = Gateway.Start(new[] { "C32" });
        using var device = new Device(gateway.Port("C32"));
        string imei = NewImei();
        device.Send(Frame(0x01, Bcd(imei), 1));
        Assert.Equal(10, device.Receive(10).Length);
        int id = DeviceId(imei, 18);

        // Speed is scaled by 1000 and must be above 1000: 1 km/h parks (no trip yet), 2 moves and starts the trip,
        // 0 during the trip stops. Status with the same level twice, then another level.
        for (int k = 0; k < 3; k++)
            SendStored(device, Frame(0x12, Cat(Gps(k, new[] { 1, 2, 0 }[k]), Lbs), 2 + k), id, k + 1);
        foreach (var (serial, level) in new[] { (5, (byte)4), (6, (byte)4), (7, (byte)3) })
        {
            device.Send(Frame(0x13, Status(0x46, level), serial));
            Assert.Equal(Ack(0x13, serial), device.Receive(10));
        }

        Assert.Equal(new[] { "13", "12", "11", "0 Status Status: Voltage Level: 4/6", "0 Status Status: Voltage Level: 3/6" }, Reports(id, 5));
    }

    [Fact]
    public void Jimi_LoginHeartbeatGpsAlarms_AckedStored_AndCommandSent()
    {
        using var gateway = Gateway.Start(new[] { "Jimi" }, new() { ["OutboundPollIntervalSeconds"] = 1 });
        using var tap = new MqTap();
        using var device = new Device(gateway.Port("Jimi"));
        string imei = NewImei();

        // Login body: terminal id, type code, time zone / language.
        device.Send(Frame(0x01, Cat(Bcd(imei), new byte[] { 0x36, 0x08, 0x32, 0x00 }), 1));
        Assert.Equal(Ack(0x01, 1), device.Receive(10));
        int id = DeviceId(imei, 48);

        device.Send(Frame(0x13, Status(0x44, 4), 2));
        Assert.Equal(Ack(0x13, 2), device.Receive(10));
        // A serial of 0D 0A is not taken for the stop marker: the length byte places it.
        device.Send(Frame(0x13, Status(0x44, 4), 0x0D0A));
        Assert.Equal(Ack(0x13, 0x0D0A), device.Receive(10));
        // GPS 0x22 is not acked; the SOS alarm 0x26 and the power-cut alarm 0xA4 are both answered as 0x26.
        SendStored(device, Frame(0x22, Position(0, 60, false), 3), id, 2);
        device.Send(Frame(0x26, Alarm(1, 0x44, 0x01), 4));
        Assert.Equal(Ack(0x26, 4), device.Receive(11, 1500));
        device.Send(Frame(0xA4, Alarm(2, 0x44, 0x02), 5));
        Assert.Equal(Ack(0x26, 5), device.Receive(10));

        Assert.Equal(new[] { "0 Status Status: Voltage Level: 4/6", "12 Moving", "9 SOS pressed", "66 PowerCut detected" }, Reports(id, 4));
        Assert.True(tap.WaitFor(m => m.RoutingKey == "fleet.location" && m.Body.Contains($"\"IMEI\":\"{imei}\""), 4).Count >= 4);

        int msg = Pending(imei, "STATUS#");
        var (sent, serial) = AwaitCommand(device, "STATUS#");
        Assert.Equal(Command("STATUS#", serial), sent);
        AssertSentAndMarked(tap, msg);
    }

    [Fact]
    public void Jimi_Worker_IgnitionMovingStoppedParked_TripPublishedOnce_AlarmCodes_BatteryOncePerLevel()
    {
        using var gateway = Gateway.Start(new[] { "Jimi" });
        using var tap = new MqTap();
        using var device = new Device(gateway.Port("Jimi"));
        string imei = NewImei();
        device.Send(Frame(0x01, Cat(Bcd(imei), new byte[] { 0x36, 0x08, 0x32, 0x00 }), 1));
        Assert.Equal(10, device.Receive(10).Length);
        int id = DeviceId(imei, 48);

        // The first ACC state only seeds the cache (parked, no trip); a change outranks speed; above 5 km/h moves
        // and starts the trip; 0 in the trip stops. 0x22, 0x12 and 0xA0 share the layout.
        var positions = new[] { (0x22, 0, false), (0x22, 9, true), (0x12, 60, true), (0xA0, 0, true), (0x22, 0, false) };
        for (int k = 0; k < positions.Length; k++)
            SendStored(device, Frame(positions[k].Item1, Position(k, positions[k].Item2, positions[k].Item3), 2 + k), id, k + 1);
        // The ignition off closes the trip: one row, one message.
        Assert.Single(Db.WaitRows(@"SELECT 1 FROM ""LocationReport"" WHERE ""Device_ID"" = @d AND ""Type"" = 1", 1, 15000, ("d", id)));
        Assert.Single(tap.WaitFor(m => m.Body.Contains($"\"IMEI\":\"{imei}\"") && (int)JObject.Parse(m.Body)["data"]["Type"] == 1, 2, 3000));
        // Alarm code 0 falls back to the terminal bits (0x20: SOS); an unlisted code stores nothing but is acked.
        foreach (var (serial, info, code) in new[] { (7, (byte)0x64, (byte)0x00), (8, (byte)0x44, (byte)0x29), (9, (byte)0x44, (byte)0x77) })
        {
            device.Send(Frame(0x26, Alarm(5 + serial, info, code), serial));
            Assert.Equal(Ack(0x26, serial), device.Receive(10));
        }
        foreach (var (serial, level) in new[] { (10, (byte)4), (11, (byte)4), (12, (byte)5) })
        {
            device.Send(Frame(0x13, Status(0x44, level), serial));
            Assert.Equal(Ack(0x13, serial), device.Receive(10));
        }

        Assert.Equal(new[] { "13 Parked", "5 Ignition On", "12 Moving", "11 Stopped", "6 Ignition Off", "9 SOS pressed", "17 Harsh Acceleration",
            "0 Status Status: Voltage Level: 4/6", "0 Status Status: Voltage Level: 5/6" }, Reports(id, 9));
    }

    [Fact]
    public void Jimi_G900LSImei_TakesTheG900LSParser()
    {
        using var gateway = Gateway.Start(new[] { "Jimi" });
        // A login with only the 8-byte terminal id: the G900LS parser binds it, the Jimi parser (12 bytes) does not.
        using (var g900 = new Device(gateway.Port("Jimi")))
        {
            g900.Send(Frame(0x01, Bcd("358735078426284"), 1));
            Assert.Equal(Ack(0x01, 1), g900.Receive(10));
            // The G900LS acks only login and status: the alarm gets nothing, the status its ack.
            g900.Send(Frame(0x26, Alarm(0, 0x44, 0x01), 2));
            g900.Send(Frame(0x13, Status(0x44, 4), 3));
            Assert.Equal(Ack(0x13, 3), g900.Receive(11, 1500));
        }
        using var jimi = new Device(gateway.Port("Jimi"));
        jimi.Send(Frame(0x01, Bcd(NewImei()), 1));
        jimi.Send(Frame(0x13, Status(0x44, 4), 2));
        Assert.Empty(jimi.Receive(1, 1500));
    }

    [Fact]
    public void BlackRock_LoginHeartbeatGpsAlarm_AckedStored_AndCommandSent()
    {
        using var gateway = Gateway.Start(new[] { "BlackRock" }, new() { ["OutboundPollIntervalSeconds"] = 1 });
        using var tap = new MqTap();
        using var device = new Device(gateway.Port("BlackRock"));
        string imei = NewImei();

        device.Send(Frame(0x01, Bcd(imei), 1));
        Assert.Equal(Ack(0x01, 1), device.Receive(10));
        int id = DeviceId(imei, 50);

        device.Send(Frame(0x13, Status(0x44, 4), 2));
        Assert.Equal(Ack(0x13, 2), device.Receive(10));
        // GPS 0x22 (ACC at byte 30, first state: ignition on) is not acked; the alarm 0x26 is.
        SendStored(device, Frame(0x22, Cat(Position(0, 0, true), new byte[] { 0x00, 0x00 }), 3), id, 2);
        device.Send(Frame(0x26, Alarm(1, 0x46, 0x01), 4));
        Assert.Equal(Ack(0x26, 4), device.Receive(11, 1500));
        // An alarm with an all-zero date (no GPS time) skips the trip check, and is still stored, published and acked.
        device.Send(Frame(0x26, Cat(new byte[6], Alarm(2, 0x46, 0x01)[6..]), 5));
        Assert.Equal(Ack(0x26, 5), device.Receive(11, 1500));

        Assert.Equal(new[] { "0 Status Status: Battery: Medium (4/6)", "5", "9 SOS", "9 SOS" }, Reports(id, 4));
        Assert.True(tap.WaitFor(m => m.RoutingKey == "fleet.location" && m.Body.Contains($"\"IMEI\":\"{imei}\""), 4).Count >= 4);

        // A unit whose first position has an all-zero date keeps it as the reference; its position-less LBS alarm
        // (0x19: two bytes, LBS length, LBS, power failure) takes the receive time and is stored, published and acked.
        using (var unit = new Device(gateway.Port("BlackRock")))
        {
            string other = NewImei();
            unit.Send(Frame(0x01, Bcd(other), 1));
            Assert.Equal(Ack(0x01, 1), unit.Receive(10));
            int otherId = DeviceId(other, 50);
            SendStored(unit, Frame(0x22, Cat(new byte[6], Position(0, 0, true)[6..], new byte[] { 0x00, 0x00 }), 2), otherId, 1);
            unit.Send(Frame(0x19, Cat(new byte[] { 0, 0, 8 }, Lbs, new byte[] { 0x02 }), 3));
            Assert.Equal(Ack(0x19, 3), unit.Receive(10));
            Assert.Equal("66 PowerCut", Reports(otherId, 2)[1]);
            Assert.NotEmpty(tap.WaitFor(m => m.RoutingKey == "fleet.location" && m.Body.Contains($"\"IMEI\":\"{other}\"") && m.Body.Contains("PowerCut")));
        }

        int msg = Pending(imei, "WHERE#");
        var (sent, serial) = AwaitCommand(device, "WHERE#");
        Assert.Equal(Command("WHERE#", serial), sent);
        AssertSentAndMarked(tap, msg);
    }

    [Fact]
    public void BlackRock_Worker_TypePriority_ExtendedHeaderLogin_BatteryOncePerLevel()
    {
        using var gateway = Gateway.Start(new[] { "BlackRock" });
        using var device = new Device(gateway.Port("BlackRock"));
        string imei = NewImei();

        // 79 79 | two length bytes | protocol at byte 4: the login is read there and acked with the 78 78 ack.
        device.Send(Frame(0x01, Bcd(imei), 1, 0x79));
        Assert.Equal(Ack(0x01, 1), device.Receive(10));
        int id = DeviceId(imei, 50);

        // Without an ACC byte and at rest: parked; the first ACC state is a change; above 3 km/h moves; 0 in the
        // trip stops; ACC off is a change again.
        SendStored(device, Frame(0x22, Gps(0, 0), 2), id, 1);
        var positions = new[] { (0, true), (60, true), (0, true), (0, false) };
        for (int k = 1; k <= positions.Length; k++)
            SendStored(device, Frame(0x22, Position(k, positions[k - 1].Item1, positions[k - 1].Item2), 2 + k), id, k + 1);
        // Alarm codes: harsh acceleration, harsh braking, power failure, unplugged.
        foreach (var (serial, code) in new[] { (7, (byte)0x29), (8, (byte)0x30), (9, (byte)0x02), (10, (byte)0x32) })
        {
            device.Send(Frame(0x26, Alarm(serial, 0x44, code), serial));
            Assert.Equal(Ack(0x26, serial), device.Receive(10));
        }
        // The alarms already cached level 4, so only the changes to 5 make a battery report.
        foreach (var (serial, level) in new[] { (11, (byte)4), (12, (byte)5), (13, (byte)5) })
        {
            device.Send(Frame(0x13, Status(0x44, level), serial));
            Assert.Equal(Ack(0x13, serial), device.Receive(10));
        }

        Assert.Equal(new[] { "13", "5", "12", "11", "6", "17 Harsh Acceleration", "18 Harsh Deceleration", "66 PowerCut", "66 Device unplugged",
            "0 Status Status: Battery: High (5/6)" }, Reports(id, 10));
    }

    [Fact]
    public void BlackRock_ExtendedHeaderGps_StoredAtItsCoordinates()
    {
        using var gateway = Gateway.Start(new[] { "BlackRock" });
        using var device = new Device(gateway.Port("BlackRock"));
        string imei = NewImei();
        device.Send(Frame(0x01, Bcd(imei), 1));
        Assert.Equal(Ack(0x01, 1), device.Receive(10));

        device.Send(Frame(0x22, Position(0, 60, true), 2, 0x79));
        var row = Db.WaitRows(@"SELECT m.""Latitude"", m.""Longitude"", m.""Speed"" FROM ""LocationReport"" l JOIN ""MainReport"" m ON m.""Report_ID"" = l.""ID""
            WHERE l.""Device_ID"" = @d ORDER BY l.""ID""", 1, 15000, ("d", DeviceId(imei, 50))).First();
        Assert.Equal(("14.600000", "121.000000", 60000.0), ((string)row["Latitude"], (string)row["Longitude"], (double)row["Speed"]));
    }
}
