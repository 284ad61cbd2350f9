using System.Windows;

namespace AppDashboard.Services;

/// <summary>
/// Swaps the Dark or Light palette (Themes/Dark.xaml, Themes/Light.xaml) merged into the
/// application's resources. Brushes looked up by key (Palette, DynamicResource) follow at once.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// "Dark" or "Light". Dark is what App.xaml merges before anything is applied.
    /// </summary>
    public static string Current { get; private set; } = "Dark";

    /// <summary>
    /// Raised after a different palette has been merged.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Any name other than "Light" (ignoring case) means Dark. Applying the theme already in
    /// force changes nothing and raises nothing.
    /// </summary>
    public static void Apply(string theme)
    {
        string name = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
        var app = Application.Current;
        if (app is null) { Current = name; return; }

        var merged = app.Resources.MergedDictionaries;
        var old = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Themes/", StringComparison.OrdinalIgnoreCase) == true);
        if (old is not null && name == Current) return;

        var dict = new ResourceDictionary
        {
            Source = new Uri($"/AppDashboard;component/Themes/{name}.xaml", UriKind.Relative)
        };
        // The new palette takes the old one's place, so it keeps the same precedence.
        if (old is null) merged.Add(dict);
        else merged[merged.IndexOf(old)] = dict;

        Current = name;
        Changed?.Invoke();
    }

    public static void Toggle() => Apply(Current == "Dark" ? "Light" : "Dark");
}
