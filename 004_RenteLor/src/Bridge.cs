/*
 * Runs a small HTTP server on the loopback address. Start binds a TcpListener once, under a lock,
 * and starts a background thread whose Loop accepts connections and hands each one to Serve on the
 * thread pool. Serve reads the request head up to the blank line, reads the body to the length
 * given by Content-Length, decodes it as UTF-8 and passes it to Handle. Handle picks one handler
 * from the first field present and returns a result dictionary. When Serve gets that far, it
 * writes that dictionary with J.Str as a 200 reply and closes the connection; any exception during
 * a request is only logged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RenteLor
{
    /// <summary>
    /// 本机 C# 桥：127.0.0.1 上的 HTTP 端口（MCP_BRIDGE_PORT，默认 8765），POST 一个 JSON 对象：
    ///   {"tool": 名称, "args": {...}}            → ToolRunner.Run
    ///   {"action": 名称}                          → ToolRunner.RunAction
    ///   {"name", "ext", "b64", "mode"}            → ToolsFiles.PutFile
    /// 回复结果字典的 JSON。用 TcpListener 而不是 HttpListener：只监听回环地址，普通用户不需要 URL 保留。
    /// 每个请求在线程池里处理（ToolRunner 会等待、重试）。
    /// </summary>
    public static class Bridge
    {
        /// <summary>单个工具调用等待 COM 结果的超时（毫秒）。</summary>
        public static int ToolTimeout = 60000;
        const int DefaultPort = 8765;

        /// <summary>实际监听的端口（未启动时为 0）。</summary>
        public static int Port { get; private set; }

        /// <summary>
        /// Non-null once a listener has started; Start uses it as its started flag, and Loop reads
        /// it without taking the lock.
        /// </summary>
        static TcpListener _listener;
        static readonly object _startLock = new object();

        public static void Start()
        {
            lock (_startLock)
            {
                // Start 可重复调用，只有第一次真正监听。
                if (_listener != null) return;
                int port;
                // An unset, empty or non-numeric variable makes TryParse fail, so the port falls
                // back to 8765; a value of 0 lets the system pick a free port, which is why Port
                // is read back from LocalEndpoint.
                if (!int.TryParse(Environment.GetEnvironmentVariable("MCP_BRIDGE_PORT"), out port)) port = DefaultPort;
                var l = new TcpListener(IPAddress.Loopback, port);
                // _listener is assigned only after Start succeeds, so if binding throws (for
                // example, port in use), it stays null and a later Start call tries again.
                l.Start();
                _listener = l;
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                var t = new Thread(Loop);
                // A background thread does not keep the process alive at exit.
                t.IsBackground = true;
                t.Name = "rentelor-bridge";
                t.Start();
                Log.W("bridge listening 127.0.0.1:" + Port);
            }
        }

        static void Loop()
        {
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient blocks; once it throws, Loop returns and no further connections
                // are accepted.
                try { c = _listener.AcceptTcpClient(); }
                catch (Exception e) { Log.W("bridge accept stopped: " + e.Message); return; }
                // c is declared inside the loop, so each delegate captures its own client, and a
                // slow tool call does not hold up accepting the next connection.
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }

        static void Serve(TcpClient c)
        {
            try
            {
                using (c)
                {
                    NetworkStream s = c.GetStream();
                    // 请求头逐字节读到空行；正文按 Content-Length 读。
                    var head = new StringBuilder();
                    // Each byte is cast straight to char, so the head is read as single-byte text;
                    // if the client closes before the blank line, the request ends with no reply.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        int b = s.ReadByte();
                        if (b < 0) return;
                        head.Append((char)b);
                    }
                    int len = 0;
                    foreach (string h in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Substring(15) skips "Content-Length:", so "Content-Length: 42" gives 42;
                        // without the header len stays 0, the body is empty, and Handle answers
                        // that it is not a JSON object.
                        if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) len = int.Parse(h.Substring(15).Trim());
                        // curl 发大文件前先等 100 Continue。
                        if (h.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase) && h.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                            s.Write(cont, 0, cont.Length);
                        }
                    }
                    var body = new byte[len];
                    // Read may return fewer bytes than asked, so it loops until len bytes have
                    // arrived; a closed stream ends the request without a reply.
                    for (int got = 0; got < len;)
                    {
                        int n = s.Read(body, got, len - got);
                        if (n <= 0) return;
                        got += n;
                    }
                    byte[] reply = Encoding.UTF8.GetBytes(J.Str(Handle(Encoding.UTF8.GetString(body))));
                    // Content-Length counts UTF-8 bytes rather than characters, so replies
                    // containing Chinese text get the right length.
                    byte[] hd = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
                    s.Write(hd, 0, hd.Length);
                    s.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception e) { Log.W("bridge request: " + e.GetType().Name + ": " + e.Message); }
        }

        static Dictionary<string, object> Handle(string body)
        {
            var req = J.Obj(J.Parse(body));
            if (req == null) return R.Fail("请求不是 JSON 对象");
            string tool = J.S(req, "tool", "");
            // Fields are checked in the order tool, action, b64, so a request carrying both tool
            // and action runs only the tool; args that are missing or not an object are passed as
            // null.
            if (tool != "") return ToolRunner.Run(tool, J.Obj(J.Get(req, "args")));
            string action = J.S(req, "action", "");
            if (action != "") return ToolRunner.RunAction(action);
            // Only presence is tested, so even an empty b64 string selects the file path; name
            // defaults to null, while ext, b64 and mode default to empty.
            if (J.Get(req, "b64") != null)
                return ToolsFiles.PutFile(J.S(req, "name", null), J.S(req, "ext", ""), J.S(req, "b64", ""), J.S(req, "mode", ""));
            return R.Fail("请求需要 tool、action 或 b64");
        }
    }
}
