// Stand-in for the local Live Map web server that the plug-in reports to: serves its config and prints each position.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:8796/");
listener.Start();
Console.WriteLine("Live Map stand-in on http://127.0.0.1:8796/");
while (true) {
    var context = listener.GetContext(); var request = context.Request;
    int code = 200; string reply = "{}";
    if (request.Url!.AbsolutePath == "/api/config") reply = "{\"app\":\"scavland-live-map-v1\",\"token\":\"" + token + "\"}";
    else if (request.Url.AbsolutePath != "/api/position") code = 404;
    else if (request.Headers["X-Live-Map-Token"] != token) code = 403;
    else try {
        var json = JsonDocument.Parse(new StreamReader(request.InputStream).ReadToEnd()).RootElement;
        Console.WriteLine($"#{json.GetProperty("sequence")} {json.GetProperty("status")} \"{json.GetProperty("scene")}\" x={json.GetProperty("x")} y={json.GetProperty("y")}");
    } catch (Exception) { code = 400; } // not JSON, or not a position
    // The plug-in refuses a reply of 4096 chars or more.
    byte[] bytes = Encoding.UTF8.GetBytes(reply);
    context.Response.StatusCode = code; context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes); context.Response.Close();
}
