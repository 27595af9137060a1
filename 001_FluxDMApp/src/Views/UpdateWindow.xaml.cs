/*
 * Update prompt for a manifest. It shows the new version, the current one and the release notes in
 * the current language. In the too-old case only a close button stays. Update downloads and
 * installs through UpdateService with progress, Skip records the manifest as skipped, and Later
 * cancels any install in progress before closing.
 */
using System.Windows;
using FluxDM.App.Services;
using FluxDM.Core;
using FluxDM.Core.Update;
using Wpf.Ui.Controls;

namespace FluxDM.App.Views;

public partial class UpdateWindow : FluentWindow
{
    private readonly UpdateManifest _manifest;
    private readonly UpdateService _service;
    /// <summary>
    /// Stays null until Update is pressed, so Later before that just closes.
    /// </summary>
    private CancellationTokenSource? _cts;

    public UpdateWindow(UpdateManifest manifest, bool tooOld, UpdateService service)
    {
        InitializeComponent();
        _manifest = manifest;
        _service = service;

        Heading.Text = Loc.F("Update.Heading", manifest.Version);
        SubHeading.Text = tooOld
            ? Loc.F("Update.TooOldBody", AppInfo.Version)
            : Loc.F("Update.Current", AppInfo.Version);

        var notes = manifest.NotesFor(Loc.Language);
        // Blank or missing notes fall back to a localized "no notes" text.
        Notes.Text = string.IsNullOrWhiteSpace(notes) ? Loc.T("Update.NoNotes") : notes;

        if (tooOld)
        {
            UpdateButton.Visibility = Visibility.Collapsed;
            SkipButton.Visibility = Visibility.Collapsed;
            LaterButton.Content = Loc.T("Common.Close");
        }
    }

    private void OnSkip(object sender, RoutedEventArgs e) { _service.Skip(_manifest); Close(); }
    private void OnLater(object sender, RoutedEventArgs e) { _cts?.Cancel(); Close(); }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        SkipButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        Status.Visibility = Visibility.Visible;
        Status.Text = Loc.T("Update.Downloading");
        // Each attempt gets a new token source, so a retry after a failure starts uncancelled.
        _cts = new CancellationTokenSource();
        try
        {
            // Progress<T> posts reports to the context it was created on, here the UI thread, so
            // the bar can be set directly.
            var p = new Progress<double>(v => Progress.Value = v);
            await _service.InstallAsync(_manifest, p, _cts.Token);
            Status.Text = Loc.T("Update.Installing");
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { /* dismissed: leave the window closing */ }
        catch (Exception ex)
        {
            Status.Text = Loc.F("Update.Failed", Loc.Error(ex.Message));
            // Re-enabling the buttons allows a retry or a skip after a failed install.
            UpdateButton.IsEnabled = true;
            SkipButton.IsEnabled = true;
        }
    }
}
