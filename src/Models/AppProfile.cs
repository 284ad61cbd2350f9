using System.Text.Json.Serialization;

namespace AppDashboard.Models;

/// <summary>
/// What is known about one kind of app, and how to recognise its program file. Profiles come from
/// the hosted catalog or are captured on this PC (ProfileCatalog).
/// </summary>
public sealed class AppProfile
{
    public string? Name { get; set; }
    public AppProfileMatch? Match { get; set; }

    /// <summary>
    /// Which troubleshooter suits the app, for example "crx-labelprint".
    /// </summary>
    public string? Troubleshooter { get; set; }
}

/// <summary>
/// The program-file facts a profile matches on. An unset criterion matches anything.
/// </summary>
public sealed class AppProfileMatch
{
    public string? OriginalFilename { get; set; }
    public string? FileName { get; set; }
    public string? Company { get; set; }
    public string? Product { get; set; }

    /// <summary>
    /// Whether any criterion is set. A profile with none matches nothing.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyCriterion =>
        !string.IsNullOrWhiteSpace(OriginalFilename) || !string.IsNullOrWhiteSpace(FileName)
        || !string.IsNullOrWhiteSpace(Company) || !string.IsNullOrWhiteSpace(Product);
}
