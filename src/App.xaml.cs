using System.Net.Http;
using System.Text.Json.Nodes;
using KeystrokeCounter.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;

namespace KeystrokeCounter.Windows;

public partial class App : Application
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string SettingsKeyPath = @"Software\KeystrokeCounter";
    private const string AppName = "KeystrokeCounter";

    private MainWindow? _window;
    private TrayService? _trayService;

    public static new App Current => (App)Application.Current;

    /// <summary>
    /// True once Exit was chosen from the tray, so closing the window ends the app even when it
    /// would otherwise hide to the tray.
    /// </summary>
    public bool IsExiting { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _trayService = new TrayService(ShowWindow, ExitApp);
        _window.Closed += (s, e) =>
        {
            // Runs after MainWindow's own handler, which marks the close handled when it hides to the tray.
            if (!e.Handled)
                _trayService.Dispose();
        };
        _window.Activate();
    }

    // ── Tray ──

    public void UpdateTrayTooltip(long count)
    {
        _trayService?.UpdateToolTip($"{AppName}: {count:N0} keystrokes today");
    }

    private void ShowWindow()
    {
        _window?.DispatcherQueue.TryEnqueue(() =>
        {
            _window.AppWindow.Show();
            _window.Activate();
        });
    }

    private void ExitApp()
    {
        _window?.DispatcherQueue.TryEnqueue(() =>
        {
            IsExiting = true;
            _window.Close();
            Exit();
        });
    }

    // ── Updates ──

    public async Task CheckForUpdatesAsync()
    {
        string message;
        try
        {
            using var httpClient = new HttpClient();
            var latest = JsonNode.Parse(await httpClient.GetStringAsync(ConfigService.UpdateCheckUrl))!;
            var latestVersion = (string)latest["version"]!;
            message = Version.Parse(latestVersion) > Version.Parse(ConfigService.AppVersion)
                ? $"Version {latestVersion} is available.\nDownload it from {(string?)latest["download_url"]}"
                : $"You are up to date (version {ConfigService.AppVersion}).";
        }
        catch (Exception ex)
        {
            message = $"Could not check for updates: {ex.Message}";
        }

        var dialog = new ContentDialog
        {
            Title = "Check for Updates",
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = _window!.Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    // ── Settings ──

    public bool StartWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(AppName) != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (value)
                key.SetValue(AppName, $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue(AppName, false);
        }
    }

    public bool MinimizeToTray
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath);
            return key?.GetValue("MinimizeToTray") is 1;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath);
            key.SetValue("MinimizeToTray", value ? 1 : 0);
        }
    }
}
