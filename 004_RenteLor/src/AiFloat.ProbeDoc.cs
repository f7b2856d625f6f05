/*
 * Logs a snapshot of the active drawing through late-bound dynamic calls: the page size and unit,
 * then the name, position, size and ShapeBox result for up to the first three shapes of the active
 * layer, with any failure written to the log instead of thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace RenteLor {
    public static partial class AiFloat {
        private static void ProbeDoc() {
            try {
                dynamic doc = Cdr.A.ActiveDocument;
                if (doc == null) { Log.W("aifloat probe no doc"); return; }
                dynamic pg = doc.ActivePage;
                Log.W("aifloat probe page=" + pg.SizeWidth + "x" + pg.SizeHeight + " unit=" + doc.Unit);
                dynamic lay = pg.ActiveLayer;
                // If reading Count fails, n stays zero and the loop is skipped.
                int n = 0; try { n = (int)lay.Shapes.Count; } catch { }
                // Shapes are indexed from 1, and i <= 3 caps the output at three shapes.
                for (int i = 1; i <= n && i <= 3; i++) {
                    dynamic sh = null;
                    // A failed lookup ends the loop rather than skipping to the next index.
                    try { sh = lay.Shapes.Item(i); } catch { break; }
                    string nm = ""; try { nm = (string)sh.Name; } catch { }
                    string pos = "?"; double l=0,t=0,rt=0,bt=0;
                    try {
                        pos = ((double)sh.PositionX).ToString("F1") + "," + ((double)sh.PositionY).ToString("F1")
                            + " " + ((double)sh.SizeWidth).ToString("F1") + "x" + ((double)sh.SizeHeight).ToString("F1");
                    } catch { }
                    // The box is formatted with Box only when ShapeBox returns true; otherwise
                    // "fail" is logged.
                    bool boxed = ShapeBox(sh, out l, out t, out rt, out bt);
                    Log.W("aifloat probe #" + i + " '" + nm + "' pos=" + pos + " box=" + (boxed?Box(l,t,rt,bt):"fail"));
                }
            } catch (Exception e) { Log.W("aifloat probe err: " + e.Message); }
        }
    }
}
