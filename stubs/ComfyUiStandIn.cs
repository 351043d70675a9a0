// Stand-in for a local ComfyUI server. It is not ComfyUI: it answers only GET /system_stats, the one
// call LocalComfyUiHealthProbe makes, with its own assembly version and this machine's OS and runtime.
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Dranonia.Stubs;

public sealed class ComfyUiStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _statsPath;

    /// <summary>
    /// Starts listening on a loopback endpoint such as http://127.0.0.1:8188/.
    /// </summary>
    public ComfyUiStandIn(Uri endpoint)
    {
        _statsPath = new Uri(endpoint, "system_stats").AbsolutePath;
        _listener.Prefixes.Add(endpoint.GetLeftPart(UriPartial.Authority) + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            using var response = context.Response;
            if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != _statsPath)
            {
                response.StatusCode = 404;
                continue;
            }

            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                system = new
                {
                    os = RuntimeInformation.OSDescription,
                    runtime = RuntimeInformation.FrameworkDescription,
                    comfyui_version = typeof(ComfyUiStandIn).Assembly.GetName().Version?.ToString()
                }
            }));
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(body);
        }
    }

    public void Dispose() => _listener.Close();
}
