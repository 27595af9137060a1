/*
 * Loads two JSON resources embedded in the assembly on first use and turns them into
 * application-wide color, brush and image resources plus localized strings. Apply reads the dark
 * or light token set, writes each color as a Color and a SolidColorBrush resource, and recolors
 * brushes handed out earlier by Live. It then calls ApplySurfaces, which writes fixed surface
 * colors and maps WPF-UI keys onto them, before setting the WPF-UI accent. Current holds the last
 * applied colors and is shared by Apply, ApplySurfaces and Live, so Live starts a key at gray
 * until Apply has recorded it. IconFrame and IsTaskbarDark are standalone helpers.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace FluxDM.App.Services;

/// <summary>
/// DortaNo design-system wiring. Loads the ui-tokens/copy JSON embedded
/// in the assembly, writes the Norneria* color and brush keys, and rewrites the
/// WPF-UI accent ramp + the control surface keys the XAML does not thread through.
/// Brushes handed out by Live() are mutated in place when the palette changes.
/// </summary>
public static class Brand
{
    /// <summary>
    /// Pack URI of the .ico resource, decoded by IconFrame.
    /// </summary>
    public const string IconPack = "pack://application:,,,/Assets/Brand/dortano-icon.ico";

    /// <summary>
    /// Last applied color per key, covering both the token keys and the surface keys; the WPF-UI
    /// override loop and Live read from it.
    /// </summary>
    private static readonly Dictionary<string, Color> Current = new();
    /// <summary>
    /// Weak references to brushes returned by Live, grouped by key, so Apply can recolor them in
    /// place without keeping them alive.
    /// </summary>
    private static readonly Dictionary<string, List<WeakReference<SolidColorBrush>>> LiveBrushes = new();

    /// <summary>
    /// Surface colors are fixed dark/light hex pairs here rather than read from the token JSON;
    /// ApplySurfaces turns each key into Color and Brush resources.
    /// </summary>
    private static readonly Dictionary<string, (string Dark, string Light)> Surfaces = new()
    {
        ["NorneriaWindowBackground"] = ("#0D1124", "#EDEEE9"),
        ["NorneriaSidebarBackground"] = ("#111633", "#F7F7F3"),
        ["NorneriaCardBackground"] = ("#131936", "#FFFFFF"),
        ["NorneriaCardHover"] = ("#19203F", "#F7F8FC"),
        ["NorneriaCardBorder"] = ("#20274A", "#DEDFD8"),
        ["NorneriaDivider"] = ("#222846", "#ECECE6"),
        ["NorneriaTextPrimary"] = ("#E8EAF3", "#11152A"),
        ["NorneriaTextSecondary"] = ("#AAB1CB", "#474E66"),
        ["NorneriaTextTertiary"] = ("#7D85A5", "#6E758D"),
        ["NorneriaInputBackground"] = ("#0F1430", "#FFFFFF"),
        ["NorneriaNavSelected"] = ("#1E2548", "#E9EDFF"),
        ["NorneriaSubtleHover"] = ("#1A2142", "#F0F3FF"),
        ["NorneriaControlBackground"] = ("#182043", "#FFFFFF"),
        ["NorneriaControlHover"] = ("#1F2850", "#F3F5FB"),
        ["NorneriaControlBorder"] = ("#2B3360", "#D6D8DF"),
        ["NorneriaCompletedTint"] = ("#163A2E", "#E3F4EA"),
        ["NorneriaPausedTint"] = ("#232A48", "#ECEEF4"),
    };

    /// <summary>WPF-UI keys that drive a fixed themed surface (no semantic
    /// follow-up needed): each simply re-points at the matching Norneria token.</summary>
    private static readonly (string Ui, string Source)[] WpfUiOverrides =
    {
        ("ApplicationBackground", "NorneriaWindowBackground"),
        ("CardBackgroundFillColorDefault", "NorneriaCardBackground"),
        ("CardBackgroundFillColorSecondary", "NorneriaCardHover"),
        ("CardStrokeColorDefault", "NorneriaCardBorder"),
        ("CardBackground", "NorneriaCardBackground"),
        ("CardBorderBrush", "NorneriaCardBorder"),
        ("LayerFillColorDefault", "NorneriaWindowBackground"),
        ("TextFillColorPrimary", "NorneriaTextPrimary"),
        ("TextFillColorSecondary", "NorneriaTextSecondary"),
        ("TextFillColorTertiary", "NorneriaTextTertiary"),
        ("DividerStrokeColorDefault", "NorneriaDivider"),
        ("SubtleFillColorSecondary", "NorneriaSubtleHover"),
        ("SubtleFillColorTertiary", "NorneriaNavSelected"),
        ("ControlFillColorDefault", "NorneriaControlBackground"),
        ("ControlFillColorSecondary", "NorneriaControlHover"),
        ("ControlFillColorTertiary", "NorneriaControlHover"),
        ("ControlStrokeColorDefault", "NorneriaControlBorder"),
        ("ControlElevationBorder", "NorneriaControlBorder"),
        ("ButtonBackground", "NorneriaControlBackground"),
        ("ButtonBackgroundPointerOver", "NorneriaControlHover"),
        ("ButtonBorder", "NorneriaControlBorder"),
        ("TextControlBackground", "NorneriaInputBackground"),
        ("TextControlBackgroundPointerOver", "NorneriaInputBackground"),
        ("TextControlBackgroundFocused", "NorneriaInputBackground"),
        ("TextControlElevationBorder", "NorneriaControlBorder"),
        ("TextControlBorder", "NorneriaControlBorder"),
        ("ComboBoxBackground", "NorneriaControlBackground"),
        ("ContextMenuBackground", "NorneriaCardBackground"),
    };

    /// <summary>
    /// Detached clones of the two JSON roots, filled once by EnsureLoaded.
    /// </summary>
    private static JsonElement _tokens, _copy;
    private static bool _loaded;

    private static void EnsureLoaded()
    {
        // The flag is set before the loads, so loading is attempted at most once per process.
        if (_loaded) return;
        _loaded = true;
        _tokens = LoadJson("dortano-ui-tokens.json");
        _copy = LoadJson("dortano-copy.json");
    }

    private static JsonElement LoadJson(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The manifest resource name must match exactly; a missing resource throws instead of
        // yielding a null stream.
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Brand resource {name} is missing.");
        using var doc = JsonDocument.Parse(stream);
        // Clone copies the root out of the document so the element stays usable after the using
        // disposes the JsonDocument.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Parses strings such as "#0D1124" into a Color through WPF's ColorConverter.
    /// </summary>
    private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>Applies the Norneria palette for the chosen mode and the WPF-UI
    /// accent ramp derived from the tokens themselves.</summary>
    public static void Apply(bool dark)
    {
        EnsureLoaded();
        // The chosen object must contain accent, accentHover, accentPressed, onAccent, stateTrack
        // and a state object with downloading, completed, paused and failed, because GetProperty
        // throws on any missing name.
        var colors = _tokens.GetProperty(dark ? "dark" : "light");
        var state = colors.GetProperty("state");
        var norneriaKeys = new Dictionary<string, string>
        {
            ["NorneriaAccent"] = colors.GetProperty("accent").GetString()!,
            ["NorneriaAccentHover"] = colors.GetProperty("accentHover").GetString()!,
            ["NorneriaAccentPressed"] = colors.GetProperty("accentPressed").GetString()!,
            ["NorneriaOnAccent"] = colors.GetProperty("onAccent").GetString()!,
            ["NorneriaTrack"] = colors.GetProperty("stateTrack").GetString()!,
            ["NorneriaStateDownloading"] = state.GetProperty("downloading").GetString()!,
            ["NorneriaStateCompleted"] = state.GetProperty("completed").GetString()!,
            ["NorneriaStatePaused"] = state.GetProperty("paused").GetString()!,
            ["NorneriaStateFailed"] = state.GetProperty("failed").GetString()!,
        };
        var resources = System.Windows.Application.Current.Resources;
        foreach (var (key, hex) in norneriaKeys)
        {
            var color = Hex(hex);
            Current[key] = color;
            resources[key + "Color"] = color; // dynamic-resource ColorAnimation targets
            // Each Apply stores a new brush instance under the key, so lookups that resolve the
            // resource dynamically see the replacement.
            resources[key + "Brush"] = new SolidColorBrush(color);
            if (LiveBrushes.TryGetValue(key, out var weaks))
            {
                // Dead references are dropped first, then surviving Live brushes are recolored in
                // place, so their identity is kept. Only the token keys in this loop are recolored
                // this way.
                weaks.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var weak in weaks)
                    if (weak.TryGetTarget(out var brush)) brush.Color = color;
            }
        }
        // The last line of this method reads NorneriaOnAccent from Current, which the loop above
        // has already filled.
        ApplySurfaces(dark);

        // In dark mode the WPF-UI accent uses fixed colors instead of the token accent; in light
        // mode it uses the token accent and accentHover. The token accent is passed as the final
        // argument in both modes.
        var accentLight = dark ? Hex("#3B56F6") : Hex(norneriaKeys["NorneriaAccent"]);
        var accentLightHover = dark ? Hex("#5068F7") : Hex(norneriaKeys["NorneriaAccentHover"]);
        Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(accentLight, accentLightHover, accentLight, Hex(norneriaKeys["NorneriaAccent"]));
        // On-accent text is fixed white in both modes and does not follow the onAccent token,
        // which feeds NorneriaTextOnAccentBrush instead.
        resources["TextOnAccentFillColorPrimaryBrush"] = new SolidColorBrush(Colors.White);
        resources["TextOnAccentFillColorSecondaryBrush"] = new SolidColorBrush(Color.FromArgb(0xD0, 0xFF, 0xFF, 0xFF));
        // Follows the mode-dependent accent passed to WPF-UI, so in dark mode it differs from
        // NorneriaAccentBrush.
        resources["NorneriaPrimaryBrush"] = new SolidColorBrush(accentLight);
        resources["NorneriaTextOnAccentBrush"] = new SolidColorBrush(Current["NorneriaOnAccent"]);
    }

    /// <summary>
    /// The surface loop must run before the override loop, because each override reads its source
    /// color from Current.
    /// </summary>
    private static void ApplySurfaces(bool dark)
    {
        var resources = System.Windows.Application.Current.Resources;
        foreach (var (key, hexes) in Surfaces)
        {
            var color = Hex(dark ? hexes.Dark : hexes.Light);
            Current[key] = color;
            resources[key + "Color"] = color;
            resources[key + "Brush"] = new SolidColorBrush(color);
        }
        // Re-point each WPF-UI key at a fresh brush instance of the matching
        // surface color. The text box, button, combo box, context menu, card and
        // application background keys are also replaced under their raw name.
        foreach (var (ui, source) in WpfUiOverrides)
        {
            // Each source in WpfUiOverrides names a Surfaces key; a source missing from Current
            // would throw KeyNotFoundException.
            var theme = Current[source];
            resources[ui + "Brush"] = new SolidColorBrush(theme);
            // For example, ButtonBorder is written as ButtonBorderBrush, ButtonBorder and
            // ButtonBorderColor, while DividerStrokeColorDefault is written only as
            // DividerStrokeColorDefaultBrush and DividerStrokeColorDefaultColor.
            bool textOrButton = ui.StartsWith("TextControl") || ui.StartsWith("Button");
            if (textOrButton || ui is "ComboBoxBackground" or "ContextMenuBackground"
                or "CardBackground" or "CardBorderBrush" or "ApplicationBackground")
                resources[ui] = new SolidColorBrush(theme);
            resources[ui + "Color"] = theme;
        }
        // The transparent brand-lockup wordmark PNG: a distinct bitmap per theme.
        resources["NorneriaLockupImage"] = new BitmapImage(
            new Uri($"pack://application:,,,/Assets/Brand/dortano-lockup-{(dark ? "dark" : "light")}-1600.png"));
    }

    /// <summary>A color-bound brush that tracks Apply() — for elements (the state
    /// dots) whose fill color is computed in code rather than bound to a dynamic
    /// brush resource at authoring time.</summary>
    public static SolidColorBrush Live(string key)
    {
        EnsureLoaded();
        // An unknown key, or any call before Apply, starts the brush at gray. The brush is still
        // registered, so a later Apply that writes a token key recolors it.
        var brush = new SolidColorBrush(Current.TryGetValue(key, out var c) ? c : Colors.Gray);
        if (!LiveBrushes.TryGetValue(key, out var list)) LiveBrushes[key] = list = new();
        // Collected entries are pruned only once a list passes 512 references, which bounds growth
        // from repeated calls.
        if (list.Count > 512) list.RemoveAll(w => !w.TryGetTarget(out _));
        list.Add(new WeakReference<SolidColorBrush>(brush));
        return brush;
    }

    public static string Tagline(bool arabic)
    {
        EnsureLoaded();
        // A missing language object or tagline property throws, while a JSON null value yields an
        // empty string; Description follows the same rule.
        return _copy.GetProperty(arabic ? "ar" : "en").GetProperty("tagline").GetString() ?? "";
    }

    public static string Description(bool arabic)
    {
        EnsureLoaded();
        return _copy.GetProperty(arabic ? "ar" : "en").GetProperty("description").GetString() ?? "";
    }

    /// <summary>Picks the .ico image for a target logical size from the icon pack:
    /// the exact pixel size, else the next larger one, else the largest.</summary>
    public static ImageSource IconFrame(double dip, double pixelsPerDip)
    {
        // Converts logical size to device pixels: 16 DIP at 1.5 pixels per DIP gives 24. With 16,
        // 32 and 48 pixel frames, 24 picks the 32 frame, and 64 falls back to the 48 frame.
        var px = (int)Math.Round(dip * pixelsPerDip);
        var frames = new IconBitmapDecoder(new Uri(IconPack), BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad).Frames.OrderBy(f => f.PixelWidth).ToList();
        return frames.FirstOrDefault(f => f.PixelWidth == px)
            ?? frames.FirstOrDefault(f => f.PixelWidth > px)
            ?? frames.Last();
    }

    public static bool IsTaskbarDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Reports dark when the key is absent, the value is absent or not an int, or the value
            // is 0. Any exception while reading also reports dark.
            return key?.GetValue("SystemUsesLightTheme") is not int v || v == 0;
        }
        catch { return true; }
    }
}
