/*
 * Code-behind for the tray popup; it loads the XAML and binds the given view model.
 */
using System.Windows.Controls;
using FluxDM.App.ViewModels;

namespace FluxDM.App.Views;

public partial class TrayPopup : UserControl
{
    public TrayPopup(TrayViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
