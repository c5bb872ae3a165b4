/*
 * Test harness that runs the built program as a child process against local PostgreSQL, Redis and
 * RabbitMQ. Gateway writes an appsettings.json into a fresh temp folder, enabling only the
 * families a test asks for, each on its own port. It then starts the program there and waits until
 * every listener accepts TCP. Device plays a tracker over one connection, Frames builds IMEIs and
 * checksums, Db reads and polls the database, TripCache edits a cached Redis entry and MqTap
 * collects what the program publishes. Parallel test runs are off for the assembly, and all
 * helpers use the same fixed local services.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Npgsql;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuariVan.Tests;

/// <summary>
/// The real program as a child process: its own working folder with its own appsettings.json (services on 127.0.0.1,
/// every Service*Enabled off unless the test sets it), started with `dotnet QuariVan.dll` and stopped on Dispose.
/// </summary>
public sealed class Gateway : IDisposable
{
    /// <summary>
    /// Matches the database settings that Start writes, so Db reads the same database the program
    /// writes to.
    /// </summary>
    public const string ConnectionString = "Host=127.0.0.1;Database=quarivan;Username=quarivan;Password=quarivan";
    /// <summary>
    /// Used both for the mq_exchangename setting and as MqTap's default, so a tap hears the
    /// program's messages.
    /// </summary>
    public const string Exchange = "quarivan.fleet";

    static readonly string[] Families =
    {
        "Tramigo", "ObdCTK", "ObdQLK", "ObdTKS", "ElraTraG0", "G501", "G500M", "C32", "FCTTM", "Jimi", "G900LS", "BlackRock", "Nemo"
    };

    readonly Process _process;
    readonly StringBuilder _output = new();
    public string Folder { get; }
    /// <summary>
    /// Holds the full merged settings written to appsettings.json; Port and HttpUrl read the chosen
    /// ports back from it.
    /// </summary>
    public Dictionary<string, object> Settings { get; }

    Gateway(string folder, Dictionary<string, object> settings)
    {
        Folder = folder;
        Settings = settings;
        // The program runs from the test output folder, with the temp folder that holds the
        // generated appsettings.json as its working directory.
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "QuariVan.dll"))
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _process = Process.Start(psi)!;
        // The handlers run on pool threads, so both streams append to one buffer under a lock, and
        // Output takes the same lock.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        // Reading starts only after the handlers are attached. Draining both pipes keeps the child
        // from blocking once a pipe buffer fills.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Starts the program with the given families enabled (each on a free port) and the given settings.</summary>
    public static Gateway Start(string[] families, Dictionary<string, object> settings = null)
    {
        var all = new Dictionary<string, object>
        {
            ["DbProvider"] = "npgsql", ["DbServerName"] = "127.0.0.1", ["DbName"] = "quarivan",
            ["DbUsername"] = "quarivan", ["DbPassword"] = "quarivan", ["DbPort"] = "5432",
            ["RedisHost"] = "127.0.0.1", ["RedisPort"] = "6379",
            ["mq_enabled"] = true, ["mq_hostname"] = "127.0.0.1", ["mq_port"] = "5672", ["mq_ssl"] = "false",
            ["mq_user"] = "guest", ["mq_pass"] = "guest", ["mq_vhost"] = "/", ["mq_exchangename"] = Exchange,
            ["mq_queuename"] = "quarivan.reports", ["mq_routingkey"] = "fleet.location",
            ["mq_routingkey_connection"] = "fleet.connection",
            ["AutoAddDevices"] = true, ["DefaultDeviceTimezone"] = "UTC", ["IngressBackend"] = "inline",
            ["LogSources"] = new[] { "logs" },
        };
        foreach (var family in families)
        {
            // The Http family uses the key ServiceHttpEnbled as spelled; any other family gets
            // Service{family}Enabled. For example, Jimi gives ServiceJimiEnabled, ListenIPJimi and
            // ListenPortJimi.
            var service = family switch { "Http" => "ServiceHttpEnbled", _ => $"Service{family}Enabled" };
            all[service] = true;
            if (family == "Http")
                all["BindHttpUrl"] = $"http://127.0.0.1:{FreePort()}/";
            else
            {
                all[$"ListenIP{family}"] = "127.0.0.1";
                all[$"ListenPort{family}"] = FreePort();
            }
        }
        // Caller settings are applied last, so they override both the defaults and the family
        // entries.
        foreach (var kv in settings ?? new()) all[kv.Key] = kv.Value;

        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quarivan-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), JsonConvert.SerializeObject(all, Formatting.Indented));
        var gateway = new Gateway(folder, all);
        // Start returns only once each family accepts a connection; otherwise it throws.
        gateway.WaitUntilListening(families);
        return gateway;
    }

    /// <summary>
    /// Throws KeyNotFoundException for a family that wasn't started, and also for Http.
    /// </summary>
    public int Port(string family) => Convert.ToInt32(Settings[$"ListenPort{family}"]);

    public string HttpUrl => (string)Settings["BindHttpUrl"];

    void WaitUntilListening(string[] families)
    {
        // A single 60-second deadline covers all families together, not each one.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        foreach (var family in families)
        {
            int port = family == "Http" ? new Uri(HttpUrl).Port : Port(family);
            while (true)
            {
                // Checked on every try, so a program that crashed fails at once with its output.
                if (_process.HasExited)
                    throw new Exception("The gateway stopped:\n" + Output);
                try
                {
                    using var probe = new TcpClient();
                    // A successful connect means the listener is up; the using statement closes
                    // the probe connection right after.
                    probe.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException)
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException($"{family} is not listening on {port}:\n" + Output);
                    Thread.Sleep(200);
                }
            }
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is released again before the program binds
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Stops the program as a service manager does (SIGTERM), so its hosted services run StopAsync.</summary>
    public void Stop()
    {
        // Sends SIGTERM through the kill command, so this needs a Unix-like system. If the program
        // is still running after 30 s, Dispose kills it.
        Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();
        _process.WaitForExit(30000);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. Errors such as the process exiting in between
        // are ignored, and so are failures to delete the folder.
        try { if (!_process.HasExited) { _process.Kill(true); _process.WaitForExit(10000); } } catch { }
        _process.Dispose();
        try { Directory.Delete(Folder, true); } catch { }
    }
}

/// <summary>Pieces that tests of several families build frames with.</summary>
public static class Frames
{
    /// <summary>
    /// Builds "86" plus a 13-digit number, always 15 digits in all, because the upper bound of
    /// NextInt64 is exclusive.
    /// </summary>
    public static string NewImei() => "86" + Random.Shared.NextInt64(1_000_000_000_000, 9_999_999_999_999);

    /// <summary>CRC-ITU (X.25) of the GT06-style protocols: reflected 0x1021 (0x8408), start 0xFFFF, result inverted.</summary>
    public static ushort CrcItu(IEnumerable<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            // Each byte is XORed into the low byte and then shifted out bit by bit, with 0x8408
            // XORed in whenever the bit shifted out is 1.
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
        }
        return (ushort)~crc;
    }
}

/// <summary>Plays a tracker: one TCP connection to a listener.</summary>
public sealed class Device : IDisposable
{
    readonly TcpClient _client = new();
    readonly NetworkStream _stream;

    public Device(int port)
    {
        _client.Connect(IPAddress.Loopback, port);
        _stream = _client.GetStream();
    }

    public void Send(byte[] data) => _stream.Write(data, 0, data.Length);

    public void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

    /// <summary>Reads until at least <paramref name="count"/> bytes came or the time is up; returns what came.</summary>
    public byte[] Receive(int count = 1, int timeoutMs = 10000)
    {
        var received = new List<byte>();
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        var buffer = new byte[4096];
        while (received.Count < count && DateTime.UtcNow < deadline)
        {
            // Set to the time left, but at least 1 ms, because a ReceiveTimeout of 0 means wait
            // forever.
            _client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
            // A read timeout surfaces as an IOException, which ends the loop; an empty array means
            // nothing came in time.
            try
            {
                // Read returns whatever is available, so the result can hold more bytes than
                // count.
                int n = _stream.Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the program closed the connection.
                if (n == 0) break;
                received.AddRange(buffer.Take(n));
            }
            catch (IOException) { break; }
        }
        return received.ToArray();
    }

    public string ReceiveText(int count = 1, int timeoutMs = 10000) => Encoding.ASCII.GetString(Receive(count, timeoutMs));

    public void Dispose() => _client.Dispose();
}

public static class Db
{
    /// <summary>
    /// Opens a fresh connection on every call, and the caller disposes it.
    /// </summary>
    public static NpgsqlConnection Open()
    {
        var connection = new NpgsqlConnection(Gateway.ConnectionString);
        connection.Open();
        return connection;
    }

    public static object Scalar(string sql, params (string, object)[] args)
    {
        using var connection = Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        var result = command.ExecuteScalar();
        return result is DBNull ? null : result;
    }

    public static List<Dictionary<string, object>> Rows(string sql, params (string, object)[] args)
    {
        using var connection = Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, object>();
            // Keys are column names, so a repeated name keeps the last column; database nulls
            // become null.
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Polls until the query gives rows, or the time is up.</summary>
    public static List<Dictionary<string, object>> WaitRows(string sql, int minCount = 1, int timeoutMs = 15000, params (string, object)[] args)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var rows = Rows(sql, args);
            if (rows.Count >= minCount || DateTime.UtcNow > deadline) return rows;
            Thread.Sleep(250);
        }
    }

    public static int Execute(string sql, params (string, object)[] args)
    {
        using var connection = Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        // Returns the number of rows affected.
        return command.ExecuteNonQuery();
    }
}

/// <summary>Quiet minutes for a trip check, played by ageing the receive time of the device's cached last moving report.</summary>
public static class TripCache
{
    /// <summary>
    /// Rewrites DateTime_Received in the cached JSON under last_moving_location_{deviceId} to the
    /// given number of minutes ago. Parse throws when the key is missing, so the program must have
    /// cached a moving report first. The plain set also drops any expiry the key had.
    /// </summary>
    public static void AgeLastMoving(int deviceId, int minutes)
    {
        using var redis = StackExchange.Redis.ConnectionMultiplexer.Connect("127.0.0.1:6379");
        string key = "last_moving_location_" + deviceId;
        var last = Newtonsoft.Json.Linq.JObject.Parse(redis.GetDatabase().StringGet(key));
        last["DateTime_Received"] = DateTime.UtcNow.AddMinutes(-minutes);
        redis.GetDatabase().StringSet(key, last.ToString(Formatting.None));
    }
}

/// <summary>A private queue bound to an exchange, collecting every message published there.</summary>
public sealed class MqTap : IDisposable
{
    readonly IConnection _connection;
    readonly IModel _channel;
    public ConcurrentQueue<(string RoutingKey, string Body)> Messages { get; } = new();

    /// <summary>
    /// The parameterless QueueDeclare gives a server-named, exclusive, auto-delete queue. A tap
    /// created after a message was published never sees that message.
    /// </summary>
    public MqTap(string exchange = Gateway.Exchange, string routingKey = "#")
    {
        _connection = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
        _channel = _connection.CreateModel();
        var queue = _channel.QueueDeclare().QueueName;
        // On a topic exchange the default routing key # matches every message.
        _channel.QueueBind(queue, exchange, routingKey);
        var consumer = new EventingBasicConsumer(_channel);
        consumer.Received += (_, e) => Messages.Enqueue((e.RoutingKey, Encoding.UTF8.GetString(e.Body.ToArray())));
        // With auto-ack, messages are acknowledged on delivery and kept only in Messages.
        _channel.BasicConsume(queue, true, consumer);
    }

    /// <summary>
    /// Each poll scans every message collected so far. Nothing is removed, so the same message
    /// matches again in later calls. On timeout it returns what matched, which can be fewer than
    /// count.
    /// </summary>
    public List<(string RoutingKey, string Body)> WaitFor(Func<(string RoutingKey, string Body), bool> match, int count = 1, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var found = Messages.Where(match).ToList();
            if (found.Count >= count || DateTime.UtcNow > deadline) return found;
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        // The channel closes before its connection, and closing the connection also deletes the
        // exclusive queue.
        _channel.Dispose();
        _connection.Dispose();
    }
}
