/*
 * Runs the floating AI button's background jobs: generating an image from the selection and a
 * prompt, removing the last generated shape, and starting local or AI vectorization. Each Start
 * method runs on the UI side, refuses work while _genBusy is set, does its quick checks, sets
 * _genBusy and queues its Run worker on the thread pool. Each worker clears _genBusy when it
 * finishes and reports status through PostJson. All document work (export, import, delete) goes
 * through Com.Run with a timeout. _lastResult, guarded by _resLock, holds the shape imported by
 * the last successful generation so DeleteLastResult can remove it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
namespace RenteLor {
// ===== AI 悬浮按钮 =====
public static partial class AiFloat {

    // UI 调过来：异步生成。bounds 不在 COM 线程上算（那里 DoEvents 会冻住）。
    // prompt 入队时去首尾空白，下游 RunGenerate 直接拿到干净 prompt。
    static void StartGenerate(string prompt, string img2, string model, string res, string format) {
        // _genBusy is shared with the vectorize jobs, so any running job makes this request answer
        // busy at once; nothing is queued.
        if (_genBusy) { PostJson("{\"type\":\"gen\",\"status\":\"busy\"}"); return; }
        // A null prompt becomes the empty string.
        string p = (prompt == null ? "" : prompt).Trim();
        string p2 = img2 ?? "";
        // Model, resolution and format pass through whitelists here, so RunGenerate only ever sees
        // known values.
        string md = NormalizeModel(model);
        string rs = NormalizeRes(res);
        string fm = NormalizeFormat(format);
        // Bounds are read up front only for plain generation; with img2 the worker takes them from
        // the snapshot or the export instead.
        double[] preBb = (p2.Length == 0) ? CaptureSelectionBounds() : null;
        // 图生图(img2 非空)时不需要读选区坐标：贴图走整页首图锚定(ImportAtBounds 的无参数分支)，
        // 原图源 C 分支也会在导出后自取 lastImportShape 的包围盒。
        if (p2.Length == 0 && preBb == null) { Log.W("aifloat gen precapture failed"); PostJson("{\"type\":\"gen\",\"status\":\"error\",\"msg\":\"没读到选区坐标，请重新点选对象后再生成\"}"); return; }
        // Busy is set only after every early return, so a rejected request never leaves the flag
        // stuck; RunGenerate's finally clears it.
        _genBusy = true;
        // The previous result is forgotten before starting, so an undo pressed during this job
        // deletes nothing and the earlier shape stays in the document.
        lock (_resLock) { _lastResult = null; }
        AiResultCard.ShowBusy();
        PostJson("{\"type\":\"gen\",\"status\":\"doing\"}");
        // The normalized locals are captured by the delegate; the worker runs off the UI thread.
        ThreadPool.QueueUserWorkItem(delegate { RunGenerate(p, p2, preBb, md, rs, fm); });
    }

    // 模型风格：left(左边AI工具)发 ""/"sem"/"vec"/"photo"/"design"，白名单校验
    static string NormalizeModel(string m) {
        // Null or unknown styles become "", which RunGenerate treats as sending no model field.
        m = (m ?? "").Trim().ToLowerInvariant();
        if (m == "sem" || m == "vec" || m == "photo" || m == "design") return m;
        return "";
    }

    /// <summary>
    /// Anything but 2k or 4k, null included, falls back to 1k; for example " 4K " becomes "4k".
    /// </summary>
    static string NormalizeRes(string r) {
        r = (r ?? "").Trim().ToLowerInvariant();
        if (r == "2k" || r == "4k") return r;
        return "1k";
    }

    /// <summary>
    /// Both "jpg" and "jpeg" map to "jpg"; every other value gives "png".
    /// </summary>
    static string NormalizeFormat(string f) {
        f = (f ?? "").Trim().ToLowerInvariant();
        if (f == "jpg" || f == "jpeg") return "jpg";
        return "png";
    }

    // UI 撤销：删掉上一张生成的东西（COM 线程）
    // 一键回退：删掉最近一次 AI 生成导入的那个 CDR 形状。
    public static void DeleteLastResult() {
        dynamic sh;
        // Taking and clearing the shape under the lock means two quick undo calls cannot both
        // delete it; the second sees null.
        bool l = false; System.Threading.Monitor.Enter(_resLock, ref l);
        try { sh = _lastResult; _lastResult = null; }
        finally { if (l) System.Threading.Monitor.Exit(_resLock); }
        if (sh != null) {
            try {
                // The inner catch logs a failed Delete and swallows it, so the success line below
                // is still written; the outer catch only sees Com.Run failures such as the 15 s
                // timeout.
                Com.Run(() => { try { sh.Delete(); } catch (System.Exception e) { Log.W("aifloat result delete: " + e.Message); } return null; }, 15000);
                Log.W("aifloat result deleted");
            } catch (System.Exception e) { Log.W("aifloat result delete err: " + e.Message); }
        }
        // resClear is posted even when there was nothing to delete.
        try { PostJson("{\"type\":\"resClear\"}"); } catch { }
    }

    // 读当前选区（最多 500 个对象）的包围盒，合并成 {minX, minY, maxX, maxY}；没有选区或读不到时返回 null。
    static double[] CaptureSelectionBounds() {
        try {
            dynamic d = Cdr.Doc();
            dynamic sel;
            // Falls back to Selection when reading SelectionRange throws.
            try { sel = d.SelectionRange; } catch { sel = d.Selection; }
            int count = 0;
            // An unreadable count stays 0, which returns null.
            try { count = (int)sel.Count; } catch { }
            if (count <= 0) return null;
            // The box starts inverted so the first readable shape sets all four edges.
            double minx = 1e9, miny = 1e9, maxx = -1e9, maxy = -1e9;
            // Only the first 500 items are merged; a larger selection yields the box of those
            // items only.
            int max = Math.Min(count, 500);
            for (int i = 1; i <= max; i++) {
                dynamic sh = null;
                try { sh = sel.Item(i); } catch { continue; }
                double l, t, r, b;
                // Items that throw or fail ShapeBox are skipped; if all are skipped the box stays
                // inverted and the check below returns null.
                if (!ShapeBox(sh, out l, out t, out r, out b)) continue;
                if (l < minx) minx = l;
                if (t < miny) miny = t;
                if (r > maxx) maxx = r;
                if (b > maxy) maxy = b;
            }
            // A box with zero width or height is rejected as well.
            if (maxx - minx <= 0 || maxy - miny <= 0) return null;
            return new double[] { minx, miny, maxx, maxy };
        } catch (Exception e) { Log.W("aifloat gen precapture: " + e.Message); return null; }
    }

    // ===== AI 制图（线稿/平面） =====
    // 风格只走 model，经 /api/ai/cdr-gen.php 原样转发；img2 非空时作为第二张参考图一并提交。
    static void RunGenerate(string prompt, string img2, double[] preBb, string model, string res, string format) {
        // dataurl feeds the UI message, err picks done or error, okPath is the file shown on the
        // result card.
        string dataurl = null, err = null, okPath = null;
        try {
            // The process id keeps temp files of separate instances apart; runs in one process
            // overwrite the same files.
            int pid = Process.GetCurrentProcess().Id;
            string td = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
            Directory.CreateDirectory(td);
            string inPng = Path.Combine(td, "ai_gen_in_" + pid + ".png");
            string outPng = Path.Combine(td, "ai_gen_out_" + pid + ".png");
            string jpgOutPath = Path.Combine(td, "ai_gen_out_" + pid + ".jpg");
            double[] bb = new double[4]; bool haveB = false;
            // bb is the single box the result is later imported at.
            if (preBb != null) { Array.Copy(preBb, bb, 4); haveB = true; Log.W("aifloat gen precapture=" + Box(bb[0],bb[1],bb[2],bb[3])); }

            // Reached only for image-to-image requests, since StartGenerate always captures bounds
            // otherwise.
            if (!haveB && !string.IsNullOrEmpty(img2)) {
                // 图生图且没有预存坐标：最多等 20 秒选区快照，就绪则直接用快照图当 inPng，并用它的坐标锚定。
                string snapPng = null; double[] snapBb = null;
                System.Threading.ManualResetEventSlim evt;
                lock (_snapLock) { evt = _snapEvt; }
                // Waits up to 20 s only if an event exists; wait errors are ignored and the
                // snapshot is used only when path, bounds and file are all present.
                try { if (evt != null) evt.Wait(20000); } catch { }
                lock (_snapLock) { snapPng = _snapPng; snapBb = _snapBb; }
                if (!string.IsNullOrEmpty(snapPng) && snapBb != null && File.Exists(snapPng)) { inPng = snapPng; Array.Copy(snapBb, bb, 4); haveB = true; Log.W("aifloat gen real primary=snapshot"); }
            }

            // Plain generation always exports a fresh input even with pre-captured bounds, which
            // are kept; image-to-image exports only when no snapshot was usable.
            if (string.IsNullOrEmpty(img2) || !haveB) {
                double[] got = new double[4];
                Com.Run(() => { double[] vals = ExportSelectionPngEx(inPng, 1536, false); got[0]=vals[0]; got[1]=vals[1]; got[2]=vals[2]; got[3]=vals[3]; return null; }, 30000);
                if (!haveB){ Array.Copy(got, bb, 4); haveB = true; }
            }
            // FileInfo throws if the input file is missing, which ends in the catch as an error.
            Log.W("aifloat gen bounds=" + Box(bb[0], bb[1], bb[2], bb[3]) + " in=" + (new FileInfo(inPng).Length/1024) + "KB");

            var payload = new Dictionary<string, object>();
            payload["img"] = Convert.ToBase64String(File.ReadAllBytes(inPng));
            payload["prompt"] = prompt;
            payload["res"] = res;
            // An empty model is left out of the payload.
            if (model.Length > 0) payload["model"] = model;
            if (!string.IsNullOrEmpty(img2)) { payload["img2"] = img2; Log.W("aifloat gen real img2=" + (img2.Length / 1024) + "KB"); }
            Log.W("aifloat gen style=" + (model.Length > 0 ? model : "-") + " res=" + res + " format=" + format);

            int code;
            // Submitting has a 90 s timeout; a non-2xx code or a missing task_id becomes an error
            // built by ErrText.
            string resp = HttpJson(GenUrl, "POST", J.Str(payload), 90000, out code);
            var r = J.Obj(J.Parse(resp));
            string taskId = r != null ? J.S(r, "task_id", "") : "";
            if (code < 200 || code >= 300 || taskId == "") throw new Exception(ErrText(r, resp));
            Log.W("aifloat gen task=" + taskId + " size=" + (r != null ? J.S(r, "size", "?") : "?"));

            string url = "";
            DateTime deadline = DateTime.UtcNow.AddSeconds(180);
            // Polls every 2 s for up to 180 s, each poll with a 25 s timeout; completed counts
            // only with a 2xx code, while a failed status or a non-2xx code ends the job at once.
            while (DateTime.UtcNow < deadline) {
                string resp2 = HttpJson(GenUrl + "?task_id=" + Uri.EscapeDataString(taskId), "GET", null, 25000, out code);
                var r2 = J.Obj(J.Parse(resp2));
                string st = r2 != null ? J.S(r2, "status", "") : "";
                if (code >= 200 && code < 300 && st == "completed") { url = J.S(r2, "url", ""); break; }
                if (st == "failed") throw new Exception("生成失败：" + J.S(r2, "error", "上游失败"));
                if (code < 200 || code >= 300) throw new Exception(ErrText(r2, resp2));
                System.Threading.Thread.Sleep(2000);
            }
            // The loop ended without a completed status inside the deadline.
            if (url == "") throw new Exception("生成超时（180 秒）");

            DownloadTo(url, outPng, 60000);
            double orig = 0;
            // The input's aspect ratio is the crop target, e.g. 1200x800 gives 1.5; an unreadable
            // image leaves 0 and skips cropping.
            try { using (var img = System.Drawing.Image.FromFile(inPng)) { if (img.Width > 0 && img.Height > 0) orig = (double)img.Width / img.Height; } } catch { }
            // A crop failure is logged and the uncropped image is used.
            if (orig > 0.02 && orig < 50) { try { CropToRatio(outPng, orig); } catch (Exception e) { Log.W("aifloat gen ratiofix err: " + e.Message); } }
            okPath = outPng;
            // The JPG copy is used for the card and data URLs; the PNG is what gets imported.
            if (format == "jpg") { SaveGeneratedJpg(outPng, jpgOutPath); okPath = jpgOutPath; }
            object sh = null;
            Com.Run(() => { sh = ImportAtBounds(outPng, bb); return null; }, 30000);
            // Stored under the lock so DeleteLastResult can take it.
            bool l = false; System.Threading.Monitor.Enter(_resLock, ref l);
            try { _lastResult = sh; }
            finally { if (l) System.Threading.Monitor.Exit(_resLock); }
            dataurl = MakeDataUrl(okPath);
            Log.W("aifloat gen ok format=" + format + " out=" + (new FileInfo(okPath).Length / 1024) + "KB url=" + url);
            // 资产库「AI 制图」：把成品压成最长边 1600px、JPEG q85 的 data url 发给图库。
            try {
                string dataUrl = MakeJpegDataUrl(okPath, 1600, 85);
                // Gallery errors are only logged and do not change the done status.
                if (!string.IsNullOrEmpty(dataUrl)) GalleryBridge.EmitAsset(dataUrl, prompt, "gpt-image-2-vip");
                Log.W("aifloat gen asset " + ((dataUrl == null ? 0 : dataUrl.Length / 1024)) + "KB");
            } catch (Exception eex) { Log.W("aifloat gen asset err: " + eex.Message); }
        } catch (Exception e) {
            err = e.Message; Log.W("aifloat gen failed: " + e);
        } finally {
            // Runs whatever the outcome, resetting busy and the reference-image state.
            _genBusy = false;
            _refWait = false;
            _ref2Sig = null;
        }

        // The card and UI message come after the finally, so busy is already clear when the UI
        // hears done.
        if (err == null) AiResultCard.ShowDone(okPath); else AiResultCard.ShowError(err);
        var msg = new Dictionary<string, object>();
        msg["type"] = "gen";
        if (err == null) { msg["status"] = "done"; msg["image"] = dataurl ?? ""; }
        else { msg["status"] = "error"; msg["msg"] = err; }
        PostJson(J.Str(msg));
    }

    static void SaveGeneratedJpg(string pngPath, string jpgPath) {
        using (System.Drawing.Image src = System.Drawing.Image.FromFile(pngPath)) {
            // 24 bpp has no alpha; clearing to white makes transparent areas white in the JPG.
            using (var flat = new System.Drawing.Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                using (var g = System.Drawing.Graphics.FromImage(flat)) {
                    g.Clear(System.Drawing.Color.White);
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(src, new System.Drawing.Rectangle(0, 0, src.Width, src.Height), new System.Drawing.Rectangle(0, 0, src.Width, src.Height), System.Drawing.GraphicsUnit.Pixel);
                    System.Drawing.Imaging.ImageCodecInfo codec = null;
                    foreach (var ci in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()) {
                        if (ci.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) { codec = ci; break; }
                    }
                    if (codec == null) {
                        flat.Save(jpgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    } else {
                        var ep = new System.Drawing.Imaging.EncoderParameters(1);
                        try {
                            // Quality 95 is used when a JPEG encoder is found; otherwise the
                            // default Save settings apply.
                            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
                            flat.Save(jpgPath, codec, ep);
                        } finally { ep.Dispose(); }
                    }
                }
            }
        }
        // A zero-length output throws, which RunGenerate reports as an error.
        if (new FileInfo(jpgPath).Length <= 0) throw new Exception("JPG 输出失败");
    }

    // 把生成图居中裁到与原图一致的长宽比（只裁不缩放），误差 0.4% 以内不动
    static void CropToRatio(string path, double target) {
        // Ratios outside 0.05 to 20 leave the image untouched.
        if (target <= 0.05 || target >= 20) return;
        string tmp = path + ".crop.png";
        using (System.Drawing.Image src = System.Drawing.Image.FromFile(path)) {
            int w = src.Width, h = src.Height;
            if (w <= 0 || h <= 0) return;
            double cur = (double)w / h;
            int nw = w, nh = h;
            // Example: a 1024x1024 output with target 1.5 has cur 1 < 1.5/1.004, so nh =
            // round(1024/1.5) = 683 and nw stays 1024; within 0.4% the method returns without
            // writing.
            if (cur > target * 1.004) nw = Math.Max(1, (int)Math.Round(h * target));
            else if (cur < target / 1.004) nh = Math.Max(1, (int)Math.Round(w / target));
            else return;
            // Integer division centres the crop; in the example y = (1024-683)/2 = 170, and any
            // odd extra pixel is dropped from the bottom or right.
            int x = (w - nw) / 2, y = (h - nh) / 2;
            using (var bmp = new System.Drawing.Bitmap(nw, nh)) {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // Source and destination rectangles are the same size, so this copies pixels
                    // without scaling.
                    g.DrawImage(src, new System.Drawing.Rectangle(0, 0, nw, nh), new System.Drawing.Rectangle(x, y, nw, nh), System.Drawing.GraphicsUnit.Pixel);
                    bmp.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            Log.W("aifloat gen ratiolock " + w + "x" + h + " -> " + nw + "x" + nh + " target=" + target.ToString("0.####"));
        }
        // The crop is saved to a temp file and copied over only after the source Image is
        // disposed, because GDI+ keeps a file opened by FromFile locked.
        File.Copy(tmp, path, true);
        try { File.Delete(tmp); } catch { }
    }

    // 本地位图转矢量（异步）
    static void StartVectorize() {
        // The same busy flag as generation, so only one job of either kind runs.
        if (_genBusy) { PostJson("{\"type\":\"act\",\"status\":\"busy\",\"msg\":\"上一张还在生成中\"}"); return; }
        _genBusy = true;
        PostJson("{\"type\":\"act\",\"status\":\"doing\",\"msg\":\"正在把位图转成矢量图…\"}");
        ThreadPool.QueueUserWorkItem(delegate { RunVectorize(); });
    }

    static void RunVectorize() {
        int curves = 0, nodes = 0;
        // LocalVectorize returns null on success or an error message, filling the curve and node
        // counts.
        string verr = LocalVectorize(out curves, out nodes, null);
        // Busy is cleared before the result is posted.
        _genBusy = false;
        var msg = new Dictionary<string, object>();
        msg["type"] = "act";
        if (verr == null) {
            msg["status"] = "done";
            msg["msg"] = "已转成矢量图，放在原图下方（原图未改动）";
            msg["curves"] = curves;
            msg["nodes"] = nodes;
            Log.W("aifloat vec ok curves=" + curves + " nodes=" + nodes);
        } else {
            msg["status"] = "error";
            msg["msg"] = verr;
        }
        PostJson(J.Str(msg));
    }

    // AI 矢量化：先在 UI 侧读好选区坐标，再异步生成
    static void StartVectorAI(string prompt) {
        if (_genBusy) { PostJson("{\"type\":\"act\",\"status\":\"busy\",\"msg\":\"上一张还在生成中\"}"); return; }
        // Bounds are read on the UI side; with no selection the error is posted and busy is never
        // set.
        double[] preBb = CaptureSelectionBounds();
        if (preBb == null) { PostJson("{\"type\":\"act\",\"status\":\"error\",\"msg\":\"请先选中一张位图\"}"); return; }
        _genBusy = true;
        PostJson("{\"type\":\"act\",\"status\":\"doing\",\"msg\":\"正在用 AI 生成矢量图，约 40~90 秒…\"}");
        // A null prompt is passed on as the empty string.
        ThreadPool.QueueUserWorkItem(delegate { RunVectorAI(prompt ?? "", preBb); });
    }
}
}
