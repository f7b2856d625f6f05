/*
 * Summarizes the current selection and posts it as a JSON "state" message. PostState walks the
 * selected shapes once, tallying kinds through KindName and gathering shape names, text items from
 * CollectTextItems and a combined bounding box from ShapeBox. It then condenses these into the
 * five commonest kinds, four clipped text previews, and a width and height converted by DocMm. It
 * also stores the total text item count in the shared _lastTextCount field, and on any exception
 * it only logs the message and posts nothing.
 */
using System;
using System.Collections.Generic;

namespace RenteLor
{
    public static partial class AiFloat
    {
        static void PostState(dynamic sel, int n, string name)
        {
            try
            {
                dynamic doc = Cdr.A.ActiveDocument;
                Dictionary<string, int> cnt = new Dictionary<string, int>();
                List<object> texts = new List<object>();
                List<object> tnames = new List<object>();
                // Sentinel extremes let the first box found replace them; they are read only when
                // any is true.
                double minX = 1e9, minY = 1e9, maxX = -1e9, maxY = -1e9;
                bool any = false;
                // Selection items are indexed from 1, and at most 300 are examined even though
                // "count" still reports the full n.
                for (int i = 1; i <= Math.Min(n, 300); i++)
                {
                    dynamic s = null;
                    // An unreadable item is skipped entirely, so it adds to no tally.
                    try { s = sel[i]; } catch { continue; }
                    int ty = 0;
                    // If Type cannot be read, ty stays 0 and the shape is counted under KindName's
                    // default label.
                    try { ty = (int)s.Type; } catch { }
                    string kn = KindName(ty);
                    if (cnt.ContainsKey(kn)) cnt[kn]++; else cnt[kn] = 1;
                    if (tnames.Count < 6)
                    {
                        try
                        {
                            string nm = ((string)s.Name ?? "").Trim();
                            if (nm.Length > 0) tnames.Add(Clip(nm, 24));
                        }
                        catch { }
                    }
                    CollectTextItems(s, i.ToString(), texts, 0);
                    double x1, y1, x2, y2;
                    if (ShapeBox(s, out x1, out y1, out x2, out y2))
                    {
                        any = true;
                        if (x1 < minX) minX = x1;
                        if (y1 < minY) minY = y1;
                        if (x2 > maxX) maxX = x2;
                        if (y2 > maxY) maxY = y2;
                    }
                }
                var kv = new List<KeyValuePair<string, int>>(cnt);
                // Sorts by count, highest first; ties have no guaranteed order.
                kv.Sort(delegate (KeyValuePair<string, int> x, KeyValuePair<string, int> y) { return y.Value.CompareTo(x.Value); });
                var kinds = new List<object>();
                for (int i = 0; i < kv.Count && i < 5; i++)
                {
                    var m = new Dictionary<string, object>();
                    m["k"] = kv[i].Key;
                    m["n"] = kv[i].Value;
                    kinds.Add(m);
                }
                var textsOut = new List<object>();
                for (int i = 0; i < texts.Count && textsOut.Count < 4; i++)
                {
                    var tm = texts[i] as Dictionary<string, object>;
                    // Entries lacking a "text" key are passed over and do not use up one of the
                    // four preview slots.
                    if (tm != null && tm.ContainsKey("text")) textsOut.Add(Clip((string)tm["text"], 48));
                }
                // Records every collected text item, not just the four previewed.
                _lastTextCount = texts.Count;
                double w = 0, h = 0;
                // Width and height stay 0 without a box or document; a box spanning x 10 to 60
                // gives DocMm(doc, 50) rounded to one decimal.
                if (any && doc != null) { w = Math.Round(DocMm(doc, maxX - minX), 1); h = Math.Round(DocMm(doc, maxY - minY), 1); }
                PostJson(J.Str(new Dictionary<string, object> {
                    { "type", "state" }, { "count", n }, { "name", name },
                    { "kinds", kinds }, { "texts", textsOut },
                    { "textItems", texts }, { "names", tnames },
                    { "w", w }, { "h", h }
                }));
            }
            catch (Exception ex) { Log.W("aifloat state: " + ex.Message); }
        }

        static string KindName(int ty)
        {
            // Unlisted codes, including the 0 left by a failed Type read, fall to the default
            // label.
            switch (ty)
            {
                case 1: return "矩形";
                case 2: return "椭圆";
                case 3: return "曲线";
                case 4: return "多边形";
                case 5: return "位图";
                case 6: return "文本";
                case 7: return "组合";
                case 8: return "选区";
                case 10: return "OLE对象";
                case 11: return "符号";
                case 12: return "标注";
                case 13: return "连线";
                default: return "图形";
            }
        }
    }
}
