/*
 * Exports the current selection to temporary PNG files in the background, and converts text in a
 * selection to curves, including text inside PowerClip contents. Shapes are reached through
 * late-bound dynamic calls, and most failures are swallowed so that a missing member on one shape
 * does not stop the rest. SetRefWait drives the primary snapshot, which later readers collect
 * through _snapLock and _snapEvt. CaptureRef2 keeps its own result under _ref2Lock.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
namespace RenteLor
{
    public static partial class AiFloat
    {
        // 对当前选中里的文字做一遍 Convert To Curves(部分命令不会替你做),
        // PowerClip 内容里的文字也一并处理。
        static bool CurveSelectionTexts(object sel)
        {
            bool changed = false;
            int n = 0;
            // If reading Count throws, n stays 0 and the per-shape loop is skipped, but the
            // selection-wide pass below still runs.
            try { n = (int)((dynamic)sel).Count; }
            catch { }
            // Items are indexed from 1.
            for (int i = 1; i <= n; i++)
            {
                dynamic art;
                try { art = ((dynamic)sel).Item(i); }
                catch { continue; }
                // Each item has its own try, so one shape that throws is skipped without stopping
                // the remaining items.
                try
                {
                    dynamic pc = art.PowerClip;
                    if (pc == null) continue;
                    dynamic fr = pc.Shapes.FindShapes(null, 6, true, null);
                    if (fr != null && (int)fr.Count > 0)
                    {
                        fr.ConvertToCurves();
                        changed = true;
                    }
                }
                catch { }
            }
            // This second pass searches the selection as a whole, with the same FindShapes
            // arguments as the PowerClip pass.
            try
            {
                dynamic fr = ((dynamic)sel).Shapes.FindShapes(null, 6, true, null);
                if (fr != null && (int)fr.Count > 0)
                {
                    fr.ConvertToCurves();
                    changed = true;
                }
            }
            catch { }
            // The result is true if either pass converted anything.
            return changed;
        }

        // 开启等待时记下当前 sig 并立即抓一次 Pri 快照;关闭时清掉页面复制后的那份 sig。
        static void SetRefWait(bool on)
        {
            bool was = _refWait;
            _refWait = on;
            // Work happens only when the state actually changes, so a repeated call with on set to
            // true does not take a second snapshot.
            if (on && !was)
            {
                _refWaitSig = _sig;
                _ref2Sig = null;
                CapturePrimarySnapshot();
                Log.W("aifloat refwait on");
            }
            else if (!on && was)
            {
                _ref2Sig = null;
                Log.W("aifloat refwait off");
            }
        }


        // 只快照 Pri:后台导出选中为 PNG
        static void CapturePrimarySnapshot()
        {
            var tmp = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
            try { Directory.CreateDirectory(tmp); } catch { }
            var png = Path.Combine(tmp, "ai_pri_" + Process.GetCurrentProcess().Id + ".png");
            var evt = new System.Threading.ManualResetEventSlim(false);
            // The event and the old results are reset under the lock before queuing, so readers
            // wait on the new event and never pick up the previous snapshot.
            lock (_snapLock) { _snapEvt = evt; _snapPng = null; _snapBb = null; }
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    double[] bb = new double[4];
                    // The lambda returns null, so the four bounding-box values are copied out
                    // through the captured array.
                    Com.Run(() => { var r = ExportSelectionPngEx(png, 1536, false); bb[0] = r[0]; bb[1] = r[1]; bb[2] = r[2]; bb[3] = r[3]; return null; }, 30000);
                    lock (_snapLock) { _snapPng = png; _snapBb = bb; }
                    Log.W("aifloat real snap ok " + Box(bb[0], bb[1], bb[2], bb[3]) + " " + (new FileInfo(png).Length / 1024) + "KB");
                }
                catch (Exception e) { Log.W("aifloat real snap failed: " + e.Message); }
                finally { evt.Set(); }
            });
        }

        // 页面复制后那份快照:只抓 Pri,后台导出
        static void CaptureRef2(string sig)
        {
            var tmp = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
            try { Directory.CreateDirectory(tmp); } catch { }
            // The file name is fixed for each process, so every call overwrites the previous ref2
            // image.
            var png = Path.Combine(tmp, "ai_ref2_" + Process.GetCurrentProcess().Id + ".png");
            // RefSelectionCapture exports, keeps the result under _ref2Lock and hands the image to the
            // page as a ref2 message.
            System.Threading.ThreadPool.QueueUserWorkItem(new RefSelectionCapture { png = png, sig = sig }.Capture);
        }

        static void StartGenerate(string prompt)
        {
            // This overload passes null and empty strings for the other arguments and asks for the
            // png format.
            StartGenerate(prompt, null, "", "", "png");
        }

    }
}
