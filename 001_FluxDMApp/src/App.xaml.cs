using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using FluxDM.App.Services;
using FluxDM.App.ViewModels;
using FluxDM.App.Views;
using FluxDM.Core;
using FluxDM.Core.Ipc;
using FluxDM.Core.Models;
using FluxDM.Core.Update;
using FluxDM.Core.Util;

namespace FluxDM.App;

/// <summary>
/// The start: one instance per user, the engine, the browser bridge, the window and the tray.
/// `--background` (the native host's and the Run key's start) stays in the tray.
/// </summary>
public partial class App : Application
{
    public DownloadManager Manager { get; private set; } = null!;
    public BrowserBridge Bridge { get; private set; } = null!;
    public UpdateService Updates { get; private set; } = null!;
    public bool IsExiting { get; private set; }

    private readonly CancellationTokenSource _stop = new();
    private Task _listener = Task.CompletedTask;
    private MainViewModel _vm = null!;
    private MainWindow? _main;
    private TrayService? _tray;
    private DispatcherTimer? _clipboardTimer;
    private string? _lastClipboard;
    private FloatingWidget? _widget;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second start hands over to the first one and leaves.
        if (await PipeClient.TryConnectAsync(AppInfo.PipeName, TimeSpan.FromMilliseconds(300)) is { } running)
        {
            await using (running)
            {
                try
                {
                    await Frame.WriteAsync(running, new JsonObject { ["type"] = "activate" }, CancellationToken.None);
                    await Frame.ReadAsync(running, CancellationToken.None);
                }
                catch (IOException) { }
            }
            Shutdown();
            return;
        }

        var settings = SettingsStore.Load();
        Loc.Apply(settings.Language);
        ThemeService.Apply(settings.Theme);
        Manager = new DownloadManager(settings);
        Manager.Completed += item => Dispatcher.BeginInvoke(() => ShowCompletionNotification(item));
        Updates = new UpdateService(AppInfo.UpdateManifestUrl);
        Updates.UpdateAvailable += (manifest, tooOld) => Dispatcher.BeginInvoke(() => new UpdateWindow(manifest, tooOld, Updates).Show());
        Bridge = new BrowserBridge(Manager, new UiHost(this));
        _listener = Bridge.ListenAsync(_stop.Token);

        _vm = new MainViewModel(Manager);
        _main = new MainWindow(_vm, () => Manager.Settings.CloseToTray);
        // Without close-to-tray, closing the window ends the app.
        _main.Closed += (_, _) => { if (!IsExiting) _ = ExitAsync(); };
        MainWindow = _main;
        if (!e.Args.Contains("--background")) ShowMainWindow();

        _tray = new TrayService(this, _vm);
        Notify.Handler = _tray.ShowNotification;
        NativeHostRegistrar.EnsureRegistered();
        ApplyRuntimeSettings(settings);
        if (settings.AutoCheckUpdates) _ = Updates.CheckAsync(manual: false);
    }

    public void ShowMainWindow()
    {
        if (_main is null || IsExiting) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>Stops the listener and the downloads (their bytes kept, the list saved), then the tray.</summary>
    public async Task ExitAsync()
    {
        if (IsExiting) return;
        IsExiting = true;
        _stop.Cancel();
        _clipboardTimer?.Stop();
        _widget?.Close();
        await Manager.ShutdownAsync();
        await _listener;
        Notify.Handler = null;
        _tray?.Dispose();
        _main?.Close();
        Shutdown();
    }

    /// <summary>The settings that live in the app rather than the engine: the clipboard watch and the floating widget.</summary>
    public void ApplyRuntimeSettings(AppSettings settings)
    {
        if (settings.MonitorClipboard && _clipboardTimer is null)
        {
            _lastClipboard = ReadClipboard();
            _clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clipboardTimer.Tick += (_, _) => CheckClipboard();
            _clipboardTimer.Start();
        }
        else if (!settings.MonitorClipboard && _clipboardTimer is not null)
        {
            _clipboardTimer.Stop();
            _clipboardTimer = null;
        }

        if (settings.ShowFloatingWidget)
        {
            // The user can close the widget (Alt+F4 once it has focus); the next apply makes a new one.
            if (_widget is null) (_widget = new FloatingWidget(_vm)).Closed += (_, _) => _widget = null;
            _widget.Show();
        }
        else
        {
            _widget?.Close();
            _widget = null;
        }
    }

    private static string? ReadClipboard()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText().Trim() : null; }
        catch { return null; }
    }

    /// <summary>A newly copied link to a file of an intercepted type offers the add dialog.</summary>
    private void CheckClipboard()
    {
        var text = ReadClipboard();
        if (text == _lastClipboard) return;
        _lastClipboard = text;
        if (!UrlValidator.IsHttpUrl(text)) return;
        var ext = Path.GetExtension(new Uri(text!).AbsolutePath).TrimStart('.').ToLowerInvariant();
        if (!Manager.Settings.InterceptExtensions.Contains(ext)) return;
        Notify.Toast(Loc.T("Toast.Clipboard.Title"), Loc.Ltr(text!), () => UiHost.Current.ShowAddDialogForUrl(text!));
    }

    private void ShowCompletionNotification(DownloadItem item)
    {
        if (!Manager.Settings.ShowCompletionNotification) return;
        Notify.Toast(Loc.T("Toast.Completed.Title"), item.FileName, () =>
        {
            try { Process.Start(new ProcessStartInfo(item.FullPath) { UseShellExecute = true }); }
            catch (Exception ex) { Notify.Toast(Loc.T("Toast.OpenFileFailed"), ex.Message); }
        });
    }
}
