// Stand-in for CloudPrinter's cloud back end (the POS API), its report server and its
// check-notification WebSocket, none of which can be had here. State is in memory, loaded
// from a data file; each answer is computed from the request and that data.
// Usage: CloudServer DATA.json [http port, 5000] [reports folder, src]
// It also serves https://127.0.0.1:443 with the certificate that stubs/setup.sh makes.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

// Serves in-memory data from the JSON file named by the first argument, on a loopback HTTP port
// and on HTTPS port 443. Login hands out GUID tokens, and other POSTs without a known token get
// 401. Print-list rows and socket checks stay pending until their key column (CHECKID if
// POSVERSION ends in 3.2, else FISCOUNTER) matches a FISCOUNTER value sent to PRINTDONE. The
// socket resends the pending checks of the queried departments about every three seconds until the
// client closes it.
var data = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
var port = args.Length > 1 ? int.Parse(args[1]) : 5000;
var reports = args.Length > 2 ? args[2] : "src";
var tokens = new HashSet<string>();
var printed = new HashSet<string>();
var key = ((string)data["Tenancy"]["POSVERSION"] ?? "").EndsWith("3.2") ? "CHECKID" : "FISCOUNTER";

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port);
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(
        "/usr/local/share/ca-certificates/cloudprinter-stub.crt", "/etc/ssl/private/cloudprinter-stub.key")));
});
var app = builder.Build();
app.UseWebSockets();

bool IsPending(JsonNode row)
{
    lock (printed) return row[key] == null || !printed.Contains(row[key].ToString());
}
// A where value as the server compares it: true and false as 1 and 0.
string Flag(JsonNode value) => value is JsonValue v && v.TryGetValue(out bool b) ? (b ? "1" : "0") : value?.ToString();
async Task<JsonObject> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsObject();

app.MapPost("/Login", async (HttpRequest request) =>
{
    var body = await Body(request);
    var user = data["Users"].AsArray().FirstOrDefault(u => new[] { "Tenant", "Usercode", "Password" }.All(f => (string)u[f] == (string)body[f]));
    if (user == null) return Results.Json(new JsonObject { ["Success"] = false });
    var token = Guid.NewGuid().ToString();
    lock (tokens) tokens.Add(token);
    return Results.Json(new JsonObject { ["Success"] = true, ["LoginToken"] = token, ["TenantColumn"] = "HOTELID", ["Tenancy"] = data["Tenancy"].DeepClone() });
});

app.MapPost("/{action}/{name}", async (HttpRequest request, HttpResponse response, string action, string name) =>
{
    var body = await Body(request);
    lock (tokens) if (!tokens.Contains((string)body["LoginToken"])) return Results.StatusCode(401);
    if (action == "Select")
    {
        var columns = body["Select"].AsArray().Select(c => (string)c).ToList();
        var rows = data[name].AsArray()
            .Where(row => body["Where"].AsArray().All(w => Flag(row[(string)w["Column"]] ?? w["IsNull"]) == Flag(w["Value"])))
            .Select(row => (JsonNode)new JsonObject(row.AsObject().Where(p => columns.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))));
        return Results.Json(new JsonObject { ["ResultSets"] = new JsonArray(new JsonArray(rows.ToArray())) });
    }
    if (name == "SP_EASYPOS_PRINTLIST")
    {
        response.Headers["x-notifytime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        return Results.Json(new JsonArray(data["PrintList"].AsArray().Select(set => (JsonNode)new JsonArray(set.AsArray().Where(IsPending).Select(r => r.DeepClone()).ToArray())).ToArray()));
    }
    if (name == "SP_EASYPOS_PRINTDONE")
    {
        var id = body["Parameters"]["FISCOUNTER"].ToString();
        lock (printed) printed.Add(id);
        Console.WriteLine("PRINTDONE " + id);
        return Results.Json(new JsonArray());
    }
    return Results.NotFound();
});

app.MapGet("/Reports/{hotelid}/{file}", (string hotelid, string file) => Template(Path.Combine(reports, hotelid, file)));
app.MapGet("/Reports/{file}", (string file) => Template(Path.Combine(reports, file)));
IResult Template(string path) => File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/xml") : Results.NotFound();

app.Map("/check-notification", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var deps = context.Request.Query["deps"].Where(d => !string.IsNullOrEmpty(d)).ToHashSet();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var closed = socket.ReceiveAsync(new byte[4096], CancellationToken.None);
    while (socket.State == WebSocketState.Open && !closed.IsCompleted)
    {
        foreach (var check in data["PrintList"][0].AsArray().Where(c => IsPending(c) && deps.Contains(c["DEPID"]?.ToString())))
        {
            var details = data["PrintList"][1].AsArray().Where(d => d[key]?.ToString() == check[key]?.ToString()).Select(d => d.DeepClone()).ToArray();
            var req = (int?)check["DIRTY"] == 0
                ? new JsonObject { ["PRINTCHECK"] = true }
                : new JsonObject { ["PRINTCHECK"] = false, ["DATA"] = new JsonObject { ["DETAILS"] = new JsonArray(details) } };
            var message = Encoding.UTF8.GetBytes(new JsonObject { ["req"] = req }.ToJsonString());
            await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        await Task.WhenAny(closed, Task.Delay(3000));
    }
    return Results.Empty;
});

app.Run();
