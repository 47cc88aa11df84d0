/*
 * Runs a web API, hosted as a Windows service, that keeps configuration packages for each machine
 * serial and lets admin and agent clients list, upload, activate, download and queue deployment of
 * them. Options come from the "PrilaNix" configuration section, and the repository is initialised
 * before any request is served. A middleware checks an API key chosen by path prefix before
 * routing. Every endpoint then hands its work to the shared BackupRepository singleton.
 */
using System.Security.Cryptography;
using System.Text;
using PrilaNix.Contracts;
using PrilaNix.Server.Service;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService(options => options.ServiceName = "FENRATRA Backup Server");

var serverOptions = builder.Configuration.GetSection("PrilaNix").Get<ServerOptions>() ?? new ServerOptions();
// Environment variables in the configured path are expanded first, then the result is made
// absolute, so the log folder below is built from an absolute path.
serverOptions.DataDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(serverOptions.DataDirectory));
builder.Services.AddSingleton(serverOptions);
builder.Services.AddSingleton<BackupRepository>();
// This caps multipart bodies, and Kestrel's request bodies, at 536,870,912 bytes (512 MiB). Larger
// uploads fail while the form is being read.
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = 512L * 1024 * 1024);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 512L * 1024 * 1024);
builder.Logging.AddProvider(new FileLoggerProvider(Path.Combine(serverOptions.DataDirectory, "logs")));

var app = builder.Build();
var repository = app.Services.GetRequiredService<BackupRepository>();
// This is awaited before the middleware and routes are registered, so the first request finds the
// repository already initialised.
await repository.InitializeAsync();

app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    // Paths under /api/admin need AdminKey and paths under /api/agent need AgentKey. Any other
    // path, such as /health, gets null and passes without a check, and so does a prefix whose
    // configured key is null.
    var requiredKey = path.StartsWithSegments("/api/admin") ? serverOptions.AdminKey : path.StartsWithSegments("/api/agent") ? serverOptions.AgentKey : null;
    var headerName = path.StartsWithSegments("/api/admin") ? ApiHeaders.AdminKey : ApiHeaders.AgentKey;
    // A missing header, a header sent more than once (Count not 1) or a value that doesn't match
    // each yields 401. The pipeline stops there without calling next.
    if (requiredKey is not null && (!context.Request.Headers.TryGetValue(headerName, out var value) || !KeyMatches(value.Count == 1 ? value[0] : null, requiredKey)))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new ApiMessage("Invalid API key."));
        return;
    }
    await next(context);
});

app.MapGet("/health", () => Results.Ok(new { status = "ok", serverTimeUtc = DateTimeOffset.UtcNow }));

app.MapGet("/api/admin/machines", (CancellationToken ct) => repository.GetMachinesAsync(ct));
app.MapGet("/api/admin/machines/{serial}/configurations", (string serial, CancellationToken ct) => repository.GetConfigurationsAsync(serial, ct));

app.MapPost("/api/admin/machines/{serial}/configurations", async (string serial, HttpRequest request, CancellationToken ct) =>
{
    try
    {
        // Reading the form applies the 512 MiB multipart cap configured above. The length check
        // then rejects an empty "package" part as well as a missing one.
        var form = await request.ReadFormAsync(ct);
        var file = form.Files.GetFile("package");
        if (file is null || file.Length == 0)
            return Results.BadRequest(new ApiMessage("A package file is required."));
        // Missing "reason" or "source" fields fall back to "unspecified" and "unknown" rather than
        // null.
        var reason = form["reason"].FirstOrDefault() ?? "unspecified";
        var source = form["source"].FirstOrDefault() ?? "unknown";
        await using var stream = file.OpenReadStream();
        return Results.Ok(await repository.StoreAsync(serial, reason, source, stream, ct));
    }
    catch (InvalidDataException ex)
    {
        // Only InvalidDataException is turned into a 400 carrying its message; any other exception
        // propagates.
        return Results.BadRequest(new ApiMessage(ex.Message));
    }
});
// This is the same upload handling as the admin route, reached with the agent key instead.
app.MapPost("/api/agent/machines/{serial}/configurations", async (string serial, HttpRequest request, CancellationToken ct) =>
{
    try
    {
        var form = await request.ReadFormAsync(ct);
        var file = form.Files.GetFile("package");
        if (file is null || file.Length == 0)
            return Results.BadRequest(new ApiMessage("A package file is required."));
        var reason = form["reason"].FirstOrDefault() ?? "unspecified";
        var source = form["source"].FirstOrDefault() ?? "unknown";
        await using var stream = file.OpenReadStream();
        return Results.Ok(await repository.StoreAsync(serial, reason, source, stream, ct));
    }
    catch (InvalidDataException ex)
    {
        return Results.BadRequest(new ApiMessage(ex.Message));
    }
});

// ActivateAsync returning false maps to 404; true gives 204 with no body.
app.MapPost("/api/admin/machines/{serial}/configurations/{id}/activate", async (string serial, string id, CancellationToken ct) =>
    await repository.ActivateAsync(serial, id, ct) ? Results.NoContent() : Results.NotFound(new ApiMessage("Configuration not found.")));

app.MapGet("/api/agent/machines/{serial}/active", (string serial, CancellationToken ct) => repository.GetActiveAsync(serial, ct));

app.MapGet("/api/admin/machines/{serial}/configurations/{id}/package", async (string serial, string id, CancellationToken ct) =>
{
    var path = await repository.GetPackagePathAsync(serial, id, ct);
    // The stored path must be non-null and still exist on disk. For serial "A1" and id "7", the
    // download is named A1_7.zip.
    return path is not null && File.Exists(path)
        ? Results.File(path, "application/zip", $"{serial}_{id}.zip")
        : Results.NotFound(new ApiMessage("Package not found."));
});
app.MapGet("/api/agent/machines/{serial}/configurations/{id}/package", async (string serial, string id, CancellationToken ct) =>
{
    var path = await repository.GetPackagePathAsync(serial, id, ct);
    return path is not null && File.Exists(path)
        ? Results.File(path, "application/zip", $"{serial}_{id}.zip")
        : Results.NotFound(new ApiMessage("Package not found."));
});
// The heartbeat body is bound from the request JSON and always answered with 204.
app.MapPost("/api/agent/machines/{serial}/heartbeat", async (string serial, AgentHeartbeatRequest request, CancellationToken ct) =>
{
    await repository.HeartbeatAsync(serial, request, ct);
    return Results.NoContent();
});

app.MapPost("/api/admin/machines/{serial}/commands/deploy-active", async (string serial, CancellationToken ct) =>
{
    // An InvalidOperationException from queuing becomes a 400 with its message.
    try { return Results.Ok(await repository.EnqueueDeployAsync(serial, ct)); }
    catch (InvalidOperationException ex) { return Results.BadRequest(new ApiMessage(ex.Message)); }
});
app.MapGet("/api/agent/machines/{serial}/commands/next", async (string serial, CancellationToken ct) =>
{
    var command = await repository.GetNextCommandAsync(serial, ct);
    // When no command is pending, 204 is returned instead of a null JSON body.
    return command is null ? Results.NoContent() : Results.Ok(command);
});
// This route has no serial segment, so the command id alone identifies the command. A false result
// gives a 404 with no message body.
app.MapPost("/api/agent/commands/{id}/complete", async (string id, CompleteCommandRequest request, CancellationToken ct) =>
    await repository.CompleteCommandAsync(id, request, ct) ? Results.NoContent() : Results.NotFound());

app.Run();

// Both keys are hashed to 32-byte SHA-256 digests, so FixedTimeEquals always compares equal-length
// buffers whatever the key lengths. A null provided value returns false before any hashing.
static bool KeyMatches(string? provided, string expected) =>
    provided is not null &&
    CryptographicOperations.FixedTimeEquals(
        SHA256.HashData(Encoding.UTF8.GetBytes(provided)),
        SHA256.HashData(Encoding.UTF8.GetBytes(expected)));
