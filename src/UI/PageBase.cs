using Avalonia.Controls;

namespace MelbeLix.UI;

/// <summary>
/// پایهٔ صفحات: محتوا در یک StackPanel اسکرول‌دار؛ Load هنگام دریافت نشانگر بارگذاری نمایش می‌دهد و با خطا دکمهٔ بازتلاش نشان می‌دهد.
/// </summary>
public abstract class PageBase : UserControl
{
    protected readonly StackPanel Body = new() { Spacing = 30, Margin = new(30, 0, 26, 40) };

    protected PageBase() => Content = U.Scroll(Body);

    /// <summary>
    /// This is async void, so every exception must be handled inside. Fetch errors are caught, but
    /// an exception thrown by render is also caught and shown as a load error.
    /// </summary>
    protected async void Load<T>(Func<Task<T>> fetch, Action<T> render, Control? placeholderHost = null)
    {
        // A host that is not a Panel falls back to Body.
        var host = placeholderHost as Panel ?? Body;
        var loading = U.Loading(); host.Children.Add(loading);
        try { var data = await fetch(); host.Children.Remove(loading); render(data); }
        catch (Exception ex)
        {
            host.Children.Remove(loading);
            // The variable is declared before it is assigned so the retry callback can remove this
            // same error control before loading again.
            Control? err = null;
            // Only ApiException messages are shown to the user. Any other failure gets a generic
            // connection message and is written to the log.
            err = U.Error(ex is Core.ApiException ? ex.Message : "ارتباط با سایت برقرار نشد.",
                          () => { host.Children.Remove(err!); Load(fetch, render, placeholderHost); });
            host.Children.Add(err);
            Core.Log.Write("page: " + ex);
        }
    }
}
