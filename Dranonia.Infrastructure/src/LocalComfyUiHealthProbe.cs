/*
 * Checks whether a ComfyUI server answers on a given base URI by requesting system_stats relative
 * to it. Each call uses its own HttpClient with a 3-second timeout. A non-success status, a
 * network failure, a timeout or cancellation, or malformed JSON becomes an unavailable result
 * carrying an error text instead of an exception. On success the version is read from
 * system.comfyui_version. CandidateEndpoints lists two loopback addresses that callers can probe.
 */
using System.Threading;

namespace Dranonia.Infrastructure;

public sealed record ComfyUiHealthResult(Uri Endpoint, bool IsAvailable, string? Version = null, string? Error = null);

/// <summary>
/// Probes only loopback ComfyUI endpoints. It does not use a remote service or fabricate availability.
/// </summary>
public sealed class LocalComfyUiHealthProbe
{
    public static readonly IReadOnlyList<Uri> CandidateEndpoints =
    [
        new Uri("http://127.0.0.1:8188/"),
        new Uri("http://127.0.0.1:58309/")
    ];

    public async Task<ComfyUiHealthResult> ProbeAsync(Uri endpoint, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        try
        {
            var response = await client.GetAsync(new Uri(endpoint, "system_stats"), cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new ComfyUiHealthResult(endpoint, false, Error: $"服务返回 {(int)response.StatusCode}");

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // A missing property yields the placeholder text, but a property present with a JSON
            // null makes GetString return null, so Version can be null even when the server is
            // available.
            var version = document.RootElement.TryGetProperty("system", out var system)
                && system.TryGetProperty("comfyui_version", out var value)
                    ? value.GetString()
                    : "版本未知";
            return new ComfyUiHealthResult(endpoint, true, version);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Timeouts surface as TaskCanceledException, so a slow server is reported here the
            // same way as a refused connection.
            return new ComfyUiHealthResult(endpoint, false, Error: "本地服务未响应");
        }
    }
}
