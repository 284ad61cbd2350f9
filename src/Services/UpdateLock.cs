using System.IO;

namespace AppDashboard.Services;

/// <summary>
/// The marker that says an update is still applying: a file in <see cref="UpdateService.UpdatesDir"/>
/// holding the UTC time (ticks, as text) until which Setup may still be running. It is active only
/// before that time, so a marker left behind by a Setup that never finished expires by itself.
/// </summary>
public static class UpdateLock
{
    private static string Path => System.IO.Path.Combine(UpdateService.UpdatesDir, "update.lock");

    /// <summary>
    /// Marks Setup as running for the next <paramref name="hold"/>. A failure to write throws, so the
    /// update that needed the marker stops.
    /// </summary>
    internal static void Set(TimeSpan hold)
    {
        Directory.CreateDirectory(UpdateService.UpdatesDir);
        File.WriteAllText(Path, (DateTime.UtcNow + hold).Ticks.ToString());
    }

    /// <summary>True while the marker's time is still ahead. A missing or unreadable marker is not active.</summary>
    public static bool IsActive()
    {
        try
        {
            return File.Exists(Path)
                && long.TryParse(File.ReadAllText(Path), out var ticks)
                && ticks > DateTime.UtcNow.Ticks && ticks <= DateTime.MaxValue.Ticks;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Best-effort delete.</summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(Path)) File.Delete(Path);
        }
        catch
        {
        }
    }
}
