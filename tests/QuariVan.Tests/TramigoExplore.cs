using System.Text;
using Newtonsoft.Json;
using Xunit;
namespace QuariVan.Tests;
public class TramigoExploreX
{
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
    static byte[] I32(int v) => BitConverter.GetBytes(v);
    static int Now() => (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static byte[] M2Mv2(int seq, int sender, params byte[][] reports)
    {
        var body = Cat(reports);
        return Cat(new byte[] { 0x02 }, U16(15 + body.Length), U16(0), U16(seq), I32(sender), I32(Now()), body);
    }
    static byte[] Basic(int stateFlags = 0x100) =>
        Cat(new byte[] { 0x00 }, U16(1), I32(0), U16(stateFlags), I32(1459951), I32(12098422), U16(42), U16(90),
            new byte[] { 20, 30, 90 }, U16(5), I32(0), U16(0), I32(0), I32(Now()), new byte[] { 0 });
    static byte[] Ext() => Cat(new byte[]{0x14}, U16(123), new byte[]{1,7,9,2,3,4,0x05,10,11,12}, U16(250), I32(4321), new byte[14]);
    static byte[] Trip() { int t=Now(); return Cat(new byte[]{0x04}, I32(t-3600), I32(0), U16(45), U16(100), I32(1459951), I32(12098422), I32(t-60), I32(0), U16(90), U16(200), I32(1460000), I32(12099000), I32(25000), U16(30), U16(80), I32(300), new byte[]{0}); }
    [Fact]
    public void Explore()
    {
        using var gateway = Gateway.Start(new[] { "Tramigo" });
        using var device = new Device(gateway.Port("Tramigo"));
        var sb = new StringBuilder();
        int seq = 1;
        foreach (var (name, frame) in new[]{("basic", (Func<int,byte[]>)(s=>M2Mv2(1,s,Basic()))), ("basic+ext", s=>M2Mv2(1,s,Basic(),Ext())), ("ext", s=>M2Mv2(1,s,Ext())), ("trip", s=>M2Mv2(1,s,Trip()))})
        {
            int sender = Random.Shared.Next(10_000_000, 99_999_999);
            device.Send(frame(sender));
            var ack = device.Receive(20);
            Thread.Sleep(500);
            sb.AppendLine($"== {name} sender {sender} ack {ack.Length}");
            foreach (var t in new[]{"MainReport","TripReport","InfoReport","extended_reports"})
            {
                var key = t=="extended_reports" ? "report_id" : "\"Report_ID\"";
                var rows = Db.Rows($"SELECT l.\"Type\", l.\"HeaderString\", x.* FROM \"LocationReport\" l JOIN \"Device\" d ON d.\"ID\"=l.\"Device_ID\" JOIN \"{t}\" x ON x.{key}=l.\"ID\" WHERE d.\"IMEI\"=@i", ("i", sender.ToString("D8")));
                foreach (var r in rows) sb.AppendLine(t + ": " + JsonConvert.SerializeObject(r));
            }
            sb.AppendLine(JsonConvert.SerializeObject(Db.Rows("SELECT l.* FROM \"LocationReport\" l JOIN \"Device\" d ON d.\"ID\"=l.\"Device_ID\" WHERE d.\"IMEI\"=@i", ("i", sender.ToString("D8")))));
        }
        File.WriteAllText("/tmp/ttramigo/dump.txt", sb.ToString() + "\n\n" + gateway.Output);
    }
}
