/*
 * Forwards toast requests to whatever Handler is registered, queued on the application's UI
 * dispatcher. With no application, the request is dropped.
 */
namespace FluxDM.App.Services;

/// <summary>Routes Core/interceptor toast requests to the tray service.</summary>
public static class Notify
{
    public static Action<string, string, Action?>? Handler { get; set; }

    public static void Toast(string title, string message, Action? onClick = null)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null) return;
        d.BeginInvoke(() => Handler?.Invoke(title, message, onClick));
    }
}
