using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppDashboard.Services;

/// <summary>
/// The small note the app leaves behind when it hands an install off to Setup. It records
/// which version was running, which one was handed off, and the release notes for the
/// change.
/// </summary>
public sealed class UpdateHandoff
{
    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// When the handoff was written. Classify uses it to ignore a marker that is older than
    /// the retry cooldown.
    /// </summary>
    [JsonPropertyName("startedUtc")]
    public DateTime StartedUtc { get; set; }

    /// <summary>
    /// Caps the stored release notes so the file cannot grow with whatever a release wrote in it.
    /// </summary>
    private const int MaxNotes = 400;

    public static string Path
        => System.IO.Path.Combine(UpdateService.UpdatesDir, "handoff.json");

    /// <summary>
    /// Records a hand-off to Setup.
    /// </summary>
    public static UpdateHandoff Write(Version from, Version to, string? notes)
        => Write(Path, from, to, notes);

    public static UpdateHandoff? Read()
        => Read(Path);

    public static void Clear()
        => Clear(Path);

    /// <summary>
    /// Best-effort write. A failure simply means no marker.
    /// </summary>
    internal static UpdateHandoff Write(string path, Version from, Version to, string? notes)
    {
        var handoff = new UpdateHandoff
        {
            From = Text(from),
            To = Text(to),
            Notes = Clean(notes),
            StartedUtc = DateTime.UtcNow,
        };
        try
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Any failure here is swallowed, so the returned object may exist only in memory.
            File.WriteAllText(path, JsonSerializer.Serialize(handoff));
        }
        catch
        {
        }

        return handoff;
    }

    /// <summary>
    /// Null when there is no handoff, or when it cannot be read.
    /// </summary>
    internal static UpdateHandoff? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var handoff = JsonSerializer.Deserialize<UpdateHandoff>(File.ReadAllText(path));
            if (handoff != null)
            {
                // Notes are cleaned again on read, so a marker edited by hand still gets the same
                // cap and spacing.
                handoff.Notes = Clean(handoff.Notes);
            }
            return handoff;
        }
        catch
        {
            // A corrupt or locked file reads as no marker.
            return null;
        }
    }

    internal static void Clear(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// What a leftover marker at startup means.
    /// </summary>
    internal static UpdateReport Classify(UpdateHandoff? handoff, Version current, bool stillApplying, DateTime utcNow)
    {
        if (handoff == null)
        {
            return UpdateReport.Nothing;
        }

        // A target that cannot be parsed gives no notice rather than a false failure.
        if (!UpdateService.TryParseVersion(handoff.To, out var target))
        {
            return UpdateReport.Nothing;
        }

        // A current version at or past the handed-off one counts as installed, even while Setup
        // may still be running.
        if (UpdateService.Norm(current) >= UpdateService.Norm(target))
        {
            return UpdateReport.Installed;
        }

        if (stillApplying)
        {
            return UpdateReport.StillApplying;
        }

        // Only a recent handoff is reported as a failed install; an older marker is ignored.
        if (!(utcNow - handoff.StartedUtc > UpdateService.FailedRetryCooldown))
        {
            return UpdateReport.DidNotInstall;
        }

        return UpdateReport.Nothing;
    }

    /// <summary>
    /// A Version built from two parts has Build of -1; clamping to zero writes "2.1.0" rather than
    /// "2.1.-1".
    /// </summary>
    private static string Text(Version v) => $"{v.Major}.{Math.Max(0, v.Minor)}.{Math.Max(0, v.Build)}";

    private static string? Clean(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
        {
            return null;
        }

        // Split with a null separator breaks on any whitespace and RemoveEmptyEntries drops the
        // runs, so line breaks and tabs collapse to single spaces before the length cap.
        var text = string.Join(" ", notes.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Notes longer than MaxNotes keep the first 400 characters, lose trailing spaces, and gain
        // "...", so stored text is at most 403 characters.
        return text.Length <= MaxNotes ? text : text[..MaxNotes].TrimEnd() + "...";
    }
}
