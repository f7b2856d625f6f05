/*
 * Imports SVG text into the active layer inside an optional command group, recovers the new shape
 * from the import result or from a shape-count comparison, then hands it to MoveBelow with bb,
 * selects it and logs its final box. The command group is ended in finally only if opening it
 * succeeded.
 */
using System;

namespace RenteLor {
    public static partial class AiFloat {
        /// <summary>导入 SVG，移到最底层并定位到选区。
        /// bb = [选区左, 底, 右, 顶]。</summary>
        private static void ImportSvgBelow(string svg, double[] bb) {
            // bb[3] is only used in the log; a zero or negative width (L=10, R=10) aborts before
            // the document is touched.
            double L = bb[0], B = bb[1], R = bb[2];
            if (R - L <= 0) throw new Exception("选区尺寸异常");
            dynamic doc = Cdr.Doc();
            bool openedCg = false;
            // openedCg stays false if opening fails, so finally never ends a group this method did
            // not begin.
            try { doc.BeginCommandGroup("AI 转成矢量图"); openedCg = true; } catch { }
            try {
            dynamic layer = doc.ActivePage.ActiveLayer;
            int before = 0;
            // This count is the baseline for the fallback lookup below.
            try { before = (int)layer.Shapes.Count; } catch { }
            dynamic insertedAny = null;
            dynamic impOpts = null;
            try { impOpts = Cdr.A.CreateStructImportOptions(); } catch { }
            try {
                if (impOpts != null) insertedAny = layer.Import(svg, 0, impOpts);
                else insertedAny = layer.Import(svg, 0);
            }
            catch (Exception e1) { Log.W("aifloat vecai import1: " + e1.Message);
                // The second and third attempts run only after the one before them fails, and only
                // the third failure is thrown.
                try { insertedAny = layer.Import(svg, 0); }
                catch (Exception e2) { Log.W("aifloat vecai import2: " + e2.Message);
                    try { insertedAny = layer.Import(svg, Cdr.FilterSVG, impOpts); }
                    catch (Exception e3) { throw new Exception("导入矢量图失败：" + e3.Message); } } }
            // 取回导入结果：优先返回值，其次 before 之后的新对象
            dynamic inserted = null;
            int count = 0;
            try { count = insertedAny == null ? 0 : (int)insertedAny.Count; } catch { }
            // A single result is used as is, and several are grouped so that MoveBelow gets one
            // shape.
            if (count == 1) { try { inserted = insertedAny.Item(1); } catch { } }
            if (inserted == null && count > 1) { try { inserted = insertedAny.Group(); } catch { } }
            if (inserted == null) {
                try {
                    dynamic shapes = layer.Shapes;
                    int after = (int)shapes.Count;
                    // The collection runs front to back, so once it has grown (before=4, after=6)
                    // the new import is item 1.
                    if (after > before) inserted = shapes.Item(1);
                } catch { }
            }
            if (inserted == null) throw new Exception("导入矢量图失败：找不到新对象");

            // 移到最底层，并放进选区框的位置
            MoveBelow(doc, inserted, bb);
            // A selection failure is ignored because placement is already done.
            try { inserted.CreateSelection(); } catch { }

            // 定位后取回实际位置，写入日志
            double sx, sy, sw, sh;
            // The log line is written only when the box can be read, and origin records the
            // requested bb.
            if (ShapeBox(inserted, out sx, out sy, out sw, out sh)) {
                Log.W("aifloat vecai placed-below=" + Box(sx, sy, sw, sh)
                    + " origin=" + Box(L, B, R, bb[3]));
            }
            } finally { if (openedCg) { try { doc.EndCommandGroup(); } catch { } } }
        }
    }
}
