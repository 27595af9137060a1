using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluxDM.App.Services;
using FluxDM.Core;
using FluxDM.Core.Util;

namespace FluxDM.App.ViewModels;

/// <summary>The main window: every download's row, refreshed once a second, the counts and the session's speed.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private const int SessionLength = 3600;   // one hour of one-second samples
    private readonly DownloadManager _manager;
    private readonly Dictionary<Guid, DownloadItemViewModel> _rows = new();
    /// <summary>Full length from the start, zeros first, so a short session sits at the right of the hour.</summary>
    private readonly List<double> _session = new(new double[SessionLength]);

    public ObservableCollection<DownloadItemViewModel> All { get; } = new();
    /// <summary>The rows of the current section, newest first.</summary>
    public ListCollectionView Rows { get; }
    public SettingsViewModel Settings { get; }

    [ObservableProperty] private Section _section;
    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private int _completedCount;
    [ObservableProperty] private double _totalSpeed;
    [ObservableProperty] private string _totalSpeedText = "";
    [ObservableProperty] private IReadOnlyList<double> _sessionSamples = [];

    /// <summary>Raised after each refresh.</summary>
    public event Action? StatsUpdated;

    public MainViewModel(DownloadManager manager)
    {
        _manager = manager;
        Settings = new SettingsViewModel(manager);
        Rows = (ListCollectionView)CollectionViewSource.GetDefaultView(All);
        Rows.Filter = o => InSection((DownloadItemViewModel)o);
        Rows.SortDescriptions.Add(new SortDescription(nameof(DownloadItemViewModel.SortDate), ListSortDirection.Descending));
        Rows.IsLiveFiltering = true;
        Rows.LiveFilteringProperties.Add(nameof(DownloadItemViewModel.Kind));
        Rows.IsLiveSorting = true;
        Rows.LiveSortingProperties.Add(nameof(DownloadItemViewModel.SortDate));
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        Refresh();
    }

    private bool InSection(DownloadItemViewModel row) => Section switch
    {
        Section.Dashboard or Section.Active => row.Kind is StatusKind.Active or StatusKind.Queued or StatusKind.Processing,
        Section.Completed => row.Kind == StatusKind.Completed,
        Section.Paused => row.Kind == StatusKind.Paused,
        Section.Failed => row.Kind is StatusKind.Failed or StatusKind.Canceled,
        Section.History => true,
        _ => false,
    };

    partial void OnSectionChanged(Section value)
    {
        Rows.Refresh();
        if (value == Section.Settings) _ = Settings.RefreshEnvironmentAsync();
    }

    private void Refresh()
    {
        var items = _manager.Items;
        var present = items.Select(i => i.Id).ToHashSet();
        foreach (var gone in All.Where(r => !present.Contains(r.Id)).ToList())
        {
            All.Remove(gone);
            _rows.Remove(gone.Id);
        }
        foreach (var item in items)
        {
            if (_rows.TryGetValue(item.Id, out var row)) row.Refresh();
            else All.Add(_rows[item.Id] = new DownloadItemViewModel(item, _manager));
        }

        ActiveCount = items.Count(i => i.IsActive);
        FailedCount = items.Count(i => i.Status == Core.Models.DownloadStatus.Failed);
        CompletedCount = items.Count(i => i.Status == Core.Models.DownloadStatus.Completed);
        TotalSpeed = items.Where(i => i.IsActive).Sum(i => i.Speed);
        TotalSpeedText = Loc.Ltr(Format.Speed(TotalSpeed));
        _session.Add(TotalSpeed);
        if (_session.Count > SessionLength) _session.RemoveAt(0);
        SessionSamples = _session.ToArray();
        StatsUpdated?.Invoke();
    }

    [RelayCommand] private void Navigate(Section section) => Section = section;

    /// <summary>The add dialog, with the link on the clipboard when there is one.</summary>
    [RelayCommand]
    private void PasteAndAdd()
    {
        string? text = null;
        try { if (System.Windows.Clipboard.ContainsText()) text = System.Windows.Clipboard.GetText().Trim(); } catch { }
        UiHost.Current.ShowAddDialog(new AddRequest { Url = UrlValidator.IsHttpUrl(text) ? text! : "" });
    }
}
