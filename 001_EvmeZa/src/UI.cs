using System.Windows;
using System.Windows.Threading;

namespace EvmeZa;

/// <summary>
/// Window work for code that runs off the window's thread: every call is marshalled to the
/// application's dispatcher. Without a running application (or before the main window is the
/// MainWindow) the calls do nothing.
/// </summary>
public static class UI
{
    public static void ShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage icon)
        => ShowMessageBox(message, caption, button, icon, MessageBoxResult.None, MessageBoxOptions.None);

    /// <summary>Shows the box on the window's thread and returns once it is closed.</summary>
    public static void ShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var owner = Application.Current.MainWindow;
            if (owner is { IsVisible: true })
                MessageBox.Show(owner, message, caption, button, icon, defaultResult, options);
            else
                MessageBox.Show(message, caption, button, icon, defaultResult, options);
        });
    }

    public static void Shutdown(int exitCode)
    {
        Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown(exitCode));
    }

    public static void InvokeMainWindow(Action<MainWindow> action, DispatcherPriority priority)
    {
        Application.Current?.Dispatcher.BeginInvoke(priority, () =>
        {
            if (Application.Current.MainWindow is MainWindow window)
                action(window);
        });
    }

    public static async Task InvokeMainWindowAsync(Func<MainWindow, Task> action, DispatcherPriority priority)
    {
        var application = Application.Current;
        if (application is null)
            return;
        await application.Dispatcher.InvokeAsync(
            () => application.MainWindow is MainWindow window ? action(window) : Task.CompletedTask,
            priority).Task.Unwrap();
    }
}
