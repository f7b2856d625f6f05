/*
 * Walks a shape tree recursively and collects, for each type 6 shape with non-empty text, a
 * dictionary holding its slash-joined 1-based index path, its normalized and trimmed text and its
 * clipped name. Type 7 shapes are entered through their Shapes collection. Helpers clip strings,
 * rescale a value by the document's ToUnits(1.0, 3) result, and build a "name|path" key. Each
 * dynamic call sits in its own try/catch, so a failing property skips only that item.
 */
using System;
using System.Collections.Generic;

namespace RenteLor
{
    public static partial class AiFloat
    {
        private static void CollectTextItems(dynamic s, string path, List<object> outList)
        {
            if (s == null) return;
            int t = 0;
            // If Type cannot be read, t stays 0 and the shape is ignored.
            try { t = (int)s.Type; } catch { }
            if (t == 6)
            {
                try
                {
                    var raw = (string)s.Text.Story.Text ?? "";
                    // CRLF and lone CR both become LF before trimming, so "A\r\nB " becomes
                    // "A\nB".
                    var txt = raw.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
                    if (txt.Length > 0)
                    {
                        var d = new Dictionary<string, object>();
                        d["path"] = path;
                        d["text"] = txt;
                        try
                        {
                            var nm = ((string)s.Name ?? "").Trim();
                            if (nm.Length > 0) d["name"] = Clip(nm, 24);
                        }
                        catch { }
                        outList.Add(d);
                    }
                }
                catch { }
                return;
            }
            if (t != 7) return;
            try
            {
                var col = s.Shapes;
                int n = (int)col.Count;
                // The collection is 1-based, so child 2 under path "/1" gets the path "/1/2".
                for (int i = 1; i <= n; i++)
                {
                    dynamic ch;
                    try { ch = col.Item(i); }
                    catch { continue; }
                    CollectTextItems(ch, path + "/" + i, outList);
                }
            }
            catch { }
        }

        private static string Clip(string s, int max)
        {
            if (s == null) return "";
            // Clip("abcdef", 4) returns "abcd…".
            if (s.Length > max) return s.Substring(0, max) + "…";
            return s;
        }

        private static double DocMm(object doc, double v)
        {
            try
            {
                dynamic d = doc;
                if (d == null) return v;
                var unitsPerMm = (double)d.ToUnits(1.0, Cdr.UnitMM);
                // A zero or negative result falls through, and v is returned unchanged.
                if (unitsPerMm > 1e-9) return v / unitsPerMm;
            }
            catch { }
            return v;
        }

        private static string DocKey(object doc)
        {
            try
            {
                var a = "";
                try
                {
                    dynamic d = doc;
                    if (d != null) a = (string)d.Name;
                }
                catch { }
                var b = "";
                try
                {
                    dynamic d = doc;
                    if (d != null) b = (string)d.FilePath;
                }
                catch { }
                // Returns null only when both parts are empty; otherwise a missing part becomes
                // empty text, as in "Doc|".
                if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return null;
                return (a ?? "") + "|" + (b ?? "");
            }
            catch { return null; }
        }
    }
}
