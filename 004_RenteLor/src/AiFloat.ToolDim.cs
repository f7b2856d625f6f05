/*
 * Draws dimension lines on the top and left sides of each selected shape, sized from a font height
 * measured once per shape. Each shape's bounding box goes to DimTop and DimLeft, and each failure
 * is logged and skipped. The undo group, optimization and events are changed before the loop and
 * restored in finally.
 */
using System;
using System.Linq;

namespace RenteLor {
    public static partial class AiFloat {
        private static object ToolDim() {
            dynamic app = Cdr.A;
            dynamic doc = app.ActiveDocument;
            if (doc == null) throw new Exception("没有打开的文档");
            dynamic sel = SelOrThrow(doc);
            int fontSize = 400;
            dynamic dimColor = app.CreateCMYKColor(0, 0, 0, 100);
            int dimCount = 0;
            int selCount = (int)sel.Count;
            // With 80 shapes selected, only 50 are processed, while selCount still logs 80.
            int keepMax = Math.Min(selCount, 50);
            bool grouped = false;
            try {
                doc.Unit = Cdr.UnitMM;
                // grouped ensures EndCommandGroup runs only if a group actually opened.
                try { doc.BeginCommandGroup("标注"); grouped = true; } catch { }
                try { app.Optimization = true; } catch { }
                try { app.EventsEnabled = false; } catch { }
                for (int i = 1; i <= keepMax; i++) {
                    dynamic shape = null;
                    try { shape = sel.Item(i); } catch { continue; }
                    double L, B, R, T;
                    try { L = (double)shape.LeftX; B = (double)shape.BottomY; R = (double)shape.RightX; T = (double)shape.TopY; }
                    catch { continue; }
                    // Shapes under 0.01 wide or tall are skipped.
                    if (R - L < 0.01 || T - B < 0.01) continue;
                    // Fallback height if the measuring text fails: 400 × 0.35 = 140.
                    double fh = fontSize * 0.35;
                    try {
                        // Temporary text, created only to read its height and then deleted.
                        dynamic ctl = doc.ActiveLayer.CreateArtisticText(0d, 0d, "Text", 5124, 0, "黑体", (float)fontSize);
                        fh = (double)ctl.SizeHeight;
                        ctl.Delete();
                    } catch { }
                    // Each side counts separately, so one shape adds up to 2.
                    try { DimTop(doc, L, T, R, fh, fontSize, dimColor); dimCount = dimCount + 1; }
                    catch (Exception ex) { Log.W("aifloat dim top err " + ex.Message); }
                    try { DimLeft(doc, L, T, B, fh, fontSize, dimColor); dimCount = dimCount + 1; }
                    catch (Exception ex) { Log.W("aifloat dim left err " + ex.Message); }
                }
            } finally {
                if (grouped) { try { doc.EndCommandGroup(); } catch { } }
                try { app.Optimization = false; } catch { }
                try { app.EventsEnabled = true; } catch { }
                try { app.Refresh(); } catch { }
            }
            Log.W("aifloat tool dim sel=" + selCount + " n=" + dimCount);
            // Thrown after finally, so application state is already restored.
            if (dimCount == 0) throw new Exception("标注没生成，选中的对象可能没有可标注的外形");
            return ToolMsg("dim", true, "已标注 " + dimCount + " 条尺寸（对象上方和左侧）");
        }
    }
}
