using System.Windows;
using System.Windows.Media;

namespace AppDashboard.ViewModels;

/// <summary>Tokens resolved at runtime from the app's shared palette dictionary.</summary>
internal static class Palette
{
    /// <summary>
    /// The resource is looked up on every read, so swapped dictionaries take effect at once. A
    /// missing key, or no running Application, gives gray.
    /// </summary>
    private static Brush Get(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

    public static Brush Good    => Get("StatusGood");
    public static Brush GoodBg  => Get("StatusGoodBg");
    public static Brush Warn    => Get("StatusWarn");
    public static Brush WarnBg  => Get("StatusWarnBg");
    public static Brush Crit    => Get("StatusCrit");
    public static Brush CritBg  => Get("StatusCritBg");
    public static Brush Neutral => Get("StatusNeutral");
    public static Brush NeutralBg => Get("StatusNeutralBg");

    /// <summary>
    /// Keys are built from the tone name, for example Tone.Crit gives "StatusCrit", "StatusCritBg"
    /// and "StatusCritInk".
    /// </summary>
    public static Brush Fill(Tone t) => Get("Status" + Name(t));
    public static Brush Tint(Tone t) => Get("Status" + Name(t) + "Bg");
    public static Brush Ink(Tone t)  => Get("Status" + Name(t) + "Ink");

    /// <summary>
    /// Any tone not listed uses the Neutral keys.
    /// </summary>
    private static string Name(Tone t) => t switch
    {
        Tone.Good => "Good",
        Tone.Warn => "Warn",
        Tone.Crit => "Crit",
        _ => "Neutral"
    };

    /// <summary>Accent ink, used for a flag that is on; faint text for one that is off.</summary>
    public static Brush AccentInk => Get("AccentInkBrush");
    public static Brush Faint     => Get("TextFaintBrush");
}
