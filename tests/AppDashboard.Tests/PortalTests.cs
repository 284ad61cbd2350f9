/*
 * Tests the embedded portal page and PortalAuth: the password check, a per-client lockout, and
 * session tokens that end one at a time or all together.
 */
using AppDashboard.Models;
using AppDashboard.Services.WebPortal;

namespace AppDashboard.Tests;

public class PortalTests
{
    [Fact]
    public void Page_is_the_embedded_portal_with_both_lockups_inlined()
    {
        // Html is expected with both lockup markers replaced by exactly two base64 SVG data URIs,
        // while the __CC_NONCE__ marker is left in place.
        var html = PortalPage.Html;

        Assert.Contains("/api/login", html);
        Assert.DoesNotContain("Portal page not found", html);
        Assert.DoesNotContain("Portal page failed to load", html);
        Assert.DoesNotContain("__CC_LOCKUP_ROW__", html);
        Assert.DoesNotContain("__CC_LOCKUP_STACKED__", html);
        Assert.Equal(2, html.Split("src=\"data:image/svg+xml;base64,").Length - 1);
        Assert.Contains("nonce=\"__CC_NONCE__\"", html);
    }

    [Fact]
    public void Password_lockout_and_sessions()
    {
        var settings = new GlobalSettings();
        PortalAuth.SetPassword(settings, "counter-42");
        var auth = new PortalAuth(settings);

        Assert.True(auth.Verify("counter-42"));
        Assert.False(auth.Verify("counter-43"));

        // Four failures leave client-a unlocked; the fifth locks it out.
        for (int i = 0; i < 4; i++) auth.RegisterFailure("client-a");
        Assert.False(auth.IsLockedOut("client-a"));
        auth.RegisterFailure("client-a");
        Assert.True(auth.IsLockedOut("client-a"));

        var token = auth.CreateSession();
        Assert.True(auth.IsValid(token));
        auth.EndSession(token);
        Assert.False(auth.IsValid(token));

        var other = auth.CreateSession();
        auth.ClearAllSessions();
        Assert.False(auth.IsValid(other));
    }
}
