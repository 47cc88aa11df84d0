/*
 * Wraps an HttpClient for the backup service's GET calls. Each request carries the key in the
 * admin or the agent header, as chosen in the constructor. A non-success status throws
 * HttpRequestException from EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using PrilaNix.Contracts;

namespace PrilaNix.Core;

/// <summary>
/// Calls the backup service with an admin or agent key; a status that is not success throws.
/// </summary>
public sealed class PrilaNixApiClient
{
    private readonly HttpClient _http;
    private readonly string _key;
    private readonly string _keyHeader;

    public PrilaNixApiClient(HttpClient http, string key, bool admin)
    {
        _http = http;
        _key = key;
        _keyHeader = admin ? ApiHeaders.AdminKey : ApiHeaders.AgentKey;
    }

    public async Task HealthAsync() => (await GetAsync("health")).Dispose();

    public async Task<List<MachineSummary>> GetMachinesAsync()
    {
        using var response = await GetAsync("api/admin/machines");
        return await response.Content.ReadFromJsonAsync<List<MachineSummary>>() ?? new();
    }

    /// <summary>
    /// The path is relative, so the HttpClient needs a BaseAddress. Health and machine calls both
    /// go through here, so the key header is on every request and status checks work the same way.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Add(_keyHeader, _key);
        return (await _http.SendAsync(request)).EnsureSuccessStatusCode();
    }
}
