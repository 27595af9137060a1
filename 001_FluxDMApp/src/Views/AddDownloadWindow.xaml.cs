using FluxDM.App.ViewModels;
using Wpf.Ui.Controls;

namespace FluxDM.App.Views;

public partial class AddDownloadWindow : FluentWindow
{
    public AddDownloadWindow(AddDownloadViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += Close;
    }
}
