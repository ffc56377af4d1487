/*
 * Hands URLs to Internet Download Manager by launching its executable once per URL, with extra
 * flags when sending a batch. Available checks for Windows and an installed exe.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MelbeLix.Pages;

/// Internet Download Manager (Windows).
public static class Idm
{
    /// <summary>
    /// Tries the 32-bit Program Files folder first; null if neither path exists. Re-checked on
    /// every access.
    /// </summary>
    private static string? Exe =>
        new[]
        {
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
                "Internet Download Manager", "IDMan.exe"),
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                "Internet Download Manager", "IDMan.exe"),
        }.FirstOrDefault(System.IO.File.Exists);

    public static bool Available => System.OperatingSystem.IsWindows() && Exe != null;

    public static void Send(IEnumerable<string> urls)
    {
        var exe = Exe;
        if (exe == null) return;
        // Read once so the count can choose the flags.
        var list = urls.ToList();
        foreach (var u in list)
        {
            // Escaping quotes keeps a URL from closing its quoted argument early.
            var url = u.Replace("\"", "%22");
            try
            {
                Process.Start(exe, list.Count == 1 ? $"/d \"{url}\"" : $"/d \"{url}\" /a /n")?.Dispose();
            }
            catch { }
        }
        // Only batches get the final /s call.
        if (list.Count > 1)
            try { Process.Start(exe, "/s")?.Dispose(); } catch { }
    }
}
