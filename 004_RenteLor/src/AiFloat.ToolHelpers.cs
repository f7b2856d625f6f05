/*
 * Fetches a document's selection, throwing when it is missing or empty, and converts millimetres
 * into the document's unit, returning the input unchanged if conversion fails.
 */
using System;

namespace RenteLor {
    public static partial class AiFloat {
        // ── private ─────────────────────────────────────────────────────────────
        static dynamic SelOrThrow(dynamic doc) {
            // Any error reading SelectionRange falls back to Selection, and an error there
            // propagates to the caller.
            dynamic sr = null; try { sr = doc.SelectionRange; } catch { sr = doc.Selection; }
            if (sr == null || (int)sr.Count == 0) throw new Exception("请先在画布上选中对象");
            return sr;
        }
        static double MmToDocUnits(dynamic app, dynamic doc, double mm) {
            try { return (double)app.ConvertUnits(mm, Cdr.UnitMM, (int)doc.Unit); } catch { return mm; }
        }
    }
}
