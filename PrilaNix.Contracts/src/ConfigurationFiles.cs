/*
 * Positional records that carry configuration file entries, manifests, summaries and machine state
 * as plain data, with no behavior beyond what C# records generate.
 */
namespace PrilaNix.Contracts;

public sealed record ConfigurationFileEntry(
    string Path,
    long Size,
    string Sha256,
    DateTimeOffset LastWriteUtc);

/// <summary>
/// Record equality compares Files by reference, so two manifests whose entries are equal but held
/// in different list instances are not equal.
/// </summary>
public sealed record ConfigurationManifest(
    int FormatVersion,
    string SerialNumber,
    string MachineName,
    DateTimeOffset CreatedUtc,
    string Reason,
    string ContentHash,
    IReadOnlyList<ConfigurationFileEntry> Files);

public sealed record ConfigurationSummary(
    string Id,
    string SerialNumber,
    string MachineName,
    DateTimeOffset CreatedUtc,
    string Reason,
    string Source,
    string ContentHash,
    long PackageSize,
    bool IsActive);

public sealed record MachineSummary(
    string SerialNumber,
    string MachineName,
    string? ActiveConfigurationId,
    string? ActiveContentHash,
    DateTimeOffset? LastSeenUtc,
    string? AgentVersion,
    string? LocalContentHash,
    string? Status);

/// <summary>
/// Every member is nullable, so a response can be built with no configuration data at all.
/// </summary>
public sealed record ActiveConfigurationResponse(
    string? ConfigurationId,
    string? ContentHash,
    DateTimeOffset? CreatedUtc,
    string? Reason);
