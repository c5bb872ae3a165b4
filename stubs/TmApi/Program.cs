// Stand-in for the TM API that a routing target's device membership is read from (QuariVan's
// TmApiDeviceSource), whose real server is an outside host. It answers every GET with the JSON
// array of the IMEIs listed one a line in a file that the test writes (read again on each
// request, so a test can change it), and with 401 when a user is given and the request's basic
// credentials are not that user's.
// Usage: TmApi <prefix, e.g. http://127.0.0.1:5089/> <imei file> [user password]
using System.Net;
using System.Text;
using System.Text.Json;

var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
string expectedAuth = args.Length > 3 ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3])) : null;
Console.WriteLine("TmApi stand-in listening on " + args[0]);

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerResponse response = context.Response;
    if (expectedAuth != null && context.Request.Headers["Authorization"] != expectedAuth)
    {
        response.StatusCode = 401;
    }
    else
    {
        string[] imeis = File.ReadAllLines(args[1]).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(imeis));
        response.ContentType = "application/json";
        response.OutputStream.Write(body, 0, body.Length);
    }
    response.Close();
}
