using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AppDashboard.Services.WebPortal;

/// <summary>
/// The mobile portal's single document. Embedded as an assembly resource and
/// loaded once.
/// </summary>
public static class PortalPage
{
    private static string? _html;

    /// <summary>
    /// Fallback pages are cached too, so a failed load is not retried.
    /// </summary>
    public static string Html => _html ??= Load();

    private static string Load()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Matched by suffix because manifest names carry the namespace prefix; the first match
            // wins.
            string? res = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("portal.html",
                    System.StringComparison.OrdinalIgnoreCase));
            if (res is null) return "<!doctype html><h1>Portal page not found</h1>";
            using Stream s = asm.GetManifestResourceStream(res)!;
            using var r = new StreamReader(s);
            string html = r.ReadToEnd();

            /* Inline the lockups as data URIs — served by the binary, so the
             * portal needs no separate asset route. */
            html = html.Replace("__CC_LOCKUP_ROW__",
                                 DataUri(asm, "Brand.lockup-dark.svg"))
                       .Replace("__CC_LOCKUP_STACKED__",
                                 DataUri(asm, "Brand.lockup-stacked-dark.svg"));

            return html;
        }
        catch
        {
            return "<!doctype html><h1>Portal page failed to load</h1>";
        }
    }

    /// <summary>
    /// A missing resource throws, which Load turns into the failure page.
    /// </summary>
    private static string DataUri(Assembly asm, string resource)
    {
        using Stream s = asm.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException(resource + " is not embedded");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        // Base64 grows the bytes by 4/3: a 3,000-byte SVG becomes 4,000 characters.
        return "data:image/svg+xml;base64," + Convert.ToBase64String(ms.ToArray());
    }
}
