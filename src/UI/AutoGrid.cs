/*
 * Lays out children as a wrapping card grid: measuring finds the largest child, fits as many of
 * those cells as the width allows, then scales each cell so the columns fill that width. Arranging
 * places children row by row using the column count and cell size stored during measuring, so it
 * relies on measuring having run first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MelbeLix.UI;

/// <summary>
/// گرید کارت با mutation امن: ستون محاسباتی + scale متناسب، بدون UniformGrid و بدون reflection.
/// </summary>
public sealed class AutoGrid : Panel
{
    private double _scale = 1;
    private int _cols = 1;
    private double _cellW;
    private double _cellH;

    protected override Size MeasureOverride(Size available)
    {
        double cw = 0, ch = 0;
        // Each child is measured with infinite space so it reports its natural size, and the
        // largest width and height set the cell.
        foreach (var c in Children) { c.Measure(Size.Infinity); cw = Math.Max(cw, c.DesiredSize.Width); ch = Math.Max(ch, c.DesiredSize.Height); }
        if (Children.Count == 0 || cw <= 0) return new Size(0, 0);
        var w = double.IsInfinity(available.Width) ? cw * Math.Min(Children.Count, 6) : available.Width;
        // For example, width 1000 and widest child 300 give 3 columns and scale 1000/3/300 ≈ 1.11,
        // so cells are 333.3 wide; the clamp keeps the scale between 0.8 and 1.3.
        _cols = Math.Max(1, (int)Math.Floor(w / cw));
        _scale = Math.Clamp(w / _cols / cw, 0.8, 1.3);
        _cellW = cw * _scale;
        _cellH = ch * _scale;
        var rows = (int)Math.Ceiling(Children.Count / (double)_cols);
        return new Size(Math.Min(w, _cols * _cellW), rows * _cellH);
    }

    protected override Size ArrangeOverride(Size final)
    {
        for (int i = 0; i < Children.Count; i++)
        {
            var c = Children[i];
            int row = i / _cols, col = i % _cols;
            c.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
            c.RenderTransform = Math.Abs(_scale - 1) < 0.001 ? null : new ScaleTransform(_scale, _scale);
            // The child is arranged at its unscaled size, and the transform with a top-left origin
            // enlarges it to fill the scaled cell.
            c.Arrange(new Rect(col * _cellW, row * _cellH, c.DesiredSize.Width, c.DesiredSize.Height));
        }
        return final;
    }
}
