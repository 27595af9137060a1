using FluxDM.App.ViewModels;
using Wpf.Ui.Controls;

namespace FluxDM.App.Views;

/// <summary>One download's details: its speed over the last minute and the map of its parts.</summary>
public partial class DetailsWindow : FluentWindow
{
    public DetailsWindow(DownloadItemViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
