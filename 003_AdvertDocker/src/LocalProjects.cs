/*
 * Answers page messages that ask to list the .cdr files of a folder or to open one of them. Handle
 * checks that the raw message mentions the type string, then requires a trusted https origin. It
 * then sends an "open" action to Open and treats anything else as a listing of the requested
 * folder, or of the user's documents folder when none is given. Listing turns paths into
 * name/path/size/time entries sorted newest first, Open checks the path and opens it through
 * Com.Run, and Fail builds the error reply. WxFiles reuses GetJsonString, Listing, Open and Fail
 * with its own type string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenteLor;

namespace CdrQuickApp
{
    /// <summary>
    /// 本地工程：列出本地文件夹里的 .cdr 文件，并在 CorelDRAW 里打开其中一个。
    /// 也提供 Host 用的来源校验（IsTrustedSource）和消息字段读取（GetJsonString）。
    ///
    /// 消息格式（两种写法都认）：
    ///   {"syritiaLocalProjects":{"action":"list","dir":"D:\\设计"}}     dir 省略 = 我的文档
    ///   {"type":"syritiaLocalProjects","action":"open","path":"D:\\设计\\a.cdr"}
    /// 回复：
    ///   {"type":"syritiaLocalProjects","stage":"list","dir":"...","files":[{"name","path","size","time"}]}
    ///   {"type":"syritiaLocalProjects","stage":"opened","path":"..."}
    ///   {"type":"syritiaLocalProjects","stage":"error","error":"..."}
    /// time = 修改时间（UTC 毫秒，Unix 纪元），列表按时间从新到旧。
    /// </summary>
    public static class LocalProjects
    {
        /// <summary>
        /// The type string marks messages for this class, found as a quoted token anywhere in the
        /// raw JSON, and is echoed in every reply.
        /// </summary>
        const string Type = "syritiaLocalProjects";

        // 本应用自己的页面源：各部分启动地址的 https 源（本 docker、旧版 Host.OldCopy.cs、清理 docker）。
        static readonly string[] TrustedOrigins =
        {
            new Uri(AdvertDocker.Host.StartUrl).GetLeftPart(UriPartial.Authority),
            "https://app.design-cloud.example",
            "https://app.quickhost.example"
        };

        /// <summary>只认 https 且协议、主机、端口与本应用页面源完全一致的来源。</summary>
        public static bool IsTrustedSource(string source)
        {
            Uri u;
            // A null, empty or relative source is rejected before any of its parts are read.
            if (string.IsNullOrEmpty(source) || !Uri.TryCreate(source, UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            string origin = u.GetLeftPart(UriPartial.Authority);
            foreach (string o in TrustedOrigins)
                if (string.Equals(origin, o, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// 取消息里第一个名为 key 的字段（任意层级）的文本值：字符串原样，数字/布尔转文本
        /// （true → "True"）；找不到、值为对象/数组/null 或不是 JSON 时返回 null。
        /// </summary>
        public static string GetJsonString(string json, string key)
        {
            // Input that J.Parse cannot turn into an object or array gives null from Find.
            return Find(J.Parse(json), key);
        }

        static string Find(object node, string key)
        {
            var d = J.Obj(node);
            if (d != null)
            {
                // When the key exists, the search stops with whatever J.S gives for it, so at each
                // object the key itself beats nested ones: {"action":"list","x":{"action":"open"}}
                // yields "list".
                if (d.ContainsKey(key)) return J.S(d, key, null);
                foreach (object v in d.Values)
                {
                    string r = Find(v, key);
                    if (r != null) return r;
                }
                return null;
            }
            var a = J.Arr(node);
            if (a != null)
                foreach (object v in a)
                {
                    string r = Find(v, key);
                    if (r != null) return r;
                }
            return null;
        }

        /// <returns>true = 是本类的消息（不受信任的来源也吞掉，不回复）</returns>
        public static bool Handle(string json, string source, Action<string> reply)
        {
            if (string.IsNullOrEmpty(json)) return false;
            // This is a plain substring test on the quoted type, so both message shapes are
            // claimed before any parsing.
            if (json.IndexOf("\"" + Type + "\"", StringComparison.Ordinal) < 0) return false;
            // Messages from untrusted origins still return true so no other handler picks them up,
            // but they get no reply.
            if (!IsTrustedSource(source)) return true;
            // A null reply becomes a no-op so every path below can call it unconditionally.
            if (reply == null) reply = delegate(string s) { };

            // Any other action, including a missing one, is treated as a list request.
            if (GetJsonString(json, "action") == "open")
            {
                Open(Type, GetJsonString(json, "path"), reply);
                return true;
            }
            string dir = GetJsonString(json, "dir");
            if (string.IsNullOrEmpty(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            try
            {
                // The existence check and the listing sit inside the try, so IO or permission
                // errors become an error reply instead of escaping.
                if (!Directory.Exists(dir)) { Fail(reply, Type, "文件夹不存在：" + dir); return true; }
                reply("{\"type\":\"" + Type + "\",\"stage\":\"list\",\"dir\":" + J.Str(dir) +
                      ",\"files\":" + J.Str(Listing(Directory.GetFiles(dir))) + "}");
            }
            catch (Exception ex) { Log.W("LOCALPROJECTS list " + ex.Message); Fail(reply, Type, "读取文件夹失败：" + ex.Message); }
            return true;
        }

        /// <summary>.cdr 文件的列表项（name/path/size/time），按修改时间从新到旧。</summary>
        internal static List<object> Listing(IEnumerable<string> files)
        {
            var infos = new List<FileInfo>();
            foreach (string f in files)
                if (f.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase)) infos.Add(new FileInfo(f));
            // Comparing b to a puts newer write times first.
            infos.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            // time is milliseconds since the Unix epoch, so a write time one second after the
            // epoch gives 1000.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var list = new List<object>();
            foreach (FileInfo fi in infos)
                list.Add(new Dictionary<string, object>
                {
                    { "name", fi.Name }, { "path", fi.FullName }, { "size", fi.Length },
                    { "time", (long)(fi.LastWriteTimeUtc - epoch).TotalMilliseconds }
                });
            return list;
        }

        /// <summary>在 CorelDRAW 里打开 .cdr（COM 调用走 Com.Run），回复 opened 或 error。</summary>
        internal static void Open(string type, string path, Action<string> reply)
        {
            // Only existing paths ending in .cdr, in any case, go on to be opened; a null path is
            // reported as an empty string in the error.
            if (string.IsNullOrEmpty(path) || !path.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                Fail(reply, type, "文件不存在：" + (path ?? ""));
                return;
            }
            try
            {
                if (Cdr.App == null) throw new Exception("CorelDRAW 未连接");
                // The opened reply is sent only if Com.Run returns without throwing; the call is
                // given 30000 as its last argument.
                Com.Run(delegate() { Cdr.App.OpenDocument(path); return null; }, 30000);
                reply("{\"type\":\"" + type + "\",\"stage\":\"opened\",\"path\":" + J.Str(path) + "}");
                Log.W("LOCALPROJECTS open " + path);
            }
            catch (Exception ex) { Log.W("LOCALPROJECTS open " + path + " ERR " + ex.Message); Fail(reply, type, "打开失败：" + ex.Message); }
        }

        /// <summary>
        /// The error text is escaped by J.Str, and the caller's type string keeps the reply tagged
        /// for whichever class asked.
        /// </summary>
        internal static void Fail(Action<string> reply, string type, string error)
        {
            reply("{\"type\":\"" + type + "\",\"stage\":\"error\",\"error\":" + J.Str(error) + "}");
        }
    }
}
