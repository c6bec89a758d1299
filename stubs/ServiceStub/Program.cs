// Stand-in for NeonTrail's licence and update service, for running the program and its jobs on a
// machine without the real service. It refuses every licence call and holds no key: it makes or
// signs no token. The newest version comes from its settings:
//   dotnet run --project stubs/ServiceStub -- --urls http://127.0.0.1:5080 --LatestVersion 1.4.0 --DownloadUrl https://example.com/download
// (or the LatestVersion and DownloadUrl environment variables).

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/api/trial/status", () => Results.Json(new { enabled = false }));
app.MapPost("/api/trial/start", () => Results.Json(new { status = "unavailable" }));
foreach (var path in new[] { "activate", "validate", "recover", "deactivate" })
{
    app.MapPost("/api/" + path, () => Results.StatusCode(StatusCodes.Status403Forbidden));
}
app.MapPost("/api/site-event", () => Results.NoContent());

app.MapGet("/api/updates/latest", (IConfiguration settings) =>
    settings["LatestVersion"] is { Length: > 0 } version
        ? Results.Json(new { version, url = settings["DownloadUrl"] })
        : Results.NotFound());

app.Run();
