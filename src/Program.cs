/*
 * Returns at once when SingleInstance.Acquire fails; otherwise runs App under Avalonia's classic
 * desktop lifetime.
 */
using Avalonia;
using MelbeLix.Core;

namespace MelbeLix;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (!SingleInstance.Acquire()) return;
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
