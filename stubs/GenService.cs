/*
 * Stands in for the AI generation service that RenteLor reaches at GenUrl (".../api/ai/cdr-gen.php"):
 * a small HTTP server on 127.0.0.1 with the same JSON protocol the callers use.
 *   POST {prompt, img?, res?, model?}          → {task_id, size}: renders a PNG whose long side follows res
 *                                                (1k/2k/4k) and whose aspect follows img (square without one):
 *                                                the input image scaled over a colour taken from the prompt.
 *   POST {mode:"vector", img, ar, prompt?}     → {task_id, size}: an SVG with the image's mean colour at ratio ar.
 *   POST {mode:"chat", prompt}                 → {text}: a reply built from the prompt.
 *   GET  ?task_id=ID                           → {status:"processing"} on the first poll, then {status:"completed", url}.
 *   GET  /files/ID.png|.svg                    → the result file.
 * Requests without an "Authorization: Bearer ..." header get 401; bad requests get 400 {error}.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class GenService : IDisposable
    {
        class GenTask { public byte[] Data; public string Ext; public int Polls; }

        readonly TcpListener _listener;
        readonly Dictionary<string, GenTask> _tasks = new Dictionary<string, GenTask>();
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        int _next;

        /// <summary>The service address to put in the generation-URL setting.</summary>
        public string Url { get; private set; }
        string Base { get; set; }

        public GenService(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Base = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            Url = Base + "/api/ai/cdr-gen.php";
            new Thread(Loop) { IsBackground = true, Name = "gen-service-stub" }.Start();
        }

        public void Dispose() { _listener.Stop(); }

        void Loop()
        {
            while (true)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            {
                NetworkStream s = c.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) { int b = s.ReadByte(); if (b < 0) return; head.Append((char)b); }
                string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] first = lines[0].Split(' ');
                int len = 0; bool auth = false;
                foreach (string h in lines)
                {
                    if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) len = int.Parse(h.Substring(15).Trim());
                    // Only the header's presence is checked, so any token after "Bearer " is
                    // accepted, whereas the real service decides by the token itself.
                    if (h.StartsWith("Authorization: Bearer ", StringComparison.OrdinalIgnoreCase)) auth = true;
                    if (h.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)) s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                }
                var body = new byte[len];
                for (int got = 0; got < len;) { int n = s.Read(body, got, len - got); if (n <= 0) return; got += n; }
                string type; int code;
                byte[] reply;
                try { reply = Handle(first[0], first[1], auth, Encoding.UTF8.GetString(body), out code, out type); }
                catch (Exception e) { code = 400; type = "application/json"; reply = Json(new Dictionary<string, object> { { "error", e.Message } }); }
                byte[] hd = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " X\r\nContent-Type: " + type + "\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
                s.Write(hd, 0, hd.Length);
                s.Write(reply, 0, reply.Length);
            }
        }

        byte[] Json(object o) { return Encoding.UTF8.GetBytes(_json.Serialize(o)); }

        byte[] Handle(string method, string target, bool auth, string body, out int code, out string type)
        {
            code = 200; type = "application/json; charset=utf-8";
            GenTask t;
            if (target.StartsWith("/files/"))
            {
                string id = Path.GetFileNameWithoutExtension(target.Substring(7));
                lock (_tasks) _tasks.TryGetValue(id, out t);
                if (t == null) { code = 404; return Json(new Dictionary<string, object> { { "error", "文件不存在" } }); }
                type = t.Ext == "svg" ? "image/svg+xml" : "image/png";
                return t.Data;
            }
            if (!auth) { code = 401; return Json(new Dictionary<string, object> { { "error", "缺少令牌" } }); }
            int q = target.IndexOf("?task_id=");
            if (method == "GET" && q >= 0)
            {
                string id = Uri.UnescapeDataString(target.Substring(q + 9));
                lock (_tasks) _tasks.TryGetValue(id, out t);
                if (t == null) { code = 404; return Json(new Dictionary<string, object> { { "error", "任务不存在：" + id } }); }
                if (Interlocked.Increment(ref t.Polls) == 1) return Json(new Dictionary<string, object> { { "status", "processing" } });
                return Json(new Dictionary<string, object> { { "status", "completed" }, { "url", Base + "/files/" + id + "." + t.Ext } });
            }
            if (method != "POST") { code = 405; return Json(new Dictionary<string, object> { { "error", "不支持的请求" } }); }

            var req = _json.DeserializeObject(body) as Dictionary<string, object>;
            if (req == null) throw new ArgumentException("请求不是 JSON 对象");
            string mode = Str(req, "mode"), prompt = Str(req, "prompt").Trim(), img = Str(req, "img");
            if (mode == "chat")
            {
                if (prompt == "") throw new ArgumentException("缺少 prompt");
                return Json(new Dictionary<string, object> { { "text", "收到 " + prompt.Length + " 个字的问题：「" + prompt + "」。" + (prompt.EndsWith("？") || prompt.EndsWith("?") ? "这是一个提问。" : "这是一条说明。") } });
            }
            byte[] data; string ext, size;
            if (mode == "vector")
            {
                if (img == "") throw new ArgumentException("缺少 img");
                double ar = Convert.ToDouble(req.ContainsKey("ar") ? req["ar"] : 1.0);
                Color mean;
                using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(img)))) mean = Mean(bmp);
                int w = 1000, h = (int)Math.Round(1000 / Math.Max(0.01, ar));
                data = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + w + " " + h + "\"><rect width=\"" + w + "\" height=\"" + h + "\" fill=\"" + ColorTranslator.ToHtml(mean) + "\"/></svg>");
                ext = "svg"; size = w + "x" + h;
            }
            else
            {
                if (prompt == "" && img == "") throw new ArgumentException("缺少 prompt");
                string res = Str(req, "res");
                int side = res == "4k" ? 4096 : res == "2k" ? 2048 : 1024;
                Image src = img != "" ? Image.FromStream(new MemoryStream(Convert.FromBase64String(img))) : null;
                try
                {
                    double ratio = src != null ? (double)src.Width / src.Height : 1;
                    int w = ratio >= 1 ? side : (int)Math.Round(side * ratio), h = ratio >= 1 ? (int)Math.Round(side / ratio) : side;
                    int hash = 0;
                    foreach (char ch in prompt + Str(req, "model")) hash = hash * 31 + ch;
                    using (var bmp = new Bitmap(w, h))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.FromArgb(255, (hash >> 16) & 255, (hash >> 8) & 255, hash & 255));
                            if (src != null) g.DrawImage(src, w / 8, h / 8, w * 3 / 4, h * 3 / 4);
                        }
                        var ms = new MemoryStream();
                        bmp.Save(ms, ImageFormat.Png);
                        data = ms.ToArray();
                    }
                    ext = "png"; size = w + "x" + h;
                }
                finally { if (src != null) src.Dispose(); }
            }
            string taskId = "task" + Interlocked.Increment(ref _next);
            lock (_tasks) _tasks[taskId] = new GenTask { Data = data, Ext = ext };
            return Json(new Dictionary<string, object> { { "task_id", taskId }, { "size", size } });
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        static Color Mean(Bitmap b)
        {
            long r = 0, g = 0, bl = 0, n = 0;
            for (int y = 0; y < b.Height; y += Math.Max(1, b.Height / 64))
                for (int x = 0; x < b.Width; x += Math.Max(1, b.Width / 64)) { Color c = b.GetPixel(x, y); r += c.R; g += c.G; bl += c.B; n++; }
            return Color.FromArgb((int)(r / n), (int)(g / n), (int)(bl / n));
        }
    }
}
