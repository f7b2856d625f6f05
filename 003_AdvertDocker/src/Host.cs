/*
 * Hosts a WebView2 browser inside a WPF user control and connects it to the host application
 * through web messages. Construction sets up static hooks and the visual tree, then defers engine
 * creation to InitAsync at idle priority. InitAsync creates the environment, registers three
 * document-created scripts plus two global flags, and only then navigates. OnWebMessage dispatches
 * page messages by substring to restart, insert, update and file handlers, and each answers
 * through a reply delegate that posts back on the UI thread. Generated images arrive through
 * PushAssetToPage and wait in a static queue of six until the core exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CdrQuickApp;
using RenteLor;
namespace AdvertDocker
{
    public class Host : UserControl
    {
        public const string StartUrl = "https://cdr.quickapp.example/app/login";

        /// <summary>
        /// Guards the once-per-process loader folder setting in EnsureLoaderPath; it is static, so
        /// every Host instance shares it.
        /// </summary>
        static readonly object _loaderLock = new object();
        static bool _loaderPathSet;
        /// <summary>The newest Host, the one the static events call.</summary>
        static Host _current;

        WebView2 _webView;

        /// <summary>
        /// Static queue of ready-to-post syritiaAsset JSON strings, shared across instances, capped at
        /// six by EnqueueAsset and drained by FlushAssetQueue after each completed navigation.
        /// </summary>
        static readonly object _assetQLock = new object();
        static readonly Queue<string> _assetPending = new Queue<string>();

        /// <summary>
        /// Wraps XMLHttpRequest open and send. For qr-login create requests whose JSON body has a
        /// redirect with path /login or /login/, the path becomes /app/login before sending and
        /// qrRedirectPatched is posted; after the response, the qrUrl is posted. For poll requests,
        /// the status (plus " token" when a token is present) is posted only when it differs from
        /// the last status the page posted.
        /// </summary>
        const string QrRedirectFixScript =
            "\n(function () {\n  function post(o) {\n    try { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(o)); } catch (e) {}\n  }\n  var origOpen = XMLHttpRequest.prototype.open;\n  var origSend = XMLHttpRequest.prototype.send, last = '';\n  XMLHttpRequest.prototype.open = function (method, url) {\n    this.__syritiaUrl = String(url || '');\n    return origOpen.apply(this, arguments);\n  };\n  XMLHttpRequest.prototype.send = function (body) {\n    try {\n      if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/create') !== -1 && typeof body === 'string') {\n        var data = JSON.parse(body);\n        if (data && typeof data.redirect === 'string') {\n          var u = new URL(data.redirect, window.location.origin);\n          if (u.pathname === '/login' || u.pathname === '/login/') {\n            u.pathname = '/app/login';\n            data.redirect = u.toString();\n            body = JSON.stringify(data);\n            post({ type: 'qrRedirectPatched', redirect: data.redirect });\n          }\n        }\n      }\n    } catch (e) { post({ type: 'qrRedirectPatchError', error: String(e) }); }\n    if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/create') !== -1) {\n      var xhr = this;\n      xhr.addEventListener('loadend', function () {\n        try {\n          var resp = JSON.parse(xhr.responseText);\n          var qr = resp && resp.data && resp.data.qrUrl;\n          if (qr) post({ type: 'qrUrl', url: qr });\n        } catch (e) {}\n      });\n    }\n    if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/poll') !== -1) {\n      var px = this;\n      px.addEventListener('loadend', function () {\n        try {\n          var r = JSON.parse(px.responseText), d = (r && r.data) || {};\n          var st = String(d.status || '') + (d.token ? ' token' : '');\n          if (st !== last) { last = st; post({ type: 'qrPoll', status: st }); }\n        } catch (e) {}\n      });\n    }\n    return origSend.call(this, body);\n  };\n})();\n";

        /// <summary>
        /// Hides buttons that hold the Windows download icon (the closest button ancestor, or one
        /// within four parents) or whose whitespace-stripped text equals one of two fixed labels. A
        /// data attribute marks each hidden button so it is handled once. Scans run at DOM ready,
        /// on every added subtree through a MutationObserver, and again after 2 and 6 seconds.
        /// </summary>
        const string HideDownloadPcScript =
            "\n(function () {\n  var ICON = 'img[src*=\"download-windows.svg\"]';\n  function hideButton(btn) {\n    try {\n      if (!btn || btn.getAttribute('data-syritia-hide-pc') === '1') return;\n      btn.setAttribute('data-syritia-hide-pc', '1');\n      btn.style.setProperty('display', 'none', 'important');\n    } catch (e) {}\n  }\n  function buttonFromImg(img) {\n    var btn = null;\n    try { btn = img.closest ? img.closest('button') : null; } catch (e) {}\n    if (btn) return btn;\n    var p = img.parentElement;\n    for (var i = 0; i < 4 && p; i++) {\n      if (p.tagName === 'BUTTON') return p;\n      p = p.parentElement;\n    }\n    return null;\n  }\n  function checkText(btn) {\n    try {\n      var t = (btn.textContent || '').replace(/\\s+/g, '');\n      if (t === '下载电脑版' || t === '下载桌面版') hideButton(btn);\n    } catch (e) {}\n  }\n  function scan(root) {\n    try {\n      if (!root || root.nodeType !== 1) return;\n      if (root.tagName === 'IMG' && root.src && root.src.indexOf('download-windows.svg') !== -1) {\n        hideButton(buttonFromImg(root));\n      }\n      if (root.tagName === 'BUTTON') checkText(root);\n      var imgs = root.querySelectorAll(ICON);\n      for (var i = 0; i < imgs.length; i++) hideButton(buttonFromImg(imgs[i]));\n      var buttons = root.querySelectorAll('button');\n      for (var j = 0; j < buttons.length; j++) checkText(buttons[j]);\n    } catch (e) {}\n  }\n  function boot() {\n    scan(document.documentElement);\n    try {\n      var mo = new MutationObserver(function (muts) {\n        for (var i = 0; i < muts.length; i++) {\n          var nodes = muts[i].addedNodes;\n          for (var j = 0; j < nodes.length; j++) {\n            if (nodes[j] && nodes[j].nodeType === 1) scan(nodes[j]);\n          }\n        }\n      });\n      mo.observe(document.documentElement || document, { childList: true, subtree: true });\n    } catch (e) {}\n    setTimeout(function () { scan(document.documentElement); }, 2000);\n    setTimeout(function () { scan(document.documentElement); }, 6000);\n  }\n  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', boot);\n  else boot();\n})();\n";

        /// <summary>
        /// Installs once per document, guarded by a window flag and only when the host object
        /// exists. A cdr.openBrowserWindow call with any URL starting with the syritia-ai-zhihui scheme
        /// posts aiZhihuiToggle instead of opening; other calls fall through to any earlier
        /// function. The setter used by UpdateAiUi stores the state and fires a DOM event, and
        /// aiZhihuiReady is posted once the DOM is ready.
        /// </summary>
        const string AiZhihuiHostScript =
            "\n(function () {\n  if (window.__syritiaAiZhihuiHost) return;\n  var host = window.chrome && window.chrome.webview;\n  if (!host) return;\n  window.__syritiaAiZhihuiHost = true;\n  function post(o) {\n    try { host.postMessage(JSON.stringify(o)); } catch (e) {}\n  }\n  window.cdr = window.cdr || {};\n  var prevOpen = window.cdr.openBrowserWindow;\n  window.cdr.openBrowserWindow = function (urls) {\n    var list = Array.isArray(urls) ? urls : [urls];\n    for (var i = 0; i < list.length; i++) {\n      if (String(list[i] || '').toLowerCase().indexOf('syritia-ai-zhihui://') === 0) {\n        post({ type: 'aiZhihuiToggle' });\n        return;\n      }\n    }\n    if (typeof prevOpen === 'function') return prevOpen.apply(this, arguments);\n  };\n  // C# 侧同步激活状态：底栏 CDR助手 图标据此点亮/置灰（热补丁监听 syritia-ai-zhihui-state）\n  window.__syritiaAiState = false;\n  window.__syritiaAiZhihuiSetActive = function (active) {\n    window.__syritiaAiState = !!active;\n    try {\n      document.dispatchEvent(new CustomEvent('syritia-ai-zhihui-state', { detail: { active: !!active } }));\n    } catch (e) {}\n  };\n  function boot() {\n    post({ type: 'aiZhihuiReady' });\n  }\n  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', boot);\n  else boot();\n})();\n";

        /// <summary>
        /// Both constructors funnel into Init, and app is passed on to Startup.Attach.
        /// </summary>
        public Host()
        {
            Init(null);
        }

        public Host(object app)
        {
            Init(app);
        }

        /// <summary>
        /// Runs synchronously in the constructor. Any exception here or in InitAsync ends in Fail,
        /// which replaces the browser with an error text box.
        /// </summary>
        void Init(object app)
        {
            try
            {
                // Attach failures are ignored, so the panel still loads without the bridge.
                try { RenteLor.Startup.Attach(app); }
                catch { }

                // A new Host takes over from the one before it, which is let go of both static
                // events, so a discarded panel is neither kept alive nor called.
                if (_current != null) { AiFloat.StateChanged -= _current.OnAiStateChanged; GalleryBridge.AssetReady -= _current.PushAssetToPage; }
                _current = this;
                AiFloat.StateChanged += OnAiStateChanged;

                // Removing before adding keeps this instance's handler subscribed at most once,
                // even if Init runs again.
                GalleryBridge.AssetReady -= PushAssetToPage;
                GalleryBridge.AssetReady += PushAssetToPage;

                // The loader DLL folder is this assembly's directory. It has to be set before any
                // environment is created, which is why it comes before InitAsync.
                string syritiaDir = Path.GetDirectoryName(GetType().Assembly.Location);
                EnsureLoaderPath(syritiaDir);

                // Fixed per-user data folder under local application data. It is created up front
                // because the environment is given this path.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CDRQuickApp", "WebView2", "Docker");
                Directory.CreateDirectory(userData);

                _webView = new WebView2();
                Grid grid = new Grid();
                grid.Background = Brushes.White;
                grid.Children.Add(_webView);
                Content = grid;

                Log("START url=" + StartUrl + " userData=" + userData
                    + " loaderDir=" + syritiaDir);

                // Environment creation waits until the dispatcher is idle, so the constructor
                // returns with an empty white grid and the browser appears later.
                Dispatcher.BeginInvoke(new Action(delegate { InitAsync(userData); }),
                    DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        async void InitAsync(string userData)
        {
            try
            {
                // A null browser folder uses the installed runtime; the user-data path keeps
                // cookies and login state across sessions.
                CoreWebView2Environment env =
                    await CoreWebView2Environment.CreateAsync(null, userData, null);

                // 启动瞬间宿主所在桌面可能临时不可用，错误码 1412(HOST_DESKTOP_UNAVAILABLE)。等一下再试。
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        await _webView.EnsureCoreWebView2Async(env);
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        // Allows up to 16 attempts with 15 pauses of 400 ms, about 6 seconds of
                        // waiting in all. The 16th InvalidOperationException is rethrown to Fail,
                        // and other exception types are never retried.
                        if (attempt >= 15) throw;
                        await Task.Delay(400);
                    }
                }

                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // Handlers are attached before the first navigation, so no early message or
                // completion is missed.
                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                // Assets that arrived before the core existed are posted here, after each
                // completed navigation, when a page is present to receive them.
                _webView.CoreWebView2.NavigationCompleted += delegate
                {
                    try { FlushAssetQueue(_webView.CoreWebView2); } catch { }
                };

                // Each script is awaited in turn, and all are registered before Source is set, so
                // they run in the first document and in every later one.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(QrRedirectFixScript);
                Log("QRFIX INJECTED");

                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(HideDownloadPcScript);
                Log("HIDEPC INJECTED");

                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(AiZhihuiHostScript);
                Log("AIZHIHUI HOST INJECTED");

                // Exposes the installed version (empty when none is found) and a hot-update flag
                // to page scripts.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__syritiaShellVersion='" + InstalledVersion() + "';");
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__syritiaHotUpdate=true;");

                // A warmup failure is only logged; navigation still proceeds.
                try { WxFiles.Warmup(); }
                catch (Exception we) { Log("WX WARMUP ERR " + we.Message); }

                // 云端登录即打开；不先渲染本地启动壳。
                _webView.Source = new Uri(StartUrl);
                Log("OK url=" + StartUrl + " engine=" + env.BrowserVersionString);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread for each page message. Matching is by substring, so order matters:
        /// the AI toggle and ready checks use the raw JSON, the rest use the normalized text, and
        /// the first matching branch returns. Unmatched messages go to the updater, local project
        /// and file handlers in turn, stopping at the first that reports handled.
        /// </summary>
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from a source that LocalProjects.IsTrustedSource rejects are dropped
            // without a reply or log.
            if (!IsTrustedPage(e.Source))
            {
                return;
            }

            // A failed read leaves raw null, and the message is ignored.
            string raw = null;
            try { raw = e.WebMessageAsJson; }
            catch { }
            if (raw == null) return;

            try
            {
                if (raw.IndexOf("aiZhihuiToggle", StringComparison.Ordinal) >= 0)
                {
                    // The returned state is pushed back to the page through UpdateAiUi and logged.
                    bool active = AiFloat.ToggleActive();
                    UpdateAiUi(active);
                    Log("AIZHIHUI " + (active ? "ACTIVE" : "INACTIVE"));
                    return;
                }

                if (raw.IndexOf("aiZhihuiReady", StringComparison.Ordinal) >= 0)
                {
                    // The page script sends this on every load, so a reloaded page picks up the
                    // current state.
                    UpdateAiUi(AiFloat.IsActive);
                    return;
                }

                string json = CdrQuickApp.WxFiles.Normalize(raw);
                // Lets handlers answer from any thread: each reply is queued onto the UI
                // dispatcher and dropped if the core is gone by then.
                Action<string> reply = delegate(string s)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            if (_webView != null && _webView.CoreWebView2 != null)
                                _webView.CoreWebView2.PostWebMessageAsJson(s);
                        }
                        catch { }
                    }));
                };

                if (json.IndexOf("syritiaDirtyCheck", StringComparison.Ordinal) >= 0)
                {
                    // Values are reported as returned; for example, known true with dirty 2 gives
                    // known:true,dirty:2.
                    int dirty; bool known = HotRestart.TryCountDirty(out dirty);
                    reply("{\"type\":\"syritiaDirtyCheck\",\"stage\":\"checked\",\"known\":" + (known ? "true" : "false") + ",\"dirty\":" + dirty + "}");
                    Log("HOT RESTART CHECK known=" + known + " dirty=" + dirty);
                    return;
                }

                if (json.IndexOf(@"syritiaRestart", StringComparison.Ordinal) >= 0)
                {
                    // force is true only for "1" or "true" in any case; a missing value or any
                    // other value means false.
                    string forceText = CdrQuickApp.LocalProjects.GetJsonString(json, "force");
                    bool force = forceText == "1" || string.Equals(forceText, "true", StringComparison.OrdinalIgnoreCase);
                    // A null result means the page is told closing; any text is sent back as an
                    // error, and the restart is logged as held.
                    string err = HotRestart.TryRestart(force);
                    if (err == null)
                    {
                        reply("{\"type\":\"syritiaRestart\",\"stage\":\"closing\"}");
                        Log("HOT RESTART force=" + force);
                    }
                    else
                    {
                        reply("{\"type\":\"syritiaRestart\",\"stage\":\"error\",\"error\":\"" + JsonText(err) + "\"}");
                        Log("HOT RESTART HELD " + err);
                    }
                    return;
                }

                // Checked before ydaInsert because that substring also occurs in ydaInsertCancel;
                // in the other order, a cancel would start an insert.
                if (json.IndexOf(@"ydaInsertCancel", StringComparison.Ordinal) >= 0)
                {
                    AssetInsert.Cancel();
                    return;
                }

                if (json.IndexOf(@"ydaInsert", StringComparison.Ordinal) >= 0)
                {
                    string insMode = CdrQuickApp.LocalProjects.GetJsonString(json, "mode");
                    string insUrl = CdrQuickApp.LocalProjects.GetJsonString(json, "url");
                    // Only mouse placement is accepted; any other mode, or a missing one, gets an
                    // error reply.
                    if (insMode != "mouse")
                    {
                        reply("{\"type\":\"ydaInsertState\",\"stage\":\"error\",\"error\":\"不支持的插入方式\"}");
                        return;
                    }
                    // Screen corners of the browser as left, top, right, bottom. For example, a
                    // 300×500 view at screen (100,200) at 100% scaling gives {100,200,400,700}.
                    // The value stays null when either dimension is 10 or less or the conversion
                    // throws.
                    int[] bounds = null;
                    try
                    {
                        var wv = _webView;
                        if (wv != null && wv.ActualWidth > 10 && wv.ActualHeight > 10)
                        {
                            Point tl = wv.PointToScreen(new Point(0, 0));
                            Point br = wv.PointToScreen(new Point(wv.ActualWidth, wv.ActualHeight));
                            bounds = new int[] { (int)tl.X, (int)tl.Y, (int)br.X, (int)br.Y };
                        }
                    }
                    catch { }
                    // The reply delegate and 45 are handed on. A non-null result is a rejection
                    // reported to the page; later progress comes through reply.
                    string insErr = AssetInsert.BeginAtMouse(insUrl, bounds, reply, 45);
                    if (insErr != null) reply("{\"type\":\"ydaInsertState\",\"stage\":\"error\",\"error\":\"" + JsonText(insErr) + "\"}");
                    Log("YDA INSERT mode=" + (insMode ?? "") + (insErr == null ? " armed" : " reject"));
                    return;
                }

                // Each remaining handler returns true when it consumed the message.
                if (CdrQuickApp.SyritiaUpdater.Handle(json, reply))
                {
                    Log("AIDE UPGRADE");
                    return;
                }

                if (CdrQuickApp.LocalProjects.Handle(json, e.Source, reply))
                {
                    return;
                }

                if (CdrQuickApp.WxFiles.Handle(json, reply))
                {
                    return;
                }
            }
            catch (Exception ex) { try { Log("WXMSG ERR " + ex.Message); } catch { } }
        }

/// <summary>
/// The page check is delegated to LocalProjects, so message filtering follows its rule.
/// </summary>
static bool IsTrustedPage(string source)
        {
            return CdrQuickApp.LocalProjects.IsTrustedSource(source);
        }

        /// <summary>
        /// Reads the uninstall registry entry under the current user, preferring PluginVersion over
        /// DisplayVersion and skipping empty values. Any error or missing key yields an empty
        /// string.
        /// </summary>
        static string InstalledVersion()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(HotUpdate.RegUninstall))
                {
                    if (key != null)
                    {
                        string installedVersion = key.GetValue("PluginVersion") as string;
                        if (!string.IsNullOrEmpty(installedVersion)) return installedVersion;
                        installedVersion = key.GetValue("DisplayVersion") as string;
                        if (!string.IsNullOrEmpty(installedVersion)) return installedVersion;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Fire-and-forget script call. The &amp;&amp; guard makes it a no-op on pages where the
        /// host script has not installed the setter.
        /// </summary>
        void UpdateAiUi(bool active)
        {
            try
            {
                var wv = _webView;
                if (wv != null && wv.CoreWebView2 != null)
                    wv.CoreWebView2.ExecuteScriptAsync(
                        "window.__syritiaAiZhihuiSetActive&&window.__syritiaAiZhihuiSetActive(" + (active ? "true" : "false") + ")");
            }
            catch { }
        }

        /// <summary>
        /// The update is marshalled to the dispatcher, so the core is touched only on the UI
        /// thread.
        /// </summary>
        void OnAiStateChanged(bool active)
        {
            Dispatcher.BeginInvoke(new Action(delegate { UpdateAiUi(active); }));
        }

        /// <summary>
        /// Builds an syritiaAsset message and posts it directly when the core is ready. Off-thread
        /// calls re-enter on the webview's dispatcher. A missing webview or core, or any exception
        /// while posting, puts the payload in the static queue for the next completed navigation.
        /// </summary>
        void PushAssetToPage(string dataUrl, string prompt, string model)
        {
            try
            {
                string payload = "{\"type\":\"syritiaAsset\",\"image\":" + JsonStr(dataUrl) +
                                 ",\"prompt\":" + JsonStr(prompt) +
                                 ",\"model\":" + JsonStr(model) +
                                 ",\"appKey\":\"cdr\"}";
                var wv = _webView;
                if (wv == null) { EnqueueAsset(payload); Log("ASSET QUEUE no webview"); return; }
                if (!wv.Dispatcher.CheckAccess())
                {
                    wv.Dispatcher.BeginInvoke(new Action(delegate { PushAssetToPage(dataUrl, prompt, model); }));
                    return;
                }
                var core = wv.CoreWebView2;
                if (core == null) { EnqueueAsset(payload); Log("ASSET QUEUE core pending"); return; }
                core.PostWebMessageAsJson(payload);
                Log("ASSET PUSH " + (dataUrl.Length / 1024) + "KB prompt=" + (prompt == null ? 0 : prompt.Length));
            }
            catch (Exception e)
            {
                Log("ASSET PUSH ERR " + e.Message);
                try
                {
                    string payload = "{\"type\":\"syritiaAsset\",\"image\":" + JsonStr(dataUrl) +
                                     ",\"prompt\":" + JsonStr(prompt) +
                                     ",\"model\":" + JsonStr(model) +
                                     ",\"appKey\":\"cdr\"}";
                    EnqueueAsset(payload);
                }
                catch { }
            }
        }

        static void EnqueueAsset(string json)
        {
            lock (_assetQLock)
            {
                // Keeps only the newest six: with six waiting, a seventh pushes out the oldest,
                // leaving six.
                _assetPending.Enqueue(json);
                while (_assetPending.Count > 6) _assetPending.Dequeue();
            }
        }

        /// <summary>
        /// Takes a snapshot and clears the queue under the lock, then posts outside it, so posting
        /// never blocks enqueuers. A failed post is skipped, and that payload is lost.
        /// </summary>
        void FlushAssetQueue(CoreWebView2 core)
        {
            if (core == null) return;
            string[] pending;
            lock (_assetQLock)
            {
                if (_assetPending.Count == 0) return;
                pending = _assetPending.ToArray();
                _assetPending.Clear();
            }
            foreach (string json in pending)
                try { core.PostWebMessageAsJson(json); } catch { }
            Log("ASSET FLUSH " + pending.Length);
        }

        /// <summary>
        /// Quotes a string for JSON through J.Str, which escapes backslashes, quotes and every
        /// control character (tab included); null becomes an empty string. Example: a"b becomes
        /// "a\"b".
        /// </summary>
        static string JsonStr(string s)
        {
            return J.Str(s ?? "");
        }

        /// <summary>
        /// Runs once per process: the flag is set even when the call throws, so later instances
        /// never retry.
        /// </summary>
        static void EnsureLoaderPath(string syritiaDir)
        {
            lock (_loaderLock)
            {
                if (_loaderPathSet) return;
                try { CoreWebView2Environment.SetLoaderDllFolderPath(syritiaDir); }
                catch { }
                _loaderPathSet = true;
            }
        }

        /// <summary>
        /// The full exception goes to the log; the panel shows only its message in a read-only,
        /// wrapping text box.
        /// </summary>
        void Fail(Exception ex)
        {
            Log("INIT ERR " + ex);
            Content = new System.Windows.Controls.TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Text = "CDR快应用初始化失败:\n" + ex.Message
            };
        }

        /// <summary>
        /// Flattens text for embedding inside a JSON string: it removes backslashes, turns double
        /// quotes into single ones and turns line breaks into spaces. For example, bad "x" becomes
        /// bad 'x'.
        /// </summary>
        static string JsonText(string s) { return (s ?? "").Replace("\\", "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " "); }

        static readonly object _logLock = new object();
        /// <summary>
        /// Adds a millisecond timestamp and appends under a lock shared by all instances. Every
        /// failure, rotation included, is swallowed, so logging never throws.
        /// </summary>
        static void Log(string m)
        {
            string l = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + m + "\r\n";
            try
            {
                lock (_logLock)
                {
                    FileInfo fi = new FileInfo(@"C:\ProgramData\AdvertDocker.log");
                    // Above 20 MiB (20,971,520 bytes) the file is renamed to a .1 copy, replacing
                    // any previous one. So at most two files exist, and the next append starts a
                    // new log.
                    if (fi.Exists && fi.Length > 20 * 1024 * 1024)
                    {
                        try
                        {
                            string old = fi.FullName + ".1";
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(fi.FullName, old);
                        }
                        catch { }
                    }
                    File.AppendAllText(fi.FullName, l);
                }
            }
            catch { }
        }
    }
}
