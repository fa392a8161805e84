using Microsoft.Data.Sqlite;

namespace KeystrokeCounter.Windows.Services;

/// <summary>
/// The local keystroke store: one SQLite database per account under the app's data folder.
/// Keystrokes are written on the UI thread while sync reads on a background thread, so every
/// use of the connection holds the lock.
/// </summary>
public class StatsService : IDisposable
{
    private readonly object _lock = new();
    private SqliteConnection? _connection;

    // ── Store ──

    public void Initialize(string email)
    {
        lock (_lock)
        {
            _connection?.Dispose();
            var dbPath = Path.Combine(App.GetLocalDataPath(), $"stats-{email}.db");
            _connection = new SqliteConnection($"Data Source={dbPath}");
            _connection.Open();
            Execute(@"
                PRAGMA journal_mode = WAL;
                CREATE TABLE IF NOT EXISTS app_hour_counts (
                    day TEXT NOT NULL,
                    hour INTEGER NOT NULL,
                    bundle_id TEXT NOT NULL,
                    count INTEGER NOT NULL,
                    PRIMARY KEY (day, hour, bundle_id));
                CREATE TABLE IF NOT EXISTS app_registry (
                    bundle_id TEXT PRIMARY KEY,
                    app_name TEXT NOT NULL,
                    is_hidden INTEGER NOT NULL DEFAULT 0);");
        }
    }

    public void RecordKeystroke(string bundleId, string appName)
    {
        var now = DateTime.Now;
        lock (_lock)
        {
            Execute(@"
                INSERT INTO app_hour_counts (day, hour, bundle_id, count) VALUES ($day, $hour, $bundle_id, 1)
                ON CONFLICT (day, hour, bundle_id) DO UPDATE SET count = count + 1;
                INSERT INTO app_registry (bundle_id, app_name) VALUES ($bundle_id, $app_name)
                ON CONFLICT (bundle_id) DO UPDATE SET app_name = excluded.app_name;",
                ("$day", now.ToString("yyyy-MM-dd")), ("$hour", now.Hour), ("$bundle_id", bundleId), ("$app_name", appName));
        }
    }

    // ── Queries ──

    public long GetTodayCount()
    {
        return Query("SELECT COALESCE(SUM(count), 0) FROM app_hour_counts WHERE day = $day",
            r => r.GetInt64(0), ("$day", DateTime.Now.ToString("yyyy-MM-dd")))[0];
    }

    public List<HourlyCount> GetHourlyCounts(string day)
    {
        return Query("SELECT hour, SUM(count) FROM app_hour_counts WHERE day = $day GROUP BY hour ORDER BY hour",
            r => new HourlyCount(r.GetInt32(0), r.GetInt64(1)), ("$day", day));
    }

    /// <summary>
    /// Counts of the last <paramref name="days"/> days, today included; days with no keystrokes are left out.
    /// </summary>
    public List<DailyCount> GetDailyCounts(int days)
    {
        var since = DateTime.Now.AddDays(1 - days).ToString("yyyy-MM-dd");
        return Query("SELECT day, SUM(count) FROM app_hour_counts WHERE day >= $since GROUP BY day ORDER BY day",
            r => new DailyCount(r.GetString(0), r.GetInt64(1)), ("$since", since));
    }

    public List<AppHourlyCount> GetAppHourlyCounts(string day)
    {
        return Query("SELECT hour, bundle_id, count FROM app_hour_counts WHERE day = $day ORDER BY hour, bundle_id",
            r => new AppHourlyCount(r.GetInt32(0), r.GetString(1), r.GetInt64(2)), ("$day", day));
    }

    public List<AppRegistryEntry> GetAppRegistry()
    {
        return Query("SELECT bundle_id, app_name, is_hidden FROM app_registry ORDER BY bundle_id",
            r => new AppRegistryEntry(r.GetString(0), r.GetString(1), r.GetBoolean(2)));
    }

    // ── SQLite ──

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = CreateCommand(sql, parameters);
        command.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
    {
        lock (_lock)
        {
            using var command = CreateCommand(sql, parameters);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
                rows.Add(read(reader));
            return rows;
        }
    }

    private SqliteCommand CreateCommand(string sql, (string Name, object Value)[] parameters)
    {
        var command = _connection!.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _connection?.Dispose();
            _connection = null;
        }
        GC.SuppressFinalize(this);
    }
}

// ── Supporting Models ──

public record HourlyCount(int Hour, long Count);

public record DailyCount(string Day, long Count);

public record AppHourlyCount(int Hour, string BundleId, long Count);

public record AppRegistryEntry(string BundleId, string AppName, bool IsHidden);
