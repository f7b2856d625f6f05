/*
 * Converts the current selection into vector artwork through a remote AI service, with local
 * tracing as a fallback. Selection work runs inside Com.Run: it finds a bitmap among the selected
 * shapes and exports the selection as a PNG along with its bounds. The PNG is posted as base64 to
 * GenUrl, which returns a task id. That task is polled until it yields an SVG URL, and the
 * downloaded SVG is imported below the original. Any exception switches to LocalVectorize; both
 * paths clear _genBusy and report to the panel with a "type":"act" message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // 矢量图：当前文档的选区 → PNG → 上传矢量 AI → SVG 放在原图下方（原图不动）
        static void RunVectorAI(string prompt, double[] preBb)
        {
            // Non-null means the AI path failed, and the fallback block uses it to build the panel
            // message.
            string err = null;
            // Holds the first bitmap shape found in the selection, so a failed AI run can still
            // trace that bitmap locally.
            object bmKeep = null;
            try
            {
                // Putting the process id in the temp file names keeps two running instances from
                // overwriting each other's files.
                int pid = Process.GetCurrentProcess().Id;
                string tmpDir = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
                Directory.CreateDirectory(tmpDir);
                string inPng = Path.Combine(tmpDir, "ai_vec_in_" + pid + ".png");
                string outSvg = Path.Combine(tmpDir, "ai_vec_out_" + pid + ".svg");

                // 1) 先记下选区的「文档坐标」bounds
                double[] bb = new double[4];
                Array.Copy(preBb, bb, 4);
                double[] got = new double[4];
                Com.Run(delegate()
                {
                    try
                    {
                        object doc = Cdr.Doc();
                        object sel;
                        // SelectionRange is tried first, and Selection is used when that property
                        // throws.
                        try { sel = ((dynamic)doc).SelectionRange; }
                        catch { sel = ((dynamic)doc).Selection; }
                        int cnt2 = 0;
                        try { cnt2 = (int)((dynamic)sel).Count; } catch { }
                        // At most the first 50 selected items are scanned, and the loop stops as
                        // soon as a bitmap is found.
                        for (int si = 1; si <= Math.Min(cnt2, 50) && bmKeep == null; si++)
                        {
                            try
                            {
                                dynamic sh = ((dynamic)sel).Item(si);
                                dynamic bmp = FindBitmapShape(sh);
                                if (bmp != null) bmKeep = bmp;
                            }
                            catch { }
                        }
                    }
                    catch { }
                    // The export returns the selection's document-space bounds, which then
                    // overwrite the copy taken from preBb.
                    double[] bp = ExportSelectionPngEx(inPng, 1536, false);
                    got[0] = bp[0]; got[1] = bp[1]; got[2] = bp[2]; got[3] = bp[3];
                    return null;
                }, 30000);
                Array.Copy(got, bb, 4);
                // Width over height, with the height floored at 0.000001 to avoid division by
                // zero; bounds [0,0,200,100] give ar = 2.
                double ar = (bb[2] - bb[0]) / Math.Max(0.000001, (bb[3] - bb[1]));
                Log.W("aifloat vecai bounds=" + Box(bb[0], bb[1], bb[2], bb[3]) +
                      " ar=" + ar.ToString("0.###") + " in=" + (new FileInfo(inPng).Length / 1024) + "KB");

                // 3) 上传矢量 AI：提交任务 → task_id
                Dictionary<string, object> upD = new Dictionary<string, object>();
                upD["mode"] = "vector";
                upD["img"] = Convert.ToBase64String(File.ReadAllBytes(inPng));
                upD["ar"] = Math.Round(ar, 4);
                if (!String.IsNullOrEmpty(prompt)) upD["prompt"] = prompt;
                int upSt;
                string upTxt = HttpJson(GenUrl, "POST", J.Str(upD), 90000, out upSt);
                Dictionary<string, object> upO = J.Obj(J.Parse(upTxt));
                string taskId = upO != null ? J.S(upO, "task_id", "") : "";
                // Fails on a non-2xx status or a missing task_id, and ErrText builds the message
                // from the response.
                if (upSt < 200 || upSt >= 300 || taskId == "") throw new Exception(ErrText(upO, upTxt));
                Log.W("aifloat vecai task=" + taskId + " size=" + (upO != null ? J.S(upO, "size", "?") : "?"));

                // 4) 轮询直到 SVG 完成（每 2.5s 查一次，最多 240s）
                string svgUrl = "";
                DateTime end = DateTime.UtcNow.AddSeconds(240);
                while (DateTime.UtcNow < end)
                {
                    int stSt;
                    string stTxt = HttpJson(GenUrl + "?task_id=" + Uri.EscapeDataString(taskId), "GET", null, 25000, out stSt);
                    Dictionary<string, object> stO = J.Obj(J.Parse(stTxt));
                    string status = stO != null ? J.S(stO, "status", "") : "";
                    // The SVG counts as ready only when the status is completed and the HTTP code
                    // is 2xx.
                    if (stSt >= 200 && stSt < 300 && status == "completed")
                    {
                        svgUrl = J.S(stO, "url", "");
                        break;
                    }
                    // A failed status throws whatever the HTTP code, before the code itself is
                    // checked.
                    if (status == "failed") throw new Exception("AI 生成失败：" + J.S(stO, "error", "上游失败"));
                    if (stSt < 200 || stSt >= 300) throw new Exception(ErrText(stO, stTxt));
                    Thread.Sleep(2500);
                }
                // Also reached when the task completes without a url, since svgUrl then stays
                // empty.
                if (svgUrl == "") throw new Exception("AI 生成超时（240 秒）");

                // 5) 下载 SVG → 按内容宽高比修正 viewBox → 嵌回选区下方
                DownloadTo(svgUrl, outSvg, 60000);
                // Corrects the SVG's viewBox to match the ratio the image was submitted with.
                NormalizeSvg(outSvg, ar);
                // The import uses the bounds captured earlier, so the SVG lands under the original
                // selection.
                Com.Run(delegate() { ImportSvgBelow(outSvg, bb); return null; }, 60000);
                Log.W("aifloat vecai ok svg=" + (new FileInfo(outSvg).Length / 1024) + "KB url=" + svgUrl);
            }
            catch (Exception e)
            {
                err = e.Message;
                Log.W("aifloat vecai failed: " + e.ToString());
            }
            // ---- 失败兜底：改用本机描摹（成功的话仍判 done，已插入矢量层）----
            if (err != null)
            {
                int lc = 0, ln = 0;
                // Returns null on success and fills in the curve and node counts; bmKeep may be
                // null if no bitmap was found.
                string localErr = LocalVectorize(out lc, out ln, bmKeep);
                // Cleared before posting on both paths, so the panel can start another job once it
                // receives the message.
                _genBusy = false;
                Dictionary<string, object> fm = new Dictionary<string, object>();
                fm["type"] = "act";
                if (localErr == null)
                {
                    fm["status"] = "done";
                    fm["msg"] = "AI 矢量失败（" + err + "），已用本机描摹完成，结果在原图下方";
                    fm["curves"] = lc;
                    fm["nodes"] = ln;
                    Log.W("aifloat vecai fallback local ok curves=" + lc + " nodes=" + ln);
                }
                else
                {
                    fm["status"] = "error";
                    fm["msg"] = "AI 矢量失败：" + err + "；本机描摹也失败：" + localErr;
                }
                PostJson(J.Str(fm));
                return;
            }
            _genBusy = false;
            PostJson("{\"type\":\"act\",\"status\":\"done\",\"msg\":\"已生成矢量图，放在原图下方（原图未改动）\"}");
        }
    }
}
