/*
 * Resets embedded browser sessions from a WPF panel that starts its work each time it becomes
 * visible. A guarded trigger posts one async run. That run walks the visual trees of this
 * process's windows to find every WebView2, clears each one's profile data on its own dispatcher,
 * and sends it to a login path. It then deletes cached files on disk and asks the host framework
 * to swap this docker for the main one. `_running` and `_lastRun` keep overlapping triggers from
 * starting a second run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QuickAppClean
{
    // 清理屏：清除 WebView2 缓存与原生缓存，将 WebView2 导航到登录页，然后切回主面板。
    public class CleanerHost : UserControl
    {
        /// <summary>
        /// Docker IDs that HideSelfAndShowPanel passes to the host framework: this panel is hidden
        /// and the main one is shown.
        /// </summary>
        const string MainDockerGuid = "9b8362e1-0185-44f1-80b2-0f002c227ded";
        const string CleanDockerGuid = "c1c4b1d9-8783-476f-a1bd-ef6524b303a7";
        /// <summary>
        /// Fallback destination, used only when a view's current Source is missing or is not http
        /// or https.
        /// </summary>
        const string StartUrl = "https://app.quickhost.example/app/login";
        const string LogPath = @"C:\ProgramData\AdvertDocker.log";

        /// <summary>
        /// Host application object, reached only through late binding. It is null when the
        /// parameterless constructor was used, and then no docker switch happens.
        /// </summary>
        readonly object _app;
        readonly TextBlock _status;
        /// <summary>
        /// True from the moment a run is scheduled until RunAsync finishes. OnShown ignores
        /// triggers while it is set.
        /// </summary>
        bool _running;
        DateTime _lastRun = DateTime.MinValue;
        /// <summary>
        /// Static lock, so log writes from every instance and thread in this process are
        /// serialized.
        /// </summary>
        static readonly object _logLock = new object();

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lp);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr lp);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        public CleanerHost() : this(null) { }

        public CleanerHost(object app)
        {
            _app = app;
            _status = new TextBlock
            {
                Text = "正在清理 CDR快应用 数据…",
                FontSize = 14,
                Foreground = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var g = new Grid();
            g.Background = Brushes.White;
            g.Children.Add(_status);
            this.Content = g;
            // Both Loaded and IsVisibleChanged call OnShown, because the panel may be created
            // visible or shown later. OnShown's guards absorb the double trigger.
            this.Loaded += (s, e) => OnShown();
            this.IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) OnShown(); };
        }

        void OnShown()
        {
            if (!this.IsVisible || _running) return;
            // Debounce: a second trigger within 1.5 s of the last start is dropped. For example,
            // Loaded at 0 s and a visibility change at 0.3 s give a single run.
            if ((DateTime.Now - _lastRun).TotalSeconds < 1.5) return;
            _running = true;
            _lastRun = DateTime.Now;
            try { _status.Text = "正在清理 CDR快应用 数据…"; } catch { }
            // Posted at ApplicationIdle so the status text can render before the scan starts.
            this.Dispatcher.BeginInvoke(new Action(RunAsync),
                DispatcherPriority.ApplicationIdle, null);
        }

        async void RunAsync()
        {
            Log("CLEAN BEGIN docker=" + CleanDockerGuid);
            int scanned = 0, wv2 = 0, cleared = 0;
            try
            {
                // 1) 扫描所有 WebView2 并清理
                var found = new List<WebView2>();
                // Only HWNDs that belong to a WPF HwndSource yield a root visual. Other handles
                // are counted in `scanned` but skipped.
                var handles = ProcessWindows();
                foreach (var h in handles)
                {
                    scanned++;
                    HwndSource src = null;
                    try { src = HwndSource.FromHwnd(h); } catch { }
                    if (src == null || src.RootVisual == null) continue;
                    try { Walk(src.RootVisual, found); }
                    catch (Exception e) { Log("CLEAN WALK ERR " + e.Message); }
                }
                wv2 = found.Count;
                Log("CLEAN SCAN hwnds=" + scanned + " wv2=" + wv2);
                var tasks = new List<Task<bool>>();
                foreach (var wv in found)
                    tasks.Add(CleanOne(wv));
                if (tasks.Count > 0)
                {
                    // Every view is cleaned concurrently, but the wait is capped at 15 s. WhenAny
                    // returns the task that finished first, so if that is not `all`, the delay
                    // won.
                    Task all = Task.WhenAll(tasks);
                    var first = Task.WhenAny(all, Task.Delay(15000));
                    await first;
                    if (first.Result != all) Log("CLEAN TIMEOUT waiting webview2 clear");
                    foreach (var t in tasks)
                    {
                        // Only tasks that already completed with true are counted. Views still
                        // pending after a timeout do not add to `cleared`.
                        try { if (t.IsCompleted && !t.IsFaulted && t.Result) cleared++; }
                        catch { }
                    }
                }
            }
            catch (Exception e)
            {
                Log("CLEAN SCAN ERR " + e);
            }

            // 2) 兜底：未找到任何 WebView2 时，直接删除绑定文档目录
            if (wv2 == 0)
            {
                try
                {
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string userDataDir = Path.Combine(localAppData, "CDRQuickApp", "WebView2", "Docker");
                    RemoveDir(userDataDir);
                    Log("CLEAN DISK udf removed " + userDataDir);
                }
                catch (Exception e) { Log("CLEAN DISK UDF ERR " + e.Message); }
            }
            // 3) 删除原生 wx 文件缓存
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string wxDir = Path.Combine(appData, "CDRQuickApp");
                foreach (var f in new[] { Path.Combine(wxDir, "wxfiles.json"), Path.Combine(wxDir, "wxhash.txt") })
                {
                    try { if (File.Exists(f)) File.Delete(f); } catch { }
                }
                // Native cache removal runs whether or not any WebView2 was found.
                RemoveDir(Path.Combine(wxDir, "wxthumbs"));
                Log("CLEAN DISK wx-cache removed " + wxDir);
            }
            catch (Exception e) { Log("CLEAN DISK WX ERR " + e.Message); }

            Log("CLEAN DONE cleared=" + cleared);
            try { _status.Text = "清理完成，请重新登录"; } catch { }
            await Task.Delay(500);
            HideSelfAndShowPanel();
            // Reset only after the panel switch, so a visibility change caused by the switch
            // cannot start another run.
            _running = false;
        }

        // 清理单个 WebView2：清缓存后导航到 /app/login
        static async Task<bool> CleanOne(WebView2 wv)
        {
            // The TaskCompletionSource connects the fire-and-forget dispatcher work to an
            // awaitable result. If the queued action never runs, the task stays pending and only
            // RunAsync's 15 s cap ends the wait.
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                wv.Dispatcher.BeginInvoke(new Action(() => RunOnView(wv, tcs)));
            }
            catch (Exception e) { Log("CLEAN DISPATCH ERR " + e.Message); tcs.TrySetResult(false); }
            return await tcs.Task;
        }

        /// <summary>
        /// `async void` because it runs as a dispatcher Action. Every path, including exceptions,
        /// sets the result, so CleanOne's await can finish.
        /// </summary>
        static async void RunOnView(WebView2 wv, TaskCompletionSource<bool> tcs)
        {
            try
            {
                CoreWebView2 c = null;
                try { c = wv.CoreWebView2; } catch { }
                // CoreWebView2 is null until the control's core has been initialized. Such a view
                // reports false and is left untouched.
                if (c == null) { Log("CLEAN WV2 NOT READY"); tcs.TrySetResult(false); return; }
                await c.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
                Log("CLEAN WV2 CLEARED");
                string dest = StartUrl;
                try
                {
                    Uri cur = wv.Source;
                    if (cur != null && (cur.Scheme == "http" || cur.Scheme == "https"))
                        dest = cur.GetLeftPart(UriPartial.Authority) + "/app/login";
                }
                catch { }
                try { wv.Source = new Uri(dest); Log("CLEAN WV2 NAV " + dest); }
                catch (Exception e) { Log("CLEAN NAV ERR " + e.Message); }
                // True means the profile data was cleared. A failed navigation is logged but does
                // not change the result.
                tcs.TrySetResult(true);
            }
            catch (Exception e)
            {
                Log("CLEAN WV2 ERR " + e);
                tcs.TrySetResult(false);
            }
        }

        // 隐藏自身 → 显示主面板
        void HideSelfAndShowPanel()
        {
            if (_app == null) { Log("CLEAN NO APP"); _status.Text = "清理完成，请重新登录"; return; }
            try
            {
                // Late-bound call through `dynamic`: any member missing on the host object throws
                // and is handled by the outer catch. A failure to show the main panel is caught
                // separately, so the hide still counts as done.
                dynamic fw = ((dynamic)_app).FrameWork;
                fw.HideDocker(CleanDockerGuid);
                Log("CLEAN HIDE SELF OK");
                try { fw.ShowDocker(MainDockerGuid); Log("CLEAN SHOW PANEL OK"); }
                catch (Exception e) { Log("CLEAN SHOW PANEL ERR " + e.Message); }
            }
            catch (Exception e)
            {
                Log("CLEAN UI ERR " + e);
                try { _status.Text = "清理完成，请重新登录"; } catch { }
            }
        }

        // ---- 查找所有 WebView2 ----
        static void Walk(DependencyObject d, List<WebView2> found)
        {
            var wv = d as WebView2;
            // Contains keeps each control once, even if it is reached from more than one window
            // handle.
            if (wv != null && !found.Contains(wv)) found.Add(wv);
            int count = 0;
            // Depth-first recursion over the whole visual tree. A node whose children cannot be
            // counted ends that branch.
            try { count = VisualTreeHelper.GetChildrenCount(d); } catch { return; }
            for (int i = 0; i < count; i++)
            {
                DependencyObject ch = null;
                try { ch = VisualTreeHelper.GetChild(d, i); } catch { }
                if (ch != null) Walk(ch, found);
            }
        }

        static List<IntPtr> ProcessWindows()
        {
            uint me = (uint)Process.GetCurrentProcess().Id;
            var result = new List<IntPtr>();
            // EnumWindows lists top-level windows. For each one owned by this process, the window
            // and its same-process child windows are added. Returning true keeps the enumeration
            // going.
            EnumWindows((h, l) =>
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                if (pid == me)
                {
                    result.Add(h);
                    EnumChildWindows(h, (c, l2) => { uint p2; GetWindowThreadProcessId(c, out p2); if (p2 == me) result.Add(c); return true; }, IntPtr.Zero);
                }
                return true;
            }, IntPtr.Zero);
            return result;
        }

        // ---- 磁盘清理 ----
        // 强制删除目录
        static void RemoveDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            // Fast path is a recursive delete. If it throws, the code falls back to removing items
            // one by one, skipping any that stay locked. Errors from listing the directory are not
            // caught here and reach the caller's handler.
            try { Directory.Delete(dir, true); return; }
            catch { }
            // 兜底：先逐个删文件，再按深度从深往浅删目录
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { File.Delete(f); } catch { }
            }
            var all = new List<string>(Directory.GetDirectories(dir, "*", SearchOption.AllDirectories));
            // Longest path first, so children are deleted before their parents: a\b\c goes before
            // a\b.
            all.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (var d in all)
            {
                try { Directory.Delete(d, true); } catch { }
            }
            try { Directory.Delete(dir, true); } catch { }
        }

        static void Log(string m)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + m + "\r\n";
            lock (_logLock)
            {
                try
                {
                    var fi = new FileInfo(LogPath);
                    // Rotation happens once the file passes 20 MB (20,971,520 bytes). The file is
                    // renamed to a `.1` backup, which replaces any earlier backup, so at most one
                    // backup is kept.
                    if (fi.Exists && fi.Length > 20 * 1024 * 1024)
                    {
                        try { string bak = fi.FullName + ".1"; if (File.Exists(bak)) File.Delete(bak); File.Move(fi.FullName, bak); }
                        catch { }
                    }
                    // All I/O errors are swallowed, so logging never throws into the callers.
                    File.AppendAllText(fi.FullName, line);
                }
                catch { }
            }
        }
    }
}
