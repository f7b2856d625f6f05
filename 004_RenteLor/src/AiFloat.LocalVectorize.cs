/*
 * Traces a bitmap from the current selection, or from the object the caller kept, into vector
 * curves inside one document command group, so the whole step undoes together. The work is a
 * delegate handed to Com.Run with 240000; the delegate throws on failure, and the outer catch
 * turns that into the returned message. Curve and node counts go into locals and are copied to the
 * out parameters only at the end, so they stay zero if tracing fails early. The result is grouped
 * when it has several pieces, passed with the bitmap's bounds to MoveBelow, and left selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Collections.Concurrent;

namespace RenteLor
{
    public static partial class AiFloat
    {

        // 本地位图描摹 -> 矢量曲线
        static string LocalVectorize(out int curves, out int nodes, object bmKeep)
        {
            // 把描摹动作包成一个 undo 组: 用户若不满意一键 Ctrl+Z 撤回整步。
            string err = null;
            int lc = 0, ln = 0;
            try
            {
                Func<object> body = delegate
                {
                    dynamic doc = Cdr.Doc();
                    dynamic sel = null;
                    // Falls back to Selection when SelectionRange cannot be read.
                    try { sel = doc.SelectionRange; } catch { sel = doc.Selection; }
                    int selCount = 0;
                    try { selCount = (int)sel.Count; } catch { }
                    dynamic bmProbe = null;
                    int maxP = Math.Min(selCount, 200); // 扫描上限防止资源极端大
                    // At most the first 200 items are probed. The loop stops at the first item for
                    // which FindBitmapShape returns non-null, and unreadable items are skipped.
                    for (int bi = 1; bi <= maxP && bmProbe == null; bi++)
                    {
                        dynamic cand = null;
                        try { cand = sel.Item(bi); } catch { continue; }
                        bmProbe = FindBitmapShape(cand);
                    }
                    // 回退: 调用方保留的位图
                    if (bmProbe == null && bmKeep != null)
                    {
                        try
                        {
                            bmProbe = FindBitmapShape(bmKeep);
                            // Selecting the kept bitmap makes it the current selection, as if it
                            // had been found there.
                            if (bmProbe != null) bmProbe.CreateSelection();
                        }
                        catch { bmProbe = null; }
                    }
                    if (bmProbe == null) { throw new Exception("原对象已不在选区，请重新选中位图"); }
                    bool grouped = false;
                    // grouped records whether the group actually opened, so the finally block ends
                    // only a group that was begun.
                    try { doc.BeginCommandGroup("转成矢量图"); grouped = true; } catch { }
                    try
                    {
                        // Bounds are read before tracing. If they cannot be read, gb stays null
                        // and the move step is skipped.
                        double[] gb = null;
                        try
                        {
                            dynamic r = bmProbe.BoundingBox;
                            gb = new double[4] { (double)r.Left, (double)r.Bottom, (double)r.Right, (double)r.Top };
                        }
                        catch { }

                        try { bmProbe.CreateSelection(); } catch { }

                        dynamic s = bmProbe.Bitmap.Trace(TraceEnum("cdrTraceType", 2), (short)60, (short)70, TraceEnum("cdrColorType", 5), TraceEnum("cdrPaletteID", 0), 16, false, false, false);
                        dynamic tr = s.Finish();
                        int curvesN = 0;
                        // A null or unreadable result count counts as zero, which the next check
                        // turns into an error.
                        try { curvesN = tr == null ? 0 : (int)tr.Count; } catch { }
                        if (curvesN < 1) { throw new Exception("没有描摹出曲线，请换一张更清晰的图"); }
                        try { lc = (int)s.CurveCount; } catch { }
                        try { ln = (int)s.NodeCount; } catch { }
                        dynamic vec = null;
                        try
                        {
                            // A single curve is used directly, while two or more become one group;
                            // for example, 5 curves give one group object.
                            vec = curvesN <= 1 ? tr.Item(1) : tr.Group();
                        }
                        catch { }
                        if (vec != null && gb != null)
                        {
                            try { MoveBelow(doc, vec, gb); }
                            catch (Exception av) { Log.W("aifloat vec below: " + av.Message); }
                        }
                        try
                        {
                            // If grouping failed and vec is null, the raw trace result is selected
                            // instead.
                            if (vec != null) vec.CreateSelection();
                            else tr.CreateSelection();
                        }
                        catch { }
                    }
                    finally
                    {
                        if (grouped) { try { doc.EndCommandGroup(); } catch { } }
                    }
                    return null;
                };
                Com.Run(body, 240000);
            }
            catch (Exception ex)
            {
                err = ex.Message; Log.W("aifloat vec failed: " + ex);
            }
            // Both out parameters are assigned here on every path, including after an error.
            curves = lc; nodes = ln;
            return err;
        }

    }
}
