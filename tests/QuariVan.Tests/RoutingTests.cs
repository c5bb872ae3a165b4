/*
 * Runs the gateway end to end against live PostgreSQL and RabbitMQ to check connection-status
 * events, ingress routing and the routing bridge. Each test starts gateway processes, sends G0
 * text frames from simulated devices, and reads what lands on the broker or in the database.
 * RoutingDb is a class fixture: one extra database is created before the tests, shared by all of
 * them and dropped after. Each test instance gets its own `_token`, which is appended to target
 * names so that no two tests share broker queues. `Routing` builds the flat settings, `WithQueues`
 * owns the channel and deletes the queues, and `Until` polls with a timeout.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using RabbitMQ.Client;
using Xunit;
using static QuariVan.Tests.Frames;

namespace QuariVan.Tests;

/// <summary>A second tm database (schema.sql loaded), the home of routing target "c" and of the bridge pod.</summary>
public sealed class RoutingDb : IDisposable
{
    /// <summary>
    /// The "N" format gives lowercase hex, so the name is a valid unquoted identifier. This matters
    /// because it is spliced straight into the CREATE and DROP statements.
    /// </summary>
    public string Name { get; } = "quarivan_rt_" + Guid.NewGuid().ToString("N")[..12];

    public RoutingDb()
    {
        // The database has to exist before its schema can be loaded. So the CREATE runs over a
        // connection to the quarivan database, and schema.sql then runs against the new one.
        RoutingTests.Sql("quarivan", $"CREATE DATABASE {Name} OWNER quarivan");
        RoutingTests.Sql(Name, File.ReadAllText(Path.Combine(RoutingTests.Repo(), "002_QuariVan", "schema.sql")));
    }

    /// <summary>
    /// Inserts a row with device type 15 and a UTC time zone. The new ID comes back as the scalar
    /// result of RETURNING and is cast to int.
    /// </summary>
    public int AddDevice(string imei, bool enabled) => (int)RoutingTests.Sql(Name,
        "INSERT INTO \"Device\"(\"IMEI\",\"DateTimeCreated\",\"DateTimeLastModified\",\"Enabled\",\"DeviceType\",\"TimeZone\") VALUES (@i, now(), now(), @e, 15, 'UTC') RETURNING \"ID\"",
        ("i", imei), ("e", enabled));

    /// <summary>
    /// WITH (FORCE) lets the drop succeed even while gateway processes still hold connections to
    /// the database.
    /// </summary>
    public void Dispose() => RoutingTests.Sql("quarivan", $"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
}

/// <summary>
/// C5 connection status, C6 ingress routing (IngressRouter, DeviceMembership, TmApiDeviceSource, RoutedIngressQueue)
/// and C7 the routing bridge (RoutingBridgeService, RoutingLink, RemoteOutboundPool), played with ElraTra G0 frames.
/// </summary>
public class RoutingTests : IClassFixture<RoutingDb>
{
    readonly RoutingDb _db;
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets a fresh eight-character
    /// token.
    /// </summary>
    readonly string _token = Guid.NewGuid().ToString("N")[..8];

    public RoutingTests(RoutingDb db) => _db = db;

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time. Two levels up from its
    /// folder is the repository root.
    /// </summary>
    public static string Repo([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>
    /// Opens a new connection per call by rewriting "Database=quarivan" in the gateway connection
    /// string. If that exact text is absent, the query goes to the original database. Statements
    /// without a result set return null.
    /// </summary>
    public static object Sql(string database, string sql, params (string, object)[] args)
    {
        using var connection = new NpgsqlConnection(Gateway.ConnectionString.Replace("Database=quarivan", "Database=" + database));
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }


    /// <summary>
    /// The frame is stamped with the current UTC time and date. All other fields are fixed.
    /// </summary>
    static string V1(string imei) =>
        $"*HQ,{imei},V1,{DateTime.UtcNow:HHmmss},A,2250.2345,N,11354.3456,E,010.5,090,{DateTime.UtcNow:ddMMyy},FFFFFBFF#";

    /// <summary>
    /// Checks every 250 ms until the condition holds or the deadline passes, then evaluates it once
    /// more for the result. Conditions with side effects therefore run many times, and Drain and
    /// the command loop rely on that.
    /// </summary>
    static bool Until(Func<bool> condition, int timeoutMs = 20000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(250);
        return condition();
    }

    /// <summary>IngressRouting settings as flat configuration keys; each target is (name, mode, extra keys).</summary>
    static Dictionary<string, object> Routing(Dictionary<string, object> settings, string local, bool bridge,
        params (string Name, string Mode, Dictionary<string, object> Extra)[] targets)
    {
        // Writes into the caller's dictionary and returns it, so any keys the test put in
        // beforehand are kept.
        settings["IngressBackend"] = "rabbitmq";
        settings["IngressRouting:LocalTarget"] = local;
        settings["IngressRouting:Bridge"] = bridge;
        // A one-second refresh lets membership changes show up well within the 20-second Until
        // timeout.
        settings["IngressRouting:MembershipRefreshSeconds"] = 1;
        for (int i = 0; i < targets.Length; i++)
        {
            settings[$"IngressRouting:Targets:{i}:Name"] = targets[i].Name;
            settings[$"IngressRouting:Targets:{i}:Mode"] = targets[i].Mode;
            // Fallback and All targets pass null for Extra, which is treated as no extra keys.
            foreach (var kv in targets[i].Extra ?? new()) settings[$"IngressRouting:Targets:{i}:{kv.Key}"] = kv.Value;
        }
        return settings;
    }

    Dictionary<string, object> DbTarget() => new()
    {
        ["DbServerName"] = "127.0.0.1", ["DbName"] = _db.Name, ["DbUsername"] = "quarivan", ["DbPassword"] = "quarivan", ["DbPort"] = "5432",
    };

    /// <summary>Runs the test body, then deletes the durable broker queues the pods declared for these targets.</summary>
    static void WithQueues(string[] targets, Action<IModel> body)
    {
        using var connection = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
        using var channel = connection.CreateModel();
        try { body(channel); }
        finally
        {
            // The deletion runs in finally, so queues are removed even when an assertion fails.
            // Every target has a main queue and a .dlq queue for each of the four kinds.
            foreach (var kind in new[] { "ElraTraG0", "RoutingConnection", "RoutingOutbound", "RoutingOutboundResult" })
                foreach (var target in targets)
                {
                    channel.QueueDelete($"{kind}.{target}");
                    channel.QueueDelete($"{kind}.{target}.dlq");
                }
        }
    }

    /// <summary>
    /// Returns the (event, deviceId) pairs of this IMEI's ConnectionStatus messages in arrival
    /// order.
    /// </summary>
    static List<(string Event, int DeviceId)> Events(MqTap tap, string imei) => tap.Messages
        .Select(m => JObject.Parse(m.Body)).Where(j => (string)j["model"] == "ConnectionStatus" && (string)j["data"]["imei"] == imei)
        .Select(j => ((string)j["data"]["event"], (int)j["deviceId"])).ToList();

    [Fact]
    public void ConnectionStatus_OneConnectedAndOneDisconnectedPerConnection_StopDisconnectsTheRest()
    {
        string left = NewImei(), stays = NewImei();
        using var tap = new MqTap(routingKey: "fleet.connection");
        using var gateway = Gateway.Start(new[] { "ElraTraG0" });
        using (var device = new Device(gateway.Port("ElraTraG0")))
        {
            device.Send($"*HQ,{left},V0#");
            // The echo is "*HQ," plus the IMEI plus ",V0#". For a 15-digit IMEI that is 8 + 15 =
            // 23 characters.
            Assert.StartsWith($"*HQ,{left},V0#", device.ReceiveText(8 + left.Length));
            device.Send(V1(left));
            device.Send(V1(left));
            // Two frames on one connection must still give exactly one message for this IMEI.
            Assert.Single(tap.WaitFor(m => m.Body.Contains(left)));
        }
        using var staying = new Device(gateway.Port("ElraTraG0"));
        staying.Send($"*HQ,{stays},HTBT#");
        // The heartbeat echo adds "*HQ," and ",HTBT#" to the IMEI, which is 10 characters.
        Assert.StartsWith($"*HQ,{stays},HTBT#", staying.ReceiveText(10 + stays.Length));
        tap.WaitFor(m => m.Body.Contains(left) && m.Body.Contains("disconnected"));
        tap.WaitFor(m => m.Body.Contains(stays));

        gateway.Stop();   // StopAsync publishes disconnect-all for the connection still open
        tap.WaitFor(m => m.Body.Contains(stays) && m.Body.Contains("disconnected"));
        // The pause lets any late or duplicate event arrive, so the exact-sequence check below can
        // catch it.
        Thread.Sleep(500);
        foreach (var imei in new[] { left, stays })
            Assert.Equal(new[] { "connected", "disconnected" }, Events(tap, imei).Select(e => e.Event));
    }

    [Fact]
    public void ConnectionStatus_DeviceThatSendsAndClosesAtOnce_GetsItsDisconnected()
    {
        string imei = NewImei();
        using var tap = new MqTap(routingKey: "fleet.connection");
        using var gateway = Gateway.Start(new[] { "ElraTraG0" });
        using (var device = new Device(gateway.Port("ElraTraG0")))
            device.Send(V1(imei));
        tap.WaitFor(m => m.Body.Contains(imei) && m.Body.Contains("disconnected"));
        Assert.Equal(new[] { "connected", "disconnected" }, Events(tap, imei).Select(e => e.Event));
    }

    [Fact]
    public void IngressRouting_QueuesEachFrameToTheTargetsOfItsModes()
    {
        string a = "a" + _token, b = "b" + _token, c = "c" + _token, d = "d" + _token;
        // Expected routing: `unknown` and `disabled` go only to Fallback and All, `inApi` to the
        // API target, and `inDb` to the database target.
        string unknown = NewImei(), inApi = NewImei(), inDb = NewImei(), disabled = NewImei();
        _db.AddDevice(inDb, true);
        _db.AddDevice(disabled, false);   // a disabled Device row is no member
        string imeiFile = Path.GetTempFileName();
        File.WriteAllText(imeiFile, inApi + "\n");
        int apiPort = Gateway.FreePort();
        // Arguments are the listen URL, the IMEI list file and the credentials the API target is
        // configured with.
        using var api = Process.Start(new ProcessStartInfo("dotnet", $"\"{TmApiDll()}\" http://127.0.0.1:{apiPort}/ \"{imeiFile}\" apiuser apipass") { RedirectStandardOutput = true })!;
        try
        {
            WithQueues(new[] { a, b, c, d }, channel =>
            {
                // The G0 worker is disabled so routed frames stay in their queues for Drain to
                // read.
                var settings = Routing(new() { ["ElraTraG0WorkerEnabled"] = false }, a, false,
                    (a, "Fallback", null),
                    (b, "DeviceExists", new() { ["ApiUrl"] = $"http://127.0.0.1:{apiPort}/devices", ["ApiUsername"] = "apiuser", ["ApiPassword"] = "apipass" }),
                    (c, "DeviceExists", DbTarget()),
                    (d, "All", null));
                using var gateway = Gateway.Start(new[] { "ElraTraG0" }, settings);
                // Frames are sent only after both DeviceExists targets have loaded their members.
                // Otherwise members would still fall through to Fallback.
                Assert.True(Until(() => gateway.Output.Contains($"loaded 1 device(s) for target {b}") && gateway.Output.Contains($"device(s) for target {c}")), gateway.Output);

                using var device = new Device(gateway.Port("ElraTraG0"));
                foreach (var imei in new[] { unknown, inApi, inDb, disabled }) device.Send(V1(imei));
                // Target d uses All mode and receives every frame, so waiting for d to hold 4
                // frames waits for the whole batch.
                var queued = Drain(channel, new[] { a, b, c, d }, d, 4);
                Assert.Equal(new[] { unknown, disabled }, queued[a]);
                Assert.Equal(new[] { inApi }, queued[b]);
                Assert.Equal(new[] { inDb }, queued[c]);
                Assert.Equal(new[] { unknown, inApi, inDb, disabled }, queued[d]);

                // The membership refresh reads the API again: a device it now lists goes there and no longer to Fallback.
                File.AppendAllText(imeiFile, unknown + "\n");
                // The refresh has now reread the file and lists two devices, including `unknown`.
                Assert.True(Until(() => gateway.Output.Contains($"loaded 2 device(s) for target {b}")), gateway.Output);
                device.Send(V1(unknown));
                queued = Drain(channel, new[] { a, b, c, d }, d, 1);
                Assert.Equal(new[] { unknown }, queued[b]);
                Assert.Equal(new[] { unknown }, queued[d]);
                // `unknown` now belongs to target b, so Fallback gets nothing. Target c is empty
                // because the device is not in its database.
                Assert.Empty(queued[a]);
                Assert.Empty(queued[c]);
            });
        }
        finally
        {
            // Killing the API process in finally keeps it from outliving a failed test.
            api.Kill();
            File.Delete(imeiFile);
        }

        // Casting the JToken to byte[] reads the base64 string that the JSON body holds in Data.
        // The bytes are then decoded as the ASCII frame text.
        static string FrameIn(BasicGetResult got) => Encoding.ASCII.GetString((byte[])JObject.Parse(Encoding.UTF8.GetString(got.Body.ToArray()))["Data"]);
        // The IMEI each queued frame carries, per target, in arrival order; waits until `last` holds `count` frames.
        List<string> ImeisIn(IModel channel, string queue)
        {
            var imeis = new List<string>();
            // Auto-acknowledged BasicGet removes each message it returns. The loop ends when the
            // queue is empty and the call yields null.
            for (BasicGetResult got; (got = channel.BasicGet($"ElraTraG0.{queue}", true)) != null;)
                imeis.Add(new[] { unknown, inApi, inDb, disabled }.Single(i => FrameIn(got).Contains(i)));
            return imeis;
        }
        Dictionary<string, List<string>> Drain(IModel channel, string[] queues, string last, int count)
        {
            var result = queues.ToDictionary(q => q, _ => new List<string>());
            // Every poll drains all queues into `result`, so nothing fetched is lost between
            // polls.
            Until(() => { foreach (var q in queues) result[q].AddRange(ImeisIn(channel, q)); return result[last].Count >= count; });
            // The final sweep after the pause catches frames that reached other queues late, as
            // well as any unexpected extras.
            Thread.Sleep(500);
            foreach (var q in queues) result[q].AddRange(ImeisIn(channel, q));
            return result;
        }
    }

    [Fact]
    public void RoutingBridge_MirrorsConnections_RelaysAPendingCommand_WritesTheResultBack()
    {
        string a = "a" + _token, c = "c" + _token, imei = NewImei();
        int deviceId = _db.AddDevice(imei, true);
        // The pending command row is inserted before either pod starts, so the bridge finds it
        // when the connection is mirrored.
        int msgId = (int)Sql(_db.Name, "INSERT INTO \"OutboundSMS\"(\"Destination\",\"MessageText\",\"Priority\",\"Status\",\"DateCreated\") VALUES (@d, 'STUP,1,2', 1, 0, @t) RETURNING \"Msg_ID\"",
            ("d", imei), ("t", DateTime.UtcNow));
        using var tap = new MqTap();
        WithQueues(new[] { a, c }, _ =>
        {
            // The bridge pod serves target c from the second database and runs the G0 worker only.
            var bridgeSettings = Routing(new() { ["DbName"] = _db.Name, ["ServiceElraTraG0Enabled"] = true, ["ElraTraG0IngressEnabled"] = false }, c, true,
                (a, "Fallback", null), (c, "DeviceExists", DbTarget()));
            // The bridge pod opens no device ports. It serves target c and takes part only through
            // the broker.
            using var bridge = Gateway.Start(Array.Empty<string>(), bridgeSettings);
            Assert.True(Until(() => bridge.Output.Contains($"Routing bridge started for target {c}")), bridge.Output);
            // The ingress pod publishes nothing on the fleet exchange, so every event seen comes from the bridge.
            var ingressSettings = Routing(new() { ["mq_enabled"] = false }, a, false, (a, "Fallback", null), (c, "DeviceExists", DbTarget()));
            using var ingress = Gateway.Start(new[] { "ElraTraG0" }, ingressSettings);
            Assert.True(Until(() => ingress.Output.Contains($"device(s) for target {c}")), ingress.Output);

            using var device = new Device(ingress.Port("ElraTraG0"));
            device.Send(V1(imei));
            string command = $"*HQ,{imei},STUP,1,2#", received = "";
            // A relayed command waits in the ingress pod's pool until the device's next frame.
            Until(() => { device.Send($"*HQ,{imei},HTBT#"); received += device.ReceiveText(1, 1000); return received.Contains(command); });
            Assert.Contains(command, received);
            // The bridge writes the result back to the row: status 4 and a DateSent value.
            Assert.True(Until(() => Sql(_db.Name, "SELECT \"Status\" = 4 AND \"DateSent\" IS NOT NULL FROM \"OutboundSMS\" WHERE \"Msg_ID\" = @m", ("m", msgId)) is true));
            Assert.NotEmpty(tap.WaitFor(m => m.Body.Contains("\"OutboundCommand\"") && (int)JObject.Parse(m.Body)["outboundCommandId"] == msgId));

            ingress.Stop();   // the ingress pod's disconnect-all reaches the bridge, which mirrors it
            Assert.Single(tap.WaitFor(m => m.Body.Contains(imei) && m.Body.Contains("disconnected")));
            bridge.Stop();    // and the bridge's own disconnect-all finds nothing left to announce
            Thread.Sleep(500);
            // Both events carry the Device ID from the fixture database, which shows they were
            // produced by the bridge.
            Assert.Equal(new[] { ("connected", deviceId), ("disconnected", deviceId) }, Events(tap, imei));
        });
    }

    [Fact]
    public void RoutingBridge_RelayedCommand_IsSentOnceAcrossAReconnect()
    {
        string a = "a" + _token, c = "c" + _token, imei = NewImei();
        _db.AddDevice(imei, true);
        Sql(_db.Name, "INSERT INTO \"OutboundSMS\"(\"Destination\",\"MessageText\",\"Priority\",\"Status\",\"DateCreated\") VALUES (@d, 'TIMER,55', 1, 0, @t)",
            ("d", imei), ("t", DateTime.UtcNow));
        using var tap = new MqTap(routingKey: "fleet.connection");
        WithQueues(new[] { a, c }, _ =>
        {
            using var bridge = Gateway.Start(Array.Empty<string>(), Routing(new() { ["DbName"] = _db.Name }, c, true, (a, "Fallback", null), (c, "DeviceExists", DbTarget())));
            Assert.True(Until(() => bridge.Output.Contains($"Routing bridge started for target {c}")), bridge.Output);
            using var ingress = Gateway.Start(new[] { "ElraTraG0" }, Routing(new() { ["mq_enabled"] = false }, a, false, (a, "Fallback", null), (c, "DeviceExists", DbTarget())));
            Assert.True(Until(() => ingress.Output.Contains($"device(s) for target {c}")), ingress.Output);

            // The command relayed on connect is staged on the ingress pod when the device drops.
            using (var first = new Device(ingress.Port("ElraTraG0")))
            {
                first.Send(V1(imei));
                Assert.NotEmpty(tap.WaitFor(m => m.Body.Contains(imei)));
                // The pause gives the relay time to deliver the command to the ingress pod before
                // the connection closes.
                Thread.Sleep(1000);
            }
            // Sent after the reconnected device's first frame; the relay of the new connection does not send it again.
            using var device = new Device(ingress.Port("ElraTraG0"));
            string received = "";
            // One position frame and then seven heartbeats, collecting replies after each, so a
            // second copy of the command would have several chances to appear.
            for (int i = 0; i < 8; i++)
            {
                device.Send(i == 0 ? V1(imei) : $"*HQ,{imei},HTBT#");
                received += device.ReceiveText(1000, 500);
            }
            // Splitting on the command text leaves one piece after the first for each occurrence,
            // so Single means it was sent exactly once.
            Assert.Single(received.Split($"*HQ,{imei},TIMER,55#").Skip(1));
        });
    }

    /// <summary>The TM API stand-in, built once beside the tests.</summary>
    static string TmApiDll()
    {
        // The build runs only when the DLL is missing, so later runs reuse it. The path follows
        // the artifacts layout under the test output folder.
        string artifacts = Path.Combine(AppContext.BaseDirectory, "tmapi"), dll = Path.Combine(artifacts, "bin", "TmApi", "debug", "TmApi.dll");
        if (!File.Exists(dll))
        {
            using var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{Path.Combine(Repo(), "stubs", "TmApi")}\" --artifacts-path \"{artifacts}\"") { RedirectStandardOutput = true })!;
            // Reading the redirected output to the end before WaitForExit keeps the build from
            // blocking on a full pipe.
            build.StandardOutput.ReadToEnd();
            build.WaitForExit();
        }
        return dll;
    }
}
