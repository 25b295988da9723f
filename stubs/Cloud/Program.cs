// A plain stand-in for the cloud server, which can't be had here. It answers the program's cloud
// download (GET /api/RowDaloc, shared/protocol.md section 3) on 127.0.0.1 from a JSON file of
// DeviceGroups records. Usage: Cloud <port> <user> <password> <records.json>
using System.Net;
using System.Text;
using System.Text.Json;

var records = JsonDocument.Parse(File.ReadAllText(args[3])).RootElement;
var auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"Cloud stand-in at http://127.0.0.1:{args[0]}/api/RowDaloc?");
while (true)
{
    var ctx = listener.GetContext();
    var q = ctx.Request.QueryString;
    if (ctx.Request.HttpMethod != "GET" || ctx.Request.Url.AbsolutePath != "/api/RowDaloc")
        ctx.Response.StatusCode = 404;
    else if (ctx.Request.Headers["Authorization"] != auth)
    {
        ctx.Response.StatusCode = 401;
        ctx.Response.AddHeader("WWW-Authenticate", "Basic");
    }
    else
    {
        // The serial is the record's Device_ID. "yyyy.MM.dd HH:mm:ss" texts sort like the times.
        string from = q["fd"] + " " + q["ft"], to = q["td"] + " " + q["tt"];
        var found = records.EnumerateArray().Where(r =>
        {
            var at = r.GetProperty("Date").GetString() + " " + r.GetProperty("Time").GetString();
            return r.GetProperty("Device_ID").ToString() == q["serial_num"]
                && string.CompareOrdinal(at, from) >= 0 && string.CompareOrdinal(at, to) <= 0;
        });
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(found));
    }
    ctx.Response.Close();
}
