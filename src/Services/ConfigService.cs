using System.Reflection;

namespace KeystrokeCounter.Windows.Services;

public static class ConfigService
{
    // ── Supabase ──
    // Placeholders until the project's own values are set; SUPABASE_URL and SUPABASE_ANON_KEY
    // point a run at another project, such as the stand-in in stubs/Supabase.

    public static string SupabaseUrl =>
        Environment.GetEnvironmentVariable("SUPABASE_URL") ?? "https://your-project.supabase.co";

    public static string SupabaseAnonKey =>
        Environment.GetEnvironmentVariable("SUPABASE_ANON_KEY") ?? "your-anon-key";

    // ── App ──

    public static string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    // The latest release's version and download link, published in the project's storage.
    public static string UpdateCheckUrl => $"{SupabaseUrl}/storage/v1/object/public/releases/latest.json";

    // ── Local Dashboard ──

    public const int DashboardPort = 47600;

    public static string DashboardUrl => $"http://localhost:{DashboardPort}/";
}
