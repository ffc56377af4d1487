using System.Runtime.CompilerServices;
using MelbeLix.Core;
using Xunit;

// The program keeps one session and one prefs store per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelbeLix.Tests;

/// <summary>
/// Points the program's data folder at a fresh temporary folder and its site address at the
/// stand-in (MELBELIX_SITE, default https://localhost:8443) before any test runs.
/// </summary>
static class Setup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "melbelix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        AppConfig.SiteUrl = Environment.GetEnvironmentVariable("MELBELIX_SITE") ?? "https://localhost:8443";
    }
}
