using System.Globalization;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;
using static QuariVan.Tests.Frames;

namespace QuariVan.Tests;

/// <summary>One gateway with the Queclink family ("ObdQLK"), devices auto-added, inline ingress.</summary>
public sealed class QueclinkGateway : IDisposable
{
    public Gateway Gateway { get; } = Gateway.Start(new[] { QueclinkTests.Family });
    public void Dispose() => Gateway.Dispose();
}

/// <summary>
/// The Queclink family (Q1, Q2, and C3 on it) through the running program: ASCII lines laid out field by field as the
/// report patterns read them; SACKs and stored values worked out here from those layouts.
/// </summary>
public class QueclinkTests : IClassFixture<QueclinkGateway>
{
    public const string Family = "ObdQLK";
    const string Gtcra = "AT+GTCRA=gv500,0,50,50,50,0,500,500,,,,,,FFFF$";
    const string Gteps = "AT+GTEPS=gv50m,2,250,450,,0,0,0,0,0,1,200,,,FFFF$";
    readonly Gateway _gateway;

    public QueclinkTests(QueclinkGateway fixture) => _gateway = fixture.Gateway;

    static string Stamp(double minutes = -5) => DateTime.UtcNow.AddMinutes(minutes).ToString("yyyyMMddHHmmss");
    static DateTime Time(string stamp) => DateTime.ParseExact(stamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
    static string Sack(string count) => $"+SACK:{count}$";

    // GTFRI, standard layout (VIN column empty, 30 commas): ... GNSS accuracy, speed km/h, azimuth, altitude, lon, lat, fix time ...
    static string Fri(string imei, string count, string fix, string send = null) =>
        $"+RESP:GTFRI,060100,{imei},,GV500,12500,10,1,1,42,90,25.0,-121.724290,37.364494,{fix},0302,0410,ab1f,FECE,00,1234.5,0012:30:00,,,,220100,2100,8.5,60,{send ?? fix},{count}$";

    static string Pna(string imei, string count, string send) => $"+RESP:GTPNA,060100,{imei},GV50M,{send},{count}$";

    // GTINF: motion, ICCID, CSQ RSSI, CSQ BER, external power supply, its voltage, -, backup battery voltage, charging, ...
    static string Inf(string imei, string voltage, string count, string send) =>
        $"+RESP:GTINF,060100,{imei},GV50M,21,89014103211118510720,28,0,1,{voltage},,3.90,0,1,,,{send},,,,,,+0000,0,{send},{count}$";

    static string Send(Device device, string line, int replyLength)
    {
        device.Send(line);
        return device.ReceiveText(replyLength);
    }

    static List<Dictionary<string, object>> Reports(string imei, string where, int min = 1) => Db.WaitRows(
        @"SELECT l.""Type"", l.""HeaderString"", l.""Generated_Utc"", m.""Latitude"", m.""Longitude"", m.""Speed"", m.""Info_Details"" AS main,
            i.""Info_Details"" AS info, e.data FROM ""LocationReport"" l JOIN ""Device"" d ON d.""ID"" = l.""Device_ID""
            LEFT JOIN ""MainReport"" m ON m.""Report_ID"" = l.""ID"" LEFT JOIN ""InfoReport"" i ON i.""Report_ID"" = l.""ID""
            LEFT JOIN extended_reports e ON e.report_id = l.""ID"" WHERE d.""IMEI"" = @i AND " + where + @" ORDER BY l.""ID""",
        min, 15000, ("i", imei));

    static int DeviceId(string imei) => (int)Db.Scalar("SELECT \"ID\" FROM \"Device\" WHERE \"IMEI\" = @i", ("i", imei));

    [Fact]
    public void Ingress_ReportIsSackedWithItsCount_HeartbeatGetsItsOwnSack()
    {
        using var device = new Device(_gateway.Port(Family));
        string imei = NewImei();

        // A GTBSI report (fresh IMEI): "+SACK:<count>$", and the unknown device is added as a Queclink device.
        Assert.Equal(Sack("0E45"), Send(device, $"+RESP:GTBSI,040502,{imei},A0BU,0,2,1,1,0,0,48,0,0.0,-121.724290,37.364494,20191009123954,0302,0410,ab1f,FECE,00,00000ba7,20191009193955,0E45$", 11));
        Assert.Equal(39, Db.Scalar("SELECT \"DeviceType\" FROM \"Device\" WHERE \"IMEI\" = @i", ("i", imei)));

        // A heartbeat gets "+SACK:GTHBD,<protocol version>,<count>$" and nothing more.
        device.Send($"+ACK:GTHBD,060100,{imei},GV50M,{Stamp()},0A21$");
        Assert.Equal("+SACK:GTHBD,060100,0A21$", device.ReceiveText(100, 1500));
    }

    [Fact]
    public void Ingress_SplitLineIsJoined_TwoLinesInOneReadAreBothHandled()
    {
        using var device = new Device(_gateway.Port(Family));
        string imei = NewImei(), fix1 = Stamp(-10);

        var first = Fri(imei, "1A01", fix1);
        device.Send(first[..40]);
        Assert.Empty(device.Receive(1, 700));
        Assert.Equal(Sack("1A01"), Send(device, first[40..], 11));
        var moving = Reports(imei, "l.\"Type\" = 12");
        Assert.Equal(Time(fix1), moving[0]["Generated_Utc"]);

        device.Send(Pna(imei, "1A02", Stamp()) + Fri(imei, "1A03", Stamp(-4)));
        Assert.Equal(Sack("1A02") + Sack("1A03"), device.ReceiveText(22));
        Assert.Equal(2, Reports(imei, "l.\"Type\" = 12", 2).Count);
        Assert.Single(Reports(imei, "l.\"HeaderString\" = 'Power On Report'"));
    }

    [Fact]
    public void Ingress_UnknownDeviceWithoutAutoAdd_GetsOnlyTheSack_AndCommandsAreSentWhenTheCodeSays()
    {
        using var gateway = Gateway.Start(new[] { Family }, new() { ["AutoAddDevices"] = false });
        using var device = new Device(gateway.Port(Family));

        string unknown = NewImei();
        device.Send(Fri(unknown, "2B01", Stamp()));
        Assert.Equal(Sack("2B01"), device.ReceiveText(100, 1500));
        Assert.Null(Db.Scalar("SELECT \"ID\" FROM \"Device\" WHERE \"IMEI\" = @i", ("i", unknown)));

        // The first part of a GTCRD line triggers AT+GTCRA before the rest has come; the joined line is then sacked.
        Assert.Equal(Gtcra, Send(device, $"+RESP:GTCRD,060100,{unknown},,GV500,1,0,2,1,", Gtcra.Length));
        Assert.Equal(Sack("2B02"), Send(device, $"00AA11BB,{Stamp()},2B02$", 11));

        // A known device of type 10: a GTINF without external power voltage gets AT+GTEPS after its SACK; one with it does not.
        string gv50m = NewImei();
        Db.Execute(@"INSERT INTO ""Device"" (""IMEI"", ""Name"", ""DeviceType"", ""Enabled"", ""DateTimeCreated"", ""DateTimeLastModified"")
            VALUES (@i, @i, 10, true, now(), now())", ("i", gv50m));
        Assert.Equal(Sack("2B03") + Gteps, Send(device, Inf(gv50m, "", "2B03", Stamp()), 11 + Gteps.Length));
        device.Send(Inf(gv50m, "12500", "2B04", Stamp()));
        Assert.Equal(Sack("2B04"), device.ReceiveText(100, 1500));
    }

    [Fact]
    public void Worker_StoresEachReportKindAsTheServiceDid_AndPublishesIt()
    {
        using var tap = new MqTap();
        using var device = new Device(_gateway.Port(Family));
        string imei = NewImei(), fix = Stamp(-10), send = Stamp();

        // GV50M GTFRI (26 commas): battery percentage and temperature instead of the OBD tail.
        Assert.Equal(Sack("3C01"), Send(device, $"+RESP:GTFRI,060100,{imei},GV50M,12500,10,1,1,42,90,25.0,-121.724290,37.364494,{fix},0302,0410,ab1f,FECE,00,1234.5,0012:30:00,80,0,,25,{send},3C01$", 11));
        // GTIGN: ignition off for 3700 s before it, hour meter 12 h 30 min.
        Assert.Equal(Sack("3C02"), Send(device, $"+RESP:GTIGN,060100,{imei},GV50M,3700,1,0,0,25.0,-121.724290,37.364494,{fix},0302,0410,ab1f,FECE,00,0012:30:00,1234.5,{send},3C02$", 11));
        // GTOBD, plain layout: VIN, connected, 12500 mV, PIDs, 2100 rpm, 42 km/h, 85 °C, 8.5 l, -, -, MIL on, 2 codes, throttle 35, load 40, fuel 60.
        Assert.Equal(Sack("3C03"), Send(device, $"+RESP:GTOBD,060100,{imei},,GV500,0,3FFFFF,1G1JC5444R7252367,1,12500,FFFFFFFF,2100,42,85,8.5,1000,0,1,2,01230456,35,40,60,6,{send},3C03$", 11));
        Assert.Equal(Sack("3C04"), Send(device, Inf(imei, "12500", "3C04", send), 11));
        // GTVER: software version hex 0A1B is stored as its bytes in decimal, two digits each.
        Assert.Equal(Sack("3C05"), Send(device, $"+RESP:GTVER,060100,{imei},GV50M,GV50M,0A1B,0102,{send},3C05$", 11));
        int id = DeviceId(imei);

        var fri = Reports(imei, "l.\"Type\" = 12").Single();
        Assert.Equal(Time(fix), fri["Generated_Utc"]);
        Assert.Equal(-121.72429, double.Parse((string)fri["Longitude"], CultureInfo.InvariantCulture), 4);
        Assert.Equal(37.364494, double.Parse((string)fri["Latitude"], CultureInfo.InvariantCulture), 4);
        Assert.Equal(42000d, (double)fri["Speed"]);
        Assert.Equal("Temperature: 25 °C", fri["main"]);
        var extended = JObject.Parse((string)fri["data"]);
        Assert.Equal(("0302", "80", "25", "1"), ((string)extended["MCC"], (string)extended["Battery"], (string)extended["Temperature"], (string)extended["GNSSAccuracy"]));
        Assert.StartsWith("Status: Battery: 80%", (string)Reports(imei, "i.\"Info_Details\" LIKE 'Status: Battery:%'").Single()["info"]);

        var ign = JObject.Parse((string)Reports(imei, "l.\"Type\" = 5").Single()["data"]);
        Assert.Equal("01:01", (string)ign["IgnOffPeriod"]);
        Assert.Equal(12.5m, decimal.Parse((string)ign["TotalEngineHour"], CultureInfo.InvariantCulture));

        var obd = Db.Rows("SELECT * FROM \"ObdDiagnostics\" WHERE device_id = @d", ("d", id)).Single();
        Assert.Equal(Time(send), obd["created_at"]);
        Assert.Equal(("1G1JC5444R7252367", 42, 42, 2100f, 85), ((string)obd["vin"], (int)obd["speed"], (int)obd["obd_vehicle_speed"], (float)obd["engine_speed"], (int)obd["coolant_temperature"]));
        Assert.Equal((12.5f, 35f, 40f, 60f, 8.5f), ((float)obd["control_module_voltage"], (float)obd["throttle_position"], (float)obd["calculated_load"], (float)obd["remaining_fuel_percentage"], (float)obd["fuel_consumption"]));
        Assert.Equal("[\"P0123\",\"P0456\"]", Db.Scalar("SELECT details FROM \"ObdDtc\" WHERE device_id = @d", ("d", id)));

        // GTINF: stamped with its send time; 3.90 V of 4.2 V is 93 %.
        var inf = Reports(imei, "l.\"HeaderString\" = 'Status' AND l.\"Type\" = 0 AND i.\"Info_Details\" LIKE 'Status: ICCID%'").Single();
        Assert.Equal(Time(send), inf["Generated_Utc"]);
        Assert.Equal("Status: ICCID: 89014103211118510720, CSQ RSSI: 28, CSQ BER: 0, External Power Supply: 1, External Power Voltage: 12500, Battery Voltage: 3.90, Battery: 93%, Charging: 0", inf["info"]);
        Assert.Equal("1027", Db.Scalar("SELECT \"Firmware\" FROM \"Device\" WHERE \"ID\" = @d", ("d", id)));

        // Published: every stored location report (GTFRI, its battery status, GTIGN, GTINF), the diagnostics and the codes.
        Assert.True(tap.WaitFor(m => m.RoutingKey == "fleet.location" && m.Body.Contains($"\"IMEI\":\"{imei}\""), 4).Count >= 4);
        Assert.Single(tap.WaitFor(m => m.RoutingKey == "obd_diagnostics" && m.Body.Contains($"\"deviceId\":{id},")));
        Assert.Single(tap.WaitFor(m => m.RoutingKey == "obd_dtc" && m.Body.Contains($"\"deviceId\":{id},")));
    }

    [Fact]
    public void Worker_Gl50bReport_IgnitionOff_AndAReportFromTheFuture()
    {
        using var device = new Device(_gateway.Port(Family));
        string imei = NewImei(), fix = Stamp(-10), send = Stamp();

        // GL50B layout (its own processor): -, report type, motion, -, battery 57 %, accuracy 4, 30 km/h, azimuth 90, ...
        Assert.Equal(Sack("4D01"), Send(device, $"+RESP:GTRTL,0210A0,{imei},GL50B,0,10,1,0,57,4,30,90,0,-95.427812,34.242567,{fix},0272,0001,ABCD,3952,2,,0,3,,,2,{send},4D01$", 11));
        var rtl = Reports(imei, "l.\"Type\" = 12").Single();
        Assert.Equal((-95.4278, 34.2426, 30000d), (Math.Round(double.Parse((string)rtl["Longitude"], CultureInfo.InvariantCulture), 4),
            Math.Round(double.Parse((string)rtl["Latitude"], CultureInfo.InvariantCulture), 4), (double)rtl["Speed"]));
        Assert.StartsWith("Status: Battery: 57%, CSQ RSSI: 3", (string)Reports(imei, "i.\"Info_Details\" IS NOT NULL").Single()["info"]);

        // GTIGF: ignition was on for 600 s.
        Assert.Equal(Sack("4D02"), Send(device, $"+RESP:GTIGF,060100,{imei},GV50M,600,1,0,0,25.0,-95.427812,34.242567,{fix},0272,0001,ABCD,3952,00,0012:30:00,1234.5,{send},4D02$", 11));
        Assert.Equal("00:10", (string)JObject.Parse((string)Reports(imei, "l.\"Type\" = 6").Single()["data"])["IgnOnPeriod"]);

        // Dated eight days ahead: sacked, not stored; the power-on report after it is.
        Assert.Equal(Sack("4D03"), Send(device, Fri(imei, "4D03", Stamp(8 * 24 * 60)), 11));
        Assert.Equal(Sack("4D04"), Send(device, Pna(imei, "4D04", send), 11));
        Assert.Single(Reports(imei, "l.\"HeaderString\" = 'Power On Report'"));
        Assert.Single(Reports(imei, "l.\"Type\" = 12"));
    }

    [Theory]
    [InlineData("channel")]
    [InlineData("rabbitmq")]
    public void IngressBackend_HandsTheFrameToTheWorker(string backend)
    {
        string key = "quarivan-test-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            using var gateway = Gateway.Start(new[] { Family }, new() { ["IngressBackend"] = backend, ["QueclinkQueueKey"] = key });
            using var device = new Device(gateway.Port(Family));
            string imei = NewImei(), fix = Stamp();
            Assert.Equal(Sack("5E01"), Send(device, Fri(imei, "5E01", fix), 11));
            Assert.Equal(Time(fix), Reports(imei, "l.\"Type\" = 12").Single()["Generated_Utc"]);
            if (backend != "rabbitmq") return;

            // Durable topic exchange; durable queue <key> dead-lettering into <exchange>.dlx, bound to the durable <key>.dlq.
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:15672/api/") };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("guest:guest"u8.ToArray()));
            JToken Get(string path) => JToken.Parse(http.GetStringAsync(path).Result);
            var exchange = Get("exchanges/%2F/tm_gateway_ingress");
            Assert.Equal(("topic", true), ((string)exchange["type"], (bool)exchange["durable"]));
            var queue = Get($"queues/%2F/{key}");
            Assert.Equal((true, "tm_gateway_ingress.dlx"), ((bool)queue["durable"], (string)queue["arguments"]["x-dead-letter-exchange"]));
            Assert.True((bool)Get($"queues/%2F/{key}.dlq")["durable"]);
            Assert.Equal(key, (string)Get($"bindings/%2F/e/tm_gateway_ingress.dlx/q/{key}.dlq").Single()["routing_key"]);
        }
        finally
        {
            if (backend == "rabbitmq")
            {
                using var connection = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
                using var channel = connection.CreateModel();
                channel.QueueDelete(key);
                channel.QueueDelete(key + ".dlq");
            }
        }
    }
}
