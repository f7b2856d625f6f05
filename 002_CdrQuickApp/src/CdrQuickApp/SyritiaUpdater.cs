/*
 * Handles an upgrade request that arrives as a JSON string, then downloads and checks the package
 * on a background thread while it reports progress through the caller's post callback. Handle
 * reads url, md5 and version, claims the shared busy flag under Gate, and starts a thread. A URL
 * ending in .zip goes to RunHot, which writes plugin files through HotUpdate. Any other URL goes
 * to RunInstaller, which starts the downloaded exe. Both runs share Download, Md5Equals and the
 * Fail/Clean/Friendly chain, which turns exceptions into short error notifications.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CdrQuickApp
{
    /// <summary>
    /// 发现页「升级插件」：接收 JS 消息 {"syritiaUpgrade":{url,md5,version}}，
    /// 后台下载更新包、校验 MD5，zip 包直接安装插件文件，exe 包拉起安装器。
    /// 下载到 %LocalAppData%\CDRQuickApp\update。
    /// 拉起失败不自删，保留缓存等下次重试。
    ///
    /// 消息格式：
    ///   {"syritiaUpgrade":{"url":"...","md5":"...","version":"3.2.0"}}
    /// 进度通知（JSON 字符串）：
    ///   {"type":"syritiaUpgrade","stage":"accepted"}
    ///   {"type":"syritiaUpgrade","stage":"download","pct":0..100}
    ///   {"type":"syritiaUpgrade","stage":"launch"}
    ///   {"type":"syritiaUpgrade","stage":"installed","version":"..."}
    ///   {"type":"syritiaUpgrade","stage":"error","error":"..."}
    /// </summary>
    public static class SyritiaUpdater
    {
        /// <summary>
        /// Lock object that guards every read and write of _busy, because Handle runs on the
        /// caller's thread and the worker threads reset the flag.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// True while an upgrade is running. After an installer has started it stays true for the
        /// rest of the process, so later requests get the "busy" error.
        /// </summary>
        private static bool _busy;

        /// <param name="json">完整消息体</param>
        /// <param name="post">回传 PostWebMessageAsJson 的回调</param>
        /// <returns>true = 本函数已处理该消息（调用方应跳过后续派发）</returns>
        public static bool Handle(string json, Action<string> post)
        {
            // Returning false hands the message back to the caller's other dispatch paths.
            if (string.IsNullOrEmpty(json)) return false;
            // 只识别 syritiaUpgrade 消息；其它消息向下传递
            if (json.IndexOf("\"syritiaUpgrade\"", StringComparison.Ordinal) < 0) return false;

            // Field finds the first occurrence of each key anywhere in the text, so nesting under
            // syritiaUpgrade is not checked.
            string url = Field(json, "url");
            string md5 = Field(json, "md5");
            string version = Field(json, "version");
            // A message without a url is passed on rather than reported as an error.
            if (string.IsNullOrEmpty(url)) return false;
            // A no-op callback lets the rest of the code call post without null checks.
            if (post == null) post = delegate(string s) { };

            // Testing and setting _busy inside one lock means two requests arriving together
            // cannot both start a worker.
            lock (Gate)
            {
                if (_busy) { post("{\"type\":\"syritiaUpgrade\",\"stage\":\"error\",\"error\":\"正在升级，请稍候\"}"); return true; }
                _busy = true;
            }
            post("{\"type\":\"syritiaUpgrade\",\"stage\":\"accepted\"}");
            // Only the end of the full URL is checked. For example, "…/p.zip?x=1" does not end in
            // .zip and takes the installer path.
            bool hot = url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
            // The thread captures url, md5, version and post. Its run method clears _busy in its
            // finally block, except after a successful installer launch.
            var th = new Thread(delegate()
            {
                if (hot) RunHot(url, md5, version, post);
                else RunInstaller(url, md5, post);
            });
            // A background thread does not keep the process alive if the host exits mid-download.
            th.IsBackground = true;
            th.Start();
            return true;
        }

        static bool IsTrustedUrl(string url)
        {
            Uri u;
            // Accepts only absolute https URLs whose host, lowercased, equals the fixed name or
            // ends with "." plus that name. A host that merely contains the name elsewhere fails.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            string host = u.Host.ToLowerInvariant();
            return host == "updates.example" || host.EndsWith(".updates.example", StringComparison.Ordinal);
        }

        // 后台：下载 → 校验 → 安装插件文件。
        static void RunHot(string url, string md5, string version, Action<string> post)
        {
            try
            {
                if (!IsTrustedUrl(url)) { Fail(post, "升级地址无效，请稍后重试"); return; }
                // A hot update requires both an md5 and a version that HotUpdate accepts. Without
                // them the package cannot be checked or recorded.
                if (string.IsNullOrEmpty(md5) || !HotUpdate.IsVersion(version))
                { Fail(post, "更新信息不完整，请稍后重试"); return; }
                // If the requested version equals the installed one (case-insensitive, trimmed),
                // nothing is downloaded and "installed" is reported at once.
                if (string.Equals(HotUpdate.InstalledPluginVersion(),
                                  version.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    post("{\"type\":\"syritiaUpgrade\",\"stage\":\"installed\",\"version\":\"" + Clean(version.Trim()) + "\"}");
                    return;
                }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "CDRQuickApp", "update");
                Directory.CreateDirectory(dir);
                // The cache name comes from the URL path. "/dl/plugin.zip" gives "plugin.zip",
                // "/dl/plugin" gives "plugin.zip", and an empty name falls back to the fixed
                // default.
                string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
                if (string.IsNullOrEmpty(fileName)) fileName = "CDRQuickApp_Plugin_Update.zip";
                if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) fileName += ".zip";
                string zipPath = Path.Combine(dir, fileName);
                // A cached file whose hash already matches is reused. Otherwise any stale copy is
                // deleted and fetched again.
                if (!File.Exists(zipPath) || !Md5Equals(zipPath, md5))
                {
                    try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
                    Download(url, zipPath, post);
                }
                // The hash is checked again after downloading. A mismatch deletes the file so the
                // next attempt starts clean.
                if (!Md5Equals(zipPath, md5))
                {
                    try { File.Delete(zipPath); } catch { }
                    Fail(post, "更新包校验失败，请重试"); return;
                }
                // The install targets are derived from the folder of this assembly and the add-on
                // location that HotUpdate reports.
                string root = Path.GetDirectoryName(typeof(SyritiaUpdater).Assembly.Location);
                if (string.IsNullOrEmpty(root)) throw new Exception("找不到当前运行目录");
                string addon = HotUpdate.FindAddonXslt();
                if (string.IsNullOrEmpty(addon)) throw new Exception("找不到 CDR 插件目录，请重新运行安装器");
                string applied;
                // The first attempt writes to the parent of the assembly folder. Only a permission
                // error switches to the per-user runtime folder; other exceptions reach the outer
                // catch.
                try { applied = HotUpdate.ApplyFiles(zipPath, version, Path.GetDirectoryName(root), addon, root, null); }
                catch (UnauthorizedAccessException)
                {
                    // 无写权限时回落到用户目录 runtime
                    string rt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                             "CDRQuickApp", "runtime");
                    Directory.CreateDirectory(rt);
                    applied = HotUpdate.ApplyFiles(zipPath, version, rt, addon, root, null);
                }
                // An empty result from ApplyFiles is treated as an extraction failure and reported
                // through Friendly.
                if (string.IsNullOrEmpty(applied)) throw new Exception("更新包解压失败");
                // The version is recorded only after the files are applied, so a failed apply
                // leaves the earlier version recorded.
                HotUpdate.MarkInstalled(version.Trim());
                post("{\"type\":\"syritiaUpgrade\",\"stage\":\"installed\",\"version\":\"" + Clean(version.Trim()) + "\"}");
            }
            catch (Exception ex) { Fail(post, Friendly(ex)); }
            finally { lock (Gate) { _busy = false; } }
        }

        static void RunInstaller(string url, string md5, Action<string> post)
        {
            string exePath = null;
            // Decides in the finally block whether _busy is released.
            bool launched = false; // 拉起后不再清除 _busy
            try
            {
                if (!IsTrustedUrl(url)) { Fail(post, "升级地址无效，请打开下载页手动安装"); return; }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "CDRQuickApp", "update");
                Directory.CreateDirectory(dir);
                // Any name that does not end in .exe is replaced. For example, "/dl/setup" becomes
                // "CDRQuickApp_Setup_Update.exe".
                string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
                if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    fileName = "CDRQuickApp_Setup_Update.exe";
                exePath = Path.Combine(dir, fileName);
                // With a null md5 the cache is never reused and the file is always downloaded
                // again.
                if (!File.Exists(exePath) || md5 == null || !Md5Equals(exePath, md5))
                {
                    try { if (File.Exists(exePath)) File.Delete(exePath); } catch { }
                    Download(url, exePath, post);
                }
                // The hash is compared only when an md5 was supplied.
                if (!string.IsNullOrEmpty(md5) && !Md5Equals(exePath, md5))
                {
                    try { File.Delete(exePath); } catch { }
                    Fail(post, "安装包校验失败，请重新升级"); return;
                }
                post("{\"type\":\"syritiaUpgrade\",\"stage\":\"launch\"}");
                // The exe is started through the shell with "/auto" and the update folder as its
                // working directory. A start failure surfaces as Win32Exception and is mapped by
                // Friendly.
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, Arguments = "/auto",
                    WorkingDirectory = dir });
                launched = true;
            }
            catch (Exception ex) { Fail(post, Friendly(ex)); }
            finally
            {
                // Only a failed or aborted run frees the busy flag, so a retry is possible after
                // errors but not after a launch.
                if (!launched) lock (Gate) { _busy = false; }
                // launched == true 时保持 _busy
            }
        }

        /// <summary>HttpWebRequest 分块拷贝下载。
        /// 进度变化且距上次通知至少 250ms 时通知一次。</summary>
        static void Download(string url, string dest, Action<string> post)
        {
            // Sets the process-wide protocol, which affects every later ServicePointManager
            // connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "CDRQuickApp-Updater";
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // ContentLength is -1 when the server sends no length. Percentages then stay 0 and
                // the completeness check is skipped.
                long total = resp.ContentLength;
                long done = 0;
                int lastPct = -1;
                DateTime lastEmit = DateTime.MinValue;
                var buf = new byte[81920];
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    done += n;
                    // The percentage is integer math. For example, 250,000 of 1,000,000 bytes
                    // gives 25, and 999,999 bytes gives 99.
                    int pct = total > 0 ? (int)(done * 100 / total) : 0;
                    // A notification needs both a new percentage and at least 250 ms since the
                    // last one, so 100 may never be sent.
                    if (pct != lastPct && (DateTime.UtcNow - lastEmit).TotalMilliseconds >= 250)
                    {
                        lastPct = pct; lastEmit = DateTime.UtcNow;
                        post("{\"type\":\"syritiaUpgrade\",\"stage\":\"download\",\"pct\":" + pct + "}");
                    }
                }
                // 只收到部分字节时在这里拒绝
                if (total > 0 && done < total)
                    throw new IOException("下载不完整");
            }
        }

        static bool Md5Equals(string file, string want)
        {
            // Dashes and surrounding spaces are removed and case is ignored, so "AB-CD…" matches
            // "abcd…". Anything but 32 remaining characters fails without reading the file.
            string w = (want ?? "").Replace("-", "").Trim().ToLowerInvariant();
            if (w.Length != 32) return false;
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(file))
            {
                byte[] hash = md5.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                // Builds the lowercase hex digest to compare ordinally with the normalized value.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return string.Equals(sb.ToString(), w, StringComparison.Ordinal);
            }
        }

        static void Fail(Action<string> post, string error)
        {
            // A null message is replaced by a generic failure text before cleaning.
            post("{\"type\":\"syritiaUpgrade\",\"stage\":\"error\",\"error\":\"" + Clean(error ?? "升级失败") + "\"}");
        }

        static string Clean(string s)
        {
            // Makes text fit inside a hand-built JSON string. Backslashes are dropped, double
            // quotes become single quotes, and line breaks become spaces.
            return (s ?? "").Replace("\\", "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
        }

        static string Friendly(Exception ex)
        {
            // The checks run in order. WebException, UnauthorizedAccessException, IOException and
            // Win32Exception each map to a fixed message, and anything else keeps its own message.
            if (ex is WebException) return "下载失败，请检查网络后重试";
            if (ex is UnauthorizedAccessException) return "没有权限写入更新目录，请重启 CorelDRAW 后再试";
            if (ex is System.IO.IOException) return "更新包写入失败，请重试";
            if (ex is System.ComponentModel.Win32Exception) return "安装程序启动失败";
            return "升级失败：" + ex.Message;
        }

        // 极小 JSON 字段解析
        static string Field(string json, string name)
        {
            string pat = "\"" + name + "\"";
            int k = json.IndexOf(pat, StringComparison.Ordinal);
            if (k < 0) return null;
            // Skips to the first colon after the key and then to the next double quote. A
            // non-string value such as a number makes it read the next quoted text instead.
            int colon = json.IndexOf(':', k + pat.Length);
            if (colon < 0) return null;
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return null;
            var sb = new StringBuilder();
            for (int i = q1 + 1; i < json.Length; i++)
            {
                char c = json[i];
                // The first unescaped quote ends the value.
                if (c == '"') return sb.ToString();
                // Escapes n, r and t become control characters. Any other escaped character is
                // kept as is, so "\/" yields "/" and "\"" yields a quote.
                if (c == '\\' && i + 1 < json.Length) { char e = json[++i]; switch (e)
                {
                    case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u': int cp; if (i + 4 < json.Length && int.TryParse(json.Substring(i+1,4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out cp)) { sb.Append((char)cp); i += 4; } break;
                    default: sb.Append(e); break; } continue; }
                sb.Append(c);
            }
            // Text with no closing quote yields null, the same as a missing key.
            return null;
        }
    }
}
