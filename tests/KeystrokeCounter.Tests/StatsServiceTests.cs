using KeystrokeCounter.Windows.Services;
using Xunit;

namespace KeystrokeCounter.Tests;

public class StatsServiceTests
{
    [Fact]
    public void RecordedKeystrokesComeBackInEveryView()
    {
        // A fresh address each run gives an empty store, so the counts below reflect only these
        // three keystrokes.
        using var stats = new StatsService();
        stats.Initialize(TestSupport.NewEmail());
        stats.RecordKeystroke("notepad", "Notepad");
        stats.RecordKeystroke("notepad", "Notepad");
        stats.RecordKeystroke("code", "Visual Studio Code");

        // The expected buckets use local time read after recording, so all three keystrokes are
        // expected in the current hour.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var hour = DateTime.Now.Hour;
        Assert.Equal(3, stats.GetTodayCount());
        Assert.Equal([new HourlyCount(hour, 3)], stats.GetHourlyCounts(today));
        Assert.Equal([new DailyCount(today, 3)], stats.GetDailyCounts(30));
        // Per-app rows are expected in app-name order, so "code" comes before "notepad"; the
        // registry follows the same order.
        Assert.Equal([new AppHourlyCount(hour, "code", 1), new AppHourlyCount(hour, "notepad", 2)], stats.GetAppHourlyCounts(today));
        Assert.Equal(
            [new AppRegistryEntry("code", "Visual Studio Code", false), new AppRegistryEntry("notepad", "Notepad", false)],
            stats.GetAppRegistry());
    }

    [Fact]
    public void EachAccountKeepsItsOwnStore()
    {
        var first = TestSupport.NewEmail();
        var second = TestSupport.NewEmail();
        using var stats = new StatsService();
        stats.Initialize(first);
        stats.RecordKeystroke("notepad", "Notepad");

        // Switching the account on the same instance must hide the first account's counts and
        // apps.
        stats.Initialize(second);
        Assert.Equal(0, stats.GetTodayCount());
        Assert.Empty(stats.GetAppRegistry());
        stats.RecordKeystroke("code", "Visual Studio Code");
        stats.RecordKeystroke("code", "Visual Studio Code");

        // Reopening the first account shows its single keystroke again and none of the second
        // account's two.
        stats.Initialize(first);
        Assert.Equal(1, stats.GetTodayCount());
    }
}
