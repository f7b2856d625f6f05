/*
 * Hosts a web app in a borderless WPF window that holds a WebView2, a drawn title bar, and bottom
 * corners rounded by a window region. Once the window is loaded, InitAsync creates the WebView2
 * environment and starts a loopback HTTP listener. It puts the listener's base URL into the
 * injected scripts, registers them and then navigates. After each navigation the window posts its
 * maximized state to the page and moves OLE drag-and-drop from every child window to
 * WindowDropTarget, which passes dropped files back through OnFilesDropped. Files that the page
 * uploads to the listener get sequential ids; a later cdrDrop message turns those ids into paths
 * held in _pending, and the next cdrDropReady delivers them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace CDRQuickApp
{
    // 桌面主窗口：竖版、无系统边框（自绘标题栏，底部两个圆角由窗口区域裁出），可见时贴在微信窗口旁边。
    public class PortraitWindow : Window
    {
        /// <summary>
        /// Given in device-independent units; ApplyRegion scales it to pixels, so at a scale of 1.5
        /// it becomes 15 pixels.
        /// </summary>
        const int Radius = 10; // 底部圆角半径，和 WindowEdgeScript 的 10px 一致

        readonly string _url;
        readonly WebView2 _web = new WebView2();
        readonly Grid _body = new Grid();
        readonly Border _frame;
        readonly WindowDropTarget _drop;
        /// <summary>
        /// Runs only while the window is visible; the IsVisibleChanged handler starts and stops it.
        /// </summary>
        readonly DispatcherTimer _follow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// The last rectangle the window was placed against, so FollowWechat only moves the window
        /// when that rectangle changes.
        /// </summary>
        WechatWin.RECT _wx;

        // 中转站：页面把文件 POST 到这里，拿回 id；id → 本地文件
        TcpListener _transit;
        /// <summary>
        /// Set by StartTransit, which must run before the scripts are built because this value is
        /// put into CdrDropScriptTemplate.
        /// </summary>
        string _transitBase;
        /// <summary>
        /// Incremented under the _transitFiles lock, so ids run "1", "2", … and never repeat within
        /// a run.
        /// </summary>
        int _transitSeq;
        /// <summary>
        /// Thread-pool requests in ServeTransit write to this map and OnWebMessage reads it on the
        /// UI thread, so both lock on the map itself.
        /// </summary>
        readonly Dictionary<string, string> _transitFiles = new Dictionary<string, string>();
        /// <summary>
        /// Holds a single batch: a newer cdrDrop replaces it, and cdrDropReady takes it and clears
        /// it.
        /// </summary>
        string[] _pending;

        /// <summary>
        /// Returns an HRESULT, where 0 means success; HookDrop logs any other value.
        /// </summary>
        [DllImport("ole32.dll")] static extern int RegisterDragDrop(IntPtr hwnd, IDropTarget target);
        [DllImport("ole32.dll")] static extern int RevokeDragDrop(IntPtr hwnd);
        /// <summary>
        /// Enumerates every descendant window, not just direct children, calling the callback once
        /// for each one.
        /// </summary>
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr l);
        /// <summary>
        /// After a successful call the system owns the region handle, which is why ApplyRegion does
        /// not delete it.
        /// </summary>
        [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr hwnd, IntPtr rgn, bool redraw);
        [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int l, int t, int r, int b);
        [DllImport("gdi32.dll")] static extern int CombineRgn(IntPtr dst, IntPtr a, IntPtr b, int mode);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
        delegate bool EnumProc(IntPtr h, IntPtr l);

        public PortraitWindow(string url)
        {
            _url = url;
            _drop = new WindowDropTarget(this);
            Title = AppShell.AppTitle;
            Width = 420; Height = 760;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;

            var bar = new DockPanel { Height = 32, Background = new SolidColorBrush(Color.FromRgb(0xf5, 0xf6, 0xf7)) };
            // Each button docks right in the order it is added, so from left to right the bar
            // shows 重置, —, ☐, ✕.
            foreach (Button b in new[] { Btn("✕", delegate { Close(); }), Btn("☐", delegate { ToggleMax(); }),
                                         Btn("—", delegate { WindowState = WindowState.Minimized; }),
                                         Btn("重置", delegate { FreshReset(); }) })
            {
                DockPanel.SetDock(b, Dock.Right);
                bar.Children.Add(b);
            }
            // Added last, so the DockPanel's last child fills the space that remains to the left
            // of the buttons.
            bar.Children.Add(new TextBlock { Text = AppShell.AppTitle, Margin = new Thickness(12, 0, 0, 0),
                                             VerticalAlignment = VerticalAlignment.Center });
            // DragMove needs the left button held down, and this handler only fires on a
            // left-button press.
            bar.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) ToggleMax(); else DragMove(); };
            // 页面补左右下三边，顶部这条由标题栏自己描
            _frame = new Border { Child = bar, BorderThickness = new Thickness(1, 1, 1, 0),
                                  BorderBrush = new SolidColorBrush(Color.FromRgb(0xd0, 0xd2, 0xd5)) };
            DockPanel.SetDock(_frame, Dock.Top);
            _body.Children.Add(_web);
            var root = new DockPanel();
            root.Children.Add(_frame);
            // Added after the docked frame, so the web view fills everything below the title bar.
            root.Children.Add(_body);
            Content = root;

            // The region is built in pixels for the current size, so it has to be rebuilt on every
            // resize.
            SizeChanged += (s, e) => ApplyRegion();
            StateChanged += (s, e) =>
            {
                // When maximized, both the border and the region clipping are removed; restoring
                // brings back the three-sided border and the rounded region.
                _frame.BorderThickness = WindowState == WindowState.Maximized ? new Thickness(0) : new Thickness(1, 1, 1, 0);
                ApplyRegion();
                PostWinState();
            };
            _follow.Tick += (s, e) => FollowWechat();
            // Calls FollowWechat right away so the window snaps into place without waiting 500 ms
            // for the first tick.
            IsVisibleChanged += (s, e) => { if (IsVisible) { _follow.Start(); FollowWechat(); } else _follow.Stop(); };
            Loaded += (s, e) => InitAsync();
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the accept
            // thread; any error here is ignored.
            Closed += (s, e) => { _follow.Stop(); try { _transit.Stop(); } catch { } };
        }

        /// <summary>
        /// Buttons are not focusable, so clicking them does not take keyboard focus away from the
        /// web view.
        /// </summary>
        static Button Btn(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, MinWidth = 40, Padding = new Thickness(8, 0, 8, 0), Focusable = false,
                                 Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            b.Click += click;
            return b;
        }

        void ToggleMax()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// Runs as async void from Loaded, so every failure is caught here and the web view is
        /// replaced by a read-only text box showing the error.
        /// </summary>
        async void InitAsync()
        {
            try
            {
                // WebView2 keeps cookies and cache in this user data folder, so login state
                // persists between runs.
                string userData = Path.Combine(AppShell.DataRoot, "WebView2", "CDRQuickApp");
                Directory.CreateDirectory(userData);
                // Passing null for the browser folder selects the installed WebView2 runtime.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);
                await _web.EnsureCoreWebView2Async(env);
                CoreWebView2 core = _web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.WebMessageReceived += OnWebMessage;
                // WebView2's child windows are only complete after navigation, so the drop hook
                // and the window-state message are redone after every navigation.
                core.NavigationCompleted += delegate { PostWinState(); HookDrop(); };
                StartTransit();

                // 全部在首次导航前登记，之后每个文档（含子框架）最早阶段都会执行
                foreach (string js in new[] { WebFixes.HostMarkerScript, WebFixes.WindowEdgeScript,
                    WebFixes.QrRedirectFixScript, WebFixes.HideDownloadPcScript,
                    WebFixes.CdrDropScriptTemplate.Replace("__TRANSIT_BASE__", _transitBase),
                    WebFixes.DropBridgeScript,
                    "window.__syritiaShellVersion='" + AppShell.InstalledVersion() + "';" })
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(js);

                _web.Source = new Uri(_url);
                AppShell.Log("OK url=" + _url + " userData=" + userData + " transit=" + _transitBase
                    + " engine=" + env.BrowserVersionString);
            }
            catch (Exception ex)
            {
                AppShell.Log("INIT ERR " + ex);
                _body.Children.Clear();
                _body.Children.Add(new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                                                 Text = AppShell.AppTitle + "初始化失败:\n" + ex.Message });
            }
        }

        // 页面脚本发来的消息：扫码登录几种只记日志；cdrDrop 是传到中转站的文件 id，
        // 先记下，等下一个就绪的文档（cdrDropReady）再交给它
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string raw;
                // TryGetWebMessageAsString throws when the page posted a non-string value; in that
                // case the raw JSON text is parsed instead.
                try { raw = e.TryGetWebMessageAsString(); } catch { raw = e.WebMessageAsJson; }
                // JavaScriptSerializer returns a Dictionary<string, object> for a JSON object; any
                // other JSON shape gives null and the message is ignored.
                var m = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
                if (m == null) return;
                switch (Str(m, "type"))
                {
                    case "qrUrl": AppShell.Log("QR URL " + Str(m, "url")); break;
                    case "qrPoll": AppShell.Log("QR POLL " + Str(m, "status")); break;
                    case "qrRedirectPatched": AppShell.Log("QR REDIRECT " + Str(m, "redirect")); break;
                    case "qrRedirectPatchError": AppShell.Log("QR REDIRECT ERR " + Str(m, "error")); break;
                    case "cdrDropReady":
                        AppShell.Log("DROP READY base=" + Str(m, "base"));
                        // Clearing _pending before handing the files over means a later
                        // cdrDropReady cannot deliver the same batch again.
                        string[] p = _pending;
                        _pending = null;
                        if (p != null) OnFilesDropped(p);
                        break;
                    case "cdrDrop":
                        object v;
                        // A JSON array arrives as object[]; if ids is missing or not an array it
                        // becomes null and is treated as empty.
                        var ids = m.TryGetValue("ids", out v) ? v as object[] : null;
                        var files = new List<string>();
                        lock (_transitFiles)
                            foreach (object id in ids ?? new object[0])
                            {
                                string f;
                                // An id is converted to a string before lookup, so a numeric 3
                                // matches key "3"; ids the listener never issued are skipped.
                                if (_transitFiles.TryGetValue(Convert.ToString(id), out f)) files.Add(f);
                            }
                        // An empty result becomes null, so the next cdrDropReady has nothing to
                        // deliver.
                        _pending = files.Count > 0 ? files.ToArray() : null;
                        AppShell.Log("DROP TRANSIT ids=" + (ids == null ? 0 : ids.Length) + " files=" + files.Count);
                        break;
                }
            }
            catch (Exception ex) { AppShell.Log("WXMSG ERR " + ex.Message); }
        }

        /// <summary>
        /// Returns "" for a key that is missing or null, so the switch and the log lines never
        /// receive null.
        /// </summary>
        static string Str(Dictionary<string, object> m, string key)
        {
            object v;
            return m.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Sends {"type":"winState","maximized":true|false}; does nothing before the CoreWebView2
        /// exists and ignores errors.
        /// </summary>
        void PostWinState()
        {
            try
            {
                if (_web.CoreWebView2 != null)
                    _web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"winState\",\"maximized\":"
                        + (WindowState == WindowState.Maximized ? "true" : "false") + "}");
            }
            catch { }
        }

        /// <summary>WindowDropTarget 调：拖入悬停时显示/隐藏页面上的提示层。</summary>
        public void SetDropOverlay(bool show, string text)
        {
            // Serialize produces a quoted, escaped JavaScript string literal; hiding the overlay,
            // or showing it with null text, passes "".
            try
            {
                if (_web.CoreWebView2 != null)
                    _web.CoreWebView2.ExecuteScriptAsync("window.__cdrqaDropOverlay&&window.__cdrqaDropOverlay("
                        + new JavaScriptSerializer().Serialize(show ? text ?? "" : "") + ")");
            }
            catch { }
        }

        /// <summary>把本地文件像浏览器拖放一样交给页面（文件句柄随 cdrFiles 消息，DropBridgeScript 派发 drop）。</summary>
        public void OnFilesDropped(string[] files)
        {
            // The hover overlay is hidden before the files are handed over.
            SetDropOverlay(false, null);
            try
            {
                CoreWebView2 core = _web.CoreWebView2;
                if (core == null) return;
                var handles = new List<object>();
                foreach (string f in files)
                    handles.Add(core.Environment.CreateWebFileSystemFileHandle(f, CoreWebView2FileSystemHandlePermission.ReadOnly));
                // The handles travel as additional objects alongside the message, not inside its
                // JSON.
                core.PostWebMessageAsJson("{\"type\":\"cdrFiles\"}", handles);
                AppShell.Log("DROP HANDED " + files.Length);
            }
            catch (Exception e) { AppShell.Log("DROP HAND ERR " + e.Message); }
        }

        // 微信拖出来的文件 WebView2 自己接不住：撤掉窗口里已登记的拖放目标（WebView2 的、WPF 的），
        // 整个窗口改由 WindowDropTarget 接。WebView2 的子窗口导航后才齐，所以每次导航完成都来一遍。
        void HookDrop()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Drop targets are revoked from every descendant window and then from the top-level
            // window, because RegisterDragDrop fails on a window that is already registered.
            EnumChildWindows(hwnd, delegate(IntPtr h, IntPtr l) { RevokeDragDrop(h); return true; }, IntPtr.Zero);
            RevokeDragDrop(hwnd);
            int hr = RegisterDragDrop(hwnd, _drop);
            // X8 prints a negative int as its 32-bit two's-complement value, so failure codes
            // appear as 0x8… .
            if (hr != 0) AppShell.Log("DROP HOOK ERR hr=0x" + hr.ToString("X8"));
        }

        // 窗口区域：底部两个圆角按同一个圆逐行生成；最大化时不裁
        void ApplyRegion()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            PresentationSource src = PresentationSource.FromVisual(this);
            // Before the window has a handle and a presentation source there is nothing to clip
            // yet.
            if (hwnd == IntPtr.Zero || src == null) return;
            // A null region removes clipping, so the maximized window keeps square corners.
            if (WindowState == WindowState.Maximized) { SetWindowRgn(hwnd, IntPtr.Zero, true); return; }
            double k = src.CompositionTarget.TransformToDevice.M11;
            // At scale 1.5 a 420×760 window gives w=630, h=1140 and r=15.
            int w = (int)Math.Round(ActualWidth * k), h = (int)Math.Round(ActualHeight * k), r = (int)Math.Round(Radius * k);
            // If the window is too small to hold both corners, the current region is left
            // unchanged.
            if (w <= 2 * r || h <= r) return;
            // The solid part runs from the top down to where the corner rows begin.
            IntPtr rgn = CreateRectRgn(0, 0, w, h - r);
            for (int y = 0; y < r; y++)
            {
                double dy = y + 0.5;
                // Each row is measured at its vertical centre. With r=15, row 0 has dy=0.5 and
                // inset 0; row 14 has dy=14.5, sqrt(14.75)≈3.84, so inset=round(11.16)=11.
                int inset = (int)Math.Round(r - Math.Sqrt(r * r - dy * dy));
                // Each row is one pixel high and spans from inset to w-inset, so both corners are
                // cut symmetrically.
                IntPtr row = CreateRectRgn(inset, h - r + y, w - inset, h - r + y + 1);
                CombineRgn(rgn, rgn, row, 2); // RGN_OR
                DeleteObject(row);
            }
            SetWindowRgn(hwnd, rgn, true); // 区域归系统，不再删
        }

        // 可见时贴在微信窗口右侧（右边放不下就放左侧），高度和微信一致；微信动了才跟
        void FollowWechat()
        {
            WechatWin.RECT rc;
            // Only a normal window follows; maximized or minimized windows stay put, as they do
            // when no rectangle is found.
            if (WindowState != WindowState.Normal || !WechatWin.TryGetRect(out rc)) return;
            // An unchanged rectangle means no move, so the user can drag this window freely until
            // the tracked window moves.
            if (rc.left == _wx.left && rc.top == _wx.top && rc.right == _wx.right && rc.bottom == _wx.bottom) return;
            PresentationSource src = PresentationSource.FromVisual(this);
            if (src == null) return;
            // Saved only after the presentation-source check, so a call made without a source will
            // try again on the next tick.
            _wx = rc;
            Matrix m = src.CompositionTarget.TransformFromDevice;
            // TransformFromDevice.M11 is 1/scale, so dividing turns DIPs into pixels: at scale
            // 1.5, 420 becomes 630.
            double w = ActualWidth / m.M11; // 像素
            Drawing.Rectangle area = Forms.Screen.FromRectangle(
                Drawing.Rectangle.FromLTRB(rc.left, rc.top, rc.right, rc.bottom)).WorkingArea;
            // With a working area whose right edge is at 1920 and w=630: rc.right=1200 places the
            // window at x=1200, while rc.right=1500 would reach 2130, so it goes to rc.left-630.
            double x = rc.right + w <= area.Right ? rc.right : rc.left - w;
            // Pixel coordinates are multiplied by 1/scale to get WPF units.
            Left = x * m.M11;
            Top = rc.top * m.M22;
            Height = (rc.bottom - rc.top) * m.M22;
        }

        // 重置：确认后起 --fresh-reset 子进程（等本进程退出再清登录状态和缓存、重开），本窗口关掉
        void FreshReset()
        {
            if (MessageBox.Show(this, "清除登录状态和缓存，然后重新打开" + AppShell.AppTitle + "？", AppShell.AppTitle,
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            AppShell.Log("RESET by user");
            // The window only closes if the reset process actually started; otherwise it stays
            // open.
            if (AppShell.StartFreshReset()) Close();
        }

        // 中转站：本机 127.0.0.1 随机端口。POST /api/drop?name=… 的正文存进 %TEMP%\cdrappstore_drop，
        // 回 {"data":{"id":…}}；OPTIONS 只回跨域头（页面是别的源）。
        void StartTransit()
        {
            // Port 0 lets the operating system pick a free port on the loopback address.
            _transit = new TcpListener(IPAddress.Loopback, 0);
            _transit.Start();
            _transitBase = "http://127.0.0.1:" + ((IPEndPoint)_transit.LocalEndpoint).Port;
            // A background thread does not keep the process alive; each accepted connection is
            // served on the thread pool.
            new Thread(delegate()
            {
                while (true)
                {
                    TcpClient c;
                    try { c = _transit.AcceptTcpClient(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => ServeTransit(c));
                }
            }) { IsBackground = true }.Start();
        }

        void ServeTransit(TcpClient client)
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                try
                {
                    // The header is read one byte at a time so that no body bytes are consumed; it
                    // stops at 16384 characters.
                    var head = new StringBuilder();
                    int ch;
                    while (head.Length < 16384 && (ch = s.ReadByte()) >= 0)
                    {
                        head.Append((char)ch);
                        // A trailing "\n\r\n" marks the blank line that ends the headers.
                        if (head.Length > 3 && head[head.Length - 1] == '\n' && head[head.Length - 3] == '\n') break;
                    }
                    // For example, "POST /api/drop?name=a.cdr HTTP/1.1" gives req[0]="POST" and
                    // req[1]="/api/drop?name=a.cdr".
                    string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] req = lines[0].Split(' ');
                    long len = 0;
                    // 15 is the length of "Content-Length:"; a missing or unparsable value leaves
                    // len at 0, which produces an empty file.
                    foreach (string l in lines)
                        if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            long.TryParse(l.Substring(15).Trim(), out len);
                    string body = "", status = "200 OK";
                    if (req.Length > 1 && req[0] == "POST" && req[1].StartsWith("/api/drop?name="))
                    {
                        // Skips the 15 characters of "/api/drop?name=", keeps the text up to the
                        // first '&' and unescapes it: "a%20b.cdr&x=1" becomes "a b.cdr".
                        string name = Uri.UnescapeDataString(req[1].Substring(15).Split('&')[0]);
                        string dir = Path.Combine(Path.GetTempPath(), "cdrappstore_drop");
                        Directory.CreateDirectory(dir);
                        // Invalid file-name characters become "_", and the current time is
                        // prefixed, so "a:b.cdr" at 14:03:07 becomes "140307_a_b.cdr".
                        string dest = Path.Combine(dir, DateTime.Now.ToString("HHmmss_")
                            + string.Join("_", name.Split(Path.GetInvalidFileNameChars())));
                        using (FileStream f = File.Create(dest))
                        {
                            byte[] buf = new byte[81920];
                            // Reads exactly len bytes; if the connection closes early the method
                            // throws, the error is logged and no id is issued.
                            for (long left = len; left > 0; )
                            {
                                int n = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                if (n <= 0) throw new IOException("body cut at " + (len - left));
                                f.Write(buf, 0, n);
                                left -= n;
                            }
                        }
                        string id;
                        // An id is assigned only after the whole body has been written to disk.
                        lock (_transitFiles) { id = (++_transitSeq).ToString(); _transitFiles[id] = dest; }
                        body = "{\"code\":0,\"data\":{\"id\":\"" + id + "\"}}";
                        AppShell.Log("TRANSIT " + name + " " + len + "B id=" + id);
                    }
                    else if (req[0] != "OPTIONS") status = "404 Not Found";
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    // The CORS and private-network headers let a page from another origin post to
                    // this loopback address; Connection: close matches the single request served
                    // per connection.
                    byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status
                        + "\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: POST, OPTIONS"
                        + "\r\nAccess-Control-Allow-Headers: *\r\nAccess-Control-Allow-Private-Network: true"
                        + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + b.Length
                        + "\r\nConnection: close\r\n\r\n");
                    s.Write(h, 0, h.Length);
                    s.Write(b, 0, b.Length);
                }
                catch (Exception e) { AppShell.Log("TRANSIT ERR " + e.Message); }
            }
        }
    }
}
