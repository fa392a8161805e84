using System.Diagnostics;
using KeystrokeCounter.Windows.Services;
using Xunit;

namespace KeystrokeCounter.Tests;

public class KeyMonitorServiceTests
{
    [Fact]
    public void CountsKeyDownsOnlyWhileStarted()
    {
        using var stats = new StatsService();
        stats.Initialize(TestSupport.NewEmail());
        using var monitor = new KeyMonitorService(stats);
        var recorded = new List<KeystrokeEventArgs>();
        monitor.KeystrokeRecorded += (_, e) => recorded.Add(e);

        monitor.Start();
        TestSupport.PressKey(0x41);
        TestSupport.PressKey(0x42);
        monitor.Stop();
        Assert.Equal(0, TestSupport.PressKey(0x43));
        monitor.Start();
        TestSupport.PressKey(0x44);
        monitor.Stop();

        var processName = Process.GetCurrentProcess().ProcessName;
        Assert.Equal(3, recorded.Count);
        Assert.All(recorded, e => Assert.Equal(processName, e.BundleId));
        Assert.Equal(3, stats.GetTodayCount());
        Assert.Equal(processName, Assert.Single(stats.GetAppRegistry()).BundleId);
    }
}
