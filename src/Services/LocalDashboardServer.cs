using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace KeystrokeCounter.Windows.Services;

/// <summary>
/// Serves the dashboard page and its data from the local store on localhost.
/// </summary>
public class LocalDashboardServer : IDisposable
{
    private readonly StatsService _statsService;
    private readonly KeyMonitorService _keyMonitorService;
    private HttpListener? _listener;
    private bool _disposed;

    public LocalDashboardServer(StatsService statsService, KeyMonitorService keyMonitorService)
    {
        _statsService = statsService;
        _keyMonitorService = keyMonitorService;
    }

    public void Start()
    {
        if (_listener != null) return;
        _listener = new HttpListener();
        _listener.Prefixes.Add(ConfigService.DashboardUrl);
        _listener.Start();
        _ = Task.Run(() => ServeAsync(_listener));
    }

    public void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                // Stop closed the listener.
                return;
            }

            try
            {
                HandleRequest(context);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Dashboard request failed: {ex.Message}");
                context.Response.Abort();
            }
        }
    }

    private void HandleRequest(HttpListenerContext context)
    {
        var response = context.Response;
        byte[] body;
        switch (context.Request.Url?.AbsolutePath)
        {
            case "/":
                body = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "dashboard.html"));
                response.ContentType = "text/html; charset=utf-8";
                break;
            case "/api/stats":
                body = JsonSerializer.SerializeToUtf8Bytes(GetStats());
                response.ContentType = "application/json";
                break;
            default:
                body = [];
                response.StatusCode = 404;
                break;
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    private object GetStats()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var names = _statsService.GetAppRegistry().ToDictionary(a => a.BundleId, a => a.AppName);
        var apps = _statsService.GetAppHourlyCounts(today)
            .GroupBy(a => a.BundleId)
            .Select(g => new { BundleId = g.Key, AppName = names.GetValueOrDefault(g.Key, g.Key), Count = g.Sum(a => a.Count) })
            .OrderByDescending(a => a.Count);
        return new
        {
            Monitoring = _keyMonitorService.IsRunning,
            Today = _statsService.GetTodayCount(),
            Hourly = _statsService.GetHourlyCounts(today),
            Daily = _statsService.GetDailyCounts(30),
            Apps = apps,
        };
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            Stop();
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
