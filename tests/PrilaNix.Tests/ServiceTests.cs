/*
 * Integration tests that run the service over a new temporary data folder. Each test gets a fresh
 * factory in the constructor, and Dispose deletes the folder. Helpers build clients that send one
 * key header, and they upload zips containing a generated manifest. The tests cover key checks,
 * uploads, activation, download, heartbeats, the command queue, logging, restart persistence, the
 * API client and refused requests.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using PrilaNix.Contracts;
using PrilaNix.Core;

namespace PrilaNix.Tests;

/// <summary>
/// Runs the service's Program.cs over a temporary DataDirectory, with the shipped keys: in memory,
/// except where a test puts it on Kestrel.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    private const string AdminKey = "CHANGE-THIS-ADMIN-KEY";
    private const string AgentKey = "CHANGE-THIS-AGENT-KEY";
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("prilanix-").FullName;
    /// <summary>
    /// The field is not readonly because the restart test replaces the factory over the same
    /// folder.
    /// </summary>
    private WebApplicationFactory<Program> _factory;

    public ServiceTests() => _factory = StartService();

    public void Dispose()
    {
        _factory.Dispose();
        Directory.Delete(_dataDirectory, true);
    }

    [Fact]
    public async Task KeysGuardTheirOwnSideAndHealthNeedsNone()
    {
        // Health answers without a key. Admin routes refuse a missing key, a wrong key and the
        // agent key, and agent routes refuse the admin key.
        Assert.Equal(HttpStatusCode.OK, (await _factory.CreateClient().GetAsync("health")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("api/admin/machines")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(ApiHeaders.AdminKey, "wrong").GetAsync("api/admin/machines")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(ApiHeaders.AgentKey, AgentKey).GetAsync("api/admin/machines")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(ApiHeaders.AdminKey, AdminKey).GetAsync("api/agent/machines/SN-1/active")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Admin().GetAsync("api/admin/machines")).StatusCode);
    }

    [Fact]
    public async Task UploadsByAdminAndAgentAppearInTheLists()
    {
        // On Kestrel, whose own body limit applies, with packages above its 30 MB default.
        _factory.UseKestrel(0);
        // 40 << 20 is 41,943,040 bytes of padding per package, stored without compression, so each
        // upload is larger than that.
        var older = await StoreAsync("SN-1", admin: true, day: 1, padding: 40 << 20);
        var newer = await StoreAsync("SN-1", admin: false, day: 2, padding: 40 << 20);

        // Both uploads use SN-1, so there is one machine, named "PLC-SN-1" from the manifest.
        var machine = Assert.Single(await Admin().GetFromJsonAsync<List<MachineSummary>>("api/admin/machines") ?? []);
        Assert.Equal(("SN-1", "PLC-SN-1"), (machine.SerialNumber, machine.MachineName));
        var configurations = await Admin().GetFromJsonAsync<List<ConfigurationSummary>>("api/admin/machines/SN-1/configurations");
        // Day 2 gives the later manifest CreatedUtc, so the newer upload is listed first.
        Assert.Equal([newer.Id, older.Id], configurations!.Select(c => c.Id));
        // The values come from the upload response. Source is the form's "agent", the hash is
        // "hash-" plus the day, and IsActive is false because it is never stored as true.
        Assert.Equal(("agent", "hash-2", false), (newer.Source, newer.ContentHash, newer.IsActive));
    }

    [Fact]
    public async Task ActivatedConfigurationIsTheAgentsAndDownloadsUnchanged()
    {
        var package = Package("SN-1", 1);
        // UploadAsync is called directly so the exact bytes are kept for the download comparison
        // below.
        var stored = await (await UploadAsync(Agent(), "agent", "SN-1", package)).Content.ReadFromJsonAsync<ConfigurationSummary>();

        Assert.Equal(HttpStatusCode.NoContent, (await Admin().PostAsync($"api/admin/machines/SN-1/configurations/{stored!.Id}/activate", null)).StatusCode);

        var active = await Agent().GetFromJsonAsync<ActiveConfigurationResponse>("api/agent/machines/SN-1/active");
        Assert.Equal((stored.Id, "hash-1"), (active!.ConfigurationId, active.ContentHash));
        Assert.True((await Admin().GetFromJsonAsync<List<ConfigurationSummary>>("api/admin/machines/SN-1/configurations"))![0].IsActive);
        // The downloaded package must match the uploaded bytes exactly.
        Assert.Equal(package, await Agent().GetByteArrayAsync($"api/agent/machines/SN-1/configurations/{stored.Id}/package"));
    }

    [Fact]
    public async Task HeartbeatShowsInTheMachineList()
    {
        var heartbeat = new AgentHeartbeatRequest("PLC-7", "2.1", "hash-7", "OK", "");
        Assert.Equal(HttpStatusCode.NoContent, (await Agent().PostAsJsonAsync("api/agent/machines/SN-7/heartbeat", heartbeat)).StatusCode);

        var machine = Assert.Single(await Admin().GetFromJsonAsync<List<MachineSummary>>("api/admin/machines") ?? []);
        Assert.Equal(("SN-7", "PLC-7", "2.1", "hash-7", "OK"), (machine.SerialNumber, machine.MachineName, machine.AgentVersion, machine.LocalContentHash, machine.Status));
        Assert.NotNull(machine.LastSeenUtc);
    }

    [Fact]
    public async Task DeployCommandIsFetchedOnceAndCompleted()
    {
        var stored = await StoreAsync("SN-1");
        await Admin().PostAsync($"api/admin/machines/SN-1/configurations/{stored.Id}/activate", null);
        var queued = await (await Admin().PostAsync("api/admin/machines/SN-1/commands/deploy-active", null)).Content.ReadFromJsonAsync<AgentCommand>();

        var next = await Agent().GetFromJsonAsync<AgentCommand>("api/agent/machines/SN-1/commands/next");
        Assert.Equal((queued!.Id, AgentCommandType.DeployActiveConfiguration), (next!.Id, next.Type));
        var completed = await Agent().PostAsJsonAsync($"api/agent/commands/{next.Id}/complete", new CompleteCommandRequest(true, "deployed"));
        Assert.Equal(HttpStatusCode.NoContent, completed.StatusCode);
        // Once completed, the command is no longer pending, so the next request answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await Agent().GetAsync("api/agent/machines/SN-1/commands/next")).StatusCode);
    }

    [Fact]
    public async Task LogsFolderGetsLines()
    {
        await _factory.CreateClient().GetAsync("health");

        // Exactly one log file is expected, in the logs folder under the data folder.
        var log = Assert.Single(Directory.GetFiles(Path.Combine(_dataDirectory, "logs")));
        Assert.Contains("Application started", File.ReadAllText(log));
    }

    [Fact]
    public async Task RestartOverTheSameDataDirectoryKeepsWhatWasStored()
    {
        var stored = await StoreAsync("SN-1");
        await Admin().PostAsync($"api/admin/machines/SN-1/configurations/{stored.Id}/activate", null);
        await Admin().PostAsync("api/admin/machines/SN-1/commands/deploy-active", null);
        // The old host is disposed before a new one starts over the same folder, so the second
        // host reads what the first one saved.
        _factory.Dispose();
        _factory = StartService();

        Assert.Equal(stored.Id, (await Agent().GetFromJsonAsync<ActiveConfigurationResponse>("api/agent/machines/SN-1/active"))!.ConfigurationId);
        // OK means the deploy command queued before the restart is still pending.
        Assert.Equal(HttpStatusCode.OK, (await Agent().GetAsync("api/agent/machines/SN-1/commands/next")).StatusCode);
    }

    [Fact]
    public async Task AdminApiClientReadsHealthAndMachinesAndThrowsOnAWrongKey()
    {
        await StoreAsync("SN-1");
        var client = new PrilaNixApiClient(_factory.CreateClient(), AdminKey, true);
        await client.HealthAsync();
        Assert.Equal("SN-1", Assert.Single(await client.GetMachinesAsync()).SerialNumber);

        // The agent key is sent in the admin header, so the 401 makes EnsureSuccessStatusCode
        // throw HttpRequestException.
        var wrongKey = new PrilaNixApiClient(_factory.CreateClient(), AgentKey, true);
        await Assert.ThrowsAsync<HttpRequestException>(wrongKey.GetMachinesAsync);
    }

    [Fact]
    public async Task BadRequestsAndUnknownIdsAreRefused()
    {
        // A null package sends only the source field. The next two cases send bytes that are not a
        // zip, and a manifest for SN-2 uploaded to SN-1.
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(Admin(), "admin", "SN-1", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(Admin(), "admin", "SN-1", "not a zip"u8.ToArray())).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(Agent(), "agent", "SN-1", Package("SN-2", 1))).StatusCode);
        // None of the refused uploads created a machine record.
        Assert.Empty(await Admin().GetFromJsonAsync<List<MachineSummary>>("api/admin/machines") ?? []);

        await StoreAsync("SN-1");
        Assert.Equal(HttpStatusCode.NotFound, (await Admin().PostAsync("api/admin/machines/SN-1/configurations/unknown/activate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Agent().GetAsync("api/agent/machines/SN-1/configurations/unknown/package")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Agent().PostAsJsonAsync("api/agent/commands/unknown/complete", new CompleteCommandRequest(false, "failed"))).StatusCode);
        // SN-1 has a configuration but none is active, so the deploy request is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Admin().PostAsync("api/admin/machines/SN-1/commands/deploy-active", null)).StatusCode);
    }

    /// <summary>
    /// The setting points the service's data folder at this test's temporary folder. Each call
    /// builds a new host over the same folder.
    /// </summary>
    private WebApplicationFactory<Program> StartService() =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseSetting("PrilaNix:DataDirectory", _dataDirectory));

    private HttpClient Admin() => Client(ApiHeaders.AdminKey, AdminKey);

    private HttpClient Agent() => Client(ApiHeaders.AgentKey, AgentKey);

    private HttpClient Client(string header, string key)
    {
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Add(header, key);
        return client;
    }

    /// <summary>
    /// By default the upload goes through the agent side, with the day-1 manifest and no padding.
    /// </summary>
    private async Task<ConfigurationSummary> StoreAsync(string serial, bool admin = false, int day = 1, int padding = 0)
    {
        var response = await UploadAsync(admin ? Admin() : Agent(), admin ? "admin" : "agent", serial, Package(serial, day, padding));
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<ConfigurationSummary>())!;
    }

    private static Task<HttpResponseMessage> UploadAsync(HttpClient client, string side, string serial, byte[]? package)
    {
        // The side name is used both as the form's source field and in the URL.
        var form = new MultipartFormDataContent { { new StringContent(side), "source" } };
        if (package is not null)
            form.Add(new ByteArrayContent(package), "package", "package.zip");
        return client.PostAsync($"api/{side}/machines/{serial}/configurations", form);
    }

    private static byte[] Package(string serial, int day, int padding = 0)
    {
        // The day must exist in the month used, or the DateTimeOffset constructor throws. The
        // machine name is "PLC-" plus the serial, and the content hash is "hash-" plus the day.
        var manifest = new ConfigurationManifest(1, serial, "PLC-" + serial, new DateTimeOffset(2026, 12, day, 0, 0, 0, TimeSpan.Zero), "manual", "hash-" + day, []);
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            using (var entry = zip.CreateEntry("manifest.json").Open())
                JsonSerializer.Serialize(entry, manifest, JsonSerializerOptions.Web);
            // NoCompression keeps the zero bytes from shrinking, so the zip grows by about the
            // padding size.
            using (var entry = zip.CreateEntry("padding.bin", CompressionLevel.NoCompression).Open())
                entry.Write(new byte[padding]);
        }
        // The archive is disposed before ToArray, so its central directory has been written into
        // the stream.
        return memory.ToArray();
    }
}
