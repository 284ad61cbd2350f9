/*
 * Loads and saves the dashboard settings as indented camelCase JSON, with enum values written as
 * their names. Load writes defaults when no file exists; on any read or parse failure it keeps the
 * bad file as a .bak copy and returns defaults.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppDashboard.Models;

namespace AppDashboard.Services;

/// <summary>JSON config store at %APPDATA%\ClinicConcierge\config.json.</summary>
public sealed class JsonConfigStore : IConfigStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public string ConfigPath { get; }

    public JsonConfigStore(string? path = null)
    {
        ConfigPath = path ?? System.IO.Path.Combine(AppPaths.Roaming, "config.json");
    }

    public DashboardConfig Load()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                var fresh = DashboardConfig.CreateDefault();
                Save(fresh);
                return fresh;
            }
            var json = File.ReadAllText(ConfigPath);
            // A file holding just the JSON literal null deserializes to null and yields defaults,
            // but unlike the missing-file case these are not written back.
            return JsonSerializer.Deserialize<DashboardConfig>(json, Options)
                   ?? DashboardConfig.CreateDefault();
        }
        catch
        {
            // The backup must come before Save(defaults), which overwrites config.json; reversed,
            // the unreadable contents would be lost.
            TryBackup();
            var defaults = DashboardConfig.CreateDefault();
            // Failure to write is swallowed so Load still returns usable defaults.
            try { Save(defaults); } catch { }
            return defaults;
        }
    }

    public void Save(DashboardConfig config)
    {
        var dir = System.IO.Path.GetDirectoryName(ConfigPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, Options));
    }

    private void TryBackup()
    {
        try
        {
            if (File.Exists(ConfigPath)) File.Copy(ConfigPath, ConfigPath + ".bak", overwrite: true);
        }
        catch { }
    }
}
