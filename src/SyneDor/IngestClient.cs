/*
 * Posts collected metrics and discovered SSL host names to the backend with the agent token as a
 * Bearer header, through one shared HttpClient. Both calls log failures and return false or 0
 * instead of throwing, so the worker loop keeps going.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneDor;

/// <summary>ส่ง payload ไป POST /api/metrics/ingest พร้อม write token</summary>
public class IngestClient
{
    /// <summary>
    /// One instance serves both calls, and the 20-second timeout applies to each request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <returns>true ถ้าส่งสำเร็จ (2xx)</returns>
    public async Task<bool> SendAsync(AppConfig cfg, IngestPayload payload, CancellationToken ct)
    {
        // Any exception, including a timeout or cancellation, is logged and becomes false.
        try
        {
            // Trailing slashes are trimmed, so a BackendUrl ending in "/" still gives a single
            // slash before the path.
            var url = cfg.BackendUrl.TrimEnd('/') + "/api/metrics/ingest";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.AgentToken);
            // Serialized with JsonOpts, so null properties of the payload are left out of the
            // body.
            req.Content = JsonContent.Create(payload, options: JsonOpts);
            using var res = await _http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
            {
                // The response body is logged to show the backend's reason for a non-2xx reply.
                var body = await res.Content.ReadAsStringAsync(ct);
                Log.Write($"[ingest] HTTP {(int)res.StatusCode} {body}");
                return false;
            }
            return true;
        }
        catch (Exception ex) { Log.Write("[ingest] " + Log.Flat(ex)); return false; }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private class DiscoverResp { [JsonPropertyName("discovered")] public int Discovered { get; set; } [JsonPropertyName("added")] public int Added { get; set; } }

    /// <summary>ส่ง SSL hosts ที่ IIS ใช้อยู่ → backend สร้าง CERT monitor</summary>
    public async Task<int> DiscoverSslAsync(AppConfig cfg, List<string> hosts, CancellationToken ct)
    {
        try
        {
            var url = cfg.BackendUrl.TrimEnd('/') + "/api/monitors/discover";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.AgentToken);
            // Uses default serializer options, so the body keys are exactly machine_id and hosts.
            req.Content = JsonContent.Create(new { machine_id = cfg.MachineId, hosts });
            using var res = await _http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode) { Log.Write($"[ssl-discover] HTTP {(int)res.StatusCode}"); return 0; }
            var json = await res.Content.ReadFromJsonAsync<DiscoverResp>(ct);
            // Returns the backend's added count. A non-success status, an exception or a null body
            // all give 0.
            return json?.Added ?? 0;
        }
        catch (Exception ex) { Log.Write("[ssl-discover] " + Log.Flat(ex)); return 0; }
    }
}
