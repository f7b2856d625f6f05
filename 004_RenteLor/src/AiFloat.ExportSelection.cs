/*
 * Exports the current selection to a PNG that covers only its bounding rectangle. The one method
 * reads each selected shape's bounds through ShapeBox and pads them with a margin. It then works
 * out the pixel size and dpi, and converts the box into a rectangle measured from the active
 * page's lower-left corner. The document unit is switched for the export and restored in a finally
 * block. Up to three area exports are tried, then a selection-mode export; on success the padded
 * bounds are returned, otherwise the first captured error is thrown.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // 用 ShapeBox 取选区外接矩形(加边距),以页面左下角为原点换算出导出矩形,再用 ExportBitmap 限定矩形导出
        // 避免页面尺寸远大于内容时 Selection 模式输出大片空白
        private static double[] ExportSelectionPngEx(string path, int width, bool pageFallback)
        {
            dynamic doc = Cdr.Doc();
            dynamic sel = null;
            int n = 0;
            // SelectionRange is tried first and Selection is used if reading it throws; a failing
            // Count leaves n at 0, so the empty-selection error is raised.
            try { sel = doc.SelectionRange; } catch { sel = doc.Selection; }
            try { n = (int)sel.Count; } catch { }
            if (n <= 0)
                throw new Exception("没有选中对象");

            // These sentinel extremes are always replaced by the first shape's edges; shapes are
            // indexed from 1.
            double minL = 1e9, minB = 1e9, maxR = -1e9, maxT = -1e9;
            for (int i = 1; i <= n; i++)
            {
                dynamic sh = sel.Item(i);
                double l, b, r, t;
                if (!ShapeBox(sh, out l, out b, out r, out t))
                    throw new Exception("读取对象边界失败（第 " + i + " 个）");
                if (l < minL) minL = l;
                if (b < minB) minB = b;
                if (r > maxR) maxR = r;
                if (t > maxT) maxT = t;
            }
            if (maxR - minL <= 0 || maxT - minB <= 0)
                throw new Exception("选区尺寸异常");
            // The margin is 1% of the width but at least 0.5 document units: a width of 100 gives
            // 1 on each side, and a width of 20 gives 0.5.
            double mgn = Math.Max(0.5, (maxR - minL) * 0.01);
            minL -= mgn; maxR += mgn; minB -= mgn; maxT += mgn;

            double wmm = DocMm(doc, maxR - minL);
            double hmm = DocMm(doc, maxT - minB);

            // 画面外的对象会把包围盒撑到离谱,直接报错
            if (wmm > 200000 || hmm > 200000)
                throw new Exception("选区尺寸异常（可能有对象远离页面）");

            Cdr.EnsureDir(path);
            // Width defaults to 900 when it is not positive, and height follows the aspect ratio;
            // both are capped at 2048 while keeping the ratio. For example, 300x150 with width 0
            // gives 900x450, and 50x500 gives 205x2048.
            int pw = Math.Max(2, width <= 0 ? 900 : width);
            double aspect = hmm / wmm;
            int ph = (int)Math.Round(pw * aspect);
            if (ph < 2) ph = 2;
            if (ph > 2048) { ph = 2048; pw = Math.Max(2, (int)Math.Round(2048 / aspect)); }
            if (pw > 2048) pw = 2048;
            // dpi 超过 300 时直接上限 300,宽高按实际 dpi 同步缩放;否则至少 72
            int dpiW = (int)Math.Round(pw / (wmm / 25.4));
            int dpi;
            if (dpiW > 300)
            {
                dpi = 300;
                pw = Math.Max(2, (int)Math.Round(wmm / 25.4 * dpi));
                ph = Math.Max(2, (int)Math.Round(hmm / 25.4 * dpi));
                if (ph > 2048) { double s = 2048.0 / ph; ph = 2048; pw = Math.Max(2, (int)Math.Round(pw * s)); }
                if (pw > 2048) { double s = 2048.0 / pw; pw = 2048; ph = Math.Max(2, (int)Math.Round(ph * s)); }
            }
            else
                dpi = Math.Max(72, dpiW);
            Log.W("aifloat export box wmm=" + wmm.ToString("0.##") + " hmm=" + hmm.ToString("0.##")
                  + " pw=" + pw + " ph=" + ph + " dpi=" + dpi);

            Exception firstErr = null;

            // This is the scale from document units to the unit given by ToUnits(1.0, 3). A failed
            // or non-positive result falls back to 1, which keeps the divisions below finite.
            double unitImg = 1.0;
            try { unitImg = (double)doc.ToUnits(1.0, Cdr.UnitMM); } catch { }
            if (unitImg <= 1e-9) unitImg = 1.0;
            // 以页面左下角为原点换算导出矩形
            double pgL = 0, pgB = 0;
            // If the page can't be read, the origin stays at 0,0 and the rectangle is left in the
            // document's own coordinates.
            try
            {
                dynamic pg = doc.ActivePage;
                double pgCx = (double)pg.CenterX;
                double pgCy = (double)pg.CenterY;
                double pgW = (double)pg.SizeWidth;
                double pgH = (double)pg.SizeHeight;
                pgL = pgCx - pgW / 2;
                pgB = pgCy - pgH / 2;
            }
            catch { }
            // cx, cy is the lower-left corner and x2, y2 the upper-right corner of the padded box,
            // measured from the page origin and divided by unitImg.
            double cx = (minL - pgL) / unitImg;
            double cy = (minB - pgB) / unitImg;
            double x2 = (maxR - pgL) / unitImg;
            double y2 = (maxT - pgB) / unitImg;
            double w = x2 - cx;
            double h = y2 - cy;
            // A width or height that is not above 0.05, or is not finite, ends the export before
            // the document unit is changed.
            if (!(w > 0.05) || !(h > 0.05) || double.IsNaN(w) || double.IsNaN(h) || double.IsInfinity(w) || double.IsInfinity(h))
                throw new Exception("选区坐标异常（" + w.ToString("0.##") + "x" + h.ToString("0.##") + "mm）");
            Log.W("aifloat page org=" + (pgL / unitImg).ToString("0.#") + "," + (pgB / unitImg).ToString("0.#")
                  + "mm rect=" + cx.ToString("0.#") + "," + cy.ToString("0.#") + " " + w.ToString("0.#") + "x" + h.ToString("0.#"));

            // If reading the unit fails, priorNm stays at 3, and that is the value restored in the
            // finally block.
            int priorNm = Cdr.UnitMM;
            try { priorNm = (int)doc.Unit; } catch { }
            // 导出期间临时切换文档单位,结束后复位
            bool done = false;
            try
            {
              doc.Unit = Cdr.UnitMM;
              // There are up to three area attempts: round 0 passes the bottom edge once, and
              // round 1 passes the top edge twice.
              for (int tr = 0; tr < 2 && !done; tr++)
              {
                // 第一轮以底边为 y,第二轮改用顶边并重试两次
                double imgTop = tr == 0 ? cy : y2;
                for (int re = 0; re < (tr == 0 ? 1 : 2) && !done; re++)
                {
                    dynamic abr = null;
                    try
                    {
                        // 每次尝试落新文件,避免宿主对旧文件写失败导致的残留文件假阳性
                        try { if (File.Exists(path)) File.Delete(path); } catch { }
                        // The temporary rectangle is passed as the export range and is cleared in
                        // finally after every attempt.
                        abr = Cdr.A.CreateRect(cx, imgTop, w, h);
                        dynamic eb = doc.ExportBitmap(path, Cdr.FilterPNG, Cdr.RangeCurrentPage, Cdr.ColorRGB,
                            pw, ph, dpi, dpi, Cdr.AntialiasNormal, false, false, true, false, Cdr.CompressionNone,
                            Cdr.PaletteOptions(), abr);
                        if (eb != null)
                        {
                            try { eb.Finish(); } catch { }
                        }
                        // A file of 300 bytes or less counts as empty. Only round 0 checks
                        // LooksBlank, so a blank image from the top-edge round is accepted.
                        done = File.Exists(path) && new FileInfo(path).Length > 300;
                        if (done && tr == 0 && LooksBlank(path))
                        {
                            done = false;
                            Log.W("aifloat export range=area(mm) blank, retry y=top");
                        }
                        if (!done)
                            Log.W("aifloat export range=area(mm) empty");
                    }
                    catch (Exception ex)
                    {
                        // Only the first exception is kept, and it is the one rethrown if every
                        // path fails.
                        if (firstErr == null) firstErr = ex;
                        Log.W("aifloat export range=area(mm) failed: " + ex.Message);
                    }
                    finally
                    {
                        // 放弃当前尝试也要释放临时对象
                        try { if (abr != null) abr.Clear(); } catch { }
                    }
                    // The pause before the next attempt is 150 ms after a first try and 400 ms
                    // after a later one.
                    if (!done)
                        System.Threading.Thread.Sleep(re == 0 ? 150 : 400);
                }
              }

              if (done)
              {
                  Log.W("aifloat export range=area(mm) ok");
                  // The return value is the padded bounding box in document units, not the
                  // page-relative rectangle.
                  return new double[] { minL, minB, maxR, maxT };
              }

              // 最后兜底:改用选区模式导出
              {
                dynamic abr = null;
                try
                {
                    // A failed CreateRect is ignored, leaving abr null for the export call. This
                    // path uses range 2 and the bottom edge.
                    try { abr = Cdr.A.CreateRect(cx, cy, w, h); } catch { }
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                    dynamic eb = doc.ExportBitmap(path, Cdr.FilterPNG, 2, Cdr.ColorRGB,
                        pw, ph, dpi, dpi, Cdr.AntialiasNormal, false, false, true, false, Cdr.CompressionNone,
                        Cdr.PaletteOptions(), abr);
                    if (eb != null)
                    {
                        try { eb.Finish(); } catch { }
                    }
                    if (File.Exists(path) && new FileInfo(path).Length > 300)
                    {
                        Log.W("aifloat export range=selection ok");
                        return new double[] { minL, minB, maxR, maxT };
                    }
                    Log.W("aifloat export range=selection empty");
                }
                catch (Exception ex)
                {
                    if (firstErr == null) firstErr = ex;
                    Log.W("aifloat export range=selection failed: " + ex.Message);
                }
                finally
                {
                    try { if (abr != null) abr.Clear(); } catch { }
                }
              }
            }
            finally
            {
                // 无论成功与否都复位文档单位
                try { doc.Unit = priorNm; } catch { }
            }
            Log.W("aifloat export all paths failed");
            // Errors from the checks above the export propagate directly. Here the stored first
            // export error is thrown, or a generic one if the attempts only produced empty files.
            throw firstErr ?? new Exception("导出失败");
        }
    }
}
