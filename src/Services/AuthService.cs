/*
 * Checks an email against the active rows of the licenses table over Supabase's REST API and keeps
 * the result as a signed-in session. The constructor restores any session saved in session.json,
 * so IsSignedIn can be true at startup before any network call. GetCurrentUserAsync then re-checks
 * the license and signs out if the license is gone or expired. Signing in writes the session file
 * and signing out deletes it. Both raise SessionChanged after the in-memory session changes.
 * Network failures during a re-check keep the user signed in.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KeystrokeCounter.Windows.Services;

public class AuthService : IDisposable
{
    /// <summary>
    /// Every request goes through this one client. Its BaseAddress lets requests use relative
    /// /rest/v1 paths, and the apikey header is sent with each request.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _supabaseUrl;
    private readonly string _supabaseKey;
    /// <summary>
    /// Null means signed out. It is set from the saved file or by VerifyEmailAsync, and cleared by
    /// SignOutAsync.
    /// </summary>
    private AccountSession? _currentSession;
    private bool _disposed;

    public event EventHandler? SessionChanged;

    public AuthService()
    {
        _supabaseUrl = ConfigService.SupabaseUrl;
        _supabaseKey = ConfigService.SupabaseAnonKey;

        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_supabaseUrl)
        };
        _httpClient.DefaultRequestHeaders.Add("apikey", _supabaseKey);

        // Restores a previous sign-in from disk only. The license is not checked again until
        // GetCurrentUserAsync or RevalidateLicenseAsync runs.
        LoadPersistedSession();
    }

    public bool IsSignedIn => _currentSession != null;
    public string? CurrentEmail => _currentSession?.Email;

    /// <summary>
    /// Verify email by checking the licenses table in Supabase based on customer_email
    /// </summary>
    public async Task<UserInfo> VerifyEmailAsync(string email)
    {
        var trimmedEmail = email.Trim().ToLowerInvariant();

        if (string.IsNullOrEmpty(trimmedEmail) || !trimmedEmail.Contains('@'))
        {
            throw new AuthException("Invalid email address");
        }

        // Check the licenses table for an active license with this email
        var url = $"/rest/v1/licenses?customer_email=eq.{Uri.EscapeDataString(trimmedEmail)}&status=eq.active&select=license_key,expires_at";

        // The query uses PostgREST eq. filters on email and status = active, and selects only
        // license_key and expires_at. The email is escaped, so characters such as '+' keep their
        // meaning in the URL.
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The same key is sent both as apikey and as the bearer token.
        request.Headers.Add("Authorization", $"Bearer {_supabaseKey}");

        var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            await response.Content.ReadAsStringAsync();
            // Any non-success status becomes this generic AuthException, and the status code is
            // not passed on.
            throw new AuthException("Failed to verify email. Please try again.");
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        var licenses = JsonSerializer.Deserialize<List<LicenseInfo>>(responseBody);

        // An empty JSON array means no active row matched this email.
        if (licenses == null || licenses.Count == 0)
        {
            throw new AuthException("No active license found for this email.\nPlease purchase a license at store.example");
        }

        // Only the first returned row is checked. A null expires_at counts as never expiring;
        // otherwise the time is compared with UtcNow.
        var license = licenses[0];

        // Check expiration
        if (license.ExpiresAt.HasValue && license.ExpiresAt.Value < DateTime.UtcNow)
        {
            throw new AuthException("Your license has expired.\nPlease renew at store.example");
        }

        // Store the verified session
        var session = new AccountSession
        {
            Email = trimmedEmail,
            VerifiedAt = DateTime.UtcNow
        };

        // The field is set before the event is raised, so handlers that read IsSignedIn or
        // CurrentEmail see the new session. A failed file write does not undo the sign-in.
        _currentSession = session;
        PersistSession(session);
        SessionChanged?.Invoke(this, EventArgs.Empty);

        return new UserInfo { Email = trimmedEmail };
    }

    /// <summary>
    /// Get the current user, re-validating the license with Supabase.
    /// </summary>
    public async Task<UserInfo?> GetCurrentUserAsync()
    {
        if (_currentSession == null) return null;

        var stillValid = await RevalidateLicenseAsync();
        if (!stillValid)
        {
            // Clears both the in-memory and the saved session and raises SessionChanged before
            // returning null.
            await SignOutAsync();
            return null;
        }

        return new UserInfo { Email = _currentSession.Email };
    }

    /// <summary>
    /// Re-check that the license is still active in Supabase.
    /// </summary>
    public async Task<bool> RevalidateLicenseAsync()
    {
        if (_currentSession == null) return false;

        try
        {
            var url = $"/rest/v1/licenses?customer_email=eq.{Uri.EscapeDataString(_currentSession.Email)}&status=eq.active&select=license_key,expires_at";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", $"Bearer {_supabaseKey}");

            var response = await _httpClient.SendAsync(request);

            // Server error statuses keep the session valid. Only a successful reply with no active
            // row, or with an expired one, returns false.
            if (!response.IsSuccessStatusCode)
            {
                // Request failed: give benefit of the doubt
                return true;
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            // Malformed JSON throws here and is caught below, which also yields true.
            var licenses = JsonSerializer.Deserialize<List<LicenseInfo>>(responseBody);

            if (licenses == null || licenses.Count == 0)
            {
                // License no longer active
                return false;
            }

            var license = licenses[0];
            if (license.ExpiresAt.HasValue && license.ExpiresAt.Value < DateTime.UtcNow)
            {
                // License expired
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            // Network error: give benefit of the doubt
            return true;
        }
    }

    /// <summary>
    /// Does all its work synchronously and returns an already-completed Task.
    /// </summary>
    public Task SignOutAsync()
    {
        _currentSession = null;
        ClearPersistedSession();
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    // ── Session Persistence ──

    private void LoadPersistedSession()
    {
        try
        {
            var sessionPath = GetSessionFilePath();
            if (File.Exists(sessionPath))
            {
                var json = File.ReadAllText(sessionPath);
                // A file holding JSON null deserializes to null, which leaves the user signed out.
                _currentSession = JsonSerializer.Deserialize<AccountSession>(json);
            }
        }
        catch (Exception)
        {
            // If we can't load the session, user needs to re-verify
        }
    }

    private void PersistSession(AccountSession session)
    {
        try
        {
            var sessionPath = GetSessionFilePath();
            var directory = Path.GetDirectoryName(sessionPath);
            // Creates the data folder on the first save.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var json = JsonSerializer.Serialize(session);
            // Overwrites any earlier session. If writing fails, the session lasts only in memory
            // for this run.
            File.WriteAllText(sessionPath, json);
        }
        catch (Exception)
        {
            // Persistence failure is not critical
        }
    }

    private void ClearPersistedSession()
    {
        try
        {
            var sessionPath = GetSessionFilePath();
            if (File.Exists(sessionPath))
            {
                File.Delete(sessionPath);
            }
        }
        catch
        {
            // Ignore deletion errors
        }
    }

    private static string GetSessionFilePath()
    {
        return Path.Combine(
            App.GetLocalDataPath(),
            "session.json");
    }

    public void Dispose()
    {
        // The flag makes a second Dispose call skip disposing the client again.
        if (!_disposed)
        {
            _httpClient.Dispose();
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}

// ── Exceptions ──

public class AuthException : Exception
{
    public AuthException(string message) : base(message) { }
}

// ── Supporting Models ──

public class UserInfo
{
    public string Email { get; set; } = "";
}

/// <summary>
/// Round-trips through session.json, using snake_case keys set by JsonPropertyName.
/// </summary>
internal class AccountSession
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("verified_at")]
    public DateTime VerifiedAt { get; set; }
}

/// <summary>
/// Maps one row of the licenses query. A JSON null expires_at gives a null ExpiresAt.
/// </summary>
internal class LicenseInfo
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = "";

    [JsonPropertyName("expires_at")]
    public DateTime? ExpiresAt { get; set; }
}
