/*
 * Owns every service instance and turns their events into observable properties for the main
 * window. Each recorded keystroke refreshes TodayCount and marks today's date dirty for cloud
 * sync. Signing in, through a saved session or by email, calls StatsService.Initialize with the
 * email before counts are read. Signing out stops monitoring and sync before clearing the session
 * and zeroing the counts. Dispose removes the handlers, then disposes each service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KeystrokeCounter.Windows.Services;

namespace KeystrokeCounter.Windows.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly AuthService _authService;
    private readonly StatsService _statsService;
    private readonly KeyMonitorService _keyMonitorService;
    private readonly CloudSyncService _cloudSyncService;
    private readonly LocalDashboardServer _localDashboardServer;
    private bool _disposed;

    // ── Observable Properties ──

    [ObservableProperty]
    private long _todayCount;

    /// <summary>
    /// Like each field marked [ObservableProperty], this backs a generated public property
    /// (RemoteTodayTotal) that raises PropertyChanged. It is copied from the sync service only when
    /// RefreshFromRemoteData is called.
    /// </summary>
    [ObservableProperty]
    private long _remoteTodayTotal;

    [ObservableProperty]
    private int _deviceCount;

    /// <summary>
    /// Guards StartMonitoring and StopMonitoring, so the monitor and dashboard server are started
    /// or stopped only when the state actually changes.
    /// </summary>
    [ObservableProperty]
    private bool _isMonitoring;

    [ObservableProperty]
    private bool _isSignedIn;

    [ObservableProperty]
    private string? _userEmail;

    [ObservableProperty]
    private string? _errorMessage;

    // ── Sync Event ──

    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

    // ── Constructor ──

    public MainViewModel()
    {
        // Created in dependency order: StatsService comes first because the key monitor, cloud
        // sync and dashboard server all receive it, and AuthService is created before
        // CloudSyncService.
        _authService = new AuthService();
        _statsService = new StatsService();
        _keyMonitorService = new KeyMonitorService(_statsService);
        _cloudSyncService = new CloudSyncService(_statsService, _authService);
        _localDashboardServer = new LocalDashboardServer(_statsService, _keyMonitorService);

        _keyMonitorService.KeystrokeRecorded += OnKeystrokeRecorded;
        _cloudSyncService.SyncCompleted += OnSyncCompleted;
    }

    // ── Service Lifecycle ──

    private void OnKeystrokeRecorded(object? sender, KeystrokeEventArgs e)
    {
        RefreshCounts();
        // The day key comes from the local clock, e.g. a keystroke at local 23:59 marks that date
        // even if UTC is already on the next day.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        _cloudSyncService.MarkDirty(today);
    }

    private void OnSyncCompleted(object? sender, SyncCompletedEventArgs e)
    {
        // Re-raised with the view model as sender, so subscribers only need a reference to the
        // view model.
        SyncCompleted?.Invoke(this, e);
    }

    private void RefreshCounts()
    {
        TodayCount = _statsService.GetTodayCount();
    }

    public void RefreshFromRemoteData()
    {
        RemoteTodayTotal = _cloudSyncService.RemoteTodayTotal;
    }

    // ── Authentication ──

    public async Task<bool> CheckExistingSessionAsync()
    {
        try
        {
            // This asks the server to re-check the license. An exception or an invalid license
            // leads to false.
            var user = await _authService.GetCurrentUserAsync();
            if (user != null)
            {
                UserEmail = user.Email;
                IsSignedIn = true;
                // Initialize runs before RefreshCounts, so the count is read after the stats
                // service has the email.
                _statsService.Initialize(user.Email);
                RefreshCounts();
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    public async Task VerifyEmailAsync(string email)
    {
        try
        {
            ErrorMessage = null;
            var user = await _authService.VerifyEmailAsync(email);

            UserEmail = user.Email;
            IsSignedIn = true;
            _statsService.Initialize(user.Email);
            RefreshCounts();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            // The message stays available for binding, and the exception is rethrown so the caller
            // sees the failure too.
            throw;
        }
    }

    public async Task SignOutAsync()
    {
        try
        {
            // Monitoring and sync are stopped before the session is cleared. StopMonitoring does
            // nothing if monitoring is already off.
            StopMonitoring();
            StopCloudSync();
            _cloudSyncService.Reset();
            await _authService.SignOutAsync();

            UserEmail = null;
            IsSignedIn = false;
            TodayCount = 0;
            RemoteTodayTotal = 0;
        }
        catch (Exception)
        {
        }
    }

    // ── Monitoring ──

    [RelayCommand]
    public void StartMonitoring()
    {
        if (!IsMonitoring)
        {
            _keyMonitorService.Start();
            _localDashboardServer.Start();
            IsMonitoring = true;
        }
    }

    [RelayCommand]
    public void StopMonitoring()
    {
        if (IsMonitoring)
        {
            _keyMonitorService.Stop();
            _localDashboardServer.Stop();
            IsMonitoring = false;
        }
    }

    // ── Cloud Sync ──

    public void StartCloudSync()
    {
        _cloudSyncService.Start();
    }

    public void StopCloudSync()
    {
        _cloudSyncService.Stop();
    }

    public async Task SyncNowAsync()
    {
        await _cloudSyncService.TriggerFullSyncAsync();
    }

    // ── Dispose ──

    public void Dispose()
    {
        if (!_disposed)
        {
            // Handlers are removed first, so no event reaches this object while the services are
            // being disposed.
            _keyMonitorService.KeystrokeRecorded -= OnKeystrokeRecorded;
            _cloudSyncService.SyncCompleted -= OnSyncCompleted;
            _localDashboardServer.Dispose();
            _keyMonitorService.Dispose();
            _statsService.Dispose();
            _cloudSyncService.Dispose();
            _authService.Dispose();
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
