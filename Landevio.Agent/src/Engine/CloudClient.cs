/*
 * Sends agent data and status calls to the cloud API through one HttpClient that carries the
 * tenant id and API key headers on every request and has a 30-second timeout. Most calls turn
 * network errors and non-success status codes into false or null instead of throwing.
 * ValidateLicenseAsync lets exceptions propagate, and ReportSyncErrorAsync ignores its outcome
 * entirely.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Landevio.Agent.Config;
using Landevio.Shared.Models;

namespace Landevio.Agent.Engine;

public class CloudClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly AgentConfig _config;
    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };

    public CloudClient(AgentConfig config)
    {
        _config = config;
        _http = new HttpClient
        {
            BaseAddress = new Uri(config.CloudApiUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
        // These are added once to the default headers, so every request made through _http carries
        // them.
        _http.DefaultRequestHeaders.Add("X-Tenant-Id", config.TenantId);
        _http.DefaultRequestHeaders.Add("X-Api-Key", config.CloudApiKey);
    }

    public async Task<bool> PushSyncPayloadAsync(SyncPayload payload)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync("/api/sync/push", content);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception, including a timeout, yields false. SyncEngine.FlushToCloudAsync
            // records that as a failed attempt.
            return false;
        }
    }

    public async Task<bool> HealthCheckAsync()
    {
        try
        {
            var response = await _http.GetAsync("/api/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<AgentUpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var response = await _http.GetAsync("/api/agent/latest");
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase JSON fill the model's properties. A body of
            // literal null also yields null.
            return JsonSerializer.Deserialize<AgentUpdateInfo>(json, _jsonOpts);
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> ValidateLicenseAsync(string licenseKey)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new { licenseKey });
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync("/api/auth/validate-license", content);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // The exception is rethrown rather than mapped to false, so only a completed
            // non-success response returns false.
            throw;
        }
    }

    public async Task ReportSyncErrorAsync(string error)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new { error, agentVersion = AgentConfig.AgentVersion });
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            await _http.PostAsync("/api/sync/error", content);
        }
        catch
        {
            // Silent fail - don't create sync error loop
        }
    }

    public void Dispose() => _http?.Dispose();
}
