/*
 * Finds the screen rectangle around the current selection. It joins the boxes from ShapeBox into
 * one document-space box, then works out the window's linear screen-to-document mapping by probing
 * three points. It inverts that mapping to reach screen pixels and divides the result by _scale.
 */
using System;
using System.Diagnostics;

namespace RenteLor
{
    public static partial class AiFloat
    {
        /// <summary>
        /// Returns false with all outputs at zero whenever any step fails or the rectangle is
        /// empty.
        /// </summary>
        private static bool ObjectScreenRect(out double l, out double t, out double r, out double b)
        {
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
                try { n = (int)sel.Count; } catch { }
                if (n <= 0) return false;
                double xMn = 1e9, yMn = 1e9, xMx = -1e9, yMx = -1e9;
                // Items are 1-based, and at most 300 are read.
                for (int i = 1; i <= n && i <= 300; i++)
                {
                    dynamic sh = null;
                    try { sh = sel.Item(i); } catch { continue; }
                    double x0, y0, x1, y1;
                    if (!ShapeBox(sh, out x0, out y0, out x1, out y1)) continue;
                    if (x0 < xMn) xMn = x0;
                    if (y0 < yMn) yMn = y0;
                    if (x1 > xMx) xMx = x1;
                    if (y1 > yMx) yMx = y1;
                }
                if (xMx <= xMn || yMx <= yMn) return false;
                object ox = 0.0, oy = 0.0;
                dynamic s = win;
                // Probes at (0,0), (100,0) and (0,100) give the origin and the document change per
                // pixel along each screen axis.
                s.ScreenToDocument(0.0, 0.0, ref ox, ref oy);
                double zx = (double)Convert.ToDouble(ox), zy = (double)Convert.ToDouble(oy);
                ox = 0.0; oy = 0.0;
                s.ScreenToDocument(100.0, 0.0, ref ox, ref oy);
                double ux = (double)Convert.ToDouble(ox), uy = (double)Convert.ToDouble(oy);
                ox = 0.0; oy = 0.0;
                s.ScreenToDocument(0.0, 100.0, ref ox, ref oy);
                double vx = (double)Convert.ToDouble(ox), vy = (double)Convert.ToDouble(oy);
                double a = (ux - zx) / 100.0, bx = (vx - zx) / 100.0, c = (uy - zy) / 100.0, d = (vy - zy) / 100.0;
                double det = a * d - c * bx;
                // A near-zero determinant means the mapping cannot be inverted.
                if (Math.Abs(det) < 1e-12) return false;
                double px0, py0, px1, py1;
                DocToScreen(xMn, yMx, zx, zy, a, c, bx, d, det, out px0, out py0);
                DocToScreen(xMx, yMn, zx, zy, a, c, bx, d, det, out px1, out py1);
                // Min/Max keep the result ordered whichever way each axis runs.
                l = Math.Min(px0, px1) / _scale; r = Math.Max(px0, px1) / _scale;
                t = Math.Min(py0, py1) / _scale; b = Math.Max(py0, py1) / _scale;
                return r > l && b > t;
            }
            catch (Exception ex) { Log.W("aifloat obj rect: " + ex.GetType().Name + ": " + ex.Message); return false; }
        }

        /// <summary>
        /// Applies the inverse of the 2×2 matrix [[a,c],[b,d]] to the offset from the origin. With
        /// a=1, d=-1 and b=c=0, det is -1, so px=dx and py=-dy.
        /// </summary>
        private static void DocToScreen(double X, double Y, double x0, double y0, double a, double b, double c, double d, double det,
            out double px, out double py)
        {
            double dx = X - x0, dy = Y - y0;
            px = (d * dx - c * dy) / det;
            py = (-b * dx + a * dy) / det;
        }

        private static double ScaleOf()
        {
            try
            {
                IntPtr h = Process.GetCurrentProcess().MainWindowHandle;
                if (h != IntPtr.Zero)
                {
                    uint d = GetDpiForWindow(h);
                    // A DPI of 144 gives 1.5, and values below 96 fall back to 1.0.
                    if (d >= 96) return d / 96.0;
                }
            }
            catch { }
            return 1.0;
        }
    }
}
