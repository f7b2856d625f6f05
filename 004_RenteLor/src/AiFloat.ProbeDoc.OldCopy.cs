/*
 * Sends a diagnostic trace to Log.W: the active page's size and unit, then the name, position,
 * size and ShapeBox result of up to three shapes on the active layer. Each shape read is guarded
 * on its own, so a failed read leaves a placeholder, and other errors end as one error line.
 */
using System;

namespace RenteLor
{
    public static partial class AiFloat
    {
        private static void ProbeDoc()
        {
            try
            {
                dynamic doc = Cdr.A.ActiveDocument;
                if (doc == null) { Log.W("aifloat probe no doc"); return; }
                dynamic pg = doc.ActivePage;
                Log.W("aifloat probe page=" + pg.SizeWidth + "x" + pg.SizeHeight + " unit=" + doc.Unit);
                dynamic lay = pg.ActiveLayer;
                int n = 0;
                // If Count fails, n stays 0 and no shape lines are written.
                try { n = (int)lay.Shapes.Count; } catch { }
                // Indexing starts at 1 and stops at three; with n = 5, items 1 to 3 are logged.
                for (int i = 1; i <= n && i <= 3; i++)
                {
                    dynamic sh = null;
                    // A failed fetch ends the loop instead of writing an empty entry.
                    try { sh = lay.Shapes.Item(i); } catch { break; }
                    string nm = "";
                    try { nm = (string)sh.Name; } catch { }
                    string pos = "?";
                    try { pos = ((double)sh.PositionX).ToString("F1") + "," + ((double)sh.PositionY).ToString("F1") + " " + ((double)sh.SizeWidth).ToString("F1") + "x" + ((double)sh.SizeHeight).ToString("F1"); } catch { }
                    double sl, st, sr, sb;
                    bool ok = ShapeBox(sh, out sl, out st, out sr, out sb);
                    // When ShapeBox returns false, "fail" is written and Box is not called.
                    Log.W("aifloat probe #" + i + " '" + nm + "' pos=" + pos + " box=" + (ok ? Box(sl, st, sr, sb) : "fail"));
                }
            }
            catch (Exception e) { Log.W("aifloat probe err: " + e.Message); }
        }
    }
}
