using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using MelbeLix.Core;
using Xunit;
using Xunit.Abstractions;

[assembly: AvaloniaTestApplication(typeof(MelbeLix.Tests.Setup))]

// The program keeps one session and one prefs store per process, so tests run one at a time;
// its main window lives across tests, so they share one UI thread and queue (a queue reset per
// test would drop the renderer's pending work and leave later clicks on a stale scene).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: TestCollectionOrderer("MelbeLix.Tests.UiFirst", "MelbeLix.Tests")]

namespace MelbeLix.Tests;

/// <summary>
/// Points the program's data folder at a fresh temporary folder and its site address at the
/// stand-in (MELBELIX_SITE, default https://localhost:8443) before any test runs.
/// </summary>
static class Setup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "melbelix-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The program's own App (Fluent theme, dark) on Avalonia's headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        AppConfig.SiteUrl = Environment.GetEnvironmentVariable("MELBELIX_SITE") ?? "https://localhost:8443";
    }
}

/// <summary>
/// Runs the window tests first, so that the headless UI thread owns the UI dispatcher before the
/// download tests post their changes to it from plain threads.
/// </summary>
public sealed class UiFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => !c.DisplayName.Contains(nameof(UiTests)));
}
