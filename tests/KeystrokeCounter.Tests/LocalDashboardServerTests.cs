using System.Text.Json;
using KeystrokeCounter.Windows.Services;
using Xunit;

namespace KeystrokeCounter.Tests;

public class LocalDashboardServerTests
{
    [Fact]
    public async Task ServesThePageAndTheStoreCountsAgainAfterRestart()
    {
        using var stats = new StatsService();
        stats.Initialize(TestSupport.NewEmail());
        stats.RecordKeystroke("notepad", "Notepad");
        stats.RecordKeystroke("notepad", "Notepad");
        using var monitor = new KeyMonitorService(stats);
        using var server = new LocalDashboardServer(stats, monitor);
        using var http = new HttpClient { BaseAddress = new Uri(ConfigService.DashboardUrl) };

        server.Start();
        Assert.Contains("<html", await http.GetStringAsync("/"));
        using (var json = JsonDocument.Parse(await http.GetStringAsync("/api/stats")))
        {
            var root = json.RootElement;
            Assert.Equal(2, root.GetProperty("Today").GetInt64());
            Assert.False(root.GetProperty("Monitoring").GetBoolean());
            Assert.Equal(2, root.GetProperty("Hourly")[0].GetProperty("Count").GetInt64());
            Assert.Equal(2, root.GetProperty("Daily")[0].GetProperty("Count").GetInt64());
            Assert.Equal("Notepad", root.GetProperty("Apps")[0].GetProperty("AppName").GetString());
        }

        server.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("/api/stats"));
        server.Start();
        Assert.Contains("\"Today\":2", await http.GetStringAsync("/api/stats"));
    }
}
