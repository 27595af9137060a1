using System.IO;
using FluxDM.Core;
using FluxDM.Core.Util;
using FluxDM.App.ViewModels;
using FluxDM.App.Views;
using H.NotifyIcon;
using Wpf.Ui.Controls;

namespace FluxDM.App.Services;

/// <summary>
/// Owns the tray icon, popup, menu and tooltip. It subscribes to static events, so Dispose must run
/// to release it.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly App _app;
    private readonly MainViewModel _vm;
    private readonly TaskbarIcon _icon;
    /// <summary>
    /// Only the latest notification's action is kept: a newer notification replaces it, and a click
    /// consumes it.
    /// </summary>
    private Action? _pendingClick;
    // Icon variant currently shown; the icon is only reassigned when it changes.
    private (bool Dark, TrayState State, int Px)? _shown;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public TrayService(App app, MainViewModel vm)
    {
        _app = app;
        _vm = vm;

        var popup = new TrayPopup(new TrayViewModel(vm, app));
        _icon = new TaskbarIcon
        {
            ToolTipText = "DortaNo",
            // The dark/bright variant follows the taskbar theme — chosen here
            // and on every system-theme/DPI change below.
            Icon = LoadTrayIcon(Brand.IsTaskbarDark(), TrayState.Idle),
            TrayPopup = popup,
            // Left-click opens the popup; right-click opens the context menu.
            PopupActivation = H.NotifyIcon.Core.PopupActivationMode.LeftClick,
            MenuActivation = H.NotifyIcon.Core.PopupActivationMode.RightClick,
            NoLeftClickDelay = true,
            ContextMenu = BuildMenu(),
        };
        _icon.TrayMouseDoubleClick += (_, _) => _app.ShowMainWindow();
        // A click on the notification runs the action registered with it,
        // otherwise it opens the main window.
        _icon.TrayBalloonTipClicked += (_, _) =>
        {
            // Cleared before running, so an action that raises a new notification keeps that new
            // action pending.
            var action = _pendingClick;
            _pendingClick = null;
            if (action != null) action();
            else _app.ShowMainWindow();
        };
        // Shows the icon right away, without efficiency mode.
        _icon.ForceCreate(enablesEfficiencyMode: false);

        // Undone in Dispose. The static event sources would otherwise keep this instance alive
        // after the icon is gone.
        vm.StatsUpdated += UpdateTooltip;
        vm.StatsUpdated += UpdateIcon;
        Loc.LanguageChanged += UpdateTooltip;
        ThemeService.SystemThemeChanged += UpdateIcon;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        // _shown is still null here, so this always reloads once and records the variant, picking
        // up downloads or failures already present.
        UpdateIcon();
    }

    private void OnDisplayChanged(object? sender, EventArgs e)
    {
        // SystemEvents fires off the UI thread; the icon is owned by it.
        _app.Dispatcher.BeginInvoke(UpdateIcon);
    }

    /// <summary>
    /// The tray icon is derived state: the dark/bright variant follows the
    /// system theme and the DPI scale, and downloads or failures appear as a
    /// dot on the icon itself.
    /// </summary>
    private void UpdateIcon()
    {
        // Failures take precedence: one failed item shows the error dot even while others
        // download.
        var state = _vm.FailedCount > 0 ? TrayState.Error
                  : _vm.ActiveCount > 0 ? TrayState.Downloading : TrayState.Idle;
        var shown = (Dark: Brand.IsTaskbarDark(), State: state, Px: TrayIconSize());
        // Compares theme, state and size together; when all three match, the resource is not
        // reloaded.
        if (_shown == shown) return;
        _shown = shown;
        var previous = _icon.Icon;
        _icon.Icon = LoadTrayIcon(shown.Dark, state);
        // Dispose the previous icon once it has been replaced.
        if (!ReferenceEquals(previous, _icon.Icon)) previous?.Dispose();
    }

    /// <summary>
    /// The system small-icon size (SM_CXSMICON), clamped to 16–32 px.
    /// </summary>
    private static int TrayIconSize() =>
        Math.Clamp(GetSystemMetrics(49 /* SM_CXSMICON */), 16, 32);

    // The icons are embedded .ico resources
    // (Assets/Brand/Tray/dortano-tray-<black|white>[-state].ico,
    // white = dark taskbar, black = light taskbar, dot = downloads/errors).
    private static System.Drawing.Icon LoadTrayIcon(bool darkTaskbar, TrayState state)
    {
        var color = darkTaskbar ? "white" : "black";
        var suffix = state switch
        {
            TrayState.Downloading => "-downloading",
            TrayState.Error => "-error",
            _ => "",
        };
        var name = $"dortano-tray-{color}{suffix}.ico";
        // A missing resource throws, and during construction that stops the tray from being
        // created.
        using var stream = (System.Windows.Application.GetResourceStream(
            new Uri($"pack://application:,,,/Assets/Brand/Tray/{name}"))
            ?? throw new InvalidOperationException($"Missing tray icon {name}")).Stream;
        // The requested size picks the nearest frame in the .ico.
        var px = TrayIconSize();
        return new System.Drawing.Icon(stream, px, px);
    }

    private enum TrayState { Idle, Downloading, Error }

    private System.Windows.Controls.ContextMenu BuildMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // Flow direction and headers are resource references, so a language switch updates the
        // menu without rebuilding it.
        menu.SetResourceReference(System.Windows.FrameworkElement.FlowDirectionProperty, "AppFlowDirection");
        System.Windows.Controls.MenuItem Item(string headerKey, SymbolRegular icon, Action onClick)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Icon = new SymbolIcon { Symbol = icon },
            };
            item.SetResourceReference(System.Windows.Controls.HeaderedItemsControl.HeaderProperty, headerKey);
            item.Click += (_, _) => onClick();
            menu.Items.Add(item);
            return item;
        }
        Item("Common.OpenApp", SymbolRegular.AppGeneric24, () => _app.ShowMainWindow());
        Item("Tray.Menu.NewDownload", SymbolRegular.Add24,
            () => _vm.PasteAndAddCommand.Execute(null));
        menu.Items.Add(new System.Windows.Controls.Separator());
        Item("Common.PauseAll", SymbolRegular.Pause24, () => _app.Manager.PauseAll());
        Item("Common.ResumeAll", SymbolRegular.Play24, () => _app.Manager.ResumeAll());
        menu.Items.Add(new System.Windows.Controls.Separator());
        Item("Tray.Menu.Exit", SymbolRegular.Dismiss24, () => _ = _app.ExitAsync());
        return menu;
    }

    private string _lastTooltip = "";

    private void UpdateTooltip()
    {
        // Only exactly one active download uses the ".One" text. The speed shown is the total
        // across downloads.
        var text = _vm.ActiveCount == 0
            ? Loc.F("Tray.Tooltip.None", "DortaNo")
            : Loc.F(_vm.ActiveCount == 1 ? "Tray.Tooltip.One" : "Tray.Tooltip.Many",
                "DortaNo", _vm.ActiveCount, Format.Speed(_vm.TotalSpeed));
        // The icon is touched only when the text actually changes.
        if (text == _lastTooltip) return;
        _lastTooltip = text;
        _icon.ToolTipText = text;
    }

    public void ShowNotification(string title, string message, Action? onClick)
    {
        // Replaces any earlier pending action, even one whose notification is still on screen.
        _pendingClick = onClick;
        try
        {
            _icon.ShowNotification(title, message, H.NotifyIcon.Core.NotificationIcon.Info);
        }
        catch (Exception ex)
        {
            // A failed notification is only logged; its action stays pending until the next click
            // or notification.
            Log.Warn("Notification failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _vm.StatsUpdated -= UpdateTooltip;
        _vm.StatsUpdated -= UpdateIcon;
        Loc.LanguageChanged -= UpdateTooltip;
        ThemeService.SystemThemeChanged -= UpdateIcon;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        _icon.Dispose();
    }
}
