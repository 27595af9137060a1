using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FluxDM.App.Services;
using FluxDM.App.ViewModels;

namespace FluxDM.App.Controls;

/// <summary>Visible when the bound value's name equals the parameter, e.g. a Section or an AddMode.</summary>
public sealed class IsVisibleFor : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => $"{value}" == $"{parameter}" ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A row's state dot: a Brand.Live brush, so it follows the theme.</summary>
public sealed class StateBrush : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Brand.Live(value switch
    {
        StatusKind.Active or StatusKind.Processing or StatusKind.Queued => "NorneriaStateDownloading",
        StatusKind.Completed => "NorneriaStateCompleted",
        StatusKind.Failed => "NorneriaStateFailed",
        _ => "NorneriaStatePaused",
    });

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
