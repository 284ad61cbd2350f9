/*
 * Handles the portal password and its sessions. SetPassword writes a salted PBKDF2 hash into the
 * settings object, and Verify recomputes that hash for a candidate password. IsLockedOut,
 * RegisterFailure and RegisterSuccess count failed attempts per client string. CreateSession
 * issues a token, IsValid checks the token and extends it, and EndSession or ClearAllSessions drop
 * tokens. Both dictionaries live only in memory, and stale entries are pruned only when a new
 * session is created.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using AppDashboard.Models;

namespace AppDashboard.Services.WebPortal;

// Password gate for the LAN portal. Passwords are hashed with PBKDF2-SHA256; failed
// attempts are counted per source IP with a short lockout, and sessions are opaque random tokens
// that expire after an idle window.
public sealed class PortalAuth
{
    public const string CookieName = "cc_session";

    private const int Iterations = 210_000;
    private const int MaxFailures = 5;
    private static readonly TimeSpan IdleLifetime = TimeSpan.FromHours(8);
    /// <summary>
    /// This caps a session at 12 hours from creation, even when each request keeps renewing the
    /// 8-hour idle expiry.
    /// </summary>
    private static readonly TimeSpan AbsoluteLifetime = TimeSpan.FromHours(12);
    private static readonly TimeSpan LockDuration = TimeSpan.FromSeconds(30);

    private sealed class Session { public DateTime Created; public DateTime Expiry; }
    private sealed class Attempt { public int Failures; public DateTime LockedUntil; }

    private readonly GlobalSettings _settings;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, Attempt> _attempts = new();

    public PortalAuth(GlobalSettings settings) => _settings = settings;

    public bool HasPassword =>
        !string.IsNullOrEmpty(_settings.WebPortalPasswordHash)
        && !string.IsNullOrEmpty(_settings.WebPortalPasswordSalt);

    public static void SetPassword(GlobalSettings settings, string password)
    {
        // A new 16-byte salt is drawn on every call, so setting the same password twice stores
        // different salt and hash strings.
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Hash(password, salt);
        settings.WebPortalPasswordSalt = Convert.ToBase64String(salt);
        settings.WebPortalPasswordHash = Convert.ToBase64String(hash);
    }

    public bool Verify(string password)
    {
        // If either the salt or the hash setting is empty, no candidate password can match.
        if (!HasPassword) return false;
        try
        {
            var salt = Convert.FromBase64String(_settings.WebPortalPasswordSalt);
            var expected = Convert.FromBase64String(_settings.WebPortalPasswordHash);
            // FixedTimeEquals takes the same time wherever the bytes differ. Malformed base64 in
            // the settings throws, and the catch turns that into false.
            return CryptographicOperations.FixedTimeEquals(Hash(password, salt), expected);
        }
        catch { return false; }
    }

    public bool IsLockedOut(string client) =>
        _attempts.TryGetValue(client, out var a) && DateTime.UtcNow < a.LockedUntil;

    public void RegisterFailure(string client)
    {
        var attempt = _attempts.GetOrAdd(client, _ => new Attempt());
        lock (attempt)
        {
            // On the fifth failure, the client is locked for 30 seconds and the count resets to
            // zero, so five more tries are allowed after the lock ends. The lock on the record
            // keeps concurrent increments from being lost.
            if (++attempt.Failures >= MaxFailures)
            {
                attempt.LockedUntil = DateTime.UtcNow + LockDuration;
                attempt.Failures = 0;
            }
        }
    }

    /// <summary>
    /// Removing the record clears both the failure count and any lock that is still active.
    /// </summary>
    public void RegisterSuccess(string client) => _attempts.TryRemove(client, out _);

    public string CreateSession()
    {
        Sweep();
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var now = DateTime.UtcNow;
        _sessions[token] = new Session { Created = now, Expiry = now + IdleLifetime };
        return token;
    }

    public bool IsValid(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        if (!_sessions.TryGetValue(token, out var s)) return false;
        var now = DateTime.UtcNow;
        // For example, a session created at 0h and used every hour never hits the idle expiry, but
        // the check rejects it once more than 12h have passed since creation.
        if (now > s.Expiry || now - s.Created > AbsoluteLifetime)
        {
            _sessions.TryRemove(token, out _);
            return false;
        }
        s.Expiry = now + IdleLifetime; // sliding idle window
        return true;
    }

    public void EndSession(string token)
    {
        if (!string.IsNullOrEmpty(token)) _sessions.TryRemove(token, out _);
    }

    public void ClearAllSessions() => _sessions.Clear();

    private void Sweep()
    {
        var now = DateTime.UtcNow;
        foreach (var kv in _sessions)
            if (now > kv.Value.Expiry || now - kv.Value.Created > AbsoluteLifetime)
                _sessions.TryRemove(kv.Key, out _);
        // Only records that were once locked and whose lock has since passed are removed. Records
        // with failures that never reached a lock stay until RegisterSuccess removes them.
        foreach (var kv in _attempts)
            if (kv.Value.LockedUntil != default && now > kv.Value.LockedUntil)
                _attempts.TryRemove(kv.Key, out _);
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations,
            HashAlgorithmName.SHA256, 32);
}
