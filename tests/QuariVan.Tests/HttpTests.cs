/*
 * Tests the gateway's HTTP admin API and its Loki log target by making the program write log lines
 * and then reading them back. A Queclink heartbeat sent over a Device connection registers a
 * device and makes the program log the received frame as hex. The tests then wait for that line to
 * reach a log file or the Loki listener. HttpGatewayFixture runs one gateway with the Http and
 * ObdQLK listeners for the API tests. The Loki test starts its own gateway, because LokiUrl must
 * be in the environment before Start.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuariVan.Tests;

/// <summary>One gateway (HTTP admin API with a secret + Queclink) shared by the C2 tests.</summary>
public sealed class HttpGatewayFixture : IDisposable
{
    /// <summary>
    /// Api appends this as the secret query parameter on every call; the 401 checks build their
    /// URLs without it.
    /// </summary>
    public const string Secret = "s3cr3t";
    /// <summary>
    /// The order of LogSources matters: /log?index=0 reads "logs", and "archive.zip" is the source
    /// the zip test writes.
    /// </summary>
    public Gateway Gateway { get; } = Gateway.Start(new[] { "Http", "ObdQLK" },
        new() { ["ServiceHttpSecret"] = Secret, ["LogSources"] = new[] { "logs", "archive.zip" } });
    public void Dispose() => Gateway.Dispose();
}

public class HttpTests : IClassFixture<HttpGatewayFixture>
{
    /// <summary>
    /// This is the local date in the same yyyy-MM-dd form used in the log file names and the date
    /// query parameter.
    /// </summary>
    static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
    readonly Gateway _gateway;

    public HttpTests(HttpGatewayFixture fixture) => _gateway = fixture.Gateway;

    /// <summary>
    /// A new client is made for each call. Status and body are returned whatever the status code,
    /// so the 401 and 404 answers can be asserted; passing the timeout makes the request throw
    /// instead.
    /// </summary>
    static async Task<(HttpStatusCode Status, string Body)> Get(string url, int timeoutMs = 10000)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        var response = await http.GetAsync(url);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The separator depends on the path: "/devlog?device_id=5" gets "&amp;secret=s3cr3t", while
    /// "/" gets "?secret=s3cr3t". TrimEnd avoids a double slash, since HttpUrl is also joined
    /// directly to "devlog" below.
    /// </summary>
    Task<(HttpStatusCode Status, string Body)> Api(string pathAndQuery) =>
        Get($"{_gateway.HttpUrl.TrimEnd('/')}{pathAndQuery}{(pathAndQuery.Contains('?') ? '&' : '?')}secret={HttpGatewayFixture.Secret}");

    /// <summary>
    /// The IMEI is the third comma field of this acknowledgement frame, and the frame ends with
    /// '$'.
    /// </summary>
    static string Heartbeat(string imei) => $"+ACK:GTHBD,450102,{imei},GL300,20250101000000,0A1F$";

    /// <summary>The program logs received frames as hex.</summary>
    static string Hex(string imei) => Convert.ToHexString(Encoding.ASCII.GetBytes(imei));

    /// <summary>Polls until <paramref name="condition"/> holds or the time is up.</summary>
    static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        // Polling runs every 200 ms. The condition is checked once more after the loop, so a late
        // success still returns true.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(200);
        return condition();
    }

    // C1: a key missing from appsettings.json is taken from the environment, and LokiUrl (given that way) keeps the
    // `loki` Network target, which posts the program's log lines to that URL.
    [Fact]
    public async Task Start_SettingFromEnvironment_LokiTargetPostsLogLines()
    {
        var bodies = new List<string>();
        int lokiPort = Gateway.FreePort();
        // Whatever the program posts to LokiUrl arrives here. Bodies are added under a lock
        // because this task and WaitUntil read and write the list from different threads.
        using var loki = new HttpListener();
        loki.Prefixes.Add($"http://127.0.0.1:{lokiPort}/");
        loki.Start();
        _ = Task.Run(async () =>
        {
            while (loki.IsListening)
            {
                var context = await loki.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream)) lock (bodies) bodies.Add(reader.ReadToEnd());
                context.Response.Close();
            }
        });

        // The variable is set only for this Start, and the finally clears it even if Start throws,
        // so later gateways do not inherit it.
        Environment.SetEnvironmentVariable("LokiUrl", $"http://127.0.0.1:{lokiPort}/");
        Gateway gateway;
        try { gateway = Gateway.Start(new[] { "ObdQLK" }); }
        finally { Environment.SetEnvironmentVariable("LokiUrl", null); }
        using (gateway)
        {
            // This shows the value reached the program from the environment and not from the
            // settings file.
            Assert.False(gateway.Settings.ContainsKey("LokiUrl"));
            // A random 15-digit IMEI keeps lines from other tests or devices from matching.
            string imei = Random.Shared.NextInt64(100000000000000, 999999999999999).ToString();
            using var device = new Device(gateway.Port("ObdQLK"));
            device.Send(Heartbeat(imei));
            Assert.True(WaitUntil(() => { lock (bodies) return bodies.Any(b => b.Contains(Hex(imei))); }), gateway.Output);
        }
    }

    // C2: a device's own log line, written by the program, is served by /devlog and described by /devlog/info;
    // `/` gives the changelog; without the right secret nothing is served.
    [Fact]
    public async Task DevLog_OfConnectedDevice_IsServedOnlyWithSecret()
    {
        string imei = Random.Shared.NextInt64(100000000000000, 999999999999999).ToString();
        using var device = new Device(_gateway.Port("ObdQLK"));
        device.Send(Heartbeat(imei));
        var id = Db.WaitRows("SELECT \"ID\" FROM \"Device\" WHERE \"IMEI\" = @i", args: ("i", imei)).Single()["ID"];
        string file = Path.Combine(_gateway.Folder, "logs", $"device_{id}_{Today}.log");
        // /devlog must return the file exactly, so the test first waits until the file holds this
        // device's line.
        Assert.True(WaitUntil(() => File.Exists(file) && File.ReadAllText(file).Contains(Hex(imei))), _gateway.Output);

        var log = await Api($"/devlog?device_id={id}&date={Today}");
        Assert.Equal(HttpStatusCode.OK, log.Status);
        Assert.Equal(File.ReadAllText(file), log.Body);
        var info = JObject.Parse((await Api($"/devlog/info?device_id={id}&date={Today}")).Body);
        Assert.Equal($"device_{id}_{Today}.log", (string)info["Name"]);
        Assert.Equal(new FileInfo(file).Length.ToString(), (string)info["Length"]);

        var index = JArray.Parse((await Api("/")).Body);
        Assert.Equal(7, index.Count);
        Assert.Equal("1.2.1", (string)index[0]["version"]);

        // A request with no secret or a wrong one is answered 401.
        string url = $"{_gateway.HttpUrl}devlog?device_id={id}&date={Today}";
        // A short timeout is used because the 401 answer is expected to come back straight away.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get(url, 2000)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get(url + "&secret=wrong", 2000)).Status);
    }

    // C2 branches: /log-sources lists LogSources; a device log found only inside a .zip source; the daily log by
    // source index (/log, /log/info); any other path is 404.
    [Fact]
    public async Task LogRoutes_ZipSourceDailyLogAndUnknownPath()
    {
        Assert.Equal(new[] { "logs", "archive.zip" }, JArray.Parse((await Api("/log-sources")).Body).ToObject<string[]>());

        int id = Random.Shared.Next(100000000, int.MaxValue);
        string zipped = $"archived line of {id}\n";
        string zipPath = Path.Combine(_gateway.Folder, "archive.zip");
        // Any archive left by an earlier run is removed, since ZipArchiveMode.Create writes a new
        // archive.
        File.Delete(zipPath);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry($"device_{id}_2020-01-02.log").Open()))
            writer.Write(zipped);
        Assert.Equal(zipped, (await Api($"/devlog?device_id={id}&date=2020-01-02")).Body);
        var zipInfo = JObject.Parse((await Api($"/devlog/info?device_id={id}&date=2020-01-02")).Body);
        Assert.Equal($"device_{id}_2020-01-02.log", (string)zipInfo["Name"]);
        // Length counts UTF-8 bytes: "archived line of 123456789\n" is 27 bytes.
        Assert.Equal(Encoding.UTF8.GetByteCount(zipped).ToString(), (string)zipInfo["Length"]);

        string daily = Path.Combine(_gateway.Folder, "logs", $"{Today}.log");
        Assert.True(WaitUntil(() => File.Exists(daily)), _gateway.Output);
        var log = await Api($"/log?date={Today}&index=0");
        Assert.Equal(HttpStatusCode.OK, log.Status);
        // The file must begin with the served body, because the daily log can keep growing after
        // the request is answered.
        Assert.StartsWith(log.Body, File.ReadAllText(daily));
        var info = JObject.Parse((await Api($"/log/info?date={Today}&index=0")).Body);
        Assert.Equal($"{Today}.log", (string)info["Name"]);
        Assert.Equal(".log", (string)info["Extension"]);

        var unknown = await Api("/nope");
        Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
        Assert.Equal("Not Found", unknown.Body);
    }
}
