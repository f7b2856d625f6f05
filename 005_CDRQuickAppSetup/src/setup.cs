/*
 * Runs a WPF setup program: command-line switches choose between an uninstall window, a dry run,
 * or the main setup window, and the helpers below serve those steps. EnvCheck inspects the machine
 * (OS version, bitness, admin rights, an installed WebView2 runtime) and stops processes with a
 * fixed image name. It also fetches the WebView2 installer, first as parallel 4 MiB ranges spread
 * over mirrors that report the same size and ETag, then from a single fallback URL, and runs it
 * silently. Payload unpacks files under a path prefix from a zip embedded in the assembly,
 * optionally rewriting text files. SetupLog appends timestamped lines to a temp-folder log, and
 * Main sets the static flags on SetupApp before any window is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace CDRQuickApp.Setup
{
    /// <summary>
    /// Holds fixed product settings and the mode flags that Main sets from the command line before
    /// the first window is created.
    /// </summary>
    public static class SetupApp
    {
        public const string ProductName = "CDR快应用";
        public const string Version = "1.0.29";
        public const string Company = "示例软件有限公司";
        public const string BrandUrl = "https://www.vendor.example/";
        public const string EulaUrl = "https://vendor.example/eula.html";
        public const string PrivacyUrl = "https://vendor.example/privacy.html";
        public const string WebView2Url =
            "https://downloads.vendor.example/webview2/MicrosoftEdgeWebView2RuntimeInstallerX64.exe";
        public const string WebView2MirrorUrl =
            "https://mirror.vendor.example/webview2/MicrosoftEdgeWebView2RuntimeInstallerX64.exe";
        public const string WebView2FallbackUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124701";
        /// <summary>
        /// SingleDownload uses this as the progress total when the server sends no positive
        /// Content-Length, so progress still has a denominator.
        /// </summary>
        public const long WebView2ApproxBytes = 215116512;
        public const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CDRQuickApp";
        public const string DryRunLog = @"C:\ProgramData\CDRQuickApp_dryrun.log";
        /// <summary>
        /// Set when /test is passed; TestRoot is then set to a folder under the user's temp path.
        /// </summary>
        public static bool TestMode;
        public static string TestRoot;
        /// <summary>
        /// Set when /auto is passed; it is independent of TestMode.
        /// </summary>
        public static bool AutoMode;

        /// <summary>
        /// Creates the temp\CDRQuickApp folder on every read so the returned path has a parent; if
        /// that fails it falls back to a file directly in the temp folder instead of throwing.
        /// </summary>
        public static string LogPath
        {
            get
            {
                try
                {
                    string dir = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
                    Directory.CreateDirectory(dir);
                    return Path.Combine(dir, "setup.log");
                }
                catch
                {
                    return Path.Combine(Path.GetTempPath(), "CDRQuickApp_setup.log");
                }
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Treats a null argument array as empty so the Any checks below cannot throw.
            args = args ?? new string[0];
            // Switches are matched whole and case-insensitively; /uninstall is tested first, so
            // with both /uninstall and /dryrun present only the uninstall window runs.
            if (args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                new System.Windows.Application().Run(new UninstallWindow());
                return;
            }
            // A dry run returns without creating a WPF Application or writing the START line.
            if (args.Any(a => string.Equals(a, "/dryrun", StringComparison.OrdinalIgnoreCase)))
            {
                Installer.DryRun();
                return;
            }
            // /test and /auto can both be set; either way control still ends in the setup window.
            if (args.Any(a => string.Equals(a, "/test", StringComparison.OrdinalIgnoreCase)))
            {
                TestMode = true;
                TestRoot = Path.Combine(Path.GetTempPath(), "CDRQuickApp_uitest");
            }
            if (args.Any(a => string.Equals(a, "/auto", StringComparison.OrdinalIgnoreCase)))
            {
                AutoMode = true;
            }
            // Logged before the window is created, so the log records the flags exactly as set
            // above.
            SetupLog.Write("START v" + Version + " test=" + TestMode + " auto=" + AutoMode);
            new System.Windows.Application().Run(new SetupWindow());
        }
    }

    public static class SetupLog
    {
        /// <summary>
        /// Appends one timestamped line per call to LogPath as UTF-8 without a byte order mark;
        /// every exception, such as a locked or unwritable file, is swallowed so logging cannot
        /// abort setup.
        /// </summary>
        public static void Write(string line)
        {
            try
            {
                File.AppendAllText(SetupApp.LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>
    /// Static helpers for machine checks, stopping running processes by image name, and downloading
    /// and installing the WebView2 runtime.
    /// </summary>
    public static class EnvCheck
    {
        const string WebView2Client = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        [System.Runtime.InteropServices.DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
        static extern int RtlGetVersion(ref OsVersionInfo info);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        public static string WebView2Version()
        {
            string[] keys = {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + WebView2Client,
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2Client
            };
            foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            {
                foreach (string k in keys)
                {
                    // A missing key is skipped, and registry access errors are ignored, so one
                    // unreadable location does not hide a later match.
                    try
                    {
                        using (var key = root.OpenSubKey(k))
                        {
                            if (key == null) continue;
                            string pv = key.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return pv;
                        }
                    }
                    catch { }
                }
            }
            return WebView2VersionFromDir();
        }

        /// <summary>
        /// Returns the highest version-named subfolder across both Program Files roots, or null
        /// when there is none or enumeration throws. With folders 109.0.1518.78 and 110.0.1587.41
        /// it returns 110.0.1587.41; names that do not parse as a Version are ignored.
        /// </summary>
        static string WebView2VersionFromDir()
        {
            try
            {
                string[] roots = {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                        "Microsoft", "EdgeWebView", "Application"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Microsoft", "EdgeWebView", "Application")
                };
                string best = null;
                foreach (string root in roots)
                {
                    // Empty or missing roots are skipped rather than enumerated.
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        string name = Path.GetFileName(dir);
                        Version v;
                        if (Version.TryParse(name, out v))
                        {
                            if (best == null || v > Version.Parse(best))
                                best = name;
                        }
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the current token for membership in the built-in Administrators role; any failure
        /// reports false.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                using (var id = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    var p = new System.Security.Principal.WindowsPrincipal(id);
                    return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        public static bool Is64BitOs()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Prefers RtlGetVersion, which reports the real OS version; a nonzero status, a zero major
        /// version or a failed call falls back to Environment.OSVersion.
        /// </summary>
        static void RealOsVersion(out int major, out int minor, out int build)
        {
            try
            {
                var info = new OsVersionInfo();
                // RtlGetVersion requires the size field to hold the struct size before the call.
                info.Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(OsVersionInfo));
                if (RtlGetVersion(ref info) == 0 && info.Major > 0)
                {
                    major = info.Major;
                    minor = info.Minor;
                    build = info.Build;
                    return;
                }
            }
            catch { }
            Version v = Environment.OSVersion.Version;
            major = v.Major;
            minor = v.Minor;
            build = v.Build;
            // Environment.OSVersion can report 6.2 to processes without a compatibility manifest
            // on later Windows, so the fallback reads 6.2 as major 10 with a fixed build below
            // 22000, which OsName labels Windows 10. The Windows 8 branch in OsName is therefore
            // reached only through RtlGetVersion.
            if (major == 6 && minor == 2)
            {
                major = 10;
                build = 19045;
            }
        }

        /// <summary>
        /// With major 10, build 22000 or above is named Windows 11: 10.0.22631 gives Windows 11 and
        /// 10.0.19045 gives Windows 10. Versions not listed get the generic label.
        /// </summary>
        public static string OsName()
        {
            int major, minor, build;
            RealOsVersion(out major, out minor, out build);
            if (major == 10)
                return build >= 22000 ? "Windows 11" : "Windows 10";
            if (major == 6 && minor == 3) return "Windows 8.1";
            if (major == 6 && minor == 2) return "Windows 8";
            if (major == 6 && minor == 1) return "Windows 7";
            return "Windows";
        }

        public static string OsLabel()
        {
            return OsName() + " · " + (Is64BitOs() ? "64 位" : "32 位");
        }

        /// <summary>
        /// Requires a 64-bit OS and version 6.1 or later: 6.1 and 10.0 pass, 6.0 fails, and any
        /// 32-bit OS fails whatever its version.
        /// </summary>
        public static bool OsCompatible()
        {
            int major, minor, build;
            RealOsVersion(out major, out minor, out build);
            return Is64BitOs() && (major > 6 || (major == 6 && minor >= 1));
        }

        /// <summary>
        /// Process lookup errors count as not running.
        /// </summary>
        public static bool CorelRunning()
        {
            try { return Process.GetProcessesByName("CorelDRW").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Asks the main windows to close and waits up to waitMs; only if processes remain does it
        /// force-kill them, which then waits up to a further 4 seconds.
        /// </summary>
        public static bool CloseCorel(int waitMs)
        {
            if (RequestCloseCorel(waitMs)) return true;
            return KillCorelProcesses(GetCorelProcesses());
        }

        public static bool RequestCloseCorel(int waitMs)
        {
            Process[] list = GetCorelProcesses();
            // Returns true at once when nothing is running, without waiting.
            if (list.Length == 0) return true;
            foreach (var p in list)
            {
                // CloseMainWindow only sends a close message to the main window; the polling below
                // decides whether the process actually exited.
                try { p.CloseMainWindow(); }
                catch { }
            }
            // Polls every 300 ms against a UTC deadline; the check after the loop catches an exit
            // during the last sleep. With waitMs 0 the loop is skipped and only that final check
            // runs.
            DateTime until = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < until)
            {
                if (GetCorelProcesses().Length == 0) return true;
                Thread.Sleep(300);
            }
            return GetCorelProcesses().Length == 0;
        }

        public static bool KillCorelNow()
        {
            return KillCorelProcesses(GetCorelProcesses());
        }

        /// <summary>
        /// Lookup errors give an empty array, which callers read as nothing running.
        /// </summary>
        static Process[] GetCorelProcesses()
        {
            try { return Process.GetProcessesByName("CorelDRW"); }
            catch { return new Process[0]; }
        }

        /// <summary>
        /// Logs the process id, session, main window handle and whether that window is visible;
        /// property reads on a process that has already exited throw, and that is ignored.
        /// </summary>
        static void LogCorelState(Process p)
        {
            try
            {
                SetupLog.Write("COREL pid=" + p.Id + " session=" + p.SessionId +
                    " hwnd=" + p.MainWindowHandle.ToInt64() +
                    " visible=" + (p.MainWindowHandle != IntPtr.Zero && IsWindowVisible(p.MainWindowHandle)));
            }
            catch { }
        }

        /// <summary>
        /// Kills each process, logging failures instead of stopping, then polls every 200 ms for up
        /// to 4 seconds. It returns true only when a fresh lookup finds no matching process at all,
        /// including any started after the list was taken.
        /// </summary>
        static bool KillCorelProcesses(Process[] list)
        {
            SetupLog.Write("COREL KILL residual=" + list.Length);
            foreach (var p in list)
            {
                LogCorelState(p);
                try { p.Kill(); }
                catch (Exception ex) { SetupLog.Write("COREL KILL fail " + ex.Message); }
            }
            DateTime until = DateTime.UtcNow.AddMilliseconds(4000);
            while (DateTime.UtcNow < until)
            {
                if (GetCorelProcesses().Length == 0) return true;
                Thread.Sleep(200);
            }
            return GetCorelProcesses().Length == 0;
        }

        /// <summary>
        /// Uses binary megabytes with one decimal: 1,572,864 bytes gives 1.5 MB; zero or negative
        /// gives 0 MB.
        /// </summary>
        public static string FormatMb(long bytes)
        {
            if (bytes <= 0) return "0 MB";
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        /// <summary>
        /// One reachable download URL with the size and ETag its HEAD response reported.
        /// </summary>
        class WebSource
        {
            public string Url;
            public long Length;
            public string Etag;
        }

        /// <summary>
        /// Passed by reference to RtlGetVersion; CsdVersion is marshalled as an inline
        /// 128-character string, so the size stored in Size includes it.
        /// </summary>
        struct OsVersionInfo
        {
            public int Size;
            public int Major;
            public int Minor;
            public int Build;
            public int PlatformId;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;
        }

        /// <summary>
        /// Tries in order: reusing a cached file at dest, a parallel ranged download from the
        /// probed mirrors, then a plain download from the fallback URL. It returns once dest holds
        /// the installer; if every step fails it throws InvalidOperationException carrying the last
        /// error. The progress callback may run on worker threads.
        /// </summary>
        public static void DownloadWebView2(string dest, Action<long, long> progress)
        {
            SetupLog.Write("WEBVIEW2 download -> " + dest);
            // These ServicePointManager settings are process-wide and stay in force for later web
            // requests; the connection limit is raised so the up to 16 parallel range requests are
            // not held to the default per-host limit.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 32;
            ServicePointManager.Expect100Continue = false;
            string dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            List<WebSource> sources = ProbeSources();
            Exception last = null;
            if (sources.Count > 0)
            {
                // The cache check uses only the first source's length and ETag; ProbeSources keeps
                // only sources that share them.
                WebSource known = sources[0];
                // A cached file is reused only if it passes the size and MZ test, has exactly the
                // expected length, and matches the ETag as an MD5 digest when that check applies.
                if (File.Exists(dest) && IsInstallerFile(dest)
                    && new FileInfo(dest).Length == known.Length
                    && Md5Matches(dest, known.Etag))
                {
                    SetupLog.Write("WEBVIEW2 reuse cached " + known.Length);
                    if (progress != null) progress(known.Length, known.Length);
                    return;
                }
                try
                {
                    MultiSourceDownload(sources, dest, progress);
                    SetupLog.Write("WEBVIEW2 multi ok " + new FileInfo(dest).Length);
                    return;
                }
                catch (Exception e)
                {
                    last = e;
                    SetupLog.Write("WEBVIEW2 multi fail: " + e.Message);
                }
            }
            else
            {
                SetupLog.Write("WEBVIEW2 no mirror reachable, try fallback");
            }

            // The fallback also runs after a failed multi-source attempt, and its error then
            // replaces that one as the error reported.
            try
            {
                SingleDownload(SetupApp.WebView2FallbackUrl, dest, progress);
                SetupLog.Write("WEBVIEW2 fallback ok " + new FileInfo(dest).Length);
                return;
            }
            catch (Exception e2)
            {
                last = e2;
                SetupLog.Write("WEBVIEW2 fallback fail: " + e2.Message);
            }

            throw new InvalidOperationException(
                "组件下载失败：" + (last == null ? "未知错误" : last.Message) + "。请检查网络后点「重试」。",
                last);
        }

        /// <summary>
        /// Probes the primary URL then the mirror. The first usable source becomes the reference,
        /// and a later one is kept only if its length and ETag equal it, so every chunk comes from
        /// the same file. If the primary fails the mirror becomes the reference; an empty list
        /// means neither was usable.
        /// </summary>
        static List<WebSource> ProbeSources()
        {
            var list = new List<WebSource>();
            string[] urls = {
                SetupApp.WebView2Url,
                SetupApp.WebView2MirrorUrl
            };
            foreach (string u in urls)
            {
                long len;
                string etag;
                if (!Probe(u, out len, out etag)) continue;
                if (list.Count == 0 || (len == list[0].Length &&
                    string.Equals(etag, list[0].Etag, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(new WebSource { Url = u, Length = len, Etag = etag });
                    SetupLog.Write("WEBVIEW2 source ok " + u + " len=" + len + " etag=" + etag);
                }
            }
            return list;
        }

        /// <summary>
        /// Sends a HEAD request; a source is usable only with status 200, a positive Content-Length
        /// and Accept-Ranges: bytes, because chunks are fetched as ranges. Any exception, including
        /// the WebException GetResponse throws for error statuses, is logged and gives false.
        /// </summary>
        static bool Probe(string url, out long length, out string etag)
        {
            length = 0;
            etag = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "HEAD";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) CDRQuickAppSetup/" + SetupApp.Version;
                req.KeepAlive = false;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return false;
                    length = resp.ContentLength;
                    etag = resp.Headers["ETag"];
                    return length > 0 &&
                        string.Equals(resp.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write("WEBVIEW2 probe fail " + url + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Chunk size of 4 MiB; a 10,000,000-byte file splits into 3 chunks.
        /// </summary>
        const long DownloadChunkBytes = 4194304;

        /// <summary>
        /// Pre-sizes dest.part to the full length, then runs up to 16 background threads that each
        /// claim the next chunk index and fill its byte range in place. After all threads exit it
        /// checks for a recorded error, that the byte count equals the total, and the size, MZ and
        /// MD5 tests, deleting the part file on any failure before moving it onto dest.
        /// </summary>
        static void MultiSourceDownload(List<WebSource> sources, string dest, Action<long, long> progress)
        {
            long total = sources[0].Length;
            string part = dest + ".part";
            if (File.Exists(part)) File.Delete(part);
            // Setting the length up front lets each thread open its own handle and write at its
            // chunk's offset in any order.
            using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write))
                fs.SetLength(total);

            // Ceiling division: a total of 10,000,000 gives (10,000,000 + 4,194,303) / 4,194,304 =
            // 3 chunks, and so 3 workers.
            int chunks = (int)((total + DownloadChunkBytes - 1) / DownloadChunkBytes);
            int workers = Math.Min(16, chunks);
            // Starts at -1 so the first Interlocked.Increment hands out chunk 0; each index is
            // handed out once.
            int next = -1;
            long done = 0;
            long lastReport = Environment.TickCount;
            Exception error = null;
            object gate = new object();
            // Counts live workers; the one that brings it to zero signals finish, so WaitOne
            // returns only after every thread has exited, including failed ones.
            int running = workers;
            var finish = new ManualResetEvent(false);
            ThreadStart work = () =>
            {
                try
                {
                    while (true)
                    {
                        // Once any worker records an error, the others stop claiming new chunks;
                        // chunks already in progress still run to completion.
                        lock (gate) { if (error != null) break; }
                        int chunk = Interlocked.Increment(ref next);
                        if (chunk >= chunks) break;
                        // For chunk 2 of a 10,000,000-byte file, start is 8,388,608 and end is
                        // min(10,000,000, 12,582,912) - 1 = 9,999,999; ranges are inclusive.
                        long start = chunk * DownloadChunkBytes;
                        long end = Math.Min(total, start + DownloadChunkBytes) - 1;
                        // done and lastReport are captured locals shared by every thread, so
                        // passing them by ref gives DownloadChunk that shared storage.
                        DownloadChunk(sources, part, start, end, ref done, total, progress, ref lastReport);
                    }
                }
                catch (Exception ex)
                {
                    // Only the first error is kept and rethrown below.
                    lock (gate) { if (error == null) error = ex; }
                }
                finally
                {
                    if (Interlocked.Decrement(ref running) == 0) finish.Set();
                }
            };
            for (int i = 0; i < workers; i++)
                new Thread(work) { IsBackground = true }.Start();
            finish.WaitOne();

            if (error != null)
            {
                try { File.Delete(part); } catch { }
                throw new IOException("多线程下载中断：" + error.Message, error);
            }
            // A mismatch means some range came up short without throwing, so the part file is
            // discarded.
            if (done != total)
            {
                try { File.Delete(part); } catch { }
                throw new IOException("下载不完整 " + done + " / " + total);
            }
            if (progress != null) progress(total, total);
            // MD5 is enforced only when the reference ETag is a bare or quoted 32-character value;
            // otherwise only the size and MZ tests apply.
            if (!IsInstallerFile(part) || !Md5Matches(part, sources[0].Etag))
            {
                try { File.Delete(part); } catch { }
                throw new IOException("下载文件校验失败");
            }
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(part, dest);
        }

        /// <summary>
        /// Fetches one inclusive byte range with up to 4 attempts, rotating sources by chunk index
        /// plus attempt: with 2 sources, chunk 3 tries source 1, then 0, 1, 0. After failed
        /// attempts it sleeps 400, 800, 1200 then 1600 ms, and after the fourth it throws with the
        /// last error.
        /// </summary>
        static void DownloadChunk(List<WebSource> sources, string part, long start, long end,
            ref long done, long total, Action<long, long> progress, ref long lastReport)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                WebSource src = sources[(int)(((start / DownloadChunkBytes) + attempt) % sources.Count)];
                long written = 0;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(src.Url);
                    req.Method = "GET";
                    req.AddRange(start, end);
                    req.Timeout = 20000;
                    req.ReadWriteTimeout = 45000;
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) CDRQuickAppSetup/" + SetupApp.Version;
                    req.KeepAlive = false;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var stream = resp.GetResponseStream())
                    using (var fs = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 81920))
                    {
                        // Seeking to start makes a retry overwrite any bytes a failed attempt left
                        // in this range.
                        fs.Position = start;
                        var buf = new byte[81920];
                        long need = end - start + 1;
                        while (need > 0)
                        {
                            // Reads no more than the range still needs, so extra bytes from the
                            // server cannot spill into the next chunk.
                            int n = stream.Read(buf, 0, (int)Math.Min(buf.Length, need));
                            // A stream that ends early leaves need above zero, which the check
                            // after the loop turns into a failed attempt.
                            if (n <= 0) break;
                            fs.Write(buf, 0, n);
                            written += n;
                            need -= n;
                            // The shared count is updated atomically per buffer; progress fires
                            // when more than 150 ms have passed since the last report or when the
                            // count reaches the total.
                            long now = Interlocked.Add(ref done, n);
                            long t = Environment.TickCount;
                            if (progress != null && (t - lastReport > 150 || now >= total))
                            {
                                lastReport = t;
                                progress(now, total);
                            }
                        }
                        fs.Flush();
                        if (need != 0) throw new IOException("分块缺 " + need + " 字节");
                    }
                    return;
                }
                catch (Exception e)
                {
                    // Takes this attempt's bytes back out of the shared count so a retry does not
                    // count the range twice.
                    if (written > 0) Interlocked.Add(ref done, -written);
                    last = e;
                    SetupLog.Write("WEBVIEW2 chunk " + start + " #" + (attempt + 1) + " fail: " + e.Message);
                    Thread.Sleep(400 * (attempt + 1));
                }
            }
            throw new IOException("分块下载失败 [" + start + " - " + end + "]", last);
        }

        /// <summary>
        /// Streams the whole URL without ranges into dest.part and requires only the size and MZ
        /// test before replacing dest; there is no MD5 check. Any failure deletes the part file and
        /// rethrows the original exception.
        /// </summary>
        static void SingleDownload(string url, string dest, Action<long, long> progress)
        {
            string tmp = dest + ".part";
            if (File.Exists(tmp)) File.Delete(tmp);
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 25000;
                req.ReadWriteTimeout = 45000;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) CDRQuickAppSetup/" + SetupApp.Version;
                req.KeepAlive = false;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    // With no positive length from the server the fixed approximate size becomes
                    // the total, so the reported read count can exceed it.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : SetupApp.WebView2ApproxBytes;
                    var buf = new byte[81920];
                    long read = 0;
                    long lastReport = Environment.TickCount;
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        read += n;
                        long now = Environment.TickCount;
                        if (progress != null && (now - lastReport > 150 || read >= total))
                        {
                            lastReport = now;
                            progress(read, total);
                        }
                    }
                    fs.Flush();
                }
                if (!IsInstallerFile(tmp)) throw new IOException("下载文件校验失败");
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Treats the ETag as an MD5 digest: surrounding whitespace and quotes are stripped and the
        /// rest is compared case-insensitively with the file's hex hash. A missing ETag, or one of
        /// any other length such as a weak W/ tag, is accepted without hashing; a read error gives
        /// false.
        /// </summary>
        static bool Md5Matches(string path, string etag)
        {
            try
            {
                if (string.IsNullOrEmpty(etag)) return true;
                string hex = etag.Trim().Trim('"');
                if (hex.Length != 32) return true;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                using (var fs = File.OpenRead(path))
                {
                    string hash = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
                    return string.Equals(hash, hex, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                SetupLog.Write("WEBVIEW2 md5 fail: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts only files of at least 52,428,800 bytes (50 MiB) whose first two bytes are the
        /// MZ executable signature; a missing or unreadable file gives false.
        /// </summary>
        static bool IsInstallerFile(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (fi.Length < 50L * 1024 * 1024) return false;
                using (var fs = File.OpenRead(path))
                {
                    int b0 = fs.ReadByte();
                    int b1 = fs.ReadByte();
                    return b0 == 0x4D && b1 == 0x5A; // MZ
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the installer with /silent /install and no window, waiting at most 10 minutes; a
        /// launch failure is logged but not fatal. It then polls WebView2Version once a second for
        /// up to 60 seconds and returns true as soon as a runtime is detected, so it also succeeds
        /// when the runtime was already present.
        /// </summary>
        public static bool InstallWebView2(string exePath, Action<string> log)
        {
            SetupLog.Write("WEBVIEW2 install " + exePath);
            var psi = new ProcessStartInfo(exePath, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exePath)
            };
            try
            {
                // Process.Start can return null, and then detection starts without waiting.
                using (var p = Process.Start(psi))
                    if (p != null) p.WaitForExit(600000);
            }
            catch (Exception e)
            {
                if (log != null) log("WebView2 安装进程启动失败：" + e.Message);
                SetupLog.Write("WEBVIEW2 install err " + e.Message);
            }
            for (int i = 0; i < 60; i++)
            {
                if (WebView2Version() != null)
                {
                    SetupLog.Write("WEBVIEW2 installed " + WebView2Version());
                    return true;
                }
                Thread.Sleep(1000);
            }
            if (log != null) log("WebView2 安装后仍未检测到运行时，请重启系统后再试。");
            return false;
        }

        /// <summary>
        /// Lies in the same temp\CDRQuickApp folder as the log; when passed as dest, a file left by
        /// an earlier run is what DownloadWebView2's reuse check examines.
        /// </summary>
        public static string DownloadCachePath()
        {
            return Path.Combine(Path.GetTempPath(), "CDRQuickApp",
                "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
        }
    }

    /// <summary>
    /// Reads a zip stored in this assembly as a manifest resource.
    /// </summary>
    public static class Payload
    {
        const string ResourceName = "CDRQuickApp.Setup.payload.zip";

        /// <summary>
        /// The caller owns and disposes the returned stream; a missing resource throws
        /// InvalidOperationException instead of returning null.
        /// </summary>
        public static System.IO.Stream Open()
        {
            Stream s = typeof(Payload).Assembly.GetManifestResourceStream(ResourceName);
            if (s == null)
                throw new InvalidOperationException("安装包内嵌资源缺失：" + ResourceName);
            return s;
        }

        public static List<string> Extract(string prefix, string targetDir,
            Func<string, string, string> transform)
        {
            return Extract(prefix, targetDir, transform, null);
        }

        /// <summary>
        /// Makes two passes: the first collects matching file entries so the total is known, the
        /// second writes each one and reports (done, total). For prefix addon/, the entry
        /// addon\sub\a.xml becomes sub/a.xml and is written to targetDir\sub\a.xml, overwriting an
        /// existing file. Returns the written paths in order.
        /// </summary>
        public static List<string> Extract(string prefix, string targetDir,
            Func<string, string, string> transform, Action<int, int> progress)
        {
            var written = new List<string>();
            using (var stream = Open())
            using (var zip = new System.IO.Compression.ZipArchive(stream,
                System.IO.Compression.ZipArchiveMode.Read))
            {
                var entries = new List<System.IO.Compression.ZipArchiveEntry>();
                foreach (var entry in zip.Entries)
                {
                    // Backslashes become forward slashes before the case-insensitive prefix test,
                    // so entries stored with either separator match.
                    string full = entry.FullName.Replace('\\', '/');
                    if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // Directory entries and an entry equal to the prefix itself are skipped;
                    // folders are created from the file paths instead.
                    if (full.EndsWith("/")) continue;
                    string rel = full.Substring(prefix.Length).TrimStart('/');
                    if (rel.Length == 0) continue;
                    entries.Add(entry);
                }
                int n = 0;
                foreach (var entry in entries)
                {
                    string full = entry.FullName.Replace('\\', '/');
                    string rel = full.Substring(prefix.Length).TrimStart('/');
                    string dest = System.IO.Path.Combine(targetDir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                    // Binary files, and every file when transform is null, are copied byte for
                    // byte; text files are read as UTF-8, passed to transform with their relative
                    // path, and written back as UTF-8 without a byte order mark.
                    if (transform == null || !IsText(rel))
                    {
                        using (var es = entry.Open())
                        using (var fs = System.IO.File.Create(dest))
                            es.CopyTo(fs);
                    }
                    else
                    {
                        using (var es = entry.Open())
                        using (var sr = new System.IO.StreamReader(es, System.Text.Encoding.UTF8))
                            System.IO.File.WriteAllText(dest, transform(rel, sr.ReadToEnd()),
                                new System.Text.UTF8Encoding(false));
                    }
                    written.Add(dest);
                    n++;
                    if (progress != null) progress(n, entries.Count);
                }
            }
            return written;
        }

        /// <summary>
        /// Matches the end of the relative path case-insensitively; only these extensions are ever
        /// passed to transform.
        /// </summary>
        static bool IsText(string rel)
        {
            string[] ext = { ".xslt", ".xml", ".addon", ".txt", ".config", ".ini" };
            return ext.Any(e => rel.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }
    }
}
