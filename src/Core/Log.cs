namespace MelbeLix.Core;

/// <summary>Appends lines to log.txt in the data folder; a failed write is ignored.</summary>
public static class Log
{
    static readonly object Lock = new();

    public static void Write(string line)
    {
        lock (Lock)
        {
            try { File.AppendAllText(Path.Combine(AppConfig.DataDir, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}"); }
            catch { }
        }
    }
}
