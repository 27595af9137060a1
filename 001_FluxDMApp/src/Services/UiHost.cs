using FluxDM.Core;
using FluxDM.Core.Ipc;
using FluxDM.Core.Models;
using FluxDM.App.ViewModels;
using FluxDM.App.Views;
using CoreProbe = FluxDM.Core.Video.VideoProbe;

namespace FluxDM.App.Services;

/// <summary>The single IAppUi wired into the manager: posts to the UI thread and shows the dialogs.</summary>
public sealed class UiHost : IAppUi
{
    private readonly App _app;
    // Native calls used to bring a dialog to the foreground, or flash its
    // taskbar button when Windows refuses focus.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool FlashWindow(IntPtr hwnd, bool invert);
    /// <summary>
    /// Set by the constructor. It is null until a UiHost is created, and the last one created wins.
    /// </summary>
    public static UiHost Current { get; private set; } = null!;

    // One details window per item: double-clicking a row repeatedly must not
    // stack identical windows.
    private readonly Dictionary<Guid, DetailsWindow> _details = new();

    public UiHost(App app)
    {
        _app = app;
        Current = this;
    }

    // Calls can arrive on a background thread — windows have to open on the
    // UI thread, so hop first.
    private static void OnUi(Action a)
    {
        var d = System.Windows.Application.Current.Dispatcher;
        // On the UI thread the action runs at once. Otherwise it is queued, and the caller returns
        // before any window opens.
        if (d.CheckAccess()) a();
        else d.BeginInvoke(a);
    }

    public void ShowMainWindow() => OnUi(_app.ShowMainWindow);

    public void ShowAddDialog(AddRequest request)
        => OnUi(() => BringToFront(new AddDownloadWindow(
            new AddDownloadViewModel(_app.Manager, _app.Bridge, request))));
    public void ShowAddDialogForUrl(string url) => ShowAddDialog(new AddRequest { Url = url });
    public void ShowVideoDialog(AddRequest context, CoreProbe probe, string optionId, string container)
        => OnUi(() => BringToFront(new AddDownloadWindow(
            new AddDownloadViewModel(_app.Manager, _app.Bridge, context, probe, optionId, container))));

    /// <summary>Topmost flash focuses the window reliably (a plain Show+Activate
    /// leaves it behind other apps because Windows limits focus stealing).
    /// Only drop Topmost once we've actually confirmed the window is in the
    /// foreground. If focus wasn't granted up-front, keep the flag until the
    /// user comes back to it.</summary>
    private static void BringToFront(System.Windows.Window w)
    {
        // Set before Show so the window appears above other apps even when focus is refused.
        w.Topmost = true;
        w.Show();
        if (w.WindowState == System.Windows.WindowState.Minimized)
            w.WindowState = System.Windows.WindowState.Normal;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        // SetForegroundWindow can report failure while the window is still foreground, so the
        // foreground handle is checked too.
        var inForeground = SetForegroundWindow(hwnd) || GetForegroundWindow() == hwnd;
        w.Activate();
        w.Focus();
        if (inForeground)
        {
            w.Topmost = false;
        }
        else
        {
            // Couldn't grab focus — flash the taskbar button so the user
            // notices where to click, and drop Topmost once they do.
            FlashWindow(hwnd, true);
            // The handler unsubscribes itself, so Topmost is dropped on the first activation only.
            EventHandler? onActivated = null;
            onActivated = (_, _) =>
            {
                w.Topmost = false;
                w.Activated -= onActivated;
            };
            w.Activated += onActivated;
        }
    }

    // Notifications about queued videos and refreshed links.
    public void OnVideoQueued(DownloadItem item)
        => Notify.Toast(Loc.T("Toast.VideoAdded.Title"),
            Loc.F("Toast.VideoAdded.Body", item.FileName));
    public void OnLinkRefreshed(DownloadItem item)
        => Notify.Toast(Loc.T("Toast.LinkRefreshed.Title"),
            Loc.F("Toast.LinkRefreshed.Body", item.FileName));

    // The fetched link was for a different file than the queued one — say so.
    public void OnRefreshDifferentFile(DownloadItem item)
        => Notify.Toast(Loc.T("Toast.RefreshDifferent.Title"),
            Loc.F("Toast.RefreshDifferent.Body", item.FileName));

    /// <summary>
    /// Runs on the UI thread through OnUi, so _details is never touched from two threads. The entry
    /// is removed on Closed, so reopening after a close creates a new window.
    /// </summary>
    public void ShowDetails(DownloadItemViewModel vm) => OnUi(() =>
    {
        // One window per item — bring the existing one forward instead of
        // stacking identical copies.
        if (_details.TryGetValue(vm.Id, out var existing))
        {
            // Restores to Normal from maximized as well as minimized.
            existing.WindowState = System.Windows.WindowState.Normal;
            existing.Activate();
            return;
        }
        var w = new DetailsWindow(vm);
        _details[vm.Id] = w;
        w.Closed += (_, _) => _details.Remove(vm.Id);
        w.Show();
    });
    public void OnSettingsChanged(AppSettings s) => OnUi(() => _app.ApplyRuntimeSettings(s));
}
