using System.Runtime.InteropServices;
using System.Text.Json;
using KeystrokeCounter.Windows;

// The tests share the app's data folder, the stand-in keyboard hook and the dashboard port.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KeystrokeCounter.Tests;

internal static class TestSupport
{
    public static string SessionPath => Path.Combine(App.GetLocalDataPath(), "session.json");

    public static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// A session.json as sign-in leaves it, so a test begins behind the licence check.
    /// </summary>
    public static void SaveSession(string email)
    {
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(new { email, verified_at = DateTime.UtcNow }));
    }

    /// <summary>
    /// Presses a key through the user32 stand-in; returns 0 when no hook is installed.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PressKey")]
    public static extern int PressKey(uint vkCode);
}
