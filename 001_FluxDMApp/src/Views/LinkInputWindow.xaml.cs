/*
 * Modal dialog that asks for an http(s) URL and returns it through Ask. The text box is pre-filled
 * from the clipboard when it holds a valid URL, and OK only closes the dialog once the trimmed
 * text passes UrlValidator.IsHttpUrl.
 */
using System.Windows;
using FluxDM.App.Services;
using FluxDM.Core.Util;
using Wpf.Ui.Controls;

namespace FluxDM.App.Views;

/// <summary>Borderless fluent prompt asking for an http(s) URL.</summary>
public partial class LinkInputWindow : FluentWindow
{
    private LinkInputWindow(string title, string prompt)
    {
        InitializeComponent();
        Title = title;
        Bar.Title = title;
        Prompt.Text = prompt;

        // Pre-fill from the clipboard when it already holds a URL.
        try
        {
            if (System.Windows.Clipboard.ContainsText() && UrlValidator.IsHttpUrl(System.Windows.Clipboard.GetText().Trim()))
                UrlBox.Text = System.Windows.Clipboard.GetText().Trim();
        }
        catch { }

        // Focus and selection wait for Loaded so that typing or pasting replaces any pre-filled
        // URL.
        Loaded += (_, _) => { UrlBox.Focus(); UrlBox.SelectAll(); };
    }

    public string? Result { get; private set; }

    public static string? Ask(string title, string prompt)
    {
        var dlg = new LinkInputWindow(title, prompt);
        var main = System.Windows.Application.Current.MainWindow;
        // A hidden main window, for example one closed to the tray, is not used as owner, so the
        // dialog opens without one.
        dlg.Owner = main is not null && main.IsVisible ? main : null;
        // Cancelling or closing the window returns null; Result is read only when OK set
        // DialogResult to true.
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var value = UrlBox.Text.Trim();
        // Invalid input shows the error text and leaves the dialog open for correction.
        if (!UrlValidator.IsHttpUrl(value))
        {
            ErrorText.Text = Loc.T("Replace.Invalid.Body");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Result = value;
        DialogResult = true;
    }
}
