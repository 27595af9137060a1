/*
 * Keeps a tray list of downloads that are downloading, queued or connecting, taken from
 * MainViewModel.All with active items first and then ordered by creation time, plus a headline
 * summarizing them. Update runs once in the constructor and again whenever the main view model
 * raises StatsUpdated or the language changes. It edits Items in place with Remove, Insert and
 * Move, so rows keep the same item view models. The commands forward to App and its Manager.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluxDM.App.Services;

namespace FluxDM.App.ViewModels;

/// <summary>The tray flyout model. Reuses MainViewModel/DownloadItemViewModel
/// so stats, speeds, and row actions stay one source of truth.</summary>
public sealed partial class TrayViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly App _app;

    /// <summary>
    /// Holds the same DownloadItemViewModel instances found in the main view model's All list, so
    /// stats and row actions are shared with the main window.
    /// </summary>
    public ObservableCollection<DownloadItemViewModel> Items { get; } = new();

    [ObservableProperty]
    private string _headline = "";

    [ObservableProperty]
    private bool _hasActive;

    public TrayViewModel(MainViewModel main, App app)
    {
        _main = main;
        _app = app;
        main.StatsUpdated += Update;
        Loc.LanguageChanged += Update;
        Update();
    }

    public MainViewModel Main => _main;

    private void Update()
    {
        // Compute the target order explicitly and make exact
        // Move/Insert/Remove calls ourselves.
        var ordered = _main.All
            .Where(v => v.Item.Status is Core.Models.DownloadStatus.Downloading
                or Core.Models.DownloadStatus.Queued or Core.Models.DownloadStatus.Connecting)
            .OrderByDescending(v => v.Item.IsActive)
            .ThenBy(v => v.CreatedAt)
            .ToList();

        // Removal walks backwards so the indexes of entries not yet visited stay valid.
        for (var i = Items.Count - 1; i >= 0; i--)
            if (!ordered.Contains(Items[i])) Items.RemoveAt(i);

        for (var i = 0; i < ordered.Count; i++)
        {
            // For example, Items [B, A] with ordered [A, B, C]: at i=0, A moves from 1 to 0; at
            // i=1, B is already in place; at i=2, C is inserted.
            var currentIndex = Items.IndexOf(ordered[i]);
            if (currentIndex < 0) Items.Insert(i, ordered[i]);
            else if (currentIndex != i) Items.Move(currentIndex, i);
        }

        var active = _main.ActiveCount;
        // HasActive is true even when only queued items are listed. With no active downloads and 3
        // listed items, the headline uses Tray.Queued with 3; with nothing listed, it uses
        // Tray.NoActive; otherwise it counts ActiveCount rather than Items.
        HasActive = Items.Count > 0;
        Headline = active == 0
            ? (Items.Count > 0 ? Loc.Count("Tray.Queued", Items.Count) : Loc.T("Tray.NoActive"))
            : Loc.Count("Tray.Active", active);
    }

    [RelayCommand] private void Open() => _app.ShowMainWindow();
    [RelayCommand] private void PauseAll() => _app.Manager.PauseAll();
    [RelayCommand] private void ResumeAll() => _app.Manager.ResumeAll();
    /// <summary>
    /// Runs the main view model's paste-and-add command with a null parameter.
    /// </summary>
    [RelayCommand] private void NewDownload() => Main.PasteAndAddCommand.Execute(null);
}
