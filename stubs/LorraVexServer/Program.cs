// Stand-in for the LorraVex content server, which can't be had here: it serves only the calls that
// src/Services/ApiClient.cs makes, answers them from screens.json and prints every call it receives.
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var root = builder.Environment.ContentRootPath;
var linked = new HashSet<string>();

JsonObject Data() => JsonNode.Parse(File.ReadAllText(Path.Combine(root, "screens.json"))) as JsonObject ?? [];
string Text(JsonObject body, string key) => body[key]?.ToString() ?? "";
JsonObject? Screen(string code) => Data()["screens"]?[code] as JsonObject;

int ItemCount(JsonObject screen)
{
    var count = (screen["allFiles"] as JsonArray)?.Count ?? 0;
    foreach (var key in new[] { "1", "2" }) count += (screen["sections"]?[key]?["allFiles"] as JsonArray)?.Count ?? 0;
    return count;
}

app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    var body = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
    context.Request.Body.Position = 0;
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Response.StatusCode} {body}");
});
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(root, "files")),
    RequestPath = "/files",
    ServeUnknownFileTypes = true,
});

app.MapGet("/view-screen/{code}", (string code) =>
{
    if (!linked.Contains(code) || Screen(code) is not { } screen) return new JsonObject { ["showQrCode"] = true };
    screen["showQrCode"] = false;
    return screen;
});

app.MapPost("/verify-screen", (JsonObject body) => Screen(Text(body, "code")) is null
    ? new JsonObject { ["success"] = false, ["message"] = "Screen code not found." }
    : new JsonObject { ["success"] = true, ["message"] = "Screen code verified." });

app.MapPost("/existing-screen", (JsonObject body) =>
{
    var code = Text(body, "code");
    if (Screen(code) is null) return new JsonObject { ["success"] = false, ["message"] = "Screen code not found." };
    linked.Add(code);
    return new JsonObject { ["success"] = true, ["message"] = "Screen linked." };
});

foreach (var path in new[] { "/screen-active", "/screen-inactive", "/screen-app-info" })
{
    app.MapPost(path, () => new JsonObject { ["success"] = true });
}

app.MapPost("/update-bulk-stats", (JsonObject body) => new JsonObject { ["success"] = true, ["received"] = (body["impressions"] as JsonArray)?.Count ?? 0 });
app.MapPost("/update-stats", () => new JsonObject { ["success"] = true, ["received"] = 1 });
app.MapPost("/question-answer/{code}", () => new JsonObject { ["success"] = true });

app.MapPost("/check-content/{code}", (string code) => new JsonObject
{
    ["code"] = code,
    ["count"] = Screen(code) is { } screen ? ItemCount(screen) : 0,
});

app.MapPost("/news-data", (JsonObject body) => new JsonObject
{
    ["region"] = Text(body, "region"),
    ["news"] = Data()["news"]?[Text(body, "region")]?.DeepClone() ?? new JsonArray(),
});

app.Run();
