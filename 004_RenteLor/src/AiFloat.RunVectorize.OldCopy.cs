/*
 * Converts the first bitmap found in the current drawing selection into traced curves, replacing
 * the original bitmap, and reports the outcome as a JSON "act" message. All document work runs
 * inside Com.Run with a 240-second argument, and any exception there becomes the error text. The
 * _genBusy flag is cleared in every case before the status is posted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;

namespace RenteLor {
  public static partial class AiFloat {
        static void RunVectorize() {
            string err = null;
            int curves = 0, nodes = 0;
            try {
                Com.Run(() => {
                    dynamic doc = Cdr.Doc();
                    dynamic s = null;
                    // Falls back to Selection when SelectionRange cannot be read. If Count also
                    // fails, n stays 0, no item is scanned, and the "select a bitmap" error is
                    // thrown.
                    try { s = doc.SelectionRange; } catch { s = doc.Selection; }
                    int n = 0; try { n = (int)s.Count; } catch { }
                    // 沿用插件的"选中一张点阵图"约定：找选集里第一张位图
                    dynamic bitmapShape = null;
                    // Items are 1-based. The scan stops at the first bitmap found and never looks
                    // past item 200.
                    for (int i = 1; i <= Math.Min(n, 200) && bitmapShape == null; i++) {
                        dynamic sh = null;
                        try { sh = s.Item(i); } catch { continue; }
                        bitmapShape = FindBitmapShape(sh);
                    }
                    if (bitmapShape == null) throw new Exception("请先选中一张位图");

                    bool began = false;
                    // The began flag makes sure EndCommandGroup runs only when BeginCommandGroup
                    // succeeded.
                    try { doc.BeginCommandGroup("转成矢量图"); began = true; } catch { }
                    try {
                        dynamic shape = bitmapShape; // CdrShape
                        try { shape.CreateSelection(); } catch { }
                        dynamic t = shape.Bitmap.Trace(
                            TraceEnum("cdrTraceType", 2),
                            (short)60, (short)70,
                            TraceEnum("cdrColorType", 5),
                            TraceEnum("cdrPaletteID", 0),
                            16, false, false, false);
                        dynamic curvesCol = t.Finish();
                        int traced = 0;
                        try { traced = curvesCol == null ? 0 : (int)curvesCol.Count; } catch { }
                        // This check runs before Delete, so an empty trace leaves the original
                        // bitmap in place.
                        if (traced < 1) throw new Exception("没有描摹出曲线，请换一张更清晰的图");
                        try { curves = (int)t.CurveCount; } catch { }
                        try { nodes = (int)t.NodeCount; } catch { }
                        try { shape.Delete(); } catch { }
                        // Selecting the new curves leaves the traced result as the active
                        // selection.
                        try { curvesCol.CreateSelection(); } catch { }
                    } finally {
                        if (began) try { doc.EndCommandGroup(); } catch { }
                    }
                    return null;
                }, 240000);
            } catch (Exception e) { err = e.Message; Log.W("aifloat vec failed: " + e); }
            finally { _genBusy = false; }
            // On success the message carries the curve and node counts, which stay 0 if reading
            // them failed.
            var act = new Dictionary<string, object> { { "type", "act" } };
            if (err == null) { act["status"]="done"; act["msg"]="已转成矢量图（原图已替换）"; act["curves"]=curves; act["nodes"]=nodes; Log.W("aifloat vec ok curves="+curves+" nodes="+nodes); }
            else { act["status"]="error"; act["msg"]=err; }
            PostJson(J.Str(act));
        }
    }
}
