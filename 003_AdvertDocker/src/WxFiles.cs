/*
 * Lists the .cdr files found in the per-account file folders of the messaging client under the
 * documents directories, and opens one on request. Handle claims messages that mention its type
 * string and passes "open" to LocalProjects.Open. Otherwise it calls Refresh, which scans every
 * folder from Folders, builds the list with LocalProjects.Listing and hashes its JSON with MD5. It
 * then rewrites the cache files under the application-data folder only when that hash changes.
 * Warmup runs the same scan at start-up, and Normalize unwraps page messages that arrive as a JSON
 * string literal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RenteLor;

namespace CdrQuickApp
{
    /// <summary>
    /// 微信文件：列出微信收到的 .cdr 文件并在 CorelDRAW 里打开。
    /// 微信文件目录（“文档”取系统文档目录和 %USERPROFILE%\Documents）：
    ///   文档\WeChat Files\&lt;微信号&gt;\FileStorage\File\...   （旧版微信）
    ///   文档\xwechat_files\&lt;微信号&gt;\msg\file\...           （新版微信）
    /// 缓存（清理 docker 会删）：%AppData%\CDRQuickApp\wxfiles.json = 列表，wxhash.txt = 列表的 MD5，
    /// 列表有变化时才重写。
    ///
    /// 消息格式：
    ///   {"syritiaWxFiles":{"action":"list"}}
    ///   {"syritiaWxFiles":{"action":"open","path":"..."}}
    /// 回复：
    ///   {"type":"syritiaWxFiles","stage":"list","hash":"...","files":[{"name","path","size","time"}]}
    ///   {"type":"syritiaWxFiles","stage":"opened","path":"..."}
    ///   {"type":"syritiaWxFiles","stage":"error","error":"..."}
    /// </summary>
    public static class WxFiles
    {
        const string Type = "syritiaWxFiles";

        /// <summary>
        /// 页面用 postMessage(JSON.stringify(o)) 发来时 WebMessageAsJson 是一个 JSON 字符串字面量，
        /// 取出里面的 JSON 文本；已经是对象的原样返回。
        /// </summary>
        public static string Normalize(string raw)
        {
            if (raw == null) return "";
            string t = raw.Trim();
            // Only text that starts with a quote is parsed; if it decodes to a string, e.g.
            // "{\"a\":1}" to {"a":1}, that inner text is returned, otherwise the untrimmed raw
            // value.
            if (t.StartsWith("\"", StringComparison.Ordinal))
            {
                string inner = J.Parse(t) as string;
                if (inner != null) return inner;
            }
            return raw;
        }

        /// <summary>启动时扫一遍微信文件目录，写好缓存（也把目录读进系统缓存，之后列表更快）。</summary>
        public static void Warmup()
        {
            string hash;
            // The hash is discarded; the scan and the cache write are the point here.
            Refresh(out hash);
        }

        /// <returns>true = 是本类的消息</returns>
        public static bool Handle(string json, Action<string> reply)
        {
            if (string.IsNullOrEmpty(json)) return false;
            if (json.IndexOf("\"" + Type + "\"", StringComparison.Ordinal) < 0) return false;
            if (reply == null) reply = delegate(string s) { };

            if (LocalProjects.GetJsonString(json, "action") == "open")
            {
                LocalProjects.Open(Type, LocalProjects.GetJsonString(json, "path"), reply);
                return true;
            }
            try
            {
                string hash;
                string list = Refresh(out hash);
                // The hash is inserted unescaped because it is only lowercase hex digits, and list
                // is already JSON text.
                reply("{\"type\":\"" + Type + "\",\"stage\":\"list\",\"hash\":\"" + hash + "\",\"files\":" + list + "}");
            }
            catch (Exception ex) { Log.W("WXFILES list " + ex.Message); LocalProjects.Fail(reply, Type, "读取微信文件失败：" + ex.Message); }
            return true;
        }

        /// <summary>扫描并返回列表 JSON；列表的 MD5 与 wxhash.txt 不同（或缓存缺失）时重写缓存。</summary>
        static string Refresh(out string hash)
        {
            var files = new List<string>();
            foreach (string dir in Folders())
            {
                // Each folder is scanned recursively; one that fails is logged and skipped so the
                // others still contribute.
                try { files.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories)); }
                catch (Exception ex) { Log.W("WXFILES scan " + dir + " " + ex.Message); }
            }
            string list = J.Str(LocalProjects.Listing(files));
            var sb = new StringBuilder();
            using (var md5 = MD5.Create())
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(list))) sb.Append(b.ToString("x2"));
            hash = sb.ToString();

            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CDRQuickApp");
            string jsonPath = Path.Combine(cache, "wxfiles.json"), hashPath = Path.Combine(cache, "wxhash.txt");
            // Both cache files are rewritten when either is missing or the trimmed stored hash
            // differs; errors here propagate, and in Handle they become an error reply.
            if (!File.Exists(jsonPath) || !File.Exists(hashPath) || File.ReadAllText(hashPath).Trim() != hash)
            {
                Directory.CreateDirectory(cache);
                File.WriteAllText(jsonPath, list, new UTF8Encoding(false));
                File.WriteAllText(hashPath, hash);
            }
            return list;
        }

        // 各微信号的文件目录（存在的才返回）。
        static List<string> Folders()
        {
            var docs = new List<string>();
            docs.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            string profile = Environment.GetEnvironmentVariable("USERPROFILE");
            // The profile Documents path can differ from the system documents folder; when they
            // match, the case-insensitive set below skips the second.
            if (!string.IsNullOrEmpty(profile)) docs.Add(Path.Combine(profile, "Documents"));

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string doc in docs)
            {
                if (string.IsNullOrEmpty(doc) || !seen.Add(doc)) continue;
                // Both the older and newer folder layouts are checked under each documents
                // directory.
                AddAccounts(result, Path.Combine(doc, "WeChat Files"), Path.Combine("FileStorage", "File"));
                AddAccounts(result, Path.Combine(doc, "xwechat_files"), Path.Combine("msg", "file"));
            }
            return result;
        }

        /// <summary>
        /// Adds root\&lt;account&gt;\sub for each account folder where that path exists; a missing
        /// root adds nothing, and errors while listing it are logged and swallowed.
        /// </summary>
        static void AddAccounts(List<string> result, string root, string sub)
        {
            try
            {
                if (!Directory.Exists(root)) return;
                foreach (string account in Directory.GetDirectories(root))
                {
                    string dir = Path.Combine(account, sub);
                    if (Directory.Exists(dir)) result.Add(dir);
                }
            }
            catch (Exception ex) { Log.W("WXFILES root " + root + " " + ex.Message); }
        }
    }
}
