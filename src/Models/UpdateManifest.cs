/*
 * Maps update-feed JSON with names such as pub_date onto a version, notes, a publish date and a
 * per-platform dictionary.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AppDashboard.Models;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("pub_date")] public string? PubDate { get; set; }
    [JsonPropertyName("platforms")] public Dictionary<string, UpdatePlatform>? Platforms { get; set; }
}
