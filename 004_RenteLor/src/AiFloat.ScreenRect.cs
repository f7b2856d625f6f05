/*
 * Finds the on-screen rectangle of the current selection in the application's active window. The
 * selected shapes' boxes are merged into one box in document coordinates. Three probe points
 * passed through ScreenToDocument give a linear screen-to-document map, which is inverted to place
 * two opposite corners of that box in screen pixels. The result is divided by _scale, and ScaleOf
 * derives such a factor from the DPI of the process main window. Any exception is logged and
 * returns false.
 */
using System;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // 选中对象的包围盒 → 屏幕矩形（已按 _scale 折回逻辑像素）
        private static bool ObjectScreenRect(out double l, out double t, out double r, out double b)
        {
            // Outputs are zeroed first, so every false return leaves them at 0.
            l = t = r = b = 0;
            try
            {
                dynamic app = Cdr.A;
                if (app == null) return false;
                dynamic win = app.ActiveWindow;
                dynamic doc = app.ActiveDocument;
                if (win == null || doc == null) return false;
                dynamic sel = doc.SelectionRange;
                int n = 0;
                // A Count that cannot be read is treated as zero, which means nothing is selected.
                try { n = (int)sel.Count; } catch { }
                if (n <= 0) return false;

                double minX = 1e9, minY = 1e9, maxX = -1e9, maxY = -1e9;
                // Items are 1-based, and at most 300 are merged, so a larger selection gives the
                // box of its first 300 items only.
                for (int i = 1; i <= n && i <= 300; i++)
                {
                    dynamic rng = null;
                    try { rng = sel.Item(i); } catch { continue; }
                    double a, c, d, e;
                    if (ShapeBox(rng, out a, out c, out d, out e))
                    {
                        if (a < minX) minX = a;
                        if (c < minY) minY = c;
                        if (d > maxX) maxX = d;
                        if (e > maxY) maxY = e;
                    }
                }
                // The bounds start inverted, so this rejects a selection where no item gave a box,
                // and also any zero-width or zero-height box.
                if (maxX <= minX || maxY <= minY) return false;

                // 屏幕 (0,0)(100,0)(0,100) 三点换成文档坐标，得出屏幕→文档的线性系数
                object x = 0.0, y = 0.0;
                win.ScreenToDocument(0.0, 0.0, ref x, ref y);
                double ox = Convert.ToDouble(x), oy = Convert.ToDouble(y);
                x = 0.0; y = 0.0;
                win.ScreenToDocument(100.0, 0.0, ref x, ref y);
                double rx = Convert.ToDouble(x), ry = Convert.ToDouble(y);
                x = 0.0; y = 0.0;
                win.ScreenToDocument(0.0, 100.0, ref x, ref y);
                double dx = Convert.ToDouble(x), dy = Convert.ToDouble(y);

                // Coefficients are document units per screen pixel: if screen (100,0) maps to
                // ox+50, then a11 is 0.5.
                double a11 = (rx - ox) / 100;
                double a12 = (dx - ox) / 100;
                double a21 = (ry - oy) / 100;
                double a22 = (dy - oy) / 100;
                double det = a11 * a22 - a21 * a12;
                // A near-zero determinant means the map cannot be inverted.
                if (Math.Abs(det) < 1e-12) return false;

                // 对角两点 (minX,maxY) (maxX,minY) 反解屏幕坐标
                double px1, py1, px2, py2;
                DocToScreen(minX, maxY, ox, oy, a11, a21, a12, a22, det, out px1, out py1);
                DocToScreen(maxX, minY, ox, oy, a11, a21, a12, a22, det, out px2, out py2);
                // Min and Max sort the corners, because document Y and screen Y may run in
                // opposite directions.
                l = Math.Min(px1, px2) / _scale;
                r = Math.Max(px1, px2) / _scale;
                t = Math.Min(py1, py2) / _scale;
                b = Math.Max(py1, py2) / _scale;
                return r > l && b > t;
            }
            catch (Exception ex)
            {
                Log.W("aifloat obj rect: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        // px = (d*(X-x0) - c*(Y-y0)) / det ; py = (-b*(X-x0) + a*(Y-y0)) / det
        private static void DocToScreen(double X, double Y, double x0, double y0, double a, double b, double c, double d, double det, out double px, out double py)
        {
            // This inverts the 2x2 map. With a=0.5, d=-0.5, b=c=0, det is -0.25, and a point 10
            // units right of x0 gives px=20.
            double dx = X - x0, dy = Y - y0;
            px = (d * dx - c * dy) / det;
            py = (-b * dx + a * dy) / det;
        }

        private static double ScaleOf()
        {
            try
            {
                IntPtr h = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (h != IntPtr.Zero)
                {
                    uint d = GetDpiForWindow(h);
                    // Values below 96 fall back to 1.0. For example, 144 DPI gives a factor of
                    // 1.5.
                    if (d >= 96) return d / 96.0;
                }
            }
            catch { }
            return 1.0;
        }
    }
}
