/*
 * Main shell window bound to MainViewModel. It fades and slides the content in whenever the
 * Section property changes. Closing can hide the window instead of ending the app. Links dragged
 * onto it are turned into an AddRequest for the add dialog. Drag events share ExtractUrl, which
 * decides both the overlay and whether a drop is accepted.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using FluxDM.App.Services;
using FluxDM.App.ViewModels;
using FluxDM.Core;
using FluxDM.Core.Util;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

namespace FluxDM.App.Views;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Called on every close attempt, so the current setting applies without rebuilding the window.
    /// </summary>
    private readonly Func<bool> _closeToTray;
    /// <summary>
    /// Per-instance flag, so the tray toast appears once for each window.
    /// </summary>
    private bool _toldAboutTray;

    public MainWindow(MainViewModel vm, Func<bool> closeToTray)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _closeToTray = closeToTray;

        // Route changes fade the content area in with a gentle shift (no large motion).
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Section)) AnimateBody(); };

        DragEnter += OnDragEnter;
        // DragOver reuses the enter handler so the effect and overlay are set again on every move,
        // not just on entry.
        DragOver += OnDragEnter;
        DragLeave += (_, _) => DropOverlay.Visibility = Visibility.Collapsed;
        Drop += OnDrop;
    }

    private void AnimateBody()
    {
        // Opacity goes from 0 to 1 over 220 ms while the body slides up from 14 px to 0 over 280
        // ms with an ease-out curve.
        Body.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        BodyShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(280))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>Close-to-tray keeps the engine running; the first time it happens a toast
    /// says so (a tray app's window disappearing unannounced reads as a bug).</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // When the app is exiting, the close goes through even if close-to-tray is on.
        if (_closeToTray() && !((App)System.Windows.Application.Current).IsExiting)
        {
            e.Cancel = true;
            Hide();
            if (!_toldAboutTray)
            {
                _toldAboutTray = true;
                Notify.Toast(Loc.T("Main.StillRunning.Title"), Loc.T("Main.StillRunning.Body"));
            }
            return;
        }
        base.OnClosing(e);
    }

    private static string? ExtractUrl(IDataObject data)
    {
        // Browsers put the link behind different clipboard formats; try the most specific
        // first, then fall back to plain text.
        foreach (var format in new[] { "UniformResourceLocatorW", "UniformResourceLocator", DataFormats.UnicodeText, DataFormats.Text })
        {
            try
            {
                // Each format runs in its own try, so a format that fails to read is skipped and
                // the next one is tried.
                if (!data.GetDataPresent(format)) continue;
                object? raw = data.GetData(format);
                string? text = raw switch
                {
                    string s => s,
                    MemoryStream ms => format.EndsWith('W')
                        ? System.Text.Encoding.Unicode.GetString(ms.ToArray())
                        : System.Text.Encoding.ASCII.GetString(ms.ToArray()),
                    _ => null,
                };
                // Stream contents carry trailing null terminators, which are stripped with
                // surrounding spaces and line breaks before validation.
                text = text?.Trim('\0', ' ', '\r', '\n');
                if (UrlValidator.IsHttpUrl(text)) return text;
            }
            catch { }
        }
        // Returns null when no format yields an http(s) URL.
        return null;
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        var url = ExtractUrl(e.Data);
        e.Effects = url != null ? DragDropEffects.Copy | DragDropEffects.Link : DragDropEffects.None;
        DropOverlay.Visibility = url != null ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The overlay is hidden before extraction, so it clears even when the drop holds no usable
        // link.
        DropOverlay.Visibility = Visibility.Collapsed;
        var url = ExtractUrl(e.Data);
        if (url != null) UiHost.Current?.ShowAddDialog(new AddRequest { Url = url });
    }
}
