/*
 * Collects solid fill colours from the current selection and runs selection tools on a worker
 * thread; each path builds a string-keyed dictionary that J.Str serializes and PostJson sends.
 * PostColors walks the selected items and lets CollectColors recurse into type 7 shapes, count
 * six-digit hex colours and rank them. RunToolAsync uses the shared _toolBusy flag so that only
 * one tool runs at a time, and passes ToolExec to Com.Run with a 180000 ms argument. ToolExec
 * picks the tool by its name. Errors become an error or msg field instead of escaping, so the
 * panel always gets a reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using CoreWebView2CompositionController = Microsoft.Web.WebView2.Core.CoreWebView2CompositionController;
using CoreWebView2PointerInfo = Microsoft.Web.WebView2.Core.CoreWebView2PointerInfo;
using CoreWebView2MouseEventKind = Microsoft.Web.WebView2.Core.CoreWebView2MouseEventKind;
using CoreWebView2MouseEventVirtualKeys = Microsoft.Web.WebView2.Core.CoreWebView2MouseEventVirtualKeys;

namespace RenteLor {
    public static partial class AiFloat {

        // 收集选中对象填充色的【纯色频次】：按 16 进制去重聚合，返回 [{hex, n}] 降序、最多 8 项
        static void PostColors()
        {
            // res is posted whether or not the work below throws; on failure it carries "error"
            // instead of "items".
            var res = new Dictionary<string, object>();
            res["type"] = "colors";
            try
            {
                dynamic sel = CurrentSelectionOrThrow();
                int cnt = (int)sel.Count;
                var agg = new Dictionary<string, int>();
                var order = new List<string>();
                // At most the first 300 items are read, from index 1 up to lim; an item whose
                // fetch throws is skipped.
                int lim = Math.Min(cnt, 300);
                for (int k = 1; k <= lim; k++)
                {
                    dynamic sh = null;
                    try { sh = sel.Item(k); } catch { continue; }
                    CollectColors(sh, agg, order);
                }
                var list = new List<KeyValuePair<string, int>>(agg);
                // Sorts by count, highest first; ties keep first-seen order, so #FF0000 seen
                // before #00FF00 stays ahead when both have count 3.
                list.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b)
                {
                    int c = b.Value.CompareTo(a.Value);
                    if (c == 0) return order.IndexOf(a.Key).CompareTo(order.IndexOf(b.Key));
                    return c;
                });
                var items = new List<object>();
                // Only the top 8 colours reach the panel.
                for (int i = 0; i < list.Count && i < 8; i++)
                {
                    var o = new Dictionary<string, object>();
                    o["hex"] = list[i].Key;
                    o["n"] = list[i].Value;
                    items.Add(o);
                }
                res["items"] = items;
                Log.W("aifloat colors ok n=" + items.Count);
            }
            catch (Exception e)
            {
                res["error"] = e.Message;
                Log.W("aifloat colors err: " + e.Message);
            }
            PostJson(J.Str(res));
        }

        // 递归遍历单个图形：复合/成组图形(shapeType 7)按位置遍历子图形
        static void CollectColors(dynamic s, Dictionary<string, int> agg, List<string> order)
        {
            if (s == null) return;
            int stype = 0;
            try { stype = (int)s.Type; } catch { }
            // The container's own fill is never counted; only its children are visited, and a
            // failure partway through keeps whatever was counted so far.
            if (stype == 7)
            {
                try
                {
                    var subs = s.Shapes;
                    int n = (int)subs.Count;
                    for (int j = 1; j <= n; j++)
                    {
                        dynamic sh = null;
                        try { sh = subs.Item(j); } catch { continue; }
                        CollectColors(sh, agg, order);
                    }
                }
                catch { }
                return;
            }
            dynamic f = null;
            try { f = s.Fill; } catch { return; }
            if (f == null) return;
            int ft = 0;
            // If Type can't be read, ft stays 0 and the shape is skipped.
            try { ft = (int)f.Type; } catch { }
            if (ft != 1) return;  // 只统计单色（渐变/图案不算）
            string h = null;
            try { h = Convert.ToString(f.UniformColor.HexValue); } catch { }
            if (h == null) return;
            // For example, " #ff8800" becomes "FF8800" here and "#FF8800" below, so inputs that
            // differ only in case are counted together.
            h = h.Trim().TrimStart('#').ToUpperInvariant();
            // Anything not exactly six hex digits, such as a three-digit or eight-digit form, is
            // dropped.
            if (h.Length != 6) return;
            for (int i = 0; i < h.Length; i++)
            {
                char c = h[i];
                bool hexOk = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
                if (!hexOk) return;
            }
            h = "#" + h;
            // A key enters order only the first time it is seen, which the tie-break in PostColors
            // relies on.
            if (agg.ContainsKey(h)) agg[h] = agg[h] + 1; else { agg[h] = 1; order.Add(h); }
        }

        // 后台线程跑一个【对当前选中对象的动作】(hole=挖孔 / dim=尺寸标注)，结果回前端
        static void RunToolAsync(string tool)
        {
            // Atomically moves the flag from 0 to 1; if it was already 1, a refusal is posted at
            // once and nothing is queued.
            if (Interlocked.CompareExchange(ref _toolBusy, 1, 0) != 0)
            {
                var r0 = ToolMsg(tool, false, "上一个操作还没完成，请稍候");
                r0["type"] = "tool";
                PostJson(J.Str(r0));
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> res;
                    try
                    {
                        // Any exception from ToolExec or Com.Run becomes a failed ToolMsg for the
                        // same tool.
                        res = (Dictionary<string, object>)Com.Run(delegate { return ToolExec(tool); }, 180000);
                    }
                    catch (Exception e)
                    {
                        res = ToolMsg(tool, false, e.Message);
                        Log.W("aifloat tool " + tool + " err: " + e.Message);
                    }
                    res["type"] = "tool";
                    PostJson(J.Str(res));
                }
                finally
                {
                    // Cleared in finally, so a throw while posting can't leave every later tool
                    // call refused.
                    Interlocked.Exchange(ref _toolBusy, 0);
                }
            });
        }

        static Dictionary<string, object> ToolMsg(string tool, bool ok, string msg)
        {
            var d = new Dictionary<string, object>();
            d["tool"] = tool;
            d["ok"] = ok;
            d["msg"] = msg;
            return d;
        }

        // 分发到对应工具：ToolHole / ToolDim / ToolSaveCdr / ToolSavePdf / ToolPeri
        static object ToolExec(string tool)
        {
            // Names are matched exactly and are case-sensitive; an unknown name throws, and
            // RunToolAsync turns that into a failed reply.
            if (tool == "hole") return ToolHole();
            if (tool == "dim") return ToolDim();
            if (tool == "savedrc") return ToolSaveCdr();
            if (tool == "savepdf") return ToolSavePdf();
            if (tool == "peri") return ToolPeri();
            throw new Exception("未知功能：" + tool);
        }


    }

}
