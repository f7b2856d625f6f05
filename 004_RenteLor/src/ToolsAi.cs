/*
 * Sends chat and image-generation requests to a generation service as JSON with a bearer token,
 * and scans a folder of .cdr files through the design program to build a statistics profile.
 * Design submits a job and records the chosen output format in _formats under the returned task
 * id. DesignStatus polls with that id, downloads the finished image and, for jpg, flattens it onto
 * white. ScanCorpus writes corpus_profile.json in the output folder and CorpusProfile only reads
 * it back, so a scan must run first. HttpJson and DownloadTo carry all traffic, and HttpJson
 * returns the body even for error status codes so callers can pull out the error text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace RenteLor
{
    /// <summary>
    /// AI 工具：经 AiFloat 所用的生成服务（同一地址、令牌、payload 与 task_id 协议）出图、对话，
    /// 以及经设计程序扫描 .cdr 样本库生成画像。AiFloat 含 WPF 类型，这里不调用它，只用同样的设置。
    /// </summary>
    public static class ToolsAi
    {
        // 生成服务地址，默认 AiFloat.GenUrl；CDR_GEN_URL 可指向本机（示例与测试用）。
        static string GenUrl
        {
            get
            {
                // An empty variable counts as unset, so only a non-empty value overrides the
                // default address.
                var env = Environment.GetEnvironmentVariable("CDR_GEN_URL");
                return string.IsNullOrEmpty(env) ? AiFloat.GenUrl : env;
            }
        }

        // 提交时选的格式，取结果时按它落盘
        static readonly Dictionary<string, string> _formats = new Dictionary<string, string>();

        /// <summary>
        /// Both ScanCorpus and CorpusProfile use this fixed path, so each new scan overwrites the
        /// previous profile.
        /// </summary>
        static string ProfilePath { get { return Path.Combine(ToolsCore.OutputDir, "corpus_profile.json"); } }

        // ---------------- 生成服务 ----------------

        public static Dictionary<string, object> Chat(Dictionary<string, object> a)
        {
            // The prompt is trimmed, so a whitespace-only prompt is rejected before any request is
            // sent.
            string prompt = J.S(a, "prompt", "").Trim();
            if (prompt == "") return R.Fail("缺少 prompt");
            var payload = new Dictionary<string, object>();
            payload["mode"] = "chat";
            payload["prompt"] = prompt;
            int code;
            string resp = HttpJson(GenUrl, "POST", J.Str(payload), 90000, out code);
            // r can be null when the body is not a JSON object, and every later read checks for
            // that so ErrText falls back to the raw body.
            var r = J.Obj(J.Parse(resp));
            string text = r != null ? J.S(r, "text", "") : "";
            // Success needs both a 2xx status and a non-empty text, so a 2xx reply without text
            // still fails.
            if (code < 200 || code >= 300 || text == "") return R.Fail(ErrText(r, resp));
            return R.Ok("AI 已回复", "text", text);
        }

        public static Dictionary<string, object> Design(Dictionary<string, object> a)
        {
            string prompt = J.S(a, "prompt", "").Trim();
            if (prompt == "") return R.Fail("缺少 prompt");
            string image = J.S(a, "image", "");
            // 与 AiFloat 相同的白名单：model 只收 sem/vec/photo/design，res 1k/2k/4k，format png/jpg。
            string model = J.S(a, "model", "").Trim().ToLowerInvariant();
            // An unknown model becomes empty and is then left out of the payload, so the service
            // picks its own default.
            if (model != "sem" && model != "vec" && model != "photo" && model != "design") model = "";
            string res = J.S(a, "res", "").Trim().ToLowerInvariant();
            // Anything other than 2k or 4k becomes 1k, including empty; for example "8K"
            // lowercases to "8k" and falls back to 1k.
            if (res != "2k" && res != "4k") res = "1k";
            string fmt = J.S(a, "format", "").Trim().ToLowerInvariant();
            // The format is never sent to the service. It is kept locally and only used when the
            // result is saved.
            fmt = fmt == "jpg" || fmt == "jpeg" ? "jpg" : "png";
            var payload = new Dictionary<string, object>();
            if (image != "")
            {
                // A missing reference image fails before any network call. The whole file is read
                // and base64-encoded into the payload.
                if (!File.Exists(image)) return R.Fail("参考图不存在：" + image);
                payload["img"] = Convert.ToBase64String(File.ReadAllBytes(image));
            }
            payload["prompt"] = prompt;
            payload["res"] = res;
            if (model.Length > 0) payload["model"] = model;
            int code;
            string resp = HttpJson(GenUrl, "POST", J.Str(payload), 90000, out code);
            var r = J.Obj(J.Parse(resp));
            string taskId = r != null ? J.S(r, "task_id", "") : "";
            if (code < 200 || code >= 300 || taskId == "") return R.Fail(ErrText(r, resp));
            // The lock guards _formats, which DesignStatus reads under the same lock, so the
            // status call can save in the format chosen here.
            lock (_formats) _formats[taskId] = fmt;
            Log.W("ai_design task=" + taskId + " res=" + res + " model=" + (model.Length > 0 ? model : "-"));
            return R.Ok("已提交生成任务，用 ai_design_status 查询", "task_id", taskId, "size", J.S(r, "size", ""), "format", fmt);
        }

        public static Dictionary<string, object> DesignStatus(Dictionary<string, object> a)
        {
            string taskId = J.S(a, "task_id", "").Trim();
            if (taskId == "") return R.Fail("缺少 task_id");
            int code;
            // The task id is URL-escaped and passed as a query parameter on a GET with a 25 s
            // timeout.
            string resp = HttpJson(GenUrl + "?task_id=" + Uri.EscapeDataString(taskId), "GET", null, 25000, out code);
            var r = J.Obj(J.Parse(resp));
            string st = r != null ? J.S(r, "status", "") : "";
            // A failed job is checked before the HTTP code, so the service's own error is reported
            // even on a non-2xx reply, with a default message when error is missing.
            if (st == "failed") return R.Fail("生成失败：" + J.S(r, "error", "上游失败"));
            if (code < 200 || code >= 300) return R.Fail(ErrText(r, resp));
            // Any other status, including an empty one on a 2xx reply, returns success with the
            // status so the caller polls again.
            if (st != "completed") return R.Ok("生成中：" + st, "task_id", taskId, "status", st);
            string url = J.S(r, "url", "");
            if (url == "") return R.Fail("服务未返回结果地址");
            string fmt;
            // Task ids missing from the map, such as those submitted in another process, fall back
            // to png.
            lock (_formats) { if (!_formats.TryGetValue(taskId, out fmt)) fmt = "png"; }
            string safe = taskId;
            // Each invalid file-name character becomes an underscore, so an id like "a/b" gives
            // ai_design_a_b.png.
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            Directory.CreateDirectory(ToolsCore.OutputDir);
            string path = Path.Combine(ToolsCore.OutputDir, "ai_design_" + safe + ".png");
            // The download always goes to the .png name first. A jpg request converts that file
            // afterwards and leaves the png on disk.
            DownloadTo(url, path, 60000);
            if (fmt == "jpg")
            {
                // 与 AiFloat 一样铺白底再存 JPG（透明处变白）。
                string jpg = Path.ChangeExtension(path, ".jpg");
                // Image.FromFile holds the png open until disposal, so the jpg must be written
                // inside this using block.
                using (var src = Image.FromFile(path))
                using (var flat = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb))
                {
                    // The 24-bit target has no alpha. Clearing to white before drawing makes
                    // transparent pixels white instead of black.
                    using (var g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(src, 0, 0, src.Width, src.Height); }
                    flat.Save(jpg, ImageFormat.Jpeg);
                }
                path = jpg;
            }
            // file_size is read from the final path, which is the jpg when a conversion happened.
            return R.Ok("生成完成：" + path, "task_id", taskId, "status", st, "path", path, "file_size", new FileInfo(path).Length);
        }

        // ---------------- 样本库画像 ----------------

        public static Dictionary<string, object> ScanCorpus(Dictionary<string, object> a)
        {
            string folder = J.S(a, "folder", "");
            if (folder == "" || !Directory.Exists(folder)) return R.Fail("样本目录不存在：" + folder);
            // The search is recursive. Sorting ignoring case keeps the file order, and so the
            // items list, stable between runs.
            string[] files = Directory.GetFiles(folder, "*.cdr", SearchOption.AllDirectories);
            if (files.Length == 0) return R.Fail("目录下没有 .cdr 文件：" + folder);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            var items = new List<object>();
            var failed = new List<object>();
            var sizes = new Dictionary<string, object>();
            var fonts = new Dictionary<string, object>();
            var colors = new Dictionary<string, object>();
            int shapesAll = 0;
            // The active document is remembered because opening each sample changes the active
            // one, and it is reactivated afterwards.
            dynamic prev = Cdr.A.ActiveDocument;
            foreach (string f in files)
            {
                dynamic doc = null;
                try
                {
                    doc = Cdr.A.OpenDocument(f);
                    // Setting millimetres first makes the page size below come out in mm, rounded
                    // to two decimals.
                    doc.Unit = Cdr.UnitMM;
                    dynamic page = doc.ActivePage;
                    // Only the active page's size is recorded, while shapes are counted across all
                    // pages.
                    double w = Math.Round((double)page.SizeWidth, 2), h = Math.Round((double)page.SizeHeight, 2);
                    int count = 0;
                    var ff = new List<object>();
                    var cc = new List<object>();
                    foreach (dynamic p in doc.Pages)
                    {
                        foreach (dynamic s in p.Shapes)
                        {
                            count++;
                            // Each property read has its own try, so a shape without text or fill
                            // is skipped without abandoning the file.
                            try { if (s.Text != null) Add(ff, fonts, (string)s.Text.Story.Font); } catch { }
                            // 只统计均匀填充（Fill.Type 1）的颜色。
                            try { if ((int)s.Fill.Type == 1) Add(cc, colors, (string)s.Fill.UniformColor.HexValue); } catch { }
                        }
                    }
                    // Invariant culture keeps a dot as the decimal mark in the key, for example
                    // "210.5x297".
                    string size = string.Format(CultureInfo.InvariantCulture, "{0}x{1}", w, h);
                    // sizes counts files per page size, not shapes.
                    sizes[size] = (sizes.ContainsKey(size) ? (int)sizes[size] : 0) + 1;
                    shapesAll += count;
                    items.Add(new Dictionary<string, object> { { "file", f }, { "width", w }, { "height", h }, { "shapes", count }, { "fonts", ff }, { "colors", cc } });
                }
                catch (Exception e)
                {
                    Log.W("scan corpus " + f + ": " + e.Message);
                    // A file that fails to open or read is recorded with its message, and the scan
                    // goes on with the next file.
                    failed.Add(new Dictionary<string, object> { { "file", f }, { "error", e.Message } });
                }
                finally
                {
                    // Every opened sample is closed, even after an error, and errors from closing
                    // are ignored.
                    if (doc != null) { try { doc.Close(); } catch { } }
                }
            }
            if (prev != null) { try { prev.Activate(); } catch { } }
            var profile = new Dictionary<string, object>
            {
                { "folder", folder },
                { "scanned_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "files", items.Count },
                { "shapes", shapesAll },
                { "page_sizes", sizes },
                { "fonts", fonts },
                { "colors", colors },
                { "items", items },
                { "failed", failed }
            };
            Directory.CreateDirectory(ToolsCore.OutputDir);
            // The encoder is created without a byte-order mark.
            File.WriteAllText(ProfilePath, J.Str(profile), new UTF8Encoding(false));
            return R.Ok("已扫描 " + items.Count + " 个文件" + (failed.Count > 0 ? "，" + failed.Count + " 个打不开" : ""),
                "path", ProfilePath, "files", items.Count, "failed", failed.Count, "shapes", shapesAll);
        }

        public static Dictionary<string, object> CorpusProfile(Dictionary<string, object> a)
        {
            if (!File.Exists(ProfilePath)) return R.Fail("还没有样本画像，先运行 scan_cdr_corpus");
            // The stored profile is returned as the result's data, with the file path added.
            var profile = J.Obj(J.Parse(File.ReadAllText(ProfilePath, Encoding.UTF8)));
            if (profile == null) return R.Fail("样本画像文件损坏：" + ProfilePath);
            var d = R.OkD("样本画像", profile);
            d["path"] = ProfilePath;
            return d;
        }

        // 计数：每个文件列一次，总表累计
        static void Add(List<object> perFile, Dictionary<string, object> all, string key)
        {
            // Null or empty keys are ignored.
            if (string.IsNullOrEmpty(key)) return;
            if (!perFile.Contains(key)) perFile.Add(key);
            // A font used by three shapes in one file appears once in that file's list but adds 3
            // to the total, so totals count shapes, not files.
            all[key] = (all.ContainsKey(key) ? (int)all[key] : 0) + 1;
        }

        // ---------------- HTTP（同 AiFloat.HttpJson / DownloadTo）----------------

        static string ErrText(Dictionary<string, object> r, string raw)
        {
            string e = r != null ? J.S(r, "error", "") : "";
            // The service's error field is preferred. Otherwise the raw body is used, cut to its
            // first 160 characters.
            if (e == "") e = raw == null ? "" : (raw.Length > 160 ? raw.Substring(0, 160) : raw);
            return "服务返回错误：" + e;
        }

        // AiFloat 的生成/矢量化/OCR 请求也走这里。
        internal static string HttpJson(string url, string method, string body, int timeoutMs, out int status)
        {
            // OR-ing adds TLS 1.2 without dropping protocols already enabled, and a failure to set
            // it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "RenteLor/1.0";
            // Every request through here carries the generation token, while DownloadTo sends no
            // Authorization header.
            req.Headers["Authorization"] = "Bearer " + AiFloat.GenToken;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
                // The body and its length are only written when one is given, so GET status calls
                // send none.
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we)
            {
                // An HTTP error with a response, such as 4xx or 5xx, still has its body read and
                // status returned. A failure with no response, such as a timeout, is rethrown to
                // the caller.
                resp = we.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)resp.StatusCode;
                return rd.ReadToEnd();
            }
        }

        internal static void DownloadTo(string url, string path, int timeoutMs)
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "RenteLor/1.0";
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = File.Create(path)) s.CopyTo(fs);
            // An empty download throws even when the request succeeded.
            if (new FileInfo(path).Length == 0) throw new Exception("下载失败：内容为空");
        }
    }
}
