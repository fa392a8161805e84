using System.Diagnostics;
using KeystrokeCounter.Windows.Services;
using KeystrokeCounter.Windows.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace KeystrokeCounter.Windows;

public sealed partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private AppWindow? _appWindow;
    private DispatcherTimer? _updateTimer;

    public MainWindow()
    {
        InitializeComponent();

        // Configure window
        SetupWindow();

        _viewModel = new MainViewModel();
        _viewModel.SyncCompleted += ViewModel_SyncCompleted;

        VersionText.Text = $"v{ConfigService.AppVersion}";
        AboutVersionText.Text = $"Version {ConfigService.AppVersion}";

        // Check for existing session
        _ = CheckExistingSessionAsync();
    }

    private void SetupWindow()
    {
        // AppWindow is reached from the native handle because the WinUI Window exposes no sizing
        // or positioning of its own.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);

        if (_appWindow != null)
        {
            _appWindow.Title = "KeystrokeCounter";

            // Set window size
            _appWindow.Resize(new global::Windows.Graphics.SizeInt32(360, 520));

            // Center on screen
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            // With the Primary fallback a display area is normally returned, but the move is
            // skipped rather than risking a null reference.
            if (displayArea != null)
            {
                // Centres within the work area, so the taskbar is excluded; a 1920x1040 work area
                // gives x = 780, y = 260. The 360x520 size must match the Resize call above.
                var x = (displayArea.WorkArea.Width - 360) / 2;
                var y = (displayArea.WorkArea.Height - 520) / 2;
                _appWindow.Move(new global::Windows.Graphics.PointInt32(x, y));
            }
        }

        // Clean up when the window closes
        Closed += MainWindow_Closed;
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // With "Minimize to tray" on, closing hides the window and the tray icon brings it back;
        // only Exit from the tray ends the app.
        if (App.Current.MinimizeToTray && !App.Current.IsExiting)
        {
            args.Handled = true;
            _appWindow?.Hide();
            return;
        }

        // Unhooking the event and disposing the view model stops a late sync from touching
        // controls after the window is gone.
        _updateTimer?.Stop();
        _viewModel.SyncCompleted -= ViewModel_SyncCompleted;
        _viewModel.Dispose();
    }

    private async Task CheckExistingSessionAsync()
    {
        try
        {
            var isAuthenticated = await _viewModel.CheckExistingSessionAsync();
            if (isAuthenticated)
            {
                ShowStatus();
            }
        }
        catch (Exception ex)
        {
            // On failure the auth panel stays visible, as it is the panel shown at start.
            Debug.WriteLine($"Error checking session: {ex.Message}");
        }
    }

    // MARK: - Auth

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailInput.Text?.Trim();

        if (string.IsNullOrEmpty(email))
        {
            StatusText.Text = "Please enter your email";
            StatusText.Visibility = Visibility.Visible;
            return;
        }

        LoginButton.IsEnabled = false;
        StatusText.Text = "Verifying...";
        StatusText.Visibility = Visibility.Visible;
        StatusText.Foreground = new SolidColorBrush(Colors.Gray);

        try
        {
            await _viewModel.VerifyEmailAsync(email);
            ShowStatus();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            StatusText.Foreground = (Brush)App.Current.Resources["ErrorBrush"];
        }
        finally
        {
            // Runs on success and failure alike so a failed sign-in can be retried.
            LoginButton.IsEnabled = true;
        }
    }

    private void ShowStatus()
    {
        AuthPanel.Visibility = Visibility.Collapsed;
        StatusPanel.Visibility = Visibility.Visible;
        SettingsPanel.Visibility = Visibility.Collapsed;

        UserEmailText.Text = _viewModel.UserEmail ?? "";

        // Monitoring starts before cloud sync so the first sync already includes keystrokes
        // counted since sign-in.
        _viewModel.StartMonitoring();
        UpdateMonitoringStatus(true);
        StartCountUpdateTimer();
        _viewModel.StartCloudSync();
    }

    private void ShowAuth()
    {
        AuthPanel.Visibility = Visibility.Visible;
        StatusPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Collapsed;
        EmailInput.Text = "";
        StatusText.Text = "";
        StatusText.Visibility = Visibility.Collapsed;
    }

    // MARK: - Status

    private void StartCountUpdateTimer()
    {
        // Stops any earlier timer first, so signing in again after sign-out never leaves two
        // timers ticking.
        _updateTimer?.Stop();
        _updateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _updateTimer.Tick += (s, e) => UpdateUI();
        _updateTimer.Start();
        // Draws once straight away so the count is not stale for the first second.
        UpdateUI();
    }

    private void UpdateUI()
    {
        // Use remote total if available
        var totalCount = _viewModel.RemoteTodayTotal > 0 ? _viewModel.RemoteTodayTotal : _viewModel.TodayCount;
        // "N0" adds group separators and no decimals, e.g. 12345 shows as "12,345" in an en-US
        // culture.
        TodayCountText.Text = totalCount.ToString("N0");
        App.Current.UpdateTrayTooltip(totalCount);
    }

    private void UpdateMonitoringStatus(bool isMonitoring)
    {
        if (isMonitoring)
        {
            StatusIndicator.Fill = new SolidColorBrush(Colors.ForestGreen);
            MonitoringStatusText.Text = "Monitoring";
            StartStopButton.Content = "Pause";
        }
        else
        {
            StatusIndicator.Fill = new SolidColorBrush(Colors.Orange);
            MonitoringStatusText.Text = "Paused";
            StartStopButton.Content = "Resume";
        }
    }

    private void ViewModel_SyncCompleted(object? sender, SyncCompletedEventArgs e)
    {
        // SyncCompleted can fire off the UI thread, so every control and view-model update is
        // marshalled through the dispatcher queue.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (e.Success)
            {
                var deviceText = e.DeviceCount == 1 ? "device" : "devices";
                SyncStatusText.Text = $"Synced • {e.DeviceCount} {deviceText}";
                _viewModel.DeviceCount = e.DeviceCount;
                // The device count is stored and the remote figures refreshed before UpdateUI, so
                // the redraw shows the newly synced total.
                _viewModel.RefreshFromRemoteData();
                UpdateUI();
            }
            else
            {
                SyncStatusText.Text = "Sync failed";
            }
        });
    }

    // MARK: - Actions

    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        TrayService.OpenDashboardInBrowser();
    }

    private void StartStopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsMonitoring)
        {
            _viewModel.StopMonitoring();
            UpdateMonitoringStatus(false);
        }
        else
        {
            _viewModel.StartMonitoring();
            UpdateMonitoringStatus(true);
        }
    }

    private async void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        SyncButton.IsEnabled = false;
        SyncStatusText.Text = "Syncing...";

        // The button is re-enabled after the await; the status text is set later by SyncCompleted.
        await _viewModel.SyncNowAsync();
        SyncButton.IsEnabled = true;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        StatusPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Visible;
        StartWithWindowsToggle.IsOn = App.Current.StartWithWindows;
        MinimizeToTrayToggle.IsOn = App.Current.MinimizeToTray;
    }

    private void StartWithWindowsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        App.Current.StartWithWindows = StartWithWindowsToggle.IsOn;
    }

    private void MinimizeToTrayToggle_Toggled(object sender, RoutedEventArgs e)
    {
        App.Current.MinimizeToTray = MinimizeToTrayToggle.IsOn;
    }

    private void BackFromSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
        StatusPanel.Visibility = Visibility.Visible;
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // The timer, monitoring and sync are all stopped before sign-out so nothing counts or
        // uploads for the old account while the session ends.
        _updateTimer?.Stop();
        _viewModel.StopMonitoring();
        _viewModel.StopCloudSync();
        await _viewModel.SignOutAsync();
        ShowAuth();
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        App.Current.CheckForUpdatesAsync();
    }
}
