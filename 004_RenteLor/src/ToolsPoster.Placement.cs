/*
 * Positions shapes through late-bound calls by converting caller coordinates, measured down from
 * the page top, into the shape's bottom-up space with hMm - Y(value). Each Place helper subtracts
 * the shape's current edge from the target and moves it by the difference. RectPlace creates a
 * filled rectangle with no outline, then anchors its top-left corner. The static tables hold
 * default colors, spec pairs and named swatches.
 */
using System;

namespace RenteLor
{
public static partial class ToolsPoster
{
    // 形状对齐到指定角（left/top）
    private static void PlaceLeftTop(dynamic sh, double left, double top, double hMm, Func<double,double> X, Func<double,double> Y)
    {
        // Moves are relative, so unchanged shapes skip the call; hMm is used unconverted, so it
        // must share Y's output units. Example: hMm 297, Y(top) 20, TopY 250 gives t = 27.
        double l = X(left) - (double)sh.LeftX;
        double t = (hMm - Y(top)) - (double)sh.TopY;
        if (l != 0 || t != 0) sh.Move(l, t);
    }

    private static void PlaceRightTop(dynamic sh, double right, double top, double hMm, Func<double,double> X, Func<double,double> Y)
    {
        double l = X(right) - (double)sh.RightX;
        double t = (hMm - Y(top)) - (double)sh.TopY;
        if (l != 0 || t != 0) sh.Move(l, t);
    }

    private static void PlaceLeftBottom(dynamic sh, double left, double bottom, double hMm, Func<double,double> X, Func<double,double> Y)
    {
        double l = X(left) - (double)sh.LeftX;
        // The bottom edge is matched against the flipped bottom value, mirroring the top case.
        double t = (hMm - Y(bottom)) - (double)sh.BottomY;
        if (l != 0 || t != 0) sh.Move(l, t);
    }

    // 定位去边框填色实心矩形（必要时圆角）到左上角
    private static void RectPlace(dynamic layer, double x, double yTop, double w, double h, int[] rgb, double radius, double hMm, Func<double,double> X, Func<double,double> Y, Func<double,double> M)
    {
        dynamic sh = layer.CreateRectangle2(0, 0, M(w), M(h));
        // Failures from SetSize and SetCornerRadius are swallowed, so the shape keeps its created
        // size or square corners.
        try { sh.SetSize(M(w), M(h)); } catch { }
        Cdr.FillRgb(sh, rgb);
        Cdr.NoOutline(sh);
        if (radius > 0) { try { sh.SetCornerRadius(M(radius), M(radius), M(radius), M(radius)); } catch { } }
        PlaceLeftTop(sh, x, yTop, hMm, X, Y);
    }
    private static readonly int[] White  = new[] { 0xF4, 0xF7, 0xF8 };
    private static readonly int[] Muted  = new[] { 0x93, 0xA6, 0xAE };
    private static readonly int[] Orange = new[] { 0xFF, 0x6A, 0x1A };

    // 默认要点与色点
    private static readonly string[][] DefaultSpecs = new[] {
        new[] { "5.28s", "零百加速" },
        new[] { "700km", "CLTC 续航" },
        new[] { "210km/h", "最高时速" },
        new[] { "0.195Cd", "风阻系数" }
    };

    /// <summary>
    /// Each entry is a name followed by an int[] of RGB values, so readers must cast element 1.
    /// </summary>
    private static readonly object[][] DefaultColors = new object[][] {
        new object[] { "海湾蓝", new[] { 0x3A, 0x6E, 0xA5 } },
        new object[] { "雅灰",   new[] { 0x9A, 0x9A, 0x96 } },
        new object[] { "霞光紫", new[] { 0x6B, 0x4E, 0x7A } }
    };
}
}
