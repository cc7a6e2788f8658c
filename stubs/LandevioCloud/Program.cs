// Stand-in for the Landevio cloud API, which cannot be had here. It serves only the routes that the
// agent's CloudClient calls. What it receives is stored as files under received/, and releases are
// read from releases/, both in the folder given with --data (default: beside this executable).
// The licence check always refuses: this stand-in holds no keys.
using System.Text.Json;
using Landevio.Shared.Models;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var folder = builder.Configuration["data"] ?? AppContext.BaseDirectory;
var received = Directory.CreateDirectory(Path.Combine(folder, "received")).FullName;
var releases = Path.Combine(folder, "releases");

string Store(HttpRequest request, string kind, object body)
{
    var tenant = request.Headers["X-Tenant-Id"].ToString();
    var file = Path.Combine(received, $"{(tenant == "" ? "none" : tenant)}-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}-{kind}.json");
    File.WriteAllText(file, JsonSerializer.Serialize(new { tenant, body }));
    return tenant;
}

app.MapGet("/api/health", () => Results.Ok());

app.MapPost("/api/sync/push", async (HttpRequest request) =>
{
    SyncPayload? payload;
    try { payload = await JsonSerializer.DeserializeAsync<SyncPayload>(request.Body); }
    catch (JsonException) { payload = null; }
    if (payload == null) return Results.BadRequest();

    var tenant = Store(request, "push", payload);
    app.Logger.LogInformation(
        "Push from {Tenant}: {Type}, {Products} products, {Sales} sales, {Customers} customers, {Staff} staff, {Expenses} expenses, {Returns} returns, {Wholesaler} wholesaler, {Unbarcoded} unbarcoded",
        tenant, payload.Type, payload.Products?.Count, payload.Sales?.Count, payload.Customers?.Count, payload.StaffPerformance?.Count,
        payload.Expenses?.Count, payload.Returns?.Count, payload.WholesalerTransactions?.Count, payload.UnbarcodedStock?.Count);
    return Results.Ok();
});

app.MapPost("/api/sync/error", async (HttpRequest request) =>
{
    var report = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
    app.Logger.LogWarning("Sync error from {Tenant}: {Report}", Store(request, "error", report), report);
    return Results.Ok();
});

app.MapPost("/api/auth/validate-license", () => Results.StatusCode(StatusCodes.Status403Forbidden));

// Releases are zips named LandevioAgent-<version>.zip; the newest version is offered.
string[] Versions() => Directory.Exists(releases)
    ? Directory.GetFiles(releases, "LandevioAgent-*.zip")
        .Select(f => Path.GetFileNameWithoutExtension(f)["LandevioAgent-".Length..])
        .OrderByDescending(v => Version.TryParse(v, out var parsed) ? parsed : new Version())
        .ToArray()
    : [];

app.MapGet("/api/agent/latest", (HttpRequest request) =>
{
    var versions = Versions();
    if (versions.Length == 0) return Results.NotFound();
    return Results.Ok(new
    {
        version = versions[0],
        downloadUrl = $"{request.Scheme}://{request.Host}/releases/LandevioAgent-{versions[0]}.zip",
        releaseNotes = (string?)null,
        minVersion = versions[^1]
    });
});

app.MapGet("/releases/{file}", (string file) =>
{
    var path = Path.Combine(releases, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
});

app.Run();
