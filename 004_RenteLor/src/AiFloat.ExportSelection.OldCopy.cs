/*
 * Exports the current selection as a PNG at path and returns its padded union bounds as [minX,
 * minY, maxX, maxY] in the units ShapeBox reports. It first unions every selected object's box and
 * pads it. It then derives a pixel size and dpi, each side capped at 2048 px, and maps the box to
 * a page-relative rectangle. With the document unit switched, it tries ExportBitmap over that
 * rectangle, using the bottom edge and then the top edge as y, and falls back to a second range
 * mode. The saved unit is restored on every exit, and the method throws when no attempt leaves a
 * usable file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO;
using System.Drawing.Drawing2D;
using System.Threading;

namespace RenteLor
{
    public static partial class AiFloat
    {
        /// <summary>
        /// 用 ExportBitmap 导出选区图。
        /// </summary>
        private static double[] ExportSelectionPngEx(string path, int width, bool pageFallback)
        {
            dynamic app = Cdr.Doc();

            // ===== 第一步：读当前选择集里【所有对象】的联合包围盒 =====
            // 用 ShapeBox 逐个读取对象边界
            dynamic shapes = null;
            // Prefers SelectionRange; if reading it throws, Selection is used instead, and either
            // is accessed only through Count and Item(i).
            try
            {
                object raw = app.SelectionRange;
                shapes = raw;
            }
            catch
            {
                shapes = app.Selection;
            }

            int cnt = 0;
            // A failed Count read leaves cnt at 0, so it ends in the "no selection" exception
            // rather than a dynamic-call error.
            try { cnt = (int)shapes.Count; } catch { }
            if (cnt <= 0) throw new Exception("没有选中对象");

            // The ±1e9 sentinels start the union, and the loop indexes items 1 to cnt.
            double minX = 1e9, minY = 1e9, maxX = -1e9, maxY = -1e9;
            for (int i = 1; i <= cnt; i++)
            {
                dynamic sh = shapes.Item(i);
                double l, t, r, b;
                if (!ShapeBox(sh, out l, out t, out r, out b))
                    throw new Exception("读取对象边界失败（第 " + i + " 个）");
                if (l < minX) minX = l;
                if (t < minY) minY = t;
                if (r > maxX) maxX = r;
                if (b > maxY) maxY = b;
            }
            // Rejects zero width or height, such as a lone vertical line, which would otherwise
            // make wmm zero in the aspect ratio below.
            if (maxX - minX <= 0 || maxY - minY <= 0)
                throw new Exception("选区尺寸异常");

            // 收窄留白：每边按宽度的 1%，下限 0.5
            double padX = Math.Max(0.5, (maxX - minX) * 0.01);
            // padX is applied on both axes, so the vertical margin follows the width: a box 200
            // wide gets 2 on every side, and one 10 wide gets the 0.5 floor.
            minX -= padX; maxX += padX;
            minY -= padX; maxY += padX;

            double wmm = DocMm(app, maxX - minX);   // 毫米
            double hmm = DocMm(app, maxY - minY);

            // 保险：如果算出来像 25000mm 这种怪值，直接报错别去硬跑
            if (wmm > 200000 || hmm > 200000)
                throw new Exception("选区尺寸异常（可能有对象远离页面）");

            // ===== 第二步：导出 =====
            Cdr.EnsureDir(path);
            // A width of 0 or less means 900. Height follows the aspect ratio, so 100 x 50 mm
            // gives 900 x 450 px.
            int pw = Math.Max(2, width <= 0 ? 900 : width);
            double ratio = hmm / wmm;
            int ph = (int)Math.Round(pw * ratio);
            if (ph < 2) ph = 2;
            // ===== 总宽高各 ≤2048，取大约束反算 dpi，超出自动缩放 =====
            if (ph > 2048)
            {
                // For example, ratio 4 with pw 900 gives ph 3600, which is clamped to 2048 with pw
                // recomputed to 512 so the aspect ratio holds.
                ph = 2048;
                pw = Math.Max(2, (int)Math.Round(2048.0 / ratio));
            }
            if (pw > 2048) pw = 2048; // 极端情况下再兜一次

            // dpi 下限 72，超过 300 时按 300dpi 重算像素
            int dpi = Math.Max(72, (int)Math.Round(pw / (wmm / 25.4)));
            // dpi is pixels per inch of the selection width: 900 px over 100 mm (3.94 in) gives
            // 229, which is kept. A 20 x 10 mm box would give 1143, so this branch resizes to 300
            // dpi, giving 236 x 118 px.
            if (dpi > 300)
            {
                // 以 300dpi 反算像素
                int wAt300 = Math.Max(2, (int)Math.Round(wmm / 25.4 * 300));
                int hAt300 = Math.Max(2, (int)Math.Round(hmm / 25.4 * 300));
                // 再按上限 2048 兜一次
                if (hAt300 > 2048) { double k = 2048.0 / hAt300; hAt300 = 2048; wAt300 = Math.Max(2, (int)Math.Round(wAt300 * k)); }
                // Each clamp scales the other side by the same factor so the aspect ratio is
                // preserved.
                if (wAt300 > 2048) { double k = 2048.0 / wAt300; wAt300 = 2048; hAt300 = Math.Max(2, (int)Math.Round(hAt300 * k)); }
                pw = wAt300; ph = hAt300; dpi = 300;
            }
            // 诊断日志：写明选区尺寸和最终导出尺寸/dpi
            Log.W("aifloat export box wmm=" + wmm.ToString("0.##") + " hmm=" + hmm.ToString("0.##")
                  + " pw=" + pw + " ph=" + ph + " dpi=" + dpi);

            // ===== 第三步：取页面单位换算和页面左下原点 =====
            Exception lastEx = null;
            double unitConv = 1.0;
            try
            {
                // Calls ToUnits with the same unit code later assigned to app.Unit. A failure or a
                // near-zero result falls back to 1.0, keeping the divisions below finite.
                unitConv = (double)app.ToUnits(1.0, 3);
            }
            catch { }
            if (unitConv <= 1e-9) unitConv = 1.0;

            double orgX = 0, orgY = 0;
            try
            {
                // The page origin is center minus half the size. If any read fails, the origin
                // stays 0,0 and the coordinates are used unshifted.
                dynamic ap = app.ActivePage;
                double cx = (double)ap.CenterX;
                double cy = (double)ap.CenterY;
                double sw = (double)ap.SizeWidth;
                double sh = (double)ap.SizeHeight;
                orgX = cx - sw / 2.0;
                orgY = cy - sh / 2.0;   // 页左下（CDR Y 向上）
            }
            catch { }

            double rx = 0, ry = 0, rw = 0, rh = 0;

            // ===== 第四步：把选区换算为页内坐标（以页面左下为原点）=====
            rx = (minX - orgX) / unitConv;
            ry = (minY - orgY) / unitConv;
            // rTop is kept separately because the second area pass uses it as its y.
            double rRight = (maxX - orgX) / unitConv;
            double rTop = (maxY - orgY) / unitConv;
            rw = rRight - rx;
            rh = rTop - ry;
            // Rejects tiny or non-finite sizes, which also catches a bad unitConv.
            if (rw <= 0.05 || rh <= 0.05 ||
                double.IsNaN(rw) || double.IsNaN(rh) ||
                double.IsInfinity(rw) || double.IsInfinity(rh))
                throw new Exception("选区坐标异常（" + rw.ToString("0.##") + "x" + rh.ToString("0.##") + "mm）");

            Log.W("aifloat page org=" + (orgX / unitConv).ToString("0.#") + "," + (orgY / unitConv).ToString("0.#")
                  + "mm rect=" + rx.ToString("0.#") + "," + ry.ToString("0.#") + " " + rw.ToString("0.#") + "x" + rh.ToString("0.#"));

            // The current unit is saved so the outer finally can restore it after any return or
            // throw.
            int prevCCP = 3;
            try { prevCCP = (int)app.Unit; } catch { }

            bool ok = false;
            try
            {
                app.Unit = 3; // cdrMillimeter

                // 方式 A：按页内矩形导出；先以底边为 y，空白或失败时再以顶边为 y 重试
                for (int areaType = 0; areaType < 2 && !ok; areaType++)
                {
                    // Pass 0 tries the bottom edge once, and pass 1 tries the top edge twice, so
                    // at most three exports run here.
                    double yArea = areaType == 0 ? ry : rTop;
                    int attempts = areaType == 0 ? 1 : 2;
                    for (int attempt = 0; attempt < attempts && !ok; attempt++)
                    {
                        dynamic createdArea = null;
                        try
                        {
                            // Deleting any old file first makes the size check reflect only this
                            // export.
                            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
                            createdArea = Cdr.A.CreateRect(rx, yArea, rw, rh);
                            dynamic selP = app.ExportBitmap(
                                path,
                                802,   // cdrPNG
                                1,
                                4,
                                pw, ph, dpi, dpi,
                                1, false, false, true, false, 0,
                                Cdr.PaletteOptions(),
                                createdArea);
                            try { if (selP != null) selP.Finish(); } catch { }
                            // Success needs a file over 300 bytes. The blank check runs only on
                            // the bottom-edge pass and pushes a blank result on to the top-edge
                            // pass.
                            ok = System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 300;
                            if (ok && areaType == 0 && LooksBlank(path)) { ok = false; Log.W("aifloat export range=area(mm) blank, retry y=top"); }
                            if (!ok) Log.W("aifloat export range=area(mm) empty");
                        }
                        catch (Exception ex)
                        {
                            // Only the first exception is kept, so the final throw reports the
                            // earliest failure.
                            if (lastEx == null) lastEx = ex;
                            Log.W("aifloat export range=area(mm) failed: " + ex.Message);
                        }
                        finally
                        {
                            // The helper rectangle is cleared after every attempt, whether it
                            // succeeded or not.
                            try { if (createdArea != null) createdArea.Clear(); } catch { }
                        }
                        // Waits 150 ms after a first try and 400 ms after a second, before the
                        // next attempt.
                        if (!ok) System.Threading.Thread.Sleep(attempt == 0 ? 150 : 400);
                    }
                }

                if (ok)
                {
                    Log.W("aifloat export range=area(mm) ok");
                    // The returned bounds are the padded document values, not the page-relative
                    // rectangle.
                    return new[] { minX, minY, maxX, maxY };
                }

                // 方式 B：Range 参数改为 2，矩形与方式 A 首次相同
                dynamic seeded = null;
                try
                {
                    // The fallback reuses the bottom-edge rectangle with range argument 2. If
                    // creating it fails, seeded stays null and is passed as is.
                    try { seeded = Cdr.A.CreateRect(rx, ry, rw, rh); } catch { }
                    try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
                    dynamic selP2 = app.ExportBitmap(
                        path,
                        802,
                        2,
                        4,
                        pw, ph, dpi, dpi,
                        1, false, false, true, false, 0,
                        Cdr.PaletteOptions(),
                        seeded);
                    try { if (selP2 != null) selP2.Finish(); } catch { }
                    // Unlike the area pass, this path has no blank check.
                    if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 300)
                    {
                        Log.W("aifloat export range=selection ok");
                        return new[] { minX, minY, maxX, maxY };
                    }
                    Log.W("aifloat export range=selection empty");
                }
                catch (Exception ex)
                {
                    if (lastEx == null) lastEx = ex;
                    Log.W("aifloat export range=selection failed: " + ex.Message);
                }
                finally
                {
                    try { if (seeded != null) seeded.Clear(); } catch { }
                }
            }
            finally
            {
                try { app.Unit = prevCCP; } catch { }
            }

            Log.W("aifloat export all paths failed");
            // Reached only when no attempt produced a file over 300 bytes; it throws the first
            // recorded exception or a generic one.
            throw (lastEx ?? new Exception("导出失败"));
        }
    }
}
