/*
 * Imports a PNG onto the document's active layer and fits it to the bounds in bb. Its width
 * matches the bounds, and its height follows the picture's aspect ratio. Its top sits a converted
 * offset below the bounds' top. The new shape is located through several fallbacks, then moved
 * until its bottom-left corner reaches the target. Finally it is selected and returned.
 */
using System;
using System.Drawing;

namespace RenteLor
{
public static partial class AiFloat
{
    static object ImportAtBounds(string png, double[] bb)
    {
        // bb holds left, top, right, bottom, with y rising upward. For example, T=100, ctop=5 and
        // H=40 give T2=95 and B2=55.
        double L = bb[0], T = bb[1], R = bb[2], B = bb[3];
        dynamic doc = Cdr.Doc();
        double ctop = 0;
        try { ctop = 20.0 * (double)doc.ToUnits(1.0, Cdr.UnitMM); } catch { }
        // A failed, non-positive, NaN or huge conversion yields no gap, so the image starts at the
        // bounds' top.
        if (ctop <= 0 || double.IsNaN(ctop) || ctop > 1000000) ctop = 0;
        // 高度按图片自身宽高比换算，读图失败时沿用选区高度
        double H = T - B;
        try
        {
            using (var img = Image.FromFile(png))
            {
                // Example: a bounds width of 50 and a 1000x500 picture give H=25.
                if (img.Width > 0 && img.Height > 0) H = (R - L) * img.Height / img.Width;
            }
        }
        catch { }
        double L2 = L, T2 = T - ctop, B2 = T2 - H, R2 = R;
        dynamic layer = doc.ActivePage.ActiveLayer;
        dynamic opts = null;
        try { opts = Cdr.A.CreateStructImportOptions(); } catch { }
        dynamic first = null;
        // The import is tried with options and then without them, and only the second failure
        // throws.
        try { first = layer.Import(png, 0, opts); }
        catch (Exception ex)
        {
            try { first = layer.Import(png, 0); }
            catch (Exception ex2) { throw new Exception("导入结果图失败：" + ex2.Message); }
        }
        dynamic imp = null;
        if (first != null)
        {
            imp = first;
            try
            {
                // A collection result is narrowed to its first item. If Count is unreadable, the
                // result itself is kept.
                int n = (int)first.Count;
                if (n > 0)
                {
                    try { imp = first.Item(1); }
                    catch { try { imp = first[1]; } catch { } }
                }
            }
            catch { }
        }
        // The fallbacks are the first selected shape, then the layer's front-most (newest) shape.
        if (imp == null)
        {
            try
            {
                dynamic sel = null;
                try { sel = doc.SelectionRange; }
                catch { try { sel = doc.Selection; } catch { } }
                int sc = 0;
                if (sel != null) { try { sc = (int)sel.Count; } catch { } }
                if (sc > 0) imp = sel.Item(1);
            }
            catch { }
        }
        if (imp == null)
        {
            try { var shs = layer.Shapes; int n = (int)shs.Count; if (n > 0) imp = shs.Item(1); } catch { }
        }
        if (imp == null) throw new Exception("导入结果图失败：找不到新对象");
        try { imp.SizeWidth = R2-L2; } catch (Exception exr) { Log.W("aifloat import size-w: "+exr.Message); }
        try { imp.SizeHeight = H; } catch (Exception exr) { Log.W("aifloat import size-h: "+exr.Message); }
        // Each pass shifts by the gap between the measured and target bottom-left. It stops after
        // three passes, once both gaps are under 0.05, or on any failure.
        for (int k = 0; k < 3; k++)
        {
        double oL, oB, oR, oT;
        if (!ShapeBox(imp, out oL, out oB, out oR, out oT)) { Log.W("aifloat import box fail"); break; }
        double dx = L2 - oL, dy = B2 - oB;
        Log.W("aifloat import k"+k+" box="+Box(oL,oB,oR,oT)+" d="+dx.ToString("F2")+","+dy.ToString("F2")+" target="+Box(L2,B2,R2,T2));
        if (Math.Abs(dx) < 0.05 && Math.Abs(dy) < 0.05) break;
        try { imp.PositionX = (double)imp.PositionX + dx; imp.PositionY = (double)imp.PositionY + dy; }
        catch (Exception ex) { Log.W("aifloat import nudge: " + ex.Message); break; } }
        try { imp.CreateSelection(); } catch { }
        return imp;
    }
}
}
