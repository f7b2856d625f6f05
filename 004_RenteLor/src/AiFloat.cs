/*
 * Builds a snapshot of the current selection and posts it to the panel as a JSON "state" message.
 * PostState walks the selected items once. In that pass it tallies kind labels from KindName,
 * keeps a few names, collects text entries and grows one bounding box. It then turns these into
 * short lists and a width and height.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;

namespace RenteLor {
    public static partial class AiFloat {
        // 图形类型编号 → 中文名
        static string KindName(int ty) {
            // Type 9 and any other unlisted number fall to the generic default label, so every
            // shape is still counted.
            switch (ty) {
                case 1: return "矩形"; case 2: return "椭圆"; case 3: return "曲线";
                case 4: return "多边形"; case 5: return "位图"; case 6: return "文本";
                case 7: return "组合"; case 8: return "选区"; case 10: return "OLE对象";
                case 11: return "符号"; case 12: return "标注"; case 13: return "连线";
                default: return "图形";
            }
        }
        /// <summary>
        /// Holds the number of text entries from the most recent PostState call, and each call
        /// overwrites it.
        /// </summary>
        static int _lastTextCount = 0;
        static void PostState(dynamic sel, int n, string name) {
            try {
                dynamic doc = Cdr.A.ActiveDocument;
                var kinds = new Dictionary<string, int>();
                var texts = new List<object>();
                var names = new List<object>();  // 最多 6 个名字
                // The sentinels let the first box found replace all four edges. If no box is
                // found, boxed stays false and the width and height stay 0.
                double l = 1e9, t = 1e9, r = -1e9, b = -1e9; bool boxed = false;
                // Items are read 1-based, up to 300 of them. With n = 500, only the first 300 are
                // tallied, but "count" still reports 500.
                for (int i = 1; i <= Math.Min(n, 300); i++) {
                    dynamic s = null;
                    // An item that cannot be fetched is skipped and is neither counted nor
                    // measured.
                    try { s = sel.Item(i); } catch { continue; }
                    int ty = 0; try { ty = (int)s.Type; } catch { }
                    string kn = KindName(ty);
                    if (kinds.ContainsKey(kn)) kinds[kn]++; else kinds[kn] = 1;
                    // Only non-blank names are kept, and at most six of them.
                    if (names.Count < 6) { try { string nn = ((string)s.Name ?? "").Trim(); if (nn.Length > 0) names.Add(Clip(nn, 24)); } catch { } }
                    CollectTextItems(s, i.ToString(), texts);
                    // 聚合包围盒
                    double sl, st, sr, sb;
                    if (ShapeBox(s, out sl, out st, out sr, out sb)) {
                        boxed = true;
                        if (sl < l) l = sl;
                        if (st < t) t = st;
                        if (sr > r) r = sr;
                        if (sb > b) b = sb;
                    }
                }
                var arr = new List<object>();
                var srt = new List<KeyValuePair<string, int>>(kinds);
                // Sorting by count, largest first, makes the five kinds that are kept the most
                // frequent ones.
                srt.Sort((x, y) => y.Value.CompareTo(x.Value));
                for (int i = 0; i < srt.Count && i < 5; i++) arr.Add(new Dictionary<string, object> { { "k", srt[i].Key }, { "n", srt[i].Value } });
                // 纯文本 = 文本项文字内容（跟 kinds 里的「文本」类型分开）
                var txt = new List<object>();
                // Only the first four entries that carry a "text" key are sent, after clipping.
                for (int i = 0; i < texts.Count && txt.Count < 4; i++) {
                    var m = texts[i] as Dictionary<string, object>;
                    if (m != null && m.ContainsKey("text")) txt.Add(Clip((string)m["text"], 48));
                }
                _lastTextCount = texts.Count;
                double gw = 0, gh = 0;
                if (boxed && doc != null) {
                    // The box's right minus left gives the width and its bottom minus top gives
                    // the height. Each is converted through DocMm and rounded to one decimal.
                    gw = Math.Round(DocMm(doc, r - l), 1);
                    gh = Math.Round(DocMm(doc, b - t), 1);
                }
                // Any exception in this method drops the whole message, so the panel receives
                // nothing for this change.
                PostJson(J.Str(new Dictionary<string, object> {
                    { "type", "state" }, { "count", n }, { "name", name },
                    { "kinds", arr }, { "texts", txt }, { "textItems", texts },
                    { "names", names },
                    { "w", gw }, { "h", gh }
                }));
            } catch (Exception cx) { Log.W("aifloat state: " + cx.Message); }
        }
    }
}
