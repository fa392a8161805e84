using System.Diagnostics;
using System.Runtime.InteropServices;

namespace KeystrokeCounter.Windows.Services;

/// <summary>
/// Counts every key-down system-wide through a low-level keyboard hook. The hook is served by the
/// message loop of the thread that calls Start (the UI thread).
/// </summary>
public class KeyMonitorService : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int HC_ACTION = 0;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;

    private readonly StatsService _statsService;
    // Held in a field so the delegate that Windows calls is not collected while the hook is installed.
    private readonly LowLevelKeyboardProc _hookProc;
    private readonly Dictionary<string, string> _appNames = new();
    private IntPtr _hookHandle;
    private bool _disposed;

    public event EventHandler<KeystrokeEventArgs>? KeystrokeRecorded;

    public KeyMonitorService(StatsService statsService)
    {
        _statsService = statsService;
        _hookProc = HookCallback;
    }

    public bool IsRunning => _hookHandle != IntPtr.Zero;

    public void Start()
    {
        if (IsRunning) return;
        var module = Process.GetCurrentProcess().MainModule!.BaseAddress;
        _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, module, 0);
    }

    public void Stop()
    {
        if (!IsRunning) return;
        UnhookWindowsHookEx(_hookHandle);
        _hookHandle = IntPtr.Zero;
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode == HC_ACTION && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            try
            {
                var (bundleId, appName) = GetForegroundApp();
                _statsService.RecordKeystroke(bundleId, appName);
                KeystrokeRecorded?.Invoke(this, new KeystrokeEventArgs { BundleId = bundleId, AppName = appName });
            }
            catch (Exception ex)
            {
                // An exception must not escape into the native hook chain.
                Debug.WriteLine($"Error recording keystroke: {ex.Message}");
            }
        }
        return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
    }

    private (string BundleId, string AppName) GetForegroundApp()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
        using var process = Process.GetProcessById((int)processId);
        var bundleId = process.ProcessName;
        // Reading the executable's description is slow, so it is read once per app.
        if (!_appNames.TryGetValue(bundleId, out var appName))
            _appNames[bundleId] = appName = ReadAppName(process);
        return (bundleId, appName);
    }

    private static string ReadAppName(Process process)
    {
        try
        {
            var description = process.MainModule?.FileVersionInfo.FileDescription;
            return string.IsNullOrWhiteSpace(description) ? process.ProcessName : description;
        }
        catch (Exception)
        {
            // Elevated processes deny access to their modules; the process name stands in.
            return process.ProcessName;
        }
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

    // ── Win32 ──

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
}

public class KeystrokeEventArgs : EventArgs
{
    public string BundleId { get; set; } = "";
    public string AppName { get; set; } = "";
}
