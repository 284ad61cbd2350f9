using System.Text.Json.Serialization;

namespace AppDashboard.Models;

/// <summary>
/// One platform's download in the update manifest.
/// </summary>
public sealed class UpdatePlatform
{
    /// <summary>Where the installer is downloaded from.</summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}
