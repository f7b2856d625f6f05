/*
 * Starts a single-instance WPF desktop shell that shows a web app in a WebView2 window. All
 * on-disk state sits under DataRoot, which is resolved once at type load; LogPath is derived from
 * it, so the order of the static fields matters. Main either runs the fresh-reset helper mode or
 * takes the instance mutex, sets up the WebView2 loader, queues a weekly cleanup and runs the
 * window. StartFreshReset relaunches the exe with a reset argument and its own process id. That
 * child waits for the parent to exit, deletes profile, log and temp data, and starts the app
 * again.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CDRQuickApp
{
    public static class AppShell
    {
        /// <summary>
        /// Default page. It is replaced only by a well-formed absolute URI passed as the first
        /// argument.
        /// </summary>
        public const string StartUrl = "https://app.gardedor.com/app/";
        public const string AppTitle = "CDR快应用";

        // 数据根目录（可环境变量覆盖，绿色便携启动脚本就靠这个）
        static string ResolveDataRoot()
        {
            // An environment variable that is set but empty or whitespace counts as unset and
            // falls back to the per-user local app data folder.
            string d = Environment.GetEnvironmentVariable("CDRQUICKAPP_DATA_DIR");
            if (string.IsNullOrWhiteSpace(d))
                d = System.IO.Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "CDRQuickApp");
            // GetFullPath turns a relative override into an absolute path. Any failure is
            // swallowed so type initialization cannot throw, which leaves the untrimmed value in
            // place.
            try { d = System.IO.Path.GetFullPath(d.Trim()); System.IO.Directory.CreateDirectory(d); } catch { }
            return d;
        }
        /// <summary>
        /// Static initializers run in textual order, so DataRoot exists before LogPath and
        /// InstanceName read it.
        /// </summary>
        public static readonly string DataRoot = ResolveDataRoot();

        static readonly object _logLock = new object();

        static string ResolveLogPath()
        {
            // Appending an empty string creates the file if it is missing and proves it is
            // writable. On failure LogPath is null, and every later file write in Log fails
            // silently.
            try { string p = System.IO.Path.Combine(DataRoot, "CDRQuickApp.log");
                  System.IO.File.AppendAllText(p, ""); return p; } catch { return null; }
        }
        public static readonly string LogPath = ResolveLogPath();
        /// <summary>
        /// -1 means the size has not been read yet. The first Log call loads it from the existing
        /// file, so rotation counts bytes left over from earlier runs.
        /// </summary>
        static long _logBytes = -1;
        /// <summary>
        /// The same 20 MB cap is used by Housekeeping for the other log file.
        /// </summary>
        const long LogMaxBytes = 20 * 1024 * 1024; // 20MB 滚一次（.1）

        public static string InstalledVersion()
        {
            // 读卸载注册表 DisplayVersion；读不到只能返空。
            try {
                // Only the current-user hive is read. A missing key, a non-string value or an
                // empty value all give "".
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CDRQuickApp")) {
                    if (k != null) { string v = k.GetValue("DisplayVersion") as string;
                                     if (!string.IsNullOrEmpty(v)) return v; } }
            } catch { }
            return "";
        }
        const string FreshResetArg = "--fresh-reset";
        static System.Threading.Mutex _mutex;
        // 单实例互斥名：绿色便携模式按数据目录哈希分（不同 ENV 不同实例即并存）；
        // 正常安装 = 单实例。
        static string InstanceName
        {
            get
            {
                // Without the override every launch shares one mutex name. With it, the name gets
                // the 32-hex-character MD5 of the full DataRoot, so copies with different data
                // folders run side by side while two launches on the same folder still block each
                // other.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CDRQUICKAPP_DATA_DIR")))
                    return InstanceMutex;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return InstanceMutex + "." + BitConverter.ToString(md5.ComputeHash(
                        System.Text.Encoding.UTF8.GetBytes(DataRoot))).Replace("-", "");
            }
        }
        const string InstanceMutex = "CDRQuickApp.Desktop.SingleInstance";

        [STAThread]
        public static void Main(string[] args)
        {
            int resetParentId;
            // The helper mode needs exactly two arguments and is checked before the mutex. The
            // helper therefore never holds the mutex, and the app it relaunches can take it.
            if (args.Length == 2 && args[0] == FreshResetArg
                    && int.TryParse(args[1], out resetParentId))
            {
                RunFreshReset(resetParentId);
                return;
            }

            bool createdNew;
            // The mutex is created already owned and kept in a static field, so it stays
            // referenced for the life of the process.
            _mutex = new System.Threading.Mutex(true, InstanceName, out createdNew);
            if (!createdNew)
            {
                MessageBox.Show(AppTitle + " 已经在运行了。", AppTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // WebView2 加载器 DLL 从程序目录加载。
            string dir = System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The loader folder has to be set before any WebView2 environment is created. A
            // failure here is only logged.
            try { CoreWebView2Environment.SetLoaderDllFolderPath(dir); }
            catch (System.Exception e) { Log("LOADER ERR " + e.Message); }

            string url = StartUrl;
            // A lone non-URI argument is ignored, and the default page is used instead.
            if (args.Length > 0 && Uri.IsWellFormedUriString(args[0], UriKind.Absolute)) url = args[0];

            Log("START url=" + url + " dir=" + dir);

            // 空闲清理后台跑（非关键路径）
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Housekeeping());

            // Run blocks until the application shuts down.
            new Application().Run(new PortraitWindow(url));
        }

        static void RunFreshReset(int parentId)
        {
            try
            {
                // The helper waits for the requesting process to exit so that its locks on the
                // profile are released. If that id is already gone, GetProcessById throws and the
                // wait is skipped.
                using (System.Diagnostics.Process parent = System.Diagnostics.Process.GetProcessById(parentId))
                    parent.WaitForExit();
            }
            catch { }

            string profile = System.IO.Path.Combine(DataRoot, "WebView2", "CDRQuickApp");
            DeleteAfterRelease(profile);
            foreach (string file in new[] { "CDRQuickApp.log", "CDRQuickApp.log.1",
                "snap.pref", "last_cleanup.txt" })
                DeleteAfterRelease(System.IO.Path.Combine(DataRoot, file));

            try
            {
                // A missing or unreadable DataRoot only skips the UserData folders; the other
                // deletions still run.
                foreach (string dir in System.IO.Directory.GetDirectories(DataRoot, "UserData*"))
                    DeleteAfterRelease(dir);
            }
            catch { }
            DeleteAfterRelease(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snap.pref"));
            DeleteAfterRelease(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cdrappstore_drop"));
            DeleteAfterRelease(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CDRQuickApp"));

            try
            {
                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                // The app is started with no arguments, so it opens the default page and takes the
                // mutex normally.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        static void DeleteAfterRelease(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // There are up to 60 tries with a 250 ms sleep after each IOException, about 15
            // seconds for file locks to clear. Access denied or any other error gives up at once,
            // and a path that does not exist returns on the first pass.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                try
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    else if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true);
                    return;
                }
                catch (UnauthorizedAccessException) { return; }
                catch (System.IO.IOException) { System.Threading.Thread.Sleep(250); }
                catch { return; }
            }
        }

        /// <summary>日志：本地文件 + 诊断端点实时镜像。</summary>
        public static void Log(string message)
        {
            // The line is stamped with local time to the millisecond. The same text goes to the
            // file and to the mirror.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            try
            {
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(line + "\r\n");
                lock (_logLock)
                {
                    if (_logBytes < 0) { try { _logBytes = new System.IO.FileInfo(LogPath).Length; } catch { _logBytes = 0; } }
                    // Rotation example: 20,971,500 bytes counted plus a 100-byte line exceeds
                    // 20,971,520. The file is then copied over any existing .1 file, truncated,
                    // and the counter is reset, so one backup is kept.
                    if (_logBytes + payload.Length > LogMaxBytes)
                    {
                        try { if (System.IO.File.Exists(LogPath)) System.IO.File.Copy(LogPath, LogPath + ".1", true); } catch { }
                        // FileMode.Create truncates the file. FileShare.ReadWrite lets other
                        // readers keep the log open.
                        try { using (var f = new System.IO.FileStream(LogPath,
                                  System.IO.FileMode.Create, System.IO.FileAccess.Write,
                                  System.IO.FileShare.ReadWrite)) { } } catch { }
                        _logBytes = 0;
                    }
                    // The counter grows only after a successful write, so failed writes do not
                    // bring rotation forward.
                    try { using (var fs = new System.IO.FileStream(LogPath,
                              System.IO.FileMode.Append, System.IO.FileAccess.Write,
                              System.IO.FileShare.ReadWrite))
                                { fs.Write(payload, 0, payload.Length); } _logBytes += payload.Length; }
                    catch { }
                }
            }
            catch { }
            // 镜像 POST（完全异步，端点不可达静默失败；只在环境变量 CDRQUICKAPP_LOG_URL 指定端点时发送）
            try
            {
                string url = Environment.GetEnvironmentVariable("CDRQUICKAPP_LOG_URL");
                // The variable is read on every call, so mirroring can be switched on or off while
                // the app runs.
                if (string.IsNullOrEmpty(url)) return;
                byte[] body = System.Text.Encoding.UTF8.GetBytes(line);
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "text/plain; charset=utf-8";
                // The request is built on the calling thread but sent on the thread pool with a
                // 1.5 s timeout. Callers never block, and send errors are swallowed.
                req.ContentLength = body.Length; req.Timeout = 1500;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                    try { using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                          using (req.GetResponse()) { } }
                    catch { } });
            }
            catch { }
        }

        static void Housekeeping()
        {
            try
            {
                string root = DataRoot;
                string stamp = System.IO.Path.Combine(root, "last_cleanup.txt");
                try
                {
                    if (System.IO.File.Exists(stamp))
                    {
                        // A stamp younger than 7 days stops the whole pass. The stamp is rewritten
                        // at the end even when steps were skipped, so skipped work waits a week.
                        TimeSpan age = DateTime.Now - System.IO.File.GetLastWriteTime(stamp);
                        if (age.TotalDays < 7) return;
                    }
                }
                catch { }

                // 互斥：WebView2 / CorelDRW 在跑就跳过，下次再清
                bool wv = false, cdr = false;
                // Process names are matched system-wide, so any WebView2 host, not just this
                // app's, blocks the profile cleanup.
                try { wv = System.Diagnostics.Process.GetProcessesByName("msedgewebview2").Length > 0; } catch { }
                try { cdr = System.Diagnostics.Process.GetProcessesByName("CorelDRW").Length > 0; } catch { }

                long freed = 0;
                if (!wv)
                {
                    // 清 Cache 类（IndexedDB/LocalStorage/Cookies 这些是登录态，绝不碰）
                    foreach (string profile in new[] { "CDRQuickApp", "Docker" })
                    {
                        // The Docker profile is also left alone while the second watched process
                        // runs.
                        if (profile == "Docker" && cdr) continue;
                        string def = System.IO.Path.Combine(root, "WebView2", profile, "EBWebView", "Default");
                        foreach (string sub in CacheSubdirs)
                        {
                            string dir = System.IO.Path.Combine(def, sub);
                            if (!System.IO.Directory.Exists(dir)) continue;
                            long sz = DirSize(dir);
                            // The size is measured before deletion and added to freed only if the
                            // delete succeeds.
                            try { System.IO.Directory.Delete(dir, true); freed += sz; } catch { }
                        }
                    }
                    try
                    {
                        foreach (string ud in System.IO.Directory.GetDirectories(root, "UserData*"))
                        {
                            try
                            {
                                TimeSpan a = DateTime.Now - System.IO.Directory.GetLastWriteTime(ud);
                                // UserData folders whose own last-write time is under 30 days old
                                // are kept.
                                if (a.TotalDays < 30) continue;
                                long sz = DirSize(ud);
                                System.IO.Directory.Delete(ud, true); freed += sz;
                                // Integer division means folders under 1 MB are logged as 0MB.
                                Log("CLEAN orphan " + System.IO.Path.GetFileName(ud) + " " + (sz/1048576) + "MB");
                            } catch { }
                        }
                    }
                    catch { }
                }

                // drop 临时目录（>24h）
                try
                {
                    string drop = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cdrappstore_drop");
                    if (System.IO.Directory.Exists(drop))
                        foreach (string f in System.IO.Directory.GetFiles(drop))
                            try { TimeSpan a = DateTime.Now - System.IO.File.GetLastWriteTime(f);
                                  // Only top-level files older than 24 hours are removed;
                                  // subfolders are left alone.
                                  if (a.TotalHours > 24) System.IO.File.Delete(f); } catch { }
                } catch { }

                // rentelor.log 超限删除（CorelDRW 在跑时跳过）
                if (!cdr)
                {
                    try { string b = System.IO.Path.Combine(root, "rentelor.log");
                          // This log is deleted outright once it passes the cap, not rotated.
                          var fi = new System.IO.FileInfo(b); if (fi.Exists && fi.Length > LogMaxBytes)
                              fi.Delete();
                    } catch { }
                }

                try { System.IO.File.WriteAllText(stamp,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { }
                Log("CLEAN done freed=" + (freed/1048576) + "MB wv=" + wv + " cdr=" + cdr);
            }
            catch (Exception e) { Log("CLEAN ERR " + e.Message); }
        }

        // EBWebView/Default 下可清的缓存子目录（绝不涉及 cookies/IndexedDB/LocalStorage）
        static readonly string[] CacheSubdirs = { "Cache", "Code Cache", "GPUCache",
                                                  "DawnGraphiteCache", "DawnWebGPUCache",
                                                  "GrShaderCache", "ShaderCache" };

        static long DirSize(string dir)
        {
            long n = 0;
            // Unreadable files or folders count as zero instead of aborting the sum.
            try { foreach (string f in System.IO.Directory.GetFiles(dir))
                      try { n += new System.IO.FileInfo(f).Length; } catch { }
                  foreach (string d in System.IO.Directory.GetDirectories(dir)) n += DirSize(d);
            } catch { }
            return n;
        }

        public static bool StartFreshReset()
        {
            try
            {
                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                // The current process id is passed so the child can wait for this process to exit
                // before deleting anything. A false return means the child never started and
                // nothing will be reset.
                var startInfo = new System.Diagnostics.ProcessStartInfo(exe,
                    FreshResetArg + " " + System.Diagnostics.Process.GetCurrentProcess().Id) {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                System.Diagnostics.Process.Start(startInfo);
                return true;
            }
            catch (Exception e) { Log("RESET START ERR " + e.Message); return false; }
        }
    }
}
