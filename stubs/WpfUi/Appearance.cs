// Stand-in for WPF-UI's accent handling (the real library is not served by the package registry).
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public static class ApplicationAccentColorManager
{
    /// <summary>Writes the accent colours, and brushes of them, into the application's resources.</summary>
    public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent)
    {
        var resources = Application.Current.Resources;
        foreach (var (key, color) in new[]
        {
            ("SystemAccentColor", systemAccent), ("SystemAccentColorPrimary", primaryAccent),
            ("SystemAccentColorSecondary", secondaryAccent), ("SystemAccentColorTertiary", tertiaryAccent),
        })
        {
            resources[key] = color;
            resources[key + "Brush"] = new SolidColorBrush(color);
        }
        resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(secondaryAccent);
    }
}
