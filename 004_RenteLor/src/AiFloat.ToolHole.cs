/*
 * Punches a grid of small white holes into each of the first fifty selected shapes of the active
 * document, all inside one command group. Hole positions are worked out for each shape from its
 * bounds, an edge margin and a spacing, all converted from millimetres to document units first.
 * Every x position is paired with every y position. Failures on single shapes or holes are skipped
 * silently, and the tool throws only when no hole was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenteLor
{
    public static partial class AiFloat
    {
        static object ToolHole()
        {
            dynamic app = Cdr.A;
            dynamic doc = app.ActiveDocument;
            if (doc == null) throw new Exception("没有打开的文档");
            dynamic sel = SelOrThrow(doc);
            // Half of the 16 mm size is passed as both size arguments of CreateEllipse2.
            double d = MmToDocUnits(app, doc, 16) / 2;
            double spacing = MmToDocUnits(app, doc, 250);
            double margin = MmToDocUnits(app, doc, 20);
            double outlineW = MmToDocUnits(app, doc, 0.3);
            object white = app.CreateRGBColor(255, 255, 255);
            object gray = app.CreateRGBColor(138, 144, 153);

            int made = 0;
            int count = (int)sel.Count;
            int cap = Math.Min(count, 50);
            bool grouped = false;
            try
            {
            // grouped records that the group really opened, so the finally block ends it only in
            // that case; if opening fails, holes are still drawn, just not as one undo step.
            try { doc.BeginCommandGroup("打孔"); grouped = true; }
            catch { }
            // Selection items are indexed from 1; at most fifty are visited, though the log
            // reports the full selection count.
            for (int i = 1; i <= cap; i++)
            {
                dynamic shape = null;
                try { shape = sel.Item(i); }
                catch { continue; }
                double l, b, w, h;
                try
                {
                    l = (double)shape.LeftX;
                    b = (double)shape.BottomY;
                    w = (double)shape.SizeWidth;
                    h = (double)shape.SizeHeight;
                }
                catch { continue; }
                // A shape no wider or taller than twice the margin would get end positions that
                // coincide or cross, so it is skipped.
                if (w <= margin * 2 || h <= margin * 2) continue;
                var xs = new List<double> { l + margin, l + w - margin };
                var ys = new List<double> { b + margin, b + h - margin };
                if (spacing > 0)
                {
                    // Example: a width of 600 mm adds x at 270 and 520 mm from the left edge next
                    // to 20 and 580, giving four columns; the 0.001 tolerance keeps a step that
                    // lands on the far end from duplicating it.
                    for (double x = l + margin + spacing; x < l + w - margin - 0.001; x += spacing) xs.Add(x);
                    for (double y = b + margin + spacing; y < b + h - margin - 0.001; y += spacing) ys.Add(y);
                }
                foreach (double cx in xs)
                    foreach (double cy in ys)
                    {
                        try
                        {
                            dynamic e = doc.ActivePage.ActiveLayer.CreateEllipse2(cx, cy, d, d, 90, 90, false);
                            e.Fill.ApplyUniformFill(white);
                            e.Outline.Color = gray;
                            e.Outline.Width = outlineW;
                            e.Name = "孔位";
                            made++;
                        }
                        catch { }
                    }
            }
            }
            finally { if (grouped) { try { doc.EndCommandGroup(); } catch { } } }
            Log.W("aifloat tool hole sel=" + count + " n=" + made);
            // This is thrown after the finally block has run, so an empty result leaves no command
            // group open.
            if (made == 0) throw new Exception("选中的对象太小或没选上，没打孔");
            return ToolMsg("hole", true, "已打 " + made + " 个孔位（Ctrl+Z 可撤销）");
        }
    }
}
