/*
 * Wraps the JSON "profiles" array as a list that starts empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AppDashboard.Models;

public sealed class AppProfileCatalog { [JsonPropertyName("profiles")] public List<AppProfile> Profiles { get; set; } = []; }
