// Stand-in for the ZoneEye central console (中控台): the server that receives each host's logs and
// settings report (ZoneEyeDataSync) and hands out the settings a host pulls. It is not in these files.
// Checks X-API-Key (setting ApiSettings:ApiKey, e.g. env ApiSettings__ApiKey); appends what it receives
// to <DataDir>/received/*.jsonl and serves <DataDir>/settings/<machine>.json to that machine
// (setting DataDir, default <temp>/ZoneEyeCentralConsole).
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string apiKey = app.Configuration["ApiSettings:ApiKey"];
if (string.IsNullOrEmpty(apiKey))
    throw new InvalidOperationException("Set the API key: --ApiSettings:ApiKey=... or env ApiSettings__ApiKey.");
string dataDir = Path.GetFullPath(app.Configuration["DataDir"] ?? Path.Combine(Path.GetTempPath(), "ZoneEyeCentralConsole"));
Console.WriteLine("Central console stand-in data folder: " + dataDir);
string[] uploads = { "windowslogs", "eventlogs", "disklogs", "comparelogs", "dbkeywordruns", "dbkeywordlogs",
    "actionlogs", "syslogs", "oseventlogs", "weblogruns", "webaccesslogs" };
var gate = new object();

app.Use(async (ctx, next) =>
{
    string path = ctx.Request.Path.Value ?? "";
    bool open = path.Equals("/api/DataReceive/health", StringComparison.OrdinalIgnoreCase);
    if (!open && ctx.Request.Headers["X-API-Key"] != apiKey)
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/api/DataReceive/health", () => Results.Ok(new { status = "ok" }));
app.MapGet("/api/DataReceive/auth-check", () => Results.Ok(new { success = true }));

app.MapPost("/api/DataReceive/{endpoint}", async (string endpoint, HttpRequest request) =>
{
    endpoint = endpoint.ToLowerInvariant();
    if (!uploads.Contains(endpoint)) return Results.NotFound();
    if (await JsonNode.ParseAsync(request.Body) is not JsonObject body || body["data"] is not JsonArray data)
        return Results.BadRequest(new { success = false, message = "body must be { apiKey, hostName, productSN, data: [...] }" });
    Keep(endpoint, body["hostName"]?.ToString(), body);
    return Results.Ok(new { success = true, received = data.Count });
});

app.MapPost("/api/HostSettings/{machine}/report", async (string machine, HttpRequest request) =>
{
    Keep("hostsettings-report", machine, await JsonNode.ParseAsync(request.Body));
    return Results.Ok(new { success = true });
});

app.MapGet("/api/HostSettings/{machine}", (string machine) =>
{
    string file = Path.Combine(dataDir, "settings", machine + ".json");
    if (!File.Exists(file)) return Results.NotFound(new { success = false });
    return Results.Ok(new { success = true, data = JsonNode.Parse(File.ReadAllText(file)) });
});

app.Run();

void Keep(string name, string host, JsonNode body)
{
    lock (gate)
    {
        string dir = Path.Combine(dataDir, "received");
        Directory.CreateDirectory(dir);
        var line = new JsonObject { ["receivedAt"] = DateTime.Now, ["host"] = host, ["body"] = body };
        File.AppendAllText(Path.Combine(dir, name + ".jsonl"), line.ToJsonString() + "\n");
    }
}
