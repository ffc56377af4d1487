/*
 * Sets up the Avalonia app with the Fluent theme in dark mode; on desktop it loads the session,
 * starts Startup.Run without awaiting it, and builds the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
        {
            Session.Instance.Load();
            // Its synchronous first part restores site_url, which the home page's first request needs.
            _ = Startup.Run();
            var window = new MainWindow();
            // With --tray the window is built but not made the main window, so the lifetime does
            // not show it at launch.
            if (!Environment.GetCommandLineArgs().Contains("--tray")) life.MainWindow = window;
            Background.Init(window, life);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
