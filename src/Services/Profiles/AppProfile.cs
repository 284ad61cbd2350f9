using AppDashboard.Models;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace AppDashboard.Services.Profiles;

/// <summary>
/// Fields compared by ProfileCatalog.Match. The version-derived fields are empty when no version
/// info could be read.
/// </summary>
public sealed record AppIdentity(string FileName, string OriginalFilename, string Company, string Product)
{
    public static AppIdentity Read(string launchTarget)
    {
        // Fallback identity is the launch target's own file name with empty version fields, so
        // Read does not throw.
        var display = Path.GetFileName(launchTarget);
        try
        {
            // Resolve a shortcut to its real target and version-check that; a shortcut carries no
            // version info of its own.
            var real = launchTarget;
            if (Path.GetExtension(launchTarget).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                var res = ShortcutResolver.Resolve(launchTarget);
                // An unresolved shortcut falls back to the .lnk itself.
                if (res != null && !string.IsNullOrWhiteSpace(res.Target)) real = res.Target;
            }

            if (File.Exists(real))
            {
                var v = FileVersionInfo.GetVersionInfo(real);
                // FileName comes from the resolved target, so profiles match the executable's
                // name, not the shortcut's.
                return new AppIdentity(Path.GetFileName(real), v.OriginalFilename ?? "", v.CompanyName ?? "", v.ProductName ?? "");
            }
        }
        catch { }
        return new AppIdentity(display, "", "", "");
    }
}

/// <summary>
/// Matches an app against AppProfiles and merges the bundled, hosted and locally captured registries.
/// </summary>
public sealed class ProfileCatalog
{
    /// <summary>
    /// One client shared by all instances. A feed slower than 30 s fails and the current catalog
    /// stays.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _feedUrl;
    /// <summary>
    /// Only ever replaced whole, never mutated, so a Match on another thread sees either the old or
    /// the new catalog.
    /// </summary>
    private volatile AppProfileCatalog _catalog;

    private static readonly System.Text.Json.JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly System.Text.Json.JsonSerializerOptions Pretty = new() { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private static string Dir => AppPaths.Roaming;

    /// <summary>Per-machine cache of the last good hosted catalog (authoritative where the feed is set).</summary>
    private static string HostedCachePath => Path.Combine(Dir, "profiles.json");

    /// <summary>Locally captured profiles, kept merged ahead of the hosted ones so a site's custom shape
    /// keeps working if the shared entry drifts.</summary>
    private static string LocalPath => Path.Combine(Dir, "profiles.local.json");

    public ProfileCatalog(string feedUrl)
    {
        _feedUrl = feedUrl;
        // Built synchronously from disk. The feed is contacted only in RefreshAsync.
        _catalog = BuildMerged();
    }

    /// <summary>For tests: a fixed catalog that is not read from disk.</summary>
    internal ProfileCatalog(IEnumerable<AppProfile> profiles)
    {
        // An empty feed URL makes RefreshAsync return at once.
        _feedUrl = "";
        _catalog = new AppProfileCatalog { Profiles = profiles.ToList() };
    }

    /// <summary>First profile whose every set criterion matches. Unset criteria match anything and count
    /// for nothing; a profile with no criterion set matches nothing at all, so an empty shipped entry can
    /// never be mistaken for a match.</summary>
    public AppProfile? Match(string launchTarget)
    {
        if (string.IsNullOrWhiteSpace(launchTarget)) return null;

        AppIdentity id;
        try { id = AppIdentity.Read(launchTarget); }
        catch { return null; }

        // First match wins, so the order from BuildMerged decides between overlapping profiles.
        foreach (var profile in _catalog.Profiles)
        {
            var m = profile.Match;
            if (m is null || !m.HasAnyCriterion) continue;
            // File names compare whole (trimmed, case-insensitive). Company and product are
            // substring matches, e.g. Product "Suite" matches "Imaging Suite 5". An empty identity
            // field never satisfies a set substring criterion.
            if (!Empty(m.OriginalFilename) && !Eq(m.OriginalFilename, id.OriginalFilename)) continue;
            if (!Empty(m.FileName) && !Eq(m.FileName, id.FileName)) continue;
            if (!Empty(m.Company) && !Contains(id.Company, m.Company)) continue;
            if (!Empty(m.Product) && !Contains(id.Product, m.Product)) continue;
            return profile;
        }
        return null;
    }

    /// <summary>Persist a captured profile and refresh the in-memory catalog.</summary>
    public void AddLocal(AppProfile profile)
    {
        // A local file that exists but cannot be read is left alone rather than overwritten.
        List<AppProfile> local;
        try { local = File.Exists(LocalPath) ? Parse(File.ReadAllText(LocalPath)).Profiles : new List<AppProfile>(); }
        catch { return; }
        // A same-name entry is replaced case-insensitively. Unnamed profiles are never replaced,
        // so each one captured adds another.
        local.RemoveAll(x => !string.IsNullOrWhiteSpace(x.Name)
            && string.Equals(x.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        local.Add(profile);

        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(LocalPath, System.Text.Json.JsonSerializer.Serialize(
                new AppProfileCatalog { Profiles = local }, Pretty));
        }
        catch { }

        // Rebuilt from disk, so a profile whose write failed does not appear.
        _catalog = BuildMerged();
    }

    public static string ToJson(AppProfile profile) =>
        System.Text.Json.JsonSerializer.Serialize(profile, Pretty);

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // Only absolute https URLs are fetched. Anything else leaves the catalog as it is.
            if (!Uri.TryCreate(_feedUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return;
            var json = await Http.GetStringAsync(_feedUrl, ct).ConfigureAwait(false);
            var fetched = System.Text.Json.JsonSerializer.Deserialize<AppProfileCatalog>(json, ReadOptions);
            if (fetched is null) return;
            // The raw text is cached only after it deserialized to a non-null catalog. Invalid
            // JSON throws first and leaves the old cache in place.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(HostedCachePath, json); } catch { }
            _catalog = BuildMerged();
            Logger.Info($"App-profile catalog refreshed ({fetched.Profiles.Count} hosted profiles)", "Profiles");
        }
        catch { /* shipped + hosted-cache profiles stay in effect */ }
    }

    /// <summary>Local captures first, so a learned profile wins over the shared one for the same app.</summary>
    private static AppProfileCatalog BuildMerged()
    {
        var merged = new AppProfileCatalog();
        merged.Profiles.AddRange(ReadList(LocalPath));
        merged.Profiles.AddRange(ReadHosted().Profiles);
        return merged;
    }

    private static AppProfileCatalog ReadHosted()
    {
        // A fetched catalog (including one cached from a prior session) outranks the shipped seed, so
        // retiring a profile never needs a re-release.
        try { if (File.Exists(HostedCachePath)) return Parse(File.ReadAllText(HostedCachePath)); } catch { }

        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Matched by suffix, so the resource's namespace prefix does not matter.
            var resName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("profiles.seed.json", StringComparison.OrdinalIgnoreCase));
            if (resName != null)
            {
                using var stream = asm.GetManifestResourceStream(resName);
                using var reader = new StreamReader(stream!);
                return Parse(reader.ReadToEnd());
            }
        }
        catch { }
        return new AppProfileCatalog();
    }

    private static List<AppProfile> ReadList(string path)
    {
        try { if (File.Exists(path)) return Parse(File.ReadAllText(path)).Profiles; } catch { }
        return new List<AppProfile>();
    }

    /// <summary>
    /// JSON "null" yields an empty catalog rather than null.
    /// </summary>
    private static AppProfileCatalog Parse(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<AppProfileCatalog>(json, ReadOptions) ?? new AppProfileCatalog();

    private static bool Empty(string? s) => string.IsNullOrWhiteSpace(s);
    private static bool Eq(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    private static bool Contains(string haystack, string needle) =>
        !string.IsNullOrEmpty(haystack) && !string.IsNullOrEmpty(needle)
        && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
