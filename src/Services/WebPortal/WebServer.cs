using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppDashboard.Models;

namespace AppDashboard.Services.WebPortal;

/// <summary>
/// Small HTTP server (System.Net.HttpListener) serving the browser
/// dashboard. Everything except the page itself and login requires an
/// authenticated session cookie.
/// Request handling runs on thread-pool threads and marshals real work onto the
/// UI dispatcher via <see cref="IPortalBridge"/>, so the proven launch/close logic
/// is reused unchanged.
/// </summary>
public sealed class WebServer : IDisposable
{
    /// <summary>
    /// camelCase naming matches the portal page's JSON field names in both directions; request
    /// bodies bind Id, Action, On and Password from id, action, on and password.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // Maximum request-body size accepted by ReadJson: deliberately forgiving
    // relative to the tiny JSON bodies the portal actually sends.
    private const long MaxBodyBytes = 65536;

    /// <summary>
    /// Settings are read once per Start, so a changed port or LAN flag takes effect only after Stop
    /// and Start.
    /// </summary>
    private readonly GlobalSettings _settings;
    private readonly IPortalBridge _bridge;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly PortalAuth _auth;

    // Caps concurrent password verification.
    private readonly SemaphoreSlim _loginGate = new(3, 3);

    private HttpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The dispatcher must be the UI thread's; every bridge call is marshalled onto it with a
    /// 10-second timeout.
    /// </summary>
    public WebServer(GlobalSettings settings, IPortalBridge bridge,
                     System.Windows.Threading.Dispatcher dispatcher, PortalAuth auth)
    {
        _settings = settings;
        _bridge = bridge;
        _dispatcher = dispatcher;
        _auth = auth;
    }

    public bool IsRunning { get; private set; }

    public void Start()
    {
        // A second Start while running is a no-op, so only one listener and one accept loop ever
        // exist.
        if (IsRunning) return;

        // A portal with no password would be open to the LAN — refuse to serve.
        if (!_auth.HasPassword)
        {
            Logger.Warn("Web portal enabled but no password set — not starting", "Portal");
            return;
        }

        var port = _settings.WebPortalPort;
        var allowLan = _settings.WebPortalAllowLan;

        // Bind all interfaces (LAN) or localhost only (default). The "+" prefix needs
        // a one-time urlacl/firewall grant on some machines; if that fails, fall back
        // to localhost so the portal still works on the clinic PC itself.
        var prefix = allowLan ? $"http://+:{port}/" : $"http://localhost:{port}/";
        // LAN mode tries the "+" prefix first; only if that bind throws does it retry on
        // localhost, logging the fallback instead of a second warning.
        if (!TryListen(prefix))
        {
            // Localhost mode gets no retry: a failed localhost bind leaves the portal stopped and
            // IsRunning false.
            if (!allowLan || !TryListen($"http://localhost:{port}/", fellBack: true))
                return;
        }

        // IsRunning is set only after a successful bind, so Stop after a failed Start does
        // nothing.
        IsRunning = true;
        _cts = new CancellationTokenSource();
        // The accept loop runs detached; it ends when the token is cancelled or GetContextAsync
        // throws after the listener stops.
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private bool TryListen(string prefix, bool fellBack = false)
    {
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Logger.Info(fellBack
                ? "Web portal listening on " + prefix + " (LAN bind failed — need one-time network setup; localhost only)"
                : "Web portal listening on " + prefix, "Portal");
            return true;
        }
        catch (Exception ex)
        {
            // Clearing the field keeps a failed HttpListener from being mistaken for a live one by
            // the accept loop or Stop.
            _listener = null;
            if (!fellBack) Logger.Warn("Web portal could not bind " + prefix + ": " + ex.Message, "Portal");
            return false;
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return; // listener stopped / shutting down
            }
            // Each request is handled on its own thread-pool task, so one slow request does not
            // block accepting the next.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    /// <summary>
    /// Writes the baseline security headers on every response, then routes.
    /// Any unhandled failure becomes a 500; the response is always closed.
    /// </summary>
    private void Handle(HttpListenerContext ctx)
    {
        try
        {
            // Headers go on before routing so every response, including 401 and 404, carries them;
            // WriteHtml later replaces the CSP for the page.
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
            ctx.Response.Headers["Content-Security-Policy"] =
                "default-src 'self'; frame-ancestors 'none'; object-src 'none'";
            Route(ctx);
        }
        catch
        {
            // Setting the status can itself throw once the body has started streaming, so it is
            // wrapped and ignored.
            try { ctx.Response.StatusCode = 500; } catch { }
        }
        finally
        {
            // Closing the output stream sends the response; without it the browser connection
            // would hang.
            try { ctx.Response.OutputStream.Close(); } catch { }
        }
    }

    private void Route(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        // A missing URL is treated as the root path, which serves the page rather than failing.
        var path = req.Url?.AbsolutePath ?? "/";
        var method = req.HttpMethod;

        // Unauthenticated surface: shell page and login only.
        if (method == "GET" && (path == "/" || path == "/index.html"))
        {
            WriteHtml(ctx, PortalPage.Html);
            return;
        }
        if (method == "POST" && path == "/api/login")
        {
            HandleLogin(ctx);
            return;
        }

        // Every route below this check needs a valid session cookie; only the page and login are
        // reachable without one.
        if (!Authorized(req))
        {
            WriteJson(ctx, 401, new { error = "unauthorized" });
            return;
        }

        switch (method, path)
        {
            case ("GET", "/api/state"):
                WriteJson(ctx, 200, OnUi(() => _bridge.GetPortalState()));
                break;

            case ("POST", "/api/logout"):
                // The server-side session ends before the cookie is cleared, so a copied token
                // stops working even if the browser keeps it.
                _auth.EndSession(SessionToken(req));
                SetCookie(ctx, "", expire: true);
                WriteJson(ctx, 200, new { ok = true });
                break;

            case ("POST", "/api/action"):
            {
                var body = ReadJson<ActionRequest>(req);
                var id = body?.Id ?? "";
                var action = body?.Action ?? "";
                // A body that fails to parse never reaches the bridge; an empty id or action is
                // still passed on, leaving the bridge to reject it.
                var ok = body != null && OnUi(() => _bridge.PortalAppAction(id, action));
                if (ok) Logger.Info($"Portal: {action} \"{id}\"", "Portal");
                WriteJson(ctx, ok ? 200 : 400, new { ok });
                break;
            }

            case ("POST", "/api/maintenance"):
            {
                var maintenance = ReadJson<MaintenanceRequest>(req);
                // A missing or malformed body is refused rather than read as On = false, which
                // would silently turn maintenance off.
                if (maintenance == null)
                {
                    WriteJson(ctx, 400, new { ok = false });
                    break;
                }

                OnUi(() =>
                {
                    _bridge.PortalSetMaintenance(maintenance.On);
                    return true;
                });
                Logger.Info("Portal: Maintenance Mode " + (maintenance.On ? "on" : "off"), "Portal");
                WriteJson(ctx, 200, new { ok = true });
                break;
            }

            case ("GET", "/api/logs"):
                // 400 lines is the cap on the log tail returned to the browser.
                WriteJson(ctx, 200, new { text = ReadLogTail(400) });
                break;

            default:
                WriteJson(ctx, 404, new { error = "not found" });
                break;
        }
    }

    private void HandleLogin(HttpListenerContext ctx)
    {
        var ip = ctx.Request.RemoteEndPoint?.Address?.ToString() ?? "unknown";
        // Lockout is keyed on the remote address string, so all clients behind one address share a
        // counter; "unknown" groups every unresolvable caller.
        if (_auth.IsLockedOut(ip))
        {
            Logger.Warn("Portal login blocked (too many attempts) from " + ip, "Portal");
            WriteJson(ctx, 429, new { ok = false, error = "too many attempts" });
            return;
        }

        // The body is read before the gate is taken, so the three slots are held only for
        // verification, not for slow uploads.
        var req = ReadJson<LoginRequest>(ctx.Request);
        // Bound concurrent password verification so a burst of login posts
        // (each up to 64 KB) cannot monopolize the thread pool.
        if (!_loginGate.Wait(TimeSpan.FromSeconds(3)))
        {
            WriteJson(ctx, 503, new { ok = false });
            return;
        }

        bool accepted;
        try
        {
            // A missing password is checked as an empty string, so it counts as a failed attempt
            // towards lockout.
            accepted = req != null && _auth.Verify(req.Password ?? "");
        }
        finally
        {
            _loginGate.Release();
        }

        if (accepted)
        {
            _auth.RegisterSuccess(ip);
            // A fresh session token is issued on each successful login rather than reusing one.
            SetCookie(ctx, _auth.CreateSession());
            WriteJson(ctx, 200, new { ok = true });
        }
        else
        {
            _auth.RegisterFailure(ip);
            Logger.Warn("Portal login failed from " + ip, "Portal");
            WriteJson(ctx, 401, new { ok = false, error = "invalid password" });
        }
    }

    private bool Authorized(HttpListenerRequest req) =>
        _auth.IsValid(SessionToken(req));

    private static string? SessionToken(HttpListenerRequest req)
    {
        // Malformed cookie headers can make the Cookies collection throw; that is treated as no
        // session.
        try { return req.Cookies[PortalAuth.CookieName]?.Value; }
        catch { return null; }
    }

    private static void SetCookie(HttpListenerContext ctx, string token, bool expire = false)
    {
        // Intentionally NOT Secure: the portal is served over plain HTTP on the LAN.
        // HttpOnly + SameSite=Strict still block XSS reads and cross-site requests.
        const string attributes = "; Path=/; HttpOnly; SameSite=Strict";
        // Max-Age=0 tells the browser to delete the cookie at once; the same attributes must be
        // repeated or the browser may keep the original.
        var cookie = expire ? PortalAuth.CookieName + "=; Max-Age=0" + attributes : PortalAuth.CookieName + "=" + token + attributes;
        ctx.Response.Headers["Set-Cookie"] = cookie;
    }

    /// <summary>
    /// Send priority runs ahead of queued UI work; after 10 seconds Invoke throws, which Handle
    /// turns into a 500.
    /// </summary>
    private T OnUi<T>(Func<T> f) =>
        _dispatcher.Invoke(f, System.Windows.Threading.DispatcherPriority.Send,
            CancellationToken.None, TimeSpan.FromSeconds(10));

    // Deserializes the JSON body under a 64 KB cap; any failure yields null.
    private static T? ReadJson<T>(HttpListenerRequest req) where T : class
    {
        try
        {
            // Content-Length pre-check rejects oversize bodies before any read;
            // the running-total guard catches chunked transfers the same way.
            if (req.ContentLength64 > MaxBodyBytes) return null;
            using var ms = new MemoryStream();
            var buf = new byte[8192];
            int n;
            // Reading in 8 KB chunks bounds memory to the cap plus one buffer even when
            // Content-Length is absent or false.
            while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0)
            {
                if (ms.Length + n > MaxBodyBytes) return null;
                ms.Write(buf, 0, n);
            }
            // An empty body yields null rather than a deserializer exception, so callers see one
            // failure signal.
            if (ms.Length == 0) return null;
            // GetBuffer avoids a copy; the span is trimmed to Length because the buffer may be
            // larger than the data written.
            var span = new ReadOnlySpan<byte>(ms.GetBuffer(), 0, (int)ms.Length);
            return JsonSerializer.Deserialize<T>(span, Json);
        }
        catch { return null; }
    }

    private static void WriteJson(HttpListenerContext ctx, int status, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Setting the length up front sends a fixed-length response instead of chunked encoding.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteHtml(HttpListenerContext ctx, string html)
    {
        // A new 128-bit nonce per page load means a script nonce seen once cannot be reused on a
        // later load.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The CSP header and the page placeholder must carry the same nonce,
        // otherwise the browser rejects the embedded inline script.
        ctx.Response.Headers["Content-Security-Policy"] =
            "default-src 'self'; " +
            "style-src 'self' 'unsafe-inline'; " +
            "script-src 'self' 'nonce-" + nonce + "'; " +
            "img-src 'self' data:; " +
            "frame-ancestors 'none'; object-src 'none'";
        var bytes = System.Text.Encoding.UTF8.GetBytes(html.Replace("__CC_NONCE__", nonce));
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static string ReadLogTail(int maxLines)
    {
        try
        {
            // Today's log only.
            var path = Path.Combine(Logger.Directory, $"concierge-{DateTime.Now:yyyy-MM-dd}.log");
            if (!File.Exists(path)) return "(no activity logged yet today)";
            // FileShare.ReadWrite lets us read while the Logger has the file open
            // for its own appending writes.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var lines = sr.ReadToEnd().Split('\n');
            // Splitting on '\n' leaves a trailing empty entry when the file ends in a newline;
            // TrimEnd removes it, so at most 400 lines are kept, sometimes one fewer.
            var tail = lines.Length > maxLines ? lines[^maxLines..] : lines;
            return string.Join("\n", tail).TrimEnd();
        }
        catch { return "(log unavailable)"; }
    }

    /// <summary>
    /// Closes the listener immediately rather than letting it drain.
    /// </summary>
    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        // Cancelling first stops the loop from looping again; stopping the listener then makes the
        // pending GetContextAsync throw so the loop returns.
        try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
        _cts = null;
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        _listener = null;
        Logger.Info("Web portal stopped", "Portal");
    }

    public void Dispose() => Stop();

    private sealed class LoginRequest { public string? Password { get; set; } }
    private sealed class ActionRequest { public string? Id { get; set; } public string? Action { get; set; } }
    private sealed class MaintenanceRequest { public bool On { get; set; } }
}
