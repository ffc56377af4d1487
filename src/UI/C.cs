/*
 * Holds the dark theme's shared colors and brushes. Solid brushes are built once at type
 * initialization and shared, while the gradient members create a new brush on every access or
 * call.
 */
using Avalonia;
using Avalonia.Media;

namespace MelbeLix.UI;

/// <summary>پالت رنگی — تم تیره.</summary>
public static class C
{
    /// <summary>
    /// Each read allocates a new brush running from the target's top-left corner to its
    /// bottom-right corner.
    /// </summary>
    public static IBrush AccentGrad => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.Parse("#6F7CFF"), 0), new GradientStop(Color.Parse("#4E5BEA"), 1) },
    };

    /// <summary>
    /// Coordinates are fractions of the target's bounds. For example, Grad(0, 0, 0, 1, ("#000000",
    /// 0), ("#FFFFFF", 1)) runs black to white from top to bottom.
    /// </summary>
    public static IBrush Grad(double x1, double y1, double x2, double y2, params (string col, double pos)[] stops)
    {
        var b = new LinearGradientBrush { StartPoint = new RelativePoint(x1, y1, RelativeUnit.Relative), EndPoint = new RelativePoint(x2, y2, RelativeUnit.Relative) };
        // Color.Parse throws on a bad color string, which fails the whole call.
        foreach (var (col, pos) in stops) b.GradientStops.Add(new GradientStop(Color.Parse(col), pos));
        return b;
    }

    /// <summary>
    /// Not readonly, but BgB copies it during static initialization, so reassigning Bg later leaves
    /// BgB unchanged. Initializers run in text order, so Bg must stay above BgB.
    /// </summary>
    public static Color Bg = Color.Parse("#0D0E12");
    public static readonly IBrush BgB = new SolidColorBrush(Bg);
    public static readonly IBrush Panel = new SolidColorBrush(Color.Parse("#16181F"));
    /// <summary>
    /// Panel's color with an alpha byte prefixed, so it is translucent.
    /// </summary>
    public static readonly IBrush Glass = new SolidColorBrush(Color.Parse("#A616181F"));
    public static readonly IBrush Soft = new SolidColorBrush(Color.Parse("#0BFFFFFF"));
    public static readonly IBrush Soft2 = new SolidColorBrush(Color.Parse("#12FFFFFF"));
    public static readonly IBrush Line = new SolidColorBrush(Color.Parse("#14FFFFFF"));
    public static readonly IBrush Line2 = new SolidColorBrush(Color.Parse("#22FFFFFF"));
    public static readonly IBrush Text = new SolidColorBrush(Color.Parse("#F2F3F7"));
    public static readonly IBrush Text2 = new SolidColorBrush(Color.Parse("#D3D7E0"));
    public static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#8E94A3"));
    public static readonly IBrush Muted2 = new SolidColorBrush(Color.Parse("#AEB4C2"));
    public static readonly IBrush White = Brushes.White;
    /// <summary>
    /// Same rule as Bg: Accent captures this value once and must stay below it.
    /// </summary>
    public static Color AccentC = Color.Parse("#5B6CFF");
    public static readonly IBrush Accent = new SolidColorBrush(AccentC);
    public static readonly IBrush AccentSoft = new SolidColorBrush(Color.Parse("#2E5B6CFF"));
    public static readonly IBrush AccentText = new SolidColorBrush(Color.Parse("#D6DBFF"));
    public static readonly IBrush Gold = new SolidColorBrush(Color.Parse("#F5C518"));
    public static readonly IBrush Ok = new SolidColorBrush(Color.Parse("#34D399"));
    public static readonly IBrush OkSoft = new SolidColorBrush(Color.Parse("#1A34D399"));
    public static readonly IBrush OkText = new SolidColorBrush(Color.Parse("#9EF0CC"));
    public static readonly IBrush Warn = new SolidColorBrush(Color.Parse("#F5B454"));
    public static readonly IBrush Bad = new SolidColorBrush(Color.Parse("#FF6B7A"));
}
