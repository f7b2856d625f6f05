/*
 * Gathers up to four text snippets from a dynamic shape tree, recursing into nested shapes at most
 * two levels deep; small helpers clip strings, scale a value by the document's unit factor and
 * build a document key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace RenteLor
{
    public static partial class AiFloat
    {
        /// <summary>
        /// Each item records the slash-separated index path, at most 200 characters of text and an
        /// optional name clipped to 24 characters.
        /// </summary>
        static void CollectTextItems(dynamic s, string path, List<object> outList, int depth)
        {
            if (s == null || outList.Count >= 4 || depth > 2) return;
            int t = 0;
            // A missing or failing Type leaves t at 0, so the shape is ignored.
            try { t = (int)s.Type; } catch { }
            if (t == 6)
            {
                try {
                    string c = (string)s.Text.Story.Text;
                    // Line endings become \n before trimming, so whitespace-only text adds no
                    // item.
                    c = c == null ? "" : c.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
                    if (c.Length > 0) {
                        Dictionary<string, object> it = new Dictionary<string, object>();
                        it["path"] = path;
                        it["text"] = c.Length > 200 ? c.Substring(0,200) : c;
                        try { string n = ((string)s.Name ?? "").Trim(); if (n.Length > 0) it["name"] = Clip(n, 24); } catch {}
                        outList.Add(it);
                    }
                } catch {}
                return;
            }
            // Children are read 1-based, at most 40 per shape; child 3 under path "1" gets "1/3".
            if (t == 7 && depth < 2)
            {
                try { dynamic shapes = s.Shapes; int k = (int)Math.Min((int)shapes.Count, 40);
                    for (int i = 1; i <= k && outList.Count < 4; i++) {
                        dynamic sub = null;
                        // An unreadable child is skipped without ending the loop.
                        try { sub = shapes.Item(i); } catch { continue; }
                        CollectTextItems(sub, path + "/" + i, outList, depth + 1);
                    }
                } catch {}
            }
        }
        /// <summary>
        /// Clip("abcdef", 4) returns "abcd…".
        /// </summary>
        static string Clip(string s, int max) { if (s == null) return ""; return s.Length > max ? s.Substring(0, max) + "…" : s; }
        static double DocMm(dynamic doc, double v)
        {
            try {
                // A failing call or a factor near zero returns v unchanged.
                double f = (double)doc.ToUnits(1d, 3);
                if (f > 1e-9) return v / f;
            } catch {}
            return v;
        }
        static string DocKey(dynamic doc)
        {
            try {
                string n = "", fp = "";
                try { n  = (string)doc.Name; }     catch {}
                try { fp = (string)doc.FilePath; } catch {}
                // With neither value present, null is returned; otherwise the key is "name|path".
                if (string.IsNullOrEmpty(n) && string.IsNullOrEmpty(fp)) return null;
                return (n ?? "") + "|" + (fp ?? "");
            } catch { return null; }
        }
    }
}
