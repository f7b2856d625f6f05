/*
 * Hosts a WebView2 browser inside a WPF user control and wires it to the host application through
 * web messages. Init runs in the constructor: it re-points two static events to the newest
 * instance, sets the loader folder and builds the visual tree, then queues InitAsync at idle
 * priority. InitAsync creates the environment, retries attaching the engine, registers five
 * document-created scripts and only then navigates. OnWebMessage routes page messages by substring
 * to AI-toggle, restart, updater, local-project and file handlers, each answering through a reply
 * delegate that posts back on the UI thread. Generated images arrive through PushAssetToPage and
 * wait in a static queue of six until a completed navigation flushes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace AdvertDocker
{
    public class Host : UserControl
    {
        /// <summary>
        /// Navigated to only after every document-created script is registered, so the login page
        /// already runs them.
        /// </summary>
        public const string StartUrl = "https://app.design-cloud.example/app/login";

        // 修复扫码登录：在每个文档最早阶段注入本脚本，拦截 /api/auth/qr-login/create 请求，
        // 把 redirect 从 ".../login" 改向 /app/login；并把后端返回的 qrUrl 与轮询状态回传宿主。
        private const string QrRedirectFixScript = @"
(function () {
  function post(o) {
    try { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(o)); } catch (e) {}
  }
  var origOpen = XMLHttpRequest.prototype.open;
  var origSend = XMLHttpRequest.prototype.send, last = '';
  XMLHttpRequest.prototype.open = function (method, url) {
    this.__syritiaUrl = String(url || '');
    return origOpen.apply(this, arguments);
  };
  XMLHttpRequest.prototype.send = function (body) {
    try {
      if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/create') !== -1 && typeof body === 'string') {
        var data = JSON.parse(body);
        if (data && typeof data.redirect === 'string') {
          var u = new URL(data.redirect, window.location.origin);
          if (u.pathname === '/login' || u.pathname === '/login/') {
            u.pathname = '/app/login';
            data.redirect = u.toString();
            body = JSON.stringify(data);
            post({ type: 'qrRedirectPatched', redirect: data.redirect });
          }
        }
      }
    } catch (e) { post({ type: 'qrRedirectPatchError', error: String(e) }); }
    if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/create') !== -1) {
      var xhr = this;
      xhr.addEventListener('loadend', function () {
        try {
          var resp = JSON.parse(xhr.responseText);
          var qr = resp && resp.data && resp.data.qrUrl;
          if (qr) post({ type: 'qrUrl', url: qr });
        } catch (e) {}
      });
    }
    if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/poll') !== -1) {
      var px = this;
      px.addEventListener('loadend', function () {
        try {
          var r = JSON.parse(px.responseText), d = (r && r.data) || {};
          var st = String(d.status || '') + (d.token ? ' token' : '');
          if (st !== last) { last = st; post({ type: 'qrPoll', status: st }); }
        } catch (e) {}
      });
    }
    return origSend.call(this, body);
  };
})();
";

        // 隐藏“下载电脑版”按钮（JS 侧处理）。
        // 识别标准：IMG[src*="download-windows.svg"] 所在的按钮，或文字为“下载电脑版/下载桌面版”的按钮。
        private const string HideDownloadPcScript = @"
(function () {
  var ICON = 'img[src*=""download-windows.svg""]';
  function hideButton(btn) {
    try {
      if (!btn || btn.getAttribute('data-syritia-hide-pc') === '1') return;
      btn.setAttribute('data-syritia-hide-pc', '1');
      btn.style.setProperty('display', 'none', 'important');
    } catch (e) {}
  }
  function buttonFromImg(img) {
    var btn = null;
    try { btn = img.closest ? img.closest('button') : null; } catch (e) {}
    if (btn) return btn;
    var p = img.parentElement;
    for (var i = 0; i < 4 && p; i++) {
      if (p.tagName === 'BUTTON') return p;
      p = p.parentElement;
    }
    return null;
  }
  function checkText(btn) {
    try {
      var t = (btn.textContent || '').replace(/\s+/g, '');
      if (t === '下载电脑版' || t === '下载桌面版') hideButton(btn);
    } catch (e) {}
  }
  function scan(root) {
    try {
      if (!root || root.nodeType !== 1) return;
      if (root.tagName === 'IMG' && root.src && root.src.indexOf('download-windows.svg') !== -1) {
        hideButton(buttonFromImg(root));
      }
      if (root.tagName === 'BUTTON') checkText(root);
      var imgs = root.querySelectorAll(ICON);
      for (var i = 0; i < imgs.length; i++) hideButton(buttonFromImg(imgs[i]));
      var buttons = root.querySelectorAll('button');
      for (var j = 0; j < buttons.length; j++) checkText(buttons[j]);
    } catch (e) {}
  }
  function boot() {
    scan(document.documentElement);
    try {
      var mo = new MutationObserver(function (muts) {
        for (var i = 0; i < muts.length; i++) {
          var nodes = muts[i].addedNodes;
          for (var j = 0; j < nodes.length; j++) {
            if (nodes[j] && nodes[j].nodeType === 1) scan(nodes[j]);
          }
        }
      });
      mo.observe(document.documentElement || document, { childList: true, subtree: true });
    } catch (e) {}
    setTimeout(function () { scan(document.documentElement); }, 2000);
    setTimeout(function () { scan(document.documentElement); }, 6000);
  }
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', boot);
  else boot();
})();
";

        // AI 智绘 CDR助手：在页面上提供 cdr.openBrowserWindow，
        // 遇到 syritia-ai-zhihui:// 地址时改用脚本桥接 postMessage 通知宿主。
        private const string AiZhihuiHostScript = @"
(function () {
  if (window.__syritiaAiZhihuiHost) return;
  var host = window.chrome && window.chrome.webview;
  if (!host) return;
  window.__syritiaAiZhihuiHost = true;
  function post(o) {
    try { host.postMessage(JSON.stringify(o)); } catch (e) {}
  }
  window.cdr = window.cdr || {};
  var prevOpen = window.cdr.openBrowserWindow;
  window.cdr.openBrowserWindow = function (urls) {
    var list = Array.isArray(urls) ? urls : [urls];
    for (var i = 0; i < list.length; i++) {
      if (String(list[i] || '').toLowerCase().indexOf('syritia-ai-zhihui://') === 0) {
        post({ type: 'aiZhihuiToggle' });
        return;
      }
    }
    if (typeof prevOpen === 'function') return prevOpen.apply(this, arguments);
  };
  // C# 侧同步激活状态：底栏 CDR助手 图标据此点亮/置灰（热补丁监听 syritia-ai-zhihui-state）
  window.__syritiaAiState = false;
  window.__syritiaAiZhihuiSetActive = function (active) {
    window.__syritiaAiState = !!active;
    try {
      document.dispatchEvent(new CustomEvent('syritia-ai-zhihui-state', { detail: { active: !!active } }));
    } catch (e) {}
  };
  function boot() {
    post({ type: 'aiZhihuiReady' });
  }
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', boot);
  else boot();
})();
";

        /// <summary>
        /// Created in Init, but its CoreWebView2 stays null until EnsureCoreWebView2Async succeeds,
        /// which is why callers check both.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// Static, so the loader folder is set at most once per process however many Host controls
        /// are created.
        /// </summary>
        private static bool _loaderPathSet;
        private static readonly object _loaderLock = new object();
        private static Host _current; // the newest Host, the one the static events call

        /// <summary>
        /// Both constructors go through Init; app is handed to Startup.Attach as given, null for
        /// the parameterless one.
        /// </summary>
        public Host() { Init(null); }

        // 供宿主反射：接收宿主传入的 app 实例
        public Host(object app) { Init(app); }

        private void Init(object app)
        {
            try
            {
                // Attach failures are swallowed, so the control still builds without it.
                try { RenteLor.Startup.Attach(app); } catch { }
                // A new Host takes over from the one before it, which is let go of both static
                // events, so a discarded control is neither kept alive nor called.
                if (_current != null) { RenteLor.AiFloat.StateChanged -= _current.OnAiStateChanged; RenteLor.GalleryBridge.AssetReady -= _current.PushAssetToPage; }
                _current = this;
                RenteLor.AiFloat.StateChanged += OnAiStateChanged;
                // Removing before adding keeps this handler subscribed once per instance if Init
                // ever runs again on the same control.
                RenteLor.GalleryBridge.AssetReady -= PushAssetToPage;
                RenteLor.GalleryBridge.AssetReady += PushAssetToPage;
                // The loader DLL folder is this assembly's directory; it has to be set before
                // InitAsync creates any environment.
                var dir = Path.GetDirectoryName(this.GetType().Assembly.Location);
                EnsureLoaderPath(dir);
                // Fixed per-user profile path, so cookies and login state persist between runs and
                // every Host shares one profile.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CDRQuickApp", "WebView2", "Docker");

                Directory.CreateDirectory(userData); // SYRITIA 视图用独立子目录 Docker

                // The grid's white background is what shows while the engine is still loading.
                _webView = new WebView2();
                var grid = new Grid();
                grid.Background = System.Windows.Media.Brushes.White;
                grid.Children.Add(_webView);
                this.Content = grid;

                Log("START url=" + StartUrl + " userData=" + userData + " loaderDir=" + dir);

                // Deferred to ApplicationIdle so the constructor returns at once with an empty
                // grid; InitAsync is async void, so its own catch is the only place its errors
                // land.
                this.Dispatcher.BeginInvoke(new Action(() => { InitAsync(userData); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                // Any exception in the synchronous setup replaces the content with an error box
                // instead of escaping the constructor.
                Fail(ex);
            }
        }

        private async void InitAsync(string userData)
        {
            try
            {
                // 指定用户数据文件夹：SYRITIA 视图用独立子目录
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);

                // 宿主显示前 EnsureCoreWebView2Async 可能抛 InvalidOperationException：每 400ms 重试，最多 16 次。
                for (int attempt = 0; ; attempt++)
                {
                    bool attached = false;
                    try
                    {
                        await _webView.EnsureCoreWebView2Async(env);
                        attached = true;
                    }
                    catch (InvalidOperationException)
                    {
                        // Attempt 15 is the sixteenth try, and its failure is rethrown to the
                        // outer catch and Fail; other exception types skip the retry entirely.
                        if (attempt >= 15) throw;
                    }
                    // Success leaves the loop at once, so the 400 ms pause only follows a failed
                    // attempt.
                    if (attached) break;
                    await Task.Delay(400);
                }

                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Handlers attach before the first navigation, so no message or completion from
                // the start page is missed.
                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                // Each script is awaited in turn and registered before Source is set, so it runs
                // in the first document and every later one. The QR script reports request-side
                // failures as qrRedirectPatchError, ignores unparsable responses, and posts a poll
                // status only when it differs from the last one seen in that document.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(QrRedirectFixScript);
                Log("QRFIX INJECTED");
                // 隐藏“下载电脑版”入口：每个文档最早阶段注入。
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(HideDownloadPcScript);
                // The hide script marks each hidden button with a data attribute so it is handled
                // once, and rescans every added subtree plus the whole document at 2 and 6 seconds
                // after boot.
                Log("HIDEPC INJECTED");
                // AI 智绘 CDR助手：注入桥接脚本。
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(AiZhihuiHostScript);
                // The AI script installs once per document and only when the webview host object
                // exists; openBrowserWindow calls without the special scheme fall through to any
                // earlier function.
                Log("AIZHIHUI HOST INJECTED");
                // 壳版本标记（取自注册表中的安装版本）
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.__syritiaShellVersion='" + InstalledVersion() + "';");
                // The version is concatenated into a single-quoted literal, and is empty when no
                // registry value is found.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.__syritiaHotUpdate=true;");
                // A warmup failure is only logged; navigation still proceeds.
                try { CdrQuickApp.WxFiles.Warmup(); }
                catch (Exception wex) { Log("WX WARMUP ERR " + wex.Message); }
                _webView.Source = new Uri(StartUrl);
                Log("OK url=" + StartUrl + " engine=" + env.BrowserVersionString);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Raised on the UI thread for each page message, and the first matching branch returns.
        /// The AI checks match the raw JSON, the rest the normalized text; unmatched messages go to
        /// the updater, local-project and file handlers in turn until one reports handled.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from sources LocalProjects rejects are dropped without a reply or log.
            if (!IsTrustedPage(e.Source))
            {
                return;
            }
            string raw = null;
            // A failed read leaves raw null, and the message is ignored.
            try { raw = e.WebMessageAsJson; } catch { }
            if (raw == null) return;
            try
            {
                // AI 智绘 CDR助手：桥接脚本消息
                if (raw.IndexOf("aiZhihuiToggle", StringComparison.Ordinal) >= 0)
                {
                    // Matching is by substring anywhere in the JSON, so any message containing
                    // this text toggles, whatever its type field says.
                    bool active = RenteLor.AiFloat.ToggleActive();
                    UpdateAiUi(active);
                    Log("AIZHIHUI " + (active ? "ACTIVE" : "INACTIVE"));
                    return;
                }
                if (raw.IndexOf("aiZhihuiReady", StringComparison.Ordinal) >= 0)
                {
                    // 页面就绪后同步一次激活状态（刷新/首次加载后恢复高亮）
                    UpdateAiUi(RenteLor.AiFloat.IsActive);
                    return;
                }
                var norm = CdrQuickApp.WxFiles.Normalize(raw);
                // Handlers may reply from any thread: each reply is queued on this control's
                // dispatcher and dropped if the core is gone by then.
                Action<string> reply = s =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var wv = _webView;
                            if (wv != null && wv.CoreWebView2 != null) wv.CoreWebView2.PostWebMessageAsJson(s);
                        }
                        catch { }
                    }));
                };
                if (norm.IndexOf("syritiaRestart", StringComparison.Ordinal) >= 0)
                {
                    // A null result means the restart goes ahead and the page is told closing; any
                    // text is sent back as an error and logged as held.
                    var err = RenteLor.HotRestart.TryRestart();
                    if (err == null)
                    {
                        reply("{\"type\":\"syritiaRestart\",\"stage\":\"closing\"}");
                        Log("HOT RESTART");
                    }
                    else
                    {
                        // The error sits inside a hand-built JSON string literal, so it is
                        // flattened by JsonText first.
                        reply("{\"type\":\"syritiaRestart\",\"stage\":\"error\",\"error\":\"" + JsonText(err) + "\"}");
                        Log("HOT RESTART HELD " + err);
                    }
                    return;
                }
                // Each remaining handler returns true when it consumed the message; false falls
                // through to the next.
                if (CdrQuickApp.SyritiaUpdater.Handle(norm, reply))
                {
                    Log("AIDE UPGRADE");
                    return;
                }
                // Only this handler also receives the message source.
                if (CdrQuickApp.LocalProjects.Handle(norm, e.Source, reply)) return;
                if (CdrQuickApp.WxFiles.Handle(norm, reply)) return;
            }
            catch (Exception wex)
            {
                // Handler exceptions are logged and not rethrown into the WebView2 event.
                try { Log("WXMSG ERR " + wex.Message); } catch { }
            }
        }

        private static bool IsTrustedPage(string source)
        {
            // Delegates entirely, so message filtering follows the LocalProjects rule.
            return CdrQuickApp.LocalProjects.IsTrustedSource(source);
        }

        // 从卸载注册表项读取已安装版本号（PluginVersion 优先，其次 DisplayVersion）
        private static string InstalledVersion()
        {
            try
            {
                // Reads the current user's uninstall key; a missing key or any error yields the
                // empty string below.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CDRQuickApp"))
                {
                    if (k != null)
                    {
                        // PluginVersion wins, and empty values are skipped rather than returned.
                        var v = k.GetValue("PluginVersion") as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                        v = k.GetValue("DisplayVersion") as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { }
            return "";
        }

        // AI 智绘激活状态 -> 通知页面（底栏图标点亮/置灰由热补丁响应）
        private void UpdateAiUi(bool active)
        {
            try
            {
                var wv = _webView;
                if (wv != null && wv.CoreWebView2 != null)
                {
                    // Fire-and-forget; the && guard makes it a no-op on pages where the host
                    // script did not install the setter, such as when the webview object was
                    // absent.
                    wv.CoreWebView2.ExecuteScriptAsync("window.__syritiaAiZhihuiSetActive&&window.__syritiaAiZhihuiSetActive(" + (active ? "true" : "false") + ")");
                }
            }
            catch { }
        }

        // CDR助手状态变化：在界面线程同步到页面
        private void OnAiStateChanged(bool active)
        {
            // The static event may fire on any thread, and marshalling keeps core access on the UI
            // thread.
            this.Dispatcher.BeginInvoke(new Action(() => UpdateAiUi(active)));
        }

        // 图片资产 -> 推送给页面；WebView2 未就绪时先排队
        private void PushAssetToPage(string dataUrl, string prompt, string model)
        {
            try
            {
                // Each field is quoted through JsonStr, and appKey is fixed to cdr.
                var json = "{\"type\":\"syritiaAsset\",\"image\":" + JsonStr(dataUrl) + ",\"prompt\":" + JsonStr(prompt) + ",\"model\":" + JsonStr(model) + ",\"appKey\":\"cdr\"}";
                var wv = _webView;
                // With no webview yet, the payload waits in the static queue for a later completed
                // navigation.
                if (wv == null)
                {
                    EnqueueAsset(json);
                    Log("ASSET QUEUE no webview");
                    return;
                }
                // Calls from other threads re-enter on the webview's dispatcher with the same
                // arguments, rebuilding the payload there.
                if (!wv.Dispatcher.CheckAccess())
                {
                    wv.Dispatcher.BeginInvoke(new Action(() => PushAssetToPage(dataUrl, prompt, model)));
                    return;
                }
                var core = wv.CoreWebView2;
                // The control exists but the engine has not attached yet, so the payload is
                // queued.
                if (core == null)
                {
                    EnqueueAsset(json);
                    Log("ASSET QUEUE core pending");
                    return;
                }
                core.PostWebMessageAsJson(json);
                // Size is logged in whole KiB by integer division; for example, a 5,000-character
                // data URL logs 4KB.
                Log("ASSET PUSH " + (dataUrl.Length / 1024) + "KB prompt=" + (prompt ?? "").Length);
            }
            catch (Exception ex)
            {
                Log("ASSET PUSH ERR " + ex.Message);
                // Any failure while building or posting re-queues the same payload, so a failed
                // direct post gets another chance at the next flush.
                try { EnqueueAsset("{\"type\":\"syritiaAsset\",\"image\":" + JsonStr(dataUrl) + ",\"prompt\":" + JsonStr(prompt) + ",\"model\":" + JsonStr(model) + ",\"appKey\":\"cdr\"}"); } catch { }
            }
        }

        /// <summary>
        /// Static queue shared by every Host, capped by EnqueueAsset and drained by
        /// FlushAssetQueue.
        /// </summary>
        private static readonly object _assetQLock = new object();
        private static readonly Queue<string> _assetPending = new Queue<string>();

        private static void EnqueueAsset(string json)
        {
            lock (_assetQLock)
            {
                // Keeps only the newest six: with six waiting, a seventh pushes out the oldest,
                // leaving six.
                _assetPending.Enqueue(json);
                while (_assetPending.Count > 6) _assetPending.Dequeue();
            }
        }

        private void FlushAssetQueue(CoreWebView2 core)
        {
            if (core == null) return;
            string[] items;
            // The queue is copied and cleared under the lock and posted outside it, so posting
            // never blocks enqueuers.
            lock (_assetQLock)
            {
                if (_assetPending.Count == 0) return;
                items = _assetPending.ToArray();
                _assetPending.Clear();
            }
            foreach (var json in items)
            {
                // A failed post is skipped, and that payload is not queued again.
                try { core.PostWebMessageAsJson(json); } catch { }
            }
            Log("ASSET FLUSH " + items.Length);
        }

        /// <summary>
        /// Returns a complete quoted JSON value; for example, a"b becomes "a\"b".
        /// </summary>
        private static string JsonStr(string s)
        {
            // RenteLor.J.Str escapes backslash, double quote and every control character. A null
            // value becomes an empty JSON string.
            return RenteLor.J.Str(s ?? "");
        }

        private static void EnsureLoaderPath(string syritiaDir)
        {
            lock (_loaderLock)
            {
                // The flag is set even when the call throws, so later instances never retry.
                if (_loaderPathSet) return;
                // SetLoaderDllFolderPath 只能在 WebView2 环境初始化前调用
                try { CoreWebView2Environment.SetLoaderDllFolderPath(syritiaDir); } catch { }
                _loaderPathSet = true;
            }
        }

        private void Fail(Exception ex)
        {
            // The full exception, stack trace included, goes to the log; the panel shows only its
            // message.
            Log("INIT ERR " + ex);
            this.Content = new System.Windows.Controls.TextBox { IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, Text = "CDR快应用初始化失败:\n" + ex.Message };
        }

        private static string JsonText(string s)
        {
            // Removes backslashes, turns double quotes into single ones and line breaks into
            // spaces; for example, bad "x" becomes bad 'x'.
            return (s ?? "").Replace("\\", "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
        }

        private static readonly object _logLock = new object();
        /// <summary>
        /// The lock is shared by all instances, and every failure, rotation included, is swallowed,
        /// so logging never throws.
        /// </summary>
        private static void Log(string m)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + m + "\r\n";
                // 互斥写入；超过 20MB 时轮转为 .1
                lock (_logLock)
                {
                    var fi = new FileInfo(@"C:\ProgramData\AdvertDocker.log");
                    // The limit is 20,971,520 bytes; any earlier .1 copy is deleted first, so at
                    // most two files exist and the append below starts a new log.
                    if (fi.Exists && fi.Length > 20 * 1024 * 1024)
                    {
                        try
                        {
                            var old = fi.FullName + ".1";
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(fi.FullName, old);
                        }
                        catch { }
                    }
                    File.AppendAllText(fi.FullName, line);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs after every completed navigation, successful or not, posting assets that arrived
        /// while no page could receive them.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // 导航完成时补推积压的图片资产
            try { FlushAssetQueue(_webView.CoreWebView2); } catch { }
        }
    }
}
