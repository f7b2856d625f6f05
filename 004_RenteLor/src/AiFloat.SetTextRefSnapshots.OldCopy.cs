/*
 * Changes the text of a shape in the active CorelDRAW document and controls the capture and
 * generation steps for the floating panel. SetTextByPath resolves a slash-separated index path
 * against the current selection, writes the normalised text and always answers with a textAck JSON
 * message. SetRefWait acts only when the waiting flag changes; switching it on stores the current
 * signature and starts CapturePrimarySnapshot. That snapshot is exported on a pool thread, its
 * results are shared under _snapLock, and an event is set when it ends. StartGenerate is gated by
 * _genBusy and, when no second image is given, reads the selection bounds before it queues
 * RunGenerate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

#nullable disable
namespace RenteLor
{
    public static partial class AiFloat
    {
        // ============================================================
        // 改字原生通道：WPF 线程直接改 CorelDRAW Text
        // ============================================================
        private static void SetTextByPath(string path, string text)
        {
            // These three values are collected inside the try so that exactly one reply is posted
            // after it, whether the edit succeeds or fails.
            bool ok = false;
            string err = null;
            string outText = null;
            try
            {
                dynamic doc = ((dynamic)Cdr.A).ActiveDocument;
                if (doc == null)
                    throw new Exception("没有打开的文档");
                dynamic sel = null;
                // If reading SelectionRange throws, the code falls back to Selection.
                try { sel = doc.SelectionRange; } catch { sel = doc.Selection; }
                if (sel == null)
                    throw new Exception("选区已失效，请重新点选");
                // For example, the path "2/1" resolves to sel.Item(2) and then to that shape's
                // Shapes.Item(1). A null or empty path splits into one empty element, which fails
                // the parse.
                string[] parts = (path ?? "").Split('/');
                int idx;
                if (parts.Length == 0 || !int.TryParse(parts[0], out idx))
                    throw new Exception("对象路径无效，请重新点选");
                dynamic shp = sel.Item(idx);
                for (int k = 1; k < parts.Length; k++)
                {
                    if (!int.TryParse(parts[k], out idx))
                        throw new Exception("对象路径无效，请重新点选");
                    shp = shp.Shapes.Item(idx);
                }
                int typ = 0;
                // If reading Type throws, typ stays 0 and the shape is rejected by the check
                // below.
                try { typ = (int)shp.Type; } catch { }
                if (typ != 6)
                    throw new Exception("这个对象已转曲，不能直接改字");
                // CRLF pairs are replaced first, then lone CRs, so "a\r\nb\rc" becomes "a\nb\nc".
                // This normalised string is also echoed back in the reply.
                outText = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
                shp.Text.Story.Text = outText;
                ok = true;
                Log.W("aifloat setText ok path=" + path + " len=" + outText.Length);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Log.W("aifloat setText failed: " + ex);
            }
            // On success the reply carries the written text. On failure it carries the exception
            // message, or a default message when there is none.
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["type"] = "textAck";
            o["ok"] = ok;
            o["path"] = path ?? "";
            if (ok) o["text"] = outText;
            else o["error"] = err ?? "写入失败";
            PostJson(J.Str(o));
        }

        // ============================================================
        // Ref2（逻辑对象2）等待与快照
        // ============================================================
        private static void SetRefWait(bool on)
        {
            bool prev = _refWait;
            _refWait = on;
            // Only a change of state does anything beyond the assignment. Calling with the same
            // value twice leaves the signatures and the snapshot untouched.
            if (on && !prev)
            {
                // The signature current when waiting starts is remembered, and any earlier Ref2
                // signature is cleared.
                _refWaitSig = _sig;
                _ref2Sig = null;
                CapturePrimarySnapshot();
                Log.W("aifloat refwait on");
                return;
            }
            if (!on && prev)
            {
                _ref2Sig = null;
                Log.W("aifloat refwait off");
            }
        }

        private static void CapturePrimarySnapshot()
        {
            string path = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
            try { Directory.CreateDirectory(path); } catch { }
            // The process id is part of the file name, so separate processes write separate files.
            // Each capture in one process overwrites the same file.
            string png = Path.Combine(path, "ai_pri_" + Process.GetCurrentProcess().Id + ".png");
            ManualResetEventSlim evt = new ManualResetEventSlim(false);
            // Earlier results are cleared and the new event is stored before the work is queued.
            // Readers therefore see null until this capture finishes and can wait on the event.
            lock (_snapLock) { _snapEvt = evt; _snapPng = null; _snapBb = null; }
            ThreadPool.QueueUserWorkItem((_) =>
            {
                try
                {
                    double[] bb = new double[4];
                    Com.Run(() => { double[] b = ExportSelectionPngEx(png, 1536, false); bb[0] = b[0]; bb[1] = b[1]; bb[2] = b[2]; bb[3] = b[3]; return null; }, 30000);
                    // The path and bounds are published only after a successful export. On failure
                    // both stay null.
                    lock (_snapLock) { _snapPng = png; _snapBb = bb; }
                    Log.W("aifloat real snap ok " + Box(bb[0], bb[1], bb[2], bb[3]) + " " + (new FileInfo(png).Length / 1024) + "KB");
                }
                catch (Exception ex)
                {
                    Log.W("aifloat real snap failed: " + ex.Message);
                }
                finally
                {
                    // The event is set in finally, so any waiter is released on failure as well as
                    // on success.
                    evt.Set();
                }
            });
        }

        // 后台抓 Ref2 缩略图
        private static void CaptureRef2(string sig)
        {
            // s carries the signature and the target PNG path, and its ob method is what runs on
            // the pool thread.
            AiFloat.az s = new AiFloat.az();
            s.sig = sig;
            string path = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
            try { Directory.CreateDirectory(path); } catch { }
            s.png = Path.Combine(path, "ai_ref2_" + Process.GetCurrentProcess().Id + ".png");
            ThreadPool.QueueUserWorkItem(s.ob);
        }

        // ============================================================
        // 重新生成
        // ============================================================
        private static void StartGenerate(string prompt)
        {
            // This overload passes no second image and leaves lockRatio off.
            StartGenerate(prompt, null, false);
        }

        private static void StartGenerate(string prompt, string img2, bool lockRatio)
        {
            if (_genBusy)
            {
                // Only one generation may run at a time. A request that arrives while one is
                // running gets a busy status.
                PostJson("{\"type\":\"gen\",\"status\":\"busy\"}");
                return;
            }
            string prow = (prompt ?? "").Trim();
            string p2 = img2 ?? "";
            // 预捕获：在异步线程启动之前同步抓到选区几何
            double[] preBb = (p2.Length == 0) ? CaptureSelectionBounds() : null;
            if (p2.Length == 0 && preBb == null)
            {
                Log.W("aifloat gen precapture failed");
                PostJson("{\"type\":\"gen\",\"status\":\"error\",\"msg\":\"没读到选区坐标，请重新点选对象后再生成\"}");
                return;
            }
            // The flag is set before the work is queued, so a second call arriving in between is
            // turned away.
            _genBusy = true;
            PostJson("{\"type\":\"gen\",\"status\":\"doing\"}");
            ThreadPool.QueueUserWorkItem(delegate { RunGenerate(prow, p2, preBb, lockRatio); });
        }
    }
}
