using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelbeLix.Core;

namespace MelbeLix.UI;

/// <summary>Loads images through the shared client and keeps them, so grids don't refetch.</summary>
public static class Images
{
    static readonly ConcurrentDictionary<string, Task<Bitmap?>> Cache = new();

    /// <summary>
    /// Calls done on the UI thread with the image decoded to decodeWidth (0 = natural size);
    /// never for an empty URL or a failure. A failed load is forgotten so it can be tried again.
    /// </summary>
    public static void Into(string? url, int decodeWidth, Action<Bitmap> done)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        var key = decodeWidth + "|" + url;
        var task = Cache.GetOrAdd(key, _ => Load(url, decodeWidth));
        task.ContinueWith(t =>
        {
            if (t.Result is { } bmp) Dispatcher.UIThread.Post(() => done(bmp));
            else Cache.TryRemove(new KeyValuePair<string, Task<Bitmap?>>(key, task));
        }, TaskScheduler.Default);
    }

    static async Task<Bitmap?> Load(string url, int decodeWidth)
    {
        try
        {
            var bytes = await Api.Http.GetByteArrayAsync(url);
            using var ms = new MemoryStream(bytes);
            return decodeWidth > 0 ? Bitmap.DecodeToWidth(ms, decodeWidth) : new Bitmap(ms);
        }
        catch (Exception e) { Log.Write("image: " + url + " " + e.Message); return null; }
    }
}
