/*
 * Keeps this device's keystroke counts in step with a remote account store and caches account-wide
 * totals for the UI. Start runs a background loop that waits a second, runs one sync, marks the
 * last 30 days dirty, and then syncs again and again. The wait between syncs grows with the time
 * since the last MarkDirty call. Each sync, when signed in, uploads the dirty days' counts from
 * StatsService as upserts keyed by email and device id, then downloads today's total, the 30-day
 * history, today's hourly and per-app totals and the app registry. It then re-registers the device
 * and raises its events. The dirty-day set and the remote caches are changed under one lock
 * object, and the dictionary properties hand out copies taken under it.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KeystrokeCounter.Windows.Services;

public class CloudSyncService : IDisposable
{
    /// <summary>
    /// One client serves every request. Its base address is the configured service URL and it sends
    /// the apikey header by default, while each request adds its own Authorization header.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _supabaseUrl;
    private readonly string _supabaseKey;
    /// <summary>
    /// Stable per-install id, read from or written to device_id.txt, so this machine's counts stay
    /// in their own server rows across restarts.
    /// </summary>
    private readonly string _deviceId;
    private readonly StatsService _statsService;
    private readonly AuthService _authService;

    private CancellationTokenSource? _syncCts;
    private Task? _periodicSyncTask;
    private readonly object _lock = new();
    /// <summary>
    /// Days in yyyy-MM-dd form whose local counts still need uploading. PerformSyncAsync snapshots
    /// and clears this set, and a failed day upload puts the day back.
    /// </summary>
    private HashSet<string> _dirtyDays = new();
    /// <summary>
    /// Account-wide total for today from the last successful download. It is zeroed when the local
    /// calendar day changes.
    /// </summary>
    private long _remoteTodayTotal;
    private Dictionary<string, long> _remoteHistory = new();
    private Dictionary<int, long> _remoteHourly = new();
    /// <summary>
    /// Feeds CalculateAdaptiveSyncInterval. MarkDirty and Reset refresh it.
    /// </summary>
    private DateTime _lastActivityTime = DateTime.Now;
    /// <summary>
    /// Set while a sync runs, so the loop and TriggerFullSyncAsync never run two syncs at once.
    /// </summary>
    private bool _isSyncing;
    private bool _disposed;
    /// <summary>
    /// Day that the today-only caches belong to. When GetTodayString returns a different day,
    /// ResetTodayCachesIfNeeded clears those caches.
    /// </summary>
    private string _cachedDay;
    /// <summary>
    /// Hour, then bundle id, then count for today only.
    /// </summary>
    private Dictionary<int, Dictionary<string, RemoteAppCount>> _remoteAppHourly = new();
    /// <summary>
    /// Day, then bundle id, then count, covering the 30 days the server returns.
    /// </summary>
    private Dictionary<string, Dictionary<string, RemoteAppCount>> _remoteAppDaily = new();
    private Dictionary<string, string> _remoteAppRegistry = new();

    public long RemoteTodayTotal => _remoteTodayTotal;
    /// <summary>
    /// Each getter copies under the lock, so callers can enumerate while a download clears and
    /// refills the field. For the nested maps the copy is shallow, so the inner dictionaries are
    /// the same instances.
    /// </summary>
    public Dictionary<string, long> RemoteHistory { get { lock (_lock) return new(_remoteHistory); } }
    public Dictionary<int, long> RemoteHourly { get { lock (_lock) return new(_remoteHourly); } }
    public Dictionary<int, Dictionary<string, RemoteAppCount>> RemoteAppHourly { get { lock (_lock) return new(_remoteAppHourly); } }
    public Dictionary<string, Dictionary<string, RemoteAppCount>> RemoteAppDaily { get { lock (_lock) return new(_remoteAppDaily); } }
    public Dictionary<string, string> RemoteAppRegistry { get { lock (_lock) return new(_remoteAppRegistry); } }
    /// <summary>
    /// These events are raised from whichever thread runs the sync. For the periodic loop that is a
    /// thread-pool thread.
    /// </summary>
    public event EventHandler<long>? TodayTotalUpdated;
    public event EventHandler<List<DeviceInfo>>? DevicesUpdated;
    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

    /// <summary>
    /// Reading the device id may create a file and folder under the local data path, so
    /// constructing this service touches disk.
    /// </summary>
    public CloudSyncService(StatsService statsService, AuthService authService)
    {
        _statsService = statsService;
        _authService = authService;
        _supabaseUrl = ConfigService.SupabaseUrl;
        _supabaseKey = ConfigService.SupabaseAnonKey;
        _deviceId = GetOrCreateDeviceId();
        _cachedDay = GetTodayString();
        _httpClient = new HttpClient { BaseAddress = new Uri(_supabaseUrl) };
        _httpClient.DefaultRequestHeaders.Add("apikey", _supabaseKey);
    }

    public void Start()
    {
        // Only one loop runs at a time. After Stop clears the task, a later Start creates a fresh
        // token source and loop.
        if (_periodicSyncTask != null) return;
        _syncCts = new CancellationTokenSource();
        _periodicSyncTask = Task.Run(() => PeriodicSyncLoop(_syncCts.Token));
    }

    public void Stop()
    {
        // Cancelling ends the loop at its next Task.Delay. It does not wait for a sync already in
        // flight.
        _syncCts?.Cancel();
        _periodicSyncTask = null;
    }

    /// <summary>
    /// Duplicate marks collapse in the set. Refreshing the activity time shortens the next wait to
    /// as little as one second.
    /// </summary>
    public void MarkDirty(string day)
    {
        lock (_lock)
        {
            _dirtyDays.Add(day);
            _lastActivityTime = DateTime.Now;
        }
    }

    public void MarkTodayDirty() => MarkDirty(GetTodayString());

    /// <summary>
    /// If a sync is already running, PerformSyncAsync returns at once. Today then stays dirty and
    /// is uploaded by the following sync.
    /// </summary>
    public async Task TriggerFullSyncAsync()
    {
        MarkTodayDirty();
        await PerformSyncAsync();
    }

    /// <summary>
    /// Clears only the in-memory queue and caches. The loop keeps running and local StatsService
    /// data is untouched.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _dirtyDays.Clear();
            _remoteTodayTotal = 0;
            _remoteHistory.Clear();
            _remoteHourly.Clear();
            _remoteAppHourly.Clear();
            _remoteAppDaily.Clear();
            _remoteAppRegistry.Clear();
            _lastActivityTime = DateTime.Now;
            _cachedDay = GetTodayString();
        }
    }

    /// <summary>
    /// A cancelled Task.Delay throws OperationCanceledException, which ends this task. The history
    /// marking comes after the first sync, so those 30 days are uploaded on the second pass.
    /// </summary>
    private async Task PeriodicSyncLoop(CancellationToken ct)
    {
        // Initial delay so everything is set up
        await Task.Delay(1000, ct);
        await PerformSyncAsync();
        await UploadAllHistoryAsync();
        while (!ct.IsCancellationRequested)
        {
            var interval = CalculateAdaptiveSyncInterval();
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            await PerformSyncAsync();
        }
    }

    /// <summary>
    /// Seconds to wait, tiered by idle time. For example, a last mark 45 s ago gives 5, one 10
    /// minutes ago gives 30, and anything over 15 minutes gives 60.
    /// </summary>
    private int CalculateAdaptiveSyncInterval()
    {
        var timeSinceActivity = (DateTime.Now - _lastActivityTime).TotalSeconds;
        return timeSinceActivity switch
        {
            < 30 => 1,
            < 60 => 5,
            < 300 => 15,
            < 900 => 30,
            _ => 60,
        };
    }

    private async Task PerformSyncAsync()
    {
        // Check-and-set under the lock lets one caller through. A second caller returns without
        // syncing and without raising any event.
        lock (_lock)
        {
            if (_isSyncing) return;
            _isSyncing = true;
        }

        try
        {
            // When signed out or without an email the sync ends silently. The finally block still
            // clears the flag, and no events fire.
            if (!_authService.IsSignedIn) return;
            var email = _authService.CurrentEmail;
            if (string.IsNullOrEmpty(email)) return;

            // Runs before the snapshot, so after midnight the previous day's today-only caches are
            // cleared before new data arrives.
            ResetTodayCachesIfNeeded();

            HashSet<string> daysToUpload;
            lock (_lock)
            {
                // Snapshot and clear together under the lock. Days marked while the upload is
                // running stay queued for the next sync instead of being lost.
                daysToUpload = new HashSet<string>(_dirtyDays);
                _dirtyDays.Clear();
            }

            if (daysToUpload.Count > 0)
                await UploadDaysAsync(daysToUpload, email);

            // Downloads follow the uploads, so these totals can include what this device just
            // sent. The download helpers catch only JsonException, so a network error here reaches
            // the catch below.
            await DownloadTodayTotalAsync(email);
            await DownloadHistoryAsync(email);
            await DownloadHourlyAsync(email);
            await DownloadAppHourlyAsync(email);
            await DownloadAppDailyAsync(email);
            await DownloadAppRegistryAsync(email);
            await RegisterDeviceAsync(email);
            var devices = await GetConnectedDevicesAsync(email);
            DevicesUpdated?.Invoke(this, devices);
            TodayTotalUpdated?.Invoke(this, _remoteTodayTotal);
            SyncCompleted?.Invoke(this, new SyncCompletedEventArgs { DeviceCount = devices.Count, Success = true });
        }
        catch (Exception ex)
        {
            SyncCompleted?.Invoke(this, new SyncCompletedEventArgs { DeviceCount = 0, Success = false, ErrorMessage = ex.Message });
        }
        finally
        {
            lock (_lock) { _isSyncing = false; }
        }
    }

    /// <summary>
    /// Only today-keyed caches are reset. History and per-app daily data are keyed by day and stay
    /// valid across midnight.
    /// </summary>
    private void ResetTodayCachesIfNeeded()
    {
        var today = GetTodayString();
        if (today == _cachedDay) return;
        lock (_lock)
        {
            _cachedDay = today;
            _remoteTodayTotal = 0;
            _remoteHourly.Clear();
            _remoteAppHourly.Clear();
        }
    }

    /// <summary>
    /// Marks today and the 29 days before it, 30 in all. It does no I/O and returns a completed
    /// task. The actual upload happens in a later PerformSyncAsync.
    /// </summary>
    private Task UploadAllHistoryAsync()
    {
        for (int i = 0; i < 30; i++)
        {
            var day = DateTimeOffset.Now.AddDays(-i).ToString("yyyy-MM-dd");
            lock (_lock) { _dirtyDays.Add(day); }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every queued day gets its daily count uploaded. Only today also uploads hourly counts,
    /// per-app hourly counts and the whole app registry.
    /// </summary>
    private async Task UploadDaysAsync(HashSet<string> days, string email)
    {
        foreach (var day in days)
        {
            await UploadDayCountAsync(day, email);
            if (day == GetTodayString())
            {
                var hourlyCounts = _statsService.GetHourlyCounts(day);
                foreach (var h in hourlyCounts)
                    await UploadHourCountAsync(day, h.Hour, h.Count, email);
                await UploadAppCountsAsync(day, email);
                await UploadAppRegistryAsync(email);
            }
        }
    }

    /// <summary>
    /// Looks the day up among the last 365 local days; an older day counts as 0. Taking the maximum
    /// with this device's server row means the upsert never lowers the stored count. For example,
    /// local 120 and server 150 uploads 150. A failed fetch returns 0, so the local value wins.
    /// </summary>
    private async Task UploadDayCountAsync(string day, string email)
    {
        var localCounts = _statsService.GetDailyCounts(365);
        var localCount = localCounts.Find(d => d.Day == day)?.Count ?? 0;
        var serverCount = await FetchDeviceCountAsync(day, email);
        localCount = Math.Max(localCount, serverCount);
        var payload = new
        {
            customer_email = email,
            device_id = _deviceId,
            day,
            count = localCount,
            updated_at = DateTimeOffset.Now.ToString("o"),
        };
        try
        {
            // on_conflict together with Prefer resolution=merge-duplicates makes the POST an
            // upsert on email, device and day. EnsureSuccessStatusCode turns an error status into
            // an exception, so the catch queues the day again.
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/device_day_counts?on_conflict=customer_email,device_id,day");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Headers.Add("Prefer", "resolution=merge-duplicates");
            req.Content = JsonContent.Create(payload);
            (await _httpClient.SendAsync(req)).EnsureSuccessStatusCode();
        }
        catch
        {
            // Marked dirty again, so the next sync uploads the day.
            lock (_lock) { _dirtyDays.Add(day); }
        }
    }

    /// <summary>
    /// Returns 0 when the request throws, when the status is not success, or when no row matches.
    /// </summary>
    private async Task<long> FetchDeviceCountAsync(string day, string email)
    {
        try
        {
            // Email and device id are escaped. The day is inserted as given and is expected in
            // yyyy-MM-dd form.
            var query = $"/rest/v1/device_day_counts?customer_email=eq.{Uri.EscapeDataString(email)}&device_id=eq.{Uri.EscapeDataString(_deviceId)}&day=eq.{day}&select=count";
            var req = new HttpRequestMessage(HttpMethod.Get, query);
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var rows = JsonSerializer.Deserialize<List<DeviceCountRow>>(json);
                return rows?.FirstOrDefault()?.count ?? 0;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Upserts one hour row. The status is not checked and exceptions are swallowed, but every sync
    /// of a dirty today re-sends all hours.
    /// </summary>
    private async Task UploadHourCountAsync(string day, int hour, long count, string email)
    {
        var payload = new
        {
            customer_email = email,
            device_id = _deviceId,
            day,
            hour,
            count,
            updated_at = DateTimeOffset.Now.ToString("o"),
        };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/device_hour_counts?on_conflict=customer_email,device_id,day,hour");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Headers.Add("Prefer", "resolution=merge-duplicates");
            req.Content = JsonContent.Create(payload);
            await _httpClient.SendAsync(req);
        }
        catch { }
    }

    /// <summary>
    /// The RPC body is parsed as a bare number. If it is not a plain integer, for example null, the
    /// previous total is kept.
    /// </summary>
    private async Task DownloadTodayTotalAsync(string email)
    {
        var payload = new { p_email = email, p_day = GetTodayString() };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_account_today_total");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Content = JsonContent.Create(payload);
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                if (long.TryParse(json, out var total))
                {
                    lock (_lock) { _remoteTodayTotal = total; }
                }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// A successful response replaces the whole history. Day strings are trimmed to their date so
    /// they match local yyyy-MM-dd keys.
    /// </summary>
    private async Task DownloadHistoryAsync(string email)
    {
        var payload = new { p_email = email, p_days = 30, p_today = GetTodayString() };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_account_daily_totals");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Content = JsonContent.Create(payload);
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var rows = JsonSerializer.Deserialize<List<RemoteDailyRow>>(json);
                if (rows != null)
                {
                    lock (_lock)
                    {
                        _remoteHistory.Clear();
                        foreach (var row in rows)
                        {
                            var day = NormalizeDayString(row.day);
                            _remoteHistory[day] = row.total_count;
                        }
                    }
                }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Hour keys are stored exactly as the server returns them. A later row with the same hour
    /// overwrites an earlier one.
    /// </summary>
    private async Task DownloadHourlyAsync(string email)
    {
        var payload = new { p_email = email, p_day = GetTodayString() };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_account_hourly_totals");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Content = JsonContent.Create(payload);
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var rows = JsonSerializer.Deserialize<List<RemoteHourlyRow>>(json);
                if (rows != null)
                {
                    lock (_lock)
                    {
                        _remoteHourly.Clear();
                        foreach (var row in rows)
                            _remoteHourly[row.hour] = row.total_count;
                    }
                }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Sends one upsert per local hour and app row for the day, one request at a time.
    /// </summary>
    private async Task UploadAppCountsAsync(string day, string email)
    {
        var hourlyCounts = _statsService.GetAppHourlyCounts(day);
        foreach (var row in hourlyCounts)
            await UploadAppHourCountAsync(day, row.Hour, row.BundleId, row.Count, email);
    }

    /// <summary>
    /// The conflict key includes the bundle id, so each app's hour row for this device is updated
    /// in place.
    /// </summary>
    private async Task UploadAppHourCountAsync(string day, int hour, string bundleId, long count, string email)
    {
        var payload = new
        {
            customer_email = email,
            device_id = _deviceId,
            day,
            hour,
            bundle_id = bundleId,
            count,
            updated_at = DateTimeOffset.Now.ToString("o"),
        };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/device_app_hour_counts?on_conflict=customer_email,device_id,day,hour,bundle_id");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Headers.Add("Prefer", "resolution=merge-duplicates");
            req.Content = JsonContent.Create(payload);
            await _httpClient.SendAsync(req);
        }
        catch { }
    }

    /// <summary>
    /// Sent with each upload of today; every registry entry is one request.
    /// </summary>
    private async Task UploadAppRegistryAsync(string email)
    {
        var registry = _statsService.GetAppRegistry();
        foreach (var entry in registry)
            await UploadAppRegistryEntryAsync(entry.BundleId, entry.AppName, entry.IsHidden, email);
    }

    /// <summary>
    /// The conflict key is email and bundle id without the device, so across devices the last
    /// writer's name and hidden flag win.
    /// </summary>
    private async Task UploadAppRegistryEntryAsync(string bundleId, string appName, bool isHidden, string email)
    {
        var payload = new { customer_email = email, bundle_id = bundleId, app_name = appName, is_hidden = isHidden };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/device_app_registry?on_conflict=customer_email,bundle_id");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Headers.Add("Prefer", "resolution=merge-duplicates");
            req.Content = JsonContent.Create(payload);
            await _httpClient.SendAsync(req);
        }
        catch { }
    }

    /// <summary>
    /// Builds today's hour, then bundle, then count map. A missing app name falls back to the
    /// bundle id, and a repeated hour and bundle pair keeps the last row.
    /// </summary>
    private async Task DownloadAppHourlyAsync(string email)
    {
        var payload = new { p_email = email, p_day = GetTodayString() };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_account_app_hourly_totals");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Content = JsonContent.Create(payload);
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var rows = JsonSerializer.Deserialize<List<RemoteAppHourlyRow>>(json);
                if (rows != null)
                {
                    lock (_lock)
                    {
                        _remoteAppHourly.Clear();
                        foreach (var row in rows)
                        {
                            if (!_remoteAppHourly.ContainsKey(row.hour))
                                _remoteAppHourly[row.hour] = new Dictionary<string, RemoteAppCount>();
                            _remoteAppHourly[row.hour][row.bundle_id] = new RemoteAppCount
                            {
                                BundleId = row.bundle_id,
                                AppName = row.app_name ?? row.bundle_id,
                                Count = row.total_count,
                            };
                        }
                    }
                }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Same shape as the hourly map but keyed by the normalized day, covering the 30 days ending
    /// today.
    /// </summary>
    private async Task DownloadAppDailyAsync(string email)
    {
        var payload = new { p_email = email, p_days = 30, p_today = GetTodayString() };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_account_app_daily_totals");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Content = JsonContent.Create(payload);
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var rows = JsonSerializer.Deserialize<List<RemoteAppDailyRow>>(json);
                if (rows != null)
                {
                    lock (_lock)
                    {
                        _remoteAppDaily.Clear();
                        foreach (var row in rows)
                        {
                            var day = NormalizeDayString(row.day);
                            if (!_remoteAppDaily.ContainsKey(day))
                                _remoteAppDaily[day] = new Dictionary<string, RemoteAppCount>();
                            _remoteAppDaily[day][row.bundle_id] = new RemoteAppCount
                            {
                                BundleId = row.bundle_id,
                                AppName = row.app_name ?? row.bundle_id,
                                Count = row.total_count,
                            };
                        }
                    }
                }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Replaces the bundle-to-name map; a null name is stored as the bundle id.
    /// </summary>
    private async Task DownloadAppRegistryAsync(string email)
    {
        var payload = new { p_email = email };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_account_app_registry");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Content = JsonContent.Create(payload);
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var rows = JsonSerializer.Deserialize<List<RemoteAppRegistryRow>>(json);
                if (rows != null)
                {
                    lock (_lock)
                    {
                        _remoteAppRegistry.Clear();
                        foreach (var row in rows)
                            _remoteAppRegistry[row.bundle_id] = row.app_name ?? row.bundle_id;
                    }
                }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Refreshes last_seen_at and the machine name on every sync through an upsert on email and
    /// device id.
    /// </summary>
    private async Task RegisterDeviceAsync(string email)
    {
        var payload = new
        {
            customer_email = email,
            device_id = _deviceId,
            device_name = Environment.MachineName,
            last_seen_at = DateTimeOffset.Now.ToString("o"),
        };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/devices?on_conflict=customer_email,device_id");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Headers.Add("Prefer", "resolution=merge-duplicates");
            req.Content = JsonContent.Create(payload);
            await _httpClient.SendAsync(req);
        }
        catch { }
    }

    /// <summary>
    /// An empty list stands in for any failure, so SyncCompleted then reports zero devices.
    /// </summary>
    private async Task<List<DeviceInfo>> GetConnectedDevicesAsync(string email)
    {
        var payload = new { p_email = email };
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/rpc/get_account_devices");
            req.Headers.Add("Authorization", $"Bearer {_supabaseKey}");
            req.Content = JsonContent.Create(payload);
            var res = await _httpClient.SendAsync(req);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<DeviceInfo>>(json) ?? new List<DeviceInfo>();
            }
        }
        catch (JsonException) { }
        return new List<DeviceInfo>();
    }

    /// <summary>
    /// Uses the local date, so day boundaries follow the machine's time zone.
    /// </summary>
    private static string GetTodayString() => DateTimeOffset.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// Day values from the server may carry a time part; keep only the date.
    /// </summary>
    private static string NormalizeDayString(string raw)
    {
        // Take only the date portion (first 10 chars: yyyy-MM-dd)
        if (raw.Length >= 10)
            return raw.Substring(0, 10);
        // Shorter strings, including empty ones, pass through unchanged and become their own
        // dictionary keys.
        return raw;
    }

    /// <summary>
    /// Trim drops surrounding whitespace or a trailing newline in the stored id. A new id is a
    /// 36-character GUID string, and its folder is created before writing.
    /// </summary>
    private static string GetOrCreateDeviceId()
    {
        var idFile = Path.Combine(App.GetLocalDataPath(), "device_id.txt");
        if (File.Exists(idFile))
            return File.ReadAllText(idFile).Trim();
        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(idFile)!);
        File.WriteAllText(idFile, id);
        return id;
    }

    /// <summary>
    /// Cancels the loop, then disposes the client. A second call skips both steps.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            Stop();
            _httpClient.Dispose();
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Mapped from the devices RPC by explicit JSON names. LastSeenAt stays the server's raw string.
/// </summary>
public class DeviceInfo
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";
    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = "";
    [JsonPropertyName("last_seen_at")]
    public string LastSeenAt { get; set; } = "";
}

/// <summary>
/// Property names match the server's snake_case JSON, because System.Text.Json matches names
/// exactly by default.
/// </summary>
internal class DeviceCountRow { public long count { get; set; } }

internal class RemoteDailyRow
{
    public long total_count { get; set; }
    public string day { get; set; } = "";
}

internal class RemoteHourlyRow
{
    public int hour { get; set; }
    public long total_count { get; set; }
}

internal class RemoteAppHourlyRow
{
    public int hour { get; set; }
    public string bundle_id { get; set; } = "";
    public string? app_name { get; set; }
    public long total_count { get; set; }
}

internal class RemoteAppDailyRow
{
    public string day { get; set; } = "";
    public string bundle_id { get; set; } = "";
    public string? app_name { get; set; }
    public long total_count { get; set; }
}

internal class RemoteAppRegistryRow
{
    public string bundle_id { get; set; } = "";
    public string? app_name { get; set; }
    public bool is_hidden { get; set; }
}

/// <summary>
/// One app's count within an hour or a day, with a display name that falls back to the bundle id.
/// </summary>
public class RemoteAppCount
{
    public long Count { get; set; }
    public string BundleId { get; set; } = "";
    public string AppName { get; set; } = "";
}

/// <summary>
/// On failure, Success is false, DeviceCount is 0 and ErrorMessage holds the exception message. On
/// success ErrorMessage is left null.
/// </summary>
public class SyncCompletedEventArgs : EventArgs
{
    public int DeviceCount { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
