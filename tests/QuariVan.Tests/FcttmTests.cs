using System.Globalization;
using System.Text;
using Xunit;

namespace QuariVan.Tests;

/// <summary>
/// F1 FCTTM, F2 TF firmware OTA and N1 Nemo through the running program, one gateway for the class (both ports, a
/// firmware file for each device type). Frames are built from the TFP layout; acks and commands are computed here from it.
/// </summary>
public class FcttmTests : IClassFixture<FcttmTests.Fixture>
{
    // 100 bytes, one 128-byte YModem block; byte 12 from the end is no firmware tail, so the whole file is sent.
    static readonly byte[] Image = Enumerable.Range(0, 100).Select(i => (byte)(i == 88 ? 0xFF : i * 7)).ToArray();

    public sealed class Fixture : IDisposable
    {
        readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fcttm-fw-" + Guid.NewGuid().ToString("N"))).FullName;
        public Gateway Gateway { get; }

        public Fixture()
        {
            foreach (var name in new[] { "FCT.fw", "T25.fw" }) File.WriteAllBytes(Path.Combine(_folder, name), Image);
            Gateway = Gateway.Start(new[] { "FCTTM", "Nemo" }, new()
            {
                ["FwFileFCTTM"] = Path.Combine(_folder, "FCT.fw"), ["FwFileT25"] = Path.Combine(_folder, "T25.fw"),
                ["FCTTMDuplicateWindowSeconds"] = 2, ["OutboundPollIntervalSeconds"] = 1,
                ["NemoPortSwitchEnabled"] = true, ["NemoAidLocationEnabled"] = true,
            });
        }

        public void Dispose()
        {
            Gateway.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    readonly Gateway _gw;
    public FcttmTests(Fixture fixture) => _gw = fixture.Gateway;

    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
    static byte[] U32(uint v) => BitConverter.GetBytes(v);

    // Sender id: 20 bits beside the sequence (6 digits) and 32 bits (9 digits); the IMEI is both, zero-padded.
    record Sender(int High, int Low)
    {
        public string Imei => $"{High:D6}{Low:D9}";
    }

    static Sender NewSender() => new(Random.Shared.Next(100_000, 1_000_000), Random.Shared.Next(0, 1_000_000_000));

    // Nibble checksum in the last byte: every high nibble doubled with its digits summed, every low nibble before the last,
    // and the checksum brings the total to 0 modulo 16.
    static byte[] Sealed(byte[] packet)
    {
        int sum = packet.Select((b, i) => (b >> 4) * 2 / 16 + (b >> 4) * 2 % 16 + (i < packet.Length - 1 ? b & 15 : 0)).Sum();
        packet[^1] = (byte)((16 - sum % 16) % 16);
        return packet;
    }

    // Device frame: 10 | length (LE, whole frame) | sequence << 20 | sender high | sender low | messages | checksum.
    static byte[] Frame(int seq, Sender s, params byte[][] messages)
    {
        var body = Cat(messages);
        return Sealed(Cat(new byte[] { 0x10 }, U16(12 + body.Length), U32((uint)seq << 20 | (uint)s.High), U32((uint)s.Low), body, new byte[1]));
    }

    // Server packet: 10 | length (payload + 3) | payload | checksum; an ack carries 00 | sequence << 4, a command 10 | length | text.
    static byte[] Server(params byte[][] payload) => Sealed(Cat(new byte[] { 0x10, (byte)(Cat(payload).Length + 3) }, Cat(payload), new byte[1]));
    static byte[] Ack(int seq) => Server(new byte[] { 0 }, U16(seq << 4));
    static byte[] Command(string text) => Server(new byte[] { 0x10, (byte)text.Length }, Encoding.ASCII.GetBytes(text));

    const double Lat = 24.30993, Lon = 54.02419;

    // Time word, a minute ago: bit 31 set in odd years, seconds of the year in bits 6-30, bits 2-5 per message, time and fix valid.
    static byte[] Time(int bits2to5)
    {
        var t = DateTime.UtcNow.AddMinutes(-1);
        return U32((uint)(t.Year % 2) << 31 | (uint)(t - new DateTime(t.Year, 1, 1)).TotalSeconds << 6 | (uint)bits2to5 << 2 | 3);
    }

    // Latitude in 1e-5 degrees from bit 7, longitude from bit 6; the low bits below them belong to the message.
    static byte[] Position(double lat, double lon, int latLow = 0, int lonLow = 0) =>
        Cat(U32((uint)Math.Round(lat * 1e5) << 7 | (uint)latLow), U32((uint)Math.Round(lon * 1e5) << 6 | (uint)lonLow));

    // A message of the common layout: type in the high nibble, time word, position, then its own tail.
    static byte[] Message(int type, int bits2to5, int latLow = 0, int lonLow = 0, params byte[][] tail) =>
        Cat(new[] { (byte)(type << 4) }, Time(bits2to5), Position(Lat, Lon, latLow, lonLow), Cat(tail));

    // Location with ignition (low nibble 1), speed 0.
    static byte[] Location() => Cat(new byte[] { 0x21 }, Time(0), Position(Lat, Lon));

    // IO: the changed pin in bits 2-5; pins 1-4 in the longitude's low nibble, pin 9 (power) at bit 4 of the latitude word.
    static byte[] Io(int changed, int pins1to4, bool power = false, double lat = Lat, double lon = Lon) =>
        Cat(new byte[] { 0x40 }, Time(changed), Position(lat, lon, power ? 0x10 : 0, pins1to4));

    // Status: GSM 5 << 3 | 3 = 43 (time word, latitude bits 4-6), GPS 3 << 3 | 2 = 26 (latitude bits 0-3, longitude bits 3-5), battery 80.
    static byte[] Status() => Message(3, 5, 3 << 4 | 3, 2 << 3, new byte[] { 80 });

    static byte[] Extended(params byte[] data) => Cat(new byte[] { 0x70, (byte)data.Length }, data);
    static byte[] Console(string text) => Cat(new byte[] { 0x10, (byte)text.Length }, Encoding.ASCII.GetBytes(text));

    // Sends one frame of the messages and expects exactly its ack back.
    static void Acked(Device device, Sender s, int seq, params byte[][] messages)
    {
        device.Send(Frame(seq, s, messages));
        Assert.Equal(Ack(seq), device.Receive(6));
    }

    static int DeviceId(string imei) => (int)Db.Scalar(@"SELECT ""ID"" FROM ""Device"" WHERE ""IMEI"" = @i", ("i", imei));

    static int AddDevice(string imei, int type) => (int)Db.Scalar(@"INSERT INTO ""Device"" (""IMEI"", ""Name"", ""DeviceType"", ""Enabled"", ""DateTimeCreated"", ""DateTimeLastModified"")
        VALUES (@i, @i, @t, true, now(), now()) RETURNING ""ID""", ("i", imei), ("t", type));

    // Each stored report as "type header info details", in order.
    static List<string> Reports(int deviceId, int count) =>
        Db.WaitRows(@"SELECT l.""Type"", l.""HeaderString"", i.""Info_Details"" FROM ""LocationReport"" l LEFT JOIN ""InfoReport"" i ON i.""Report_ID"" = l.""ID""
            WHERE l.""Device_ID"" = @d ORDER BY l.""ID""", count, 15000, ("d", deviceId)).Select(r => $"{r["Type"]} {r["HeaderString"]} {r["Info_Details"]}".Trim()).ToList();

    [Fact]
    public void Fcttm_EveryMessageType_IsAckedStoredAsMappedAndPublished()
    {
        using var tap = new MqTap();
        using var device = new Device(_gw.Port("FCTTM"));
        var s = NewSender();
        byte[][] messages =
        {
            Location(), Status(), Io(1, 1), Message(5, 2), Message(6, 1, 0, 0, new byte[] { 1, 2, 3, 4 }), Message(8, 1),
            // 1-Wire: length counted from byte 2, event 2, one ROM id of family 0x28 with no value.
            Cat(new byte[] { 0x90, 20 }, Time(2), Position(Lat, Lon), new byte[] { 0x28, 1, 2, 3, 4, 5, 6, 7 }),
            Message(10, 3, 20, 7),
            // Accessory: 15 bytes and the data length from the longitude's low 6 bits.
            Message(11, 0, 20, 9, U16(5), new byte[] { 1, 2, 3, 4, 5, 6, 0x05, 0x10, 0x20 }),
            Console("hello"), Extended(5, 6, 7), Extended(Cat(new byte[] { 1 }, Location())),
        };
        for (int i = 0; i < messages.Length; i++) Acked(device, s, i + 1, messages[i]);

        var row = Db.Rows(@"SELECT ""ID"", ""DeviceType"", protocol FROM ""Device"" WHERE ""IMEI"" = @i", ("i", s.Imei)).Single();
        Assert.Equal((19, "tmgfctv1"), ((int)row["DeviceType"], (string)row["protocol"]));
        var expected = new[]
        {
            "13", "0 Status GPS: 26%, GSM: 43%, Battery: 80%, 24.30993, 54.02419", "5 Ignition On (Input1)", "3 Motion Alarm", "13",
            "17 Harsh Acceleration", "40 Temperature High Alarm", "13", "0 Analog Input", "13", "0 Accessory", "0 Console Data: hello",
            "0 Extended Message Data: 050607", "13",
        };
        Assert.Equal(expected, Reports((int)row["ID"], expected.Length));
        Assert.Equal(expected.Length, tap.WaitFor(m => m.RoutingKey == "fleet.location" && m.Body.Contains($"\"IMEI\":\"{s.Imei}\""), expected.Length).Count);
    }

    [Fact]
    public void Fcttm_RepeatedSequence_ReackedNotStoredAgain_UnlessOtherBytesOrTheWindowPassed()
    {
        using var device = new Device(_gw.Port("FCTTM"));
        var s = NewSender();
        var location = Frame(7, s, Location());
        var gsensor = Frame(8, s, Message(5, 2));
        foreach (var frame in new[] { location, location, Frame(7, s, Message(8, 1)), gsensor, gsensor })
        {
            device.Send(frame);
            Assert.Equal(frame == gsensor ? Ack(8) : Ack(7), device.Receive(6));
        }
        // FCTTMDuplicateWindowSeconds is 2: later the same bytes are new again.
        Thread.Sleep(2500);
        device.Send(gsensor);
        Assert.Equal(Ack(8), device.Receive(6));
        Assert.Equal(new[] { "13", "17 Harsh Acceleration", "3 Motion Alarm", "3 Motion Alarm" }, Reports(DeviceId(s.Imei), 4));
    }

    [Fact]
    public void Fcttm_Frame_MessagesReadInOrderUntilAnUnknownOrCutOne_ABadChecksumIsStillAcked()
    {
        using var device = new Device(_gw.Port("FCTTM"));
        var s = NewSender();
        // A console version reply, a location, then type 12, which no reader knows: the two before it are stored.
        Acked(device, s, 1, Console("FW version: 2.1.5"), Location(), new byte[] { 0xC0, 1, 2, 3 });
        // A location, then a status cut to 6 bytes, and a checksum off by one: acked, the location stored.
        var frame = Frame(2, s, Location(), Status()[..6]);
        frame[^1] ^= 1;
        device.Send(frame);
        Assert.Equal(Ack(2), device.Receive(6));
        Assert.Equal(new[] { "0 Version Data: FW version: 2.1.5", "13", "13" }, Reports(DeviceId(s.Imei), 3));
    }

    [Fact]
    public void Fcttm_Io_TypeByPinAndIgnitionSource_AlarmWithoutFixKept_PowerCut()
    {
        using var device = new Device(_gw.Port("FCTTM"));
        var a = NewSender();
        byte[][] messages = { Io(1, 1), Io(1, 0), Io(3, 4, lat: 0, lon: 0), Io(2, 2, lat: 0, lon: 0), Io(9, 0, power: true), Io(9, 0), Message(5, 1) };
        for (int i = 0; i < messages.Length; i++) Acked(device, a, i + 1, messages[i]);
        int idA = DeviceId(a.Imei);
        Assert.Equal(new[]
        {
            "5 Ignition On (Input1)", "6 Ignition Off (Input1)", "22 Input On (Input3)", "9 SOS pressed", "22 Power On", "23 Power Off",
            "66 PowerCut detected", "7 Motion Threshold On",
        }, Reports(idA, 8));
        // With no fix an input report is stored flagged deleted, the SOS alarm kept without coordinates.
        Assert.Equal(new[] { "22 True 0", "9" }, Db.Rows(@"SELECT l.""Type"", l.""DeleteFlag"", m.""Latitude"" FROM ""LocationReport"" l
            JOIN ""MainReport"" m ON m.""Report_ID"" = l.""ID"" WHERE l.""Device_ID"" = @d AND l.""Type"" IN (9, 22) ORDER BY l.""ID"" LIMIT 2", ("d", idA))
            .Select(r => $"{r["Type"]} {r["DeleteFlag"]} {r["Latitude"]}".Trim()));

        // Ignition from the shock sensor: input 1 is a plain input, the g-sensor's motion events are the ignition.
        var b = NewSender();
        int idB = AddDevice(b.Imei, 19);
        Db.Execute(@"INSERT INTO control_center (device_id, ignition) VALUES (@d, '{""source"": ""shock_sensor""}')", ("d", idB));
        using var other = new Device(_gw.Port("FCTTM"));
        Acked(other, b, 1, Io(1, 1));
        Acked(other, b, 2, Message(5, 1));
        Acked(other, b, 3, Message(5, 0));
        Assert.Equal(new[] { "22 Input On (Input1)", "5 Ignition On (Shock Sensor)", "6 Ignition Off (Shock Sensor)" }, Reports(idB, 3));
    }

    [Fact]
    public void Fcttm_PendingCommand_FollowsAnAckAsTheCommandFrameOnce_MarkedSentAndPublished()
    {
        using var tap = new MqTap();
        using var device = new Device(_gw.Port("FCTTM"));
        var s = NewSender();
        int msgId = (int)Db.Scalar(@"INSERT INTO ""OutboundSMS"" (""Destination"", ""MessageText"", ""Priority"", ""Status"", ""RetryNo"", ""DateCreated"")
            VALUES (@d, 'REBOOT', 0, 0, 0, @t) RETURNING ""Msg_ID""", ("d", s.Imei), ("t", DateTime.UtcNow));
        var command = Command("REBOOT");
        // The pool reloads every second; the command follows the ack of the first frame after that.
        var got = Array.Empty<byte>();
        for (int seq = 1; seq < 8 && got.Length <= 6; seq++)
        {
            device.Send(Frame(seq, s, Location()));
            got = device.Receive(6 + command.Length, 1500);
            Assert.Equal(Ack(seq), got.Take(6));
        }
        Assert.Equal(command, got.Skip(6));
        Assert.Single(Db.WaitRows(@"SELECT 1 FROM ""OutboundSMS"" WHERE ""Msg_ID"" = @m AND ""Status"" = 4 AND ""DateSent"" IS NOT NULL", 1, 5000, ("m", msgId)));
        Assert.Single(tap.WaitFor(m => m.Body.Contains("\"model\":\"OutboundCommand\"") && m.Body.Contains($"\"outboundCommandId\":{msgId},")));
        device.Send(Frame(9, s, Location()));
        Assert.Equal(Ack(9), device.Receive(100, 1500));
    }

    // YModem block: SOH | n | ~n | 128 bytes | CRC-16 (polynomial 1021, start 0) big-endian.
    static byte[] Block(int n, byte[] data)
    {
        var payload = data.Concat(new byte[128 - data.Length]).ToArray();
        int crc = payload.Aggregate(0, (c, b) => Enumerable.Range(0, 8).Aggregate(c ^ b << 8, (x, _) => (x & 0x8000) != 0 ? (x << 1 ^ 0x1021) & 0xFFFF : x << 1 & 0xFFFF));
        return Cat(new[] { (byte)1, (byte)n, (byte)~n }, payload, new[] { (byte)(crc >> 8), (byte)crc });
    }

    // The sender starts on its own task while the ack is written, so the ack and the first block come in either order.
    static void AssertAckAndBlock(byte[] ack, byte[] block, byte[] got) =>
        Assert.True(got.SequenceEqual(Cat(ack, block)) || got.SequenceEqual(Cat(block, ack)), Convert.ToHexString(got));

    [Fact]
    public void FwOta_ExtendedRequest_SendsTheTypesFileBlockByBlock_NoAcksMeanwhile_IndexSteers_ThenFinished()
    {
        var a = NewSender();
        var b = NewSender();
        AddDevice(b.Imei, 33); // TM710: the T25 file
        using var devA = new Device(_gw.Port("FCTTM"));
        using var devB = new Device(_gw.Port("FCTTM"));
        // FW-OTA report: extended, 5 bytes starting with 0, message type 0 (request to begin downloading).
        var request = Extended(0, 0, 0x05, 0x21, 0);
        var detailsA = Block(0, Encoding.ASCII.GetBytes($"FCT.fw\0{Image.Length}"));
        devA.Send(Frame(1, a, request));
        AssertAckAndBlock(Ack(1), detailsA, devA.Receive(6 + 133));
        devB.Send(Frame(1, b, request));
        AssertAckAndBlock(Ack(1), Block(0, Encoding.ASCII.GetBytes($"T25.fw\0{Image.Length}")), devB.Receive(6 + 133));

        // B's index byte 3 is past its last packet: nothing more is sent to it, and after the pause its frames are acked again.
        devB.Send(new byte[] { 3 });
        // A frame in OTA mode is neither acked nor stored; the last byte read is the index, here 1, the block due next.
        devA.Send(Cat(Frame(2, a, Location()), new byte[] { 1 }));
        Assert.Equal(Block(1, Image), devA.Receive(133, 6000));
        Thread.Sleep(500);
        devB.Send(Frame(2, b, Location()));
        Assert.Equal(Ack(2), devB.Receive(200, 1500));

        Assert.Equal(new byte[] { 4 }, devA.Receive(1, 6000));
        Thread.Sleep(4500);
        devA.Send(Frame(3, a, Location()));
        Assert.Equal(Ack(3), devA.Receive(200, 1500));
        foreach (var sender in new[] { a, b })
            Assert.Equal(new[] { "0 Extended Message Fw Ota", "13" }, Reports(DeviceId(sender.Imei), 2));

        // A second request on the same connection: its index steers the new transfer, 3 ends it, and A is acked again.
        devA.Send(Frame(4, a, request));
        AssertAckAndBlock(Ack(4), detailsA, devA.Receive(6 + 133));
        devA.Send(new byte[] { 3 });
        Thread.Sleep(4500);
        devA.Send(Frame(5, a, Location()));
        Assert.Equal(Ack(5), devA.Receive(200, 1500));
    }

    [Fact]
    public void FwOta_DownloadFinishedReport_IsAcked_NoFirmwareSent()
    {
        using var device = new Device(_gw.Port("FCTTM"));
        // FW-OTA report of message type 1, "Download of firmware finished with success".
        device.Send(Frame(1, NewSender(), Extended(0, 1, 0x05, 0x21, 0)));
        Assert.Equal(Ack(1), device.Receive(200, 1500));
    }

    // Sends the frame and reads through its ack; returns the text of each command packet before the ack, each checked to be its command frame.
    static List<string> CommandsBeforeAck(Device device, int seq, byte[] frame)
    {
        device.Send(frame);
        var got = new List<byte>();
        while (!got.TakeLast(6).SequenceEqual(Ack(seq)))
        {
            var more = device.Receive(1, 5000);
            if (more.Length == 0) break;
            got.AddRange(more);
        }
        Assert.Equal(Ack(seq), got.TakeLast(6));
        var texts = new List<string>();
        for (int i = 0; i < got.Count - 6; i += got[i + 1])
        {
            texts.Add(Encoding.ASCII.GetString(got.ToArray(), i + 4, got[i + 3]));
            Assert.Equal(Command(texts[^1]), got.Skip(i).Take(got[i + 1]));
        }
        return texts;
    }

    static double AgeSeconds(string text, string format) => (DateTime.UtcNow - DateTime.ParseExact(text, format, CultureInfo.InvariantCulture)).TotalSeconds;

    [Fact]
    public void Nemo_PowerOn_SendsTimeAtimAndAcooOnceAPositionIsCached_RecordsEach_StoresAidReport_PublishesPoweredOn()
    {
        using var tap = new MqTap();
        using var device = new Device(_gw.Port("Nemo"));
        var s = NewSender();
        // Input 1 on with no position cached yet: TIME and ATIM, then the ack.
        var first = CommandsBeforeAck(device, 1, Frame(1, s, Io(1, 1)));
        Acked(device, s, 2, Location());
        var second = CommandsBeforeAck(device, 3, Frame(3, s, Io(1, 1)));

        Assert.Equal(2, first.Count);
        Assert.Equal(3, second.Count);
        foreach (var texts in new[] { first, second })
        {
            Assert.InRange(AgeSeconds(texts[0], "'TIME,'yyyy,M,d,H,m,s"), -1, 30);
            Assert.InRange(AgeSeconds(texts[1], "'ATIM,'yyyy,M,d,H,m,s',0'"), -1, 30);
        }
        Assert.Equal("ACOO,2430993,5402419,0", second[2]);
        var sms = Db.Rows(@"SELECT ""Title"", ""MessageText"", ""Status"", ""Sender"", ""Priority"" FROM ""OutboundSMS"" WHERE ""Destination"" = @d ORDER BY ""Msg_ID""", ("d", s.Imei));
        Assert.Equal(first.Concat(second).Select(t => $"{t[..4]} {t} 4 #NemoConnector# 9"),
            sms.Select(r => $"{r["Title"]} {r["MessageText"]} {r["Status"]} {r["Sender"]} {r["Priority"]}"));

        int id = (int)Db.Scalar(@"SELECT ""ID"" FROM ""Device"" WHERE ""IMEI"" = @i AND ""DeviceType"" = 38", ("i", s.Imei));
        Assert.Equal(new[] { "80 Location aid request", "13", "80 Location aid request" }, Reports(id, 3));
        Assert.Equal(2, tap.WaitFor(m => m.RoutingKey == "fleet.connection" && m.Body.Contains($"\"deviceId\":{id},") && m.Body.Contains("\"event\":\"powered_on\""), 2).Count);
    }

    [Fact]
    public void Nemo_TypeOnTheFcttmPort_GetsThePortCommandAfterTheAck_OncePerDay_Recorded()
    {
        var s = NewSender();
        AddDevice(s.Imei, 24);
        using var device = new Device(_gw.Port("FCTTM"));
        string text = $"PORT,{_gw.Port("Nemo")}>SAVE";
        device.Send(Frame(1, s, Location()));
        Assert.Equal(Cat(Ack(1), Command(text)), device.Receive(6 + Command(text).Length));
        // The switch is stamped in the cache only after the command was sent: wait for the stamp.
        using (var redis = StackExchange.Redis.ConnectionMultiplexer.Connect("127.0.0.1:6379"))
            for (var deadline = DateTime.UtcNow.AddSeconds(10); !redis.GetDatabase().KeyExists("TIMESTAMP_nemo_port_switch:" + s.Imei) && DateTime.UtcNow < deadline;)
                Thread.Sleep(50);
        device.Send(Frame(2, s, Location()));
        Assert.Equal(Ack(2), device.Receive(100, 1500));
        Assert.Equal($"#FCTTMConnector# {text} 4", Db.Rows(@"SELECT ""Sender"", ""MessageText"", ""Status"" FROM ""OutboundSMS"" WHERE ""Destination"" = @d", ("d", s.Imei))
            .Select(r => $"{r["Sender"]} {r["MessageText"]} {r["Status"]}").Single());
    }
}
