/*
 * Counts the typefaces used across the current selection and posts the eight most used as a JSON
 * message, or the exception's message under "error" when the selection cannot be read; the "type"
 * field is always "fonts".
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace RenteLor
{
    public static partial class AiFloat
    {
        private static void PostFonts()
        {
            var res = new System.Collections.Generic.Dictionary<string, object>();
            res["type"] = "fonts";
            try
            {
                dynamic sel = CurrentSelectionOrThrow();
                int n = (int)sel.Count;
                var map = new System.Collections.Generic.Dictionary<string, FontEntry>();
                var order = new System.Collections.Generic.List<string>();
                // Scanning stops after 300 items, and indexing starts at 1, so items 1 through
                // limit are visited.
                int limit = Math.Min(n, 300);
                for (int i = 1; i <= limit; i++)
                {
                    dynamic o = null;
                    // An item that throws when fetched is skipped and leaves the counts unchanged.
                    try { o = sel.Item(i); } catch { continue; }
                    CollectFonts(o, map, order);
                }
                var list = new System.Collections.Generic.List<FontEntry>();
                // The order list keeps each key's first-seen position, and the map holds that
                // key's entry with its count.
                foreach (var k in order) list.Add(map[k]);
                // Sorts descending by count; List.Sort is unstable, so entries with equal counts
                // may lose first-seen order.
                list.Sort(delegate(FontEntry a, FontEntry b) { return b.N.CompareTo(a.N); });
                var outIt = new System.Collections.Generic.List<object>();
                for (int i = 0; i < list.Count && i < 8; i++)
                {
                    var d = new System.Collections.Generic.Dictionary<string, object>();
                    d["font"]  = list[i].Name;
                    d["style"] = list[i].Style;
                    d["n"]     = list[i].N;
                    // When an entry's sizes differ, size is sent as 0.
                    d["size"]  = list[i].SizeMixed ? 0d : list[i].Size;
                    outIt.Add(d);
                }
                res["items"] = outIt;
                Log.W("aifloat fonts ok n=" + outIt.Count);
            }
            catch (Exception ex)
            {
                res["error"] = ex.Message;
                Log.W("aifloat fonts err: " + ex.Message);
            }
            // Runs on both success and failure, so the page always receives exactly one reply.
            PostJson(J.Str(res));
        }
    }
}
