using KeystrokeCounter.Windows.Services;
using Xunit;

namespace KeystrokeCounter.Tests;

public class CloudSyncServiceTests
{
    [Fact]
    public async Task FullSyncUploadsTheStoreAndDownloadsTheAccountTotals()
    {
        var email = TestSupport.NewEmail();
        TestSupport.SaveSession(email);
        using var auth = new AuthService();
        using var stats = new StatsService();
        stats.Initialize(email);
        stats.RecordKeystroke("notepad", "Notepad");
        stats.RecordKeystroke("notepad", "Notepad");
        stats.RecordKeystroke("code", "Visual Studio Code");
        using var sync = new CloudSyncService(stats, auth);
        SyncCompletedEventArgs? completed = null;
        sync.SyncCompleted += (_, e) => completed = e;

        await sync.TriggerFullSyncAsync();

        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var hour = DateTime.Now.Hour;
        Assert.True(completed?.Success);
        Assert.Equal(1, completed!.DeviceCount);
        Assert.Equal(3, sync.RemoteTodayTotal);
        Assert.Equal(3, sync.RemoteHistory[today]);
        Assert.Equal(3, sync.RemoteHourly[hour]);
        Assert.Equal(2, sync.RemoteAppHourly[hour]["notepad"].Count);
        Assert.Equal("Visual Studio Code", sync.RemoteAppRegistry["code"]);

        // The figures a caller holds stay whole while a later sync clears and refills them.
        var history = sync.RemoteHistory;
        sync.Reset();
        Assert.Equal(3, history[today]);
        File.Delete(TestSupport.SessionPath);
    }

    [Fact]
    public async Task SyncIsReportedFailedWhileTheServerIsUnreachable()
    {
        TestSupport.SaveSession(TestSupport.NewEmail());
        using var auth = new AuthService();
        using var stats = new StatsService();
        stats.Initialize(auth.CurrentEmail!);
        var supabaseUrl = Environment.GetEnvironmentVariable("SUPABASE_URL");
        // Nothing listens on the discard port.
        Environment.SetEnvironmentVariable("SUPABASE_URL", "http://127.0.0.1:9");
        using var sync = new CloudSyncService(stats, auth);
        Environment.SetEnvironmentVariable("SUPABASE_URL", supabaseUrl);
        SyncCompletedEventArgs? completed = null;
        sync.SyncCompleted += (_, e) => completed = e;

        await sync.TriggerFullSyncAsync();

        Assert.False(completed?.Success);
        File.Delete(TestSupport.SessionPath);
    }
}
