/*
 * Stores uploaded configuration packages and the service's records of machines, configurations and
 * agent commands. StoreAsync first writes the upload to a zip, then checks its manifest, then
 * records it. The read and change methods all run their lambda on the single in-memory State under
 * one semaphore. A change saves the whole State to repository.json before the lock is released.
 * InitializeAsync must run before any other call. Otherwise the first change would write a nearly
 * empty State over the file on disk.
 */
using System.IO.Compression;
using System.Text.Json;
using PrilaNix.Contracts;

namespace PrilaNix.Server.Service;

/// <summary>
/// Keeps each package as a zip file under DataDirectory, and the records of machines,
/// configurations and commands in one JSON file that is rewritten after each change.
/// </summary>
public sealed class BackupRepository(ServerOptions options)
{
    /// <summary>
    /// Queued commands carry this status, and GetNextCommandAsync matches it. Completing a command
    /// replaces it with Succeeded or Failed, so that command is no longer returned.
    /// </summary>
    private const string Pending = "Pending";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// All reads and changes are serialized through this gate. Every lambda therefore sees and
    /// changes _state without interleaving.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _packagesDirectory = Path.Combine(options.DataDirectory, "packages");
    private readonly string _statePath = Path.Combine(options.DataDirectory, "repository.json");
    private State _state = new();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_packagesDirectory);
        if (File.Exists(_statePath))
        {
            await using var stream = File.OpenRead(_statePath);
            // A file whose JSON is the literal null yields an empty State instead of a null one.
            _state = await JsonSerializer.DeserializeAsync<State>(stream, JsonOptions) ?? new();
        }
    }

    public async Task<ConfigurationSummary> StoreAsync(string serial, string reason, string source, Stream stream, CancellationToken ct)
    {
        // The "N" format gives 32 hex digits with no dashes. This id is used both as the record id
        // and as the zip file name.
        var id = Guid.NewGuid().ToString("N");
        var path = PackagePath(id);
        // The body is copied to a file before any lock is taken, because ZipFile.OpenRead needs a
        // file path. Concurrent uploads never share a path, since each one gets a new id.
        await using (var file = File.Create(path))
            await stream.CopyToAsync(file, ct);
        try
        {
            var manifest = ReadManifest(path);
            if (manifest.SerialNumber != serial)
                throw new InvalidDataException($"The manifest is for machine {manifest.SerialNumber}, not {serial}.");
            // IsActive is always stored as false. GetConfigurationsAsync works out the real value
            // on each read.
            var summary = new ConfigurationSummary(id, serial, manifest.MachineName, manifest.CreatedUtc, reason, source, manifest.ContentHash, new FileInfo(path).Length, false);
            return await ChangeAsync(state =>
            {
                // The machine record is created here for a new serial, and its name is refreshed
                // from the manifest.
                UpdateMachine(state, serial, machine => machine with { MachineName = manifest.MachineName });
                state.Configurations.Add(summary);
                return summary;
            }, ct);
        }
        catch
        {
            // Any failure removes the written zip and rethrows, leaving no package without a
            // record. Failures include a non-zip file, a missing or bad manifest, a serial
            // mismatch, cancellation or a failed save.
            File.Delete(path);
            throw;
        }
    }

    public Task<List<MachineSummary>> GetMachinesAsync(CancellationToken ct) =>
        ReadAsync(state => state.Machines.ToList(), ct);

    public Task<List<ConfigurationSummary>> GetConfigurationsAsync(string serial, CancellationToken ct) =>
        ReadAsync(state =>
        {
            var activeId = FindMachine(state, serial)?.ActiveConfigurationId;
            // Ordering uses the manifest's CreatedUtc, not upload time. A package created earlier
            // but uploaded later is listed below newer ones.
            return state.Configurations.Where(c => c.SerialNumber == serial).OrderByDescending(c => c.CreatedUtc)
                .Select(c => c with { IsActive = c.Id == activeId }).ToList();
        }, ct);

    public Task<bool> ActivateAsync(string serial, string id, CancellationToken ct) =>
        ChangeAsync(state =>
        {
            // The lookup matches on both id and serial, so an id belonging to another machine
            // returns false.
            var configuration = FindConfiguration(state, serial, id);
            if (configuration is null)
                return false;
            // The content hash is copied onto the machine record when the configuration is
            // activated.
            UpdateMachine(state, serial, machine => machine with { ActiveConfigurationId = id, ActiveContentHash = configuration.ContentHash });
            return true;
        }, ct);

    public Task<ActiveConfigurationResponse> GetActiveAsync(string serial, CancellationToken ct) =>
        ReadAsync(state =>
        {
            var activeId = FindMachine(state, serial)?.ActiveConfigurationId;
            var active = state.Configurations.FirstOrDefault(c => c.Id == activeId);
            // With no active configuration, or an unknown serial, every field of the response is
            // null.
            return new ActiveConfigurationResponse(active?.Id, active?.ContentHash, active?.CreatedUtc, active?.Reason);
        }, ct);

    public Task<string?> GetPackagePathAsync(string serial, string id, CancellationToken ct) =>
        ReadAsync(state => FindConfiguration(state, serial, id) is null ? null : PackagePath(id), ct);

    /// <summary>
    /// An unknown serial gets a record here. The fields sent by the agent are overwritten, and
    /// LastSeenUtc comes from the server clock. The active configuration fields are left as they
    /// are.
    /// </summary>
    public Task HeartbeatAsync(string serial, AgentHeartbeatRequest request, CancellationToken ct) =>
        ChangeAsync(state => UpdateMachine(state, serial, machine => machine with
        {
            MachineName = request.MachineName,
            AgentVersion = request.AgentVersion,
            LocalContentHash = request.LocalContentHash,
            Status = request.Status,
            LastSeenUtc = DateTimeOffset.UtcNow,
        }), ct);

    public Task<AgentCommand> EnqueueDeployAsync(string serial, CancellationToken ct) =>
        ChangeAsync(state =>
        {
            // The throw happens inside the change lambda, before the save. Nothing is added or
            // written, and the finally still releases the lock.
            if (FindMachine(state, serial)?.ActiveConfigurationId is null)
                throw new InvalidOperationException("The machine has no active configuration.");
            var command = new AgentCommand(Guid.NewGuid().ToString("N"), serial, AgentCommandType.DeployActiveConfiguration, DateTimeOffset.UtcNow, Pending, "");
            state.Commands.Add(command);
            return command;
        }, ct);

    public Task<AgentCommand?> GetNextCommandAsync(string serial, CancellationToken ct) =>
        ReadAsync(state => state.Commands.FirstOrDefault(c => c.SerialNumber == serial && c.Status == Pending), ct);

    public Task<bool> CompleteCommandAsync(string id, CompleteCommandRequest request, CancellationToken ct) =>
        ChangeAsync(state =>
        {
            // The command is found by id alone, whatever its serial or status. Completing it again
            // overwrites the earlier result.
            var index = state.Commands.FindIndex(c => c.Id == id);
            if (index < 0)
                return false;
            state.Commands[index] = state.Commands[index] with { Status = request.Succeeded ? "Succeeded" : "Failed", Result = request.Result };
            return true;
        }, ct);

    private string PackagePath(string id) => Path.Combine(_packagesDirectory, id + ".zip");

    private static ConfigurationManifest ReadManifest(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("The package has no manifest.json.");
            using var stream = entry.Open();
            return JsonSerializer.Deserialize<ConfigurationManifest>(stream, JsonOptions) ?? throw new InvalidDataException("The manifest is empty.");
        }
        catch (JsonException ex)
        {
            // A JSON error is turned into InvalidDataException, the same type used for a missing
            // or null manifest. Callers then handle one exception type for any bad package.
            throw new InvalidDataException("The manifest is not valid: " + ex.Message, ex);
        }
    }

    private static ConfigurationSummary? FindConfiguration(State state, string serial, string id) =>
        state.Configurations.FirstOrDefault(c => c.Id == id && c.SerialNumber == serial);

    private static MachineSummary? FindMachine(State state, string serial) =>
        state.Machines.FirstOrDefault(m => m.SerialNumber == serial);

    /// <summary>
    /// Applies the update to the machine's record, adding the record first for an unknown serial.
    /// </summary>
    private static MachineSummary UpdateMachine(State state, string serial, Func<MachineSummary, MachineSummary> update)
    {
        var index = state.Machines.FindIndex(m => m.SerialNumber == serial);
        if (index < 0)
        {
            // A new serial starts with an empty name and null fields, and the update is applied to
            // that record at once.
            state.Machines.Add(new MachineSummary(serial, "", null, null, null, null, null, null));
            index = state.Machines.Count - 1;
        }
        // The assignment stores the updated record and also yields it as the return value.
        return state.Machines[index] = update(state.Machines[index]);
    }

    private Task<T> ReadAsync<T>(Func<State, T> read, CancellationToken ct) => UnderLockAsync(read, false, ct);

    private Task<T> ChangeAsync<T>(Func<State, T> change, CancellationToken ct) => UnderLockAsync(change, true, ct);

    private async Task<T> UnderLockAsync<T>(Func<State, T> action, bool save, CancellationToken ct)
    {
        // If WaitAsync is cancelled, the gate was never taken. It sits outside the try so the
        // finally does not release it.
        await _gate.WaitAsync(ct);
        try
        {
            var result = action(_state);
            if (save)
            {
                var temporaryPath = _statePath + ".tmp";
                // The State is written to a .tmp file first, then moved over repository.json. A
                // crash mid-write leaves the previous file whole. CancellationToken.None keeps
                // cancellation from stopping the save after the in-memory State has already
                // changed.
                await File.WriteAllBytesAsync(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(_state, JsonOptions), CancellationToken.None);
                File.Move(temporaryPath, _statePath, true);
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The properties have setters so the deserializer can fill them from repository.json.
    /// </summary>
    private sealed class State
    {
        public List<MachineSummary> Machines { get; set; } = new();
        public List<ConfigurationSummary> Configurations { get; set; } = new();
        public List<AgentCommand> Commands { get; set; } = new();
    }
}
