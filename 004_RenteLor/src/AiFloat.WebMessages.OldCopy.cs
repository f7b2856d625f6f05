/*
 * Hosts the browser side of a floating panel. It creates a WebView2 with its own user-data folder,
 * retrying after failures, and sends each JSON message from the page to a handler for resizing,
 * dragging, hiding, generation or reference changes. Outgoing messages go through PostJson, which
 * queues them until the page reports "ready" and then flushes them in order. Selection export runs
 * on a pool thread and posts the PNG as a data URL. When the last text count is zero it also sends
 * the image to an OCR endpoint, posting the text only if the selection signature is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Orientation = System.Windows.Controls.Orientation;

namespace RenteLor
{
    /// <summary>
    /// Free-floating WebView2 panel: handles page messages, exports the selection
    /// as a reference image and OCRs it when it holds no text objects.
    /// </summary>
    public static partial class AiFloat
    {
        /// <summary>
        /// Gets the active window's handle from the dynamic host object; returns IntPtr.Zero when
        /// the app or window is null or when any late-bound call throws, logging the exception
        /// type.
        /// </summary>
        private static IntPtr GetDocHwnd()
        {
            try
            {
                dynamic app = Cdr.A;
                if (app == null) return IntPtr.Zero;
                dynamic act = app.ActiveWindow;
                if (act == null) return IntPtr.Zero;
                return new IntPtr((int)act.Handle);
            }
            catch (Exception e)
            {
                Log.W("aifloat doc hwnd: " + e.GetType().Name + ": " + e.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>Sets the WebView2 loader folder once per process.</summary>
        private static void EnsureLoaderPath(string syritiaDir)
        {
            // The lock and flag let the loader folder be attempted once per process; the flag is
            // set even when the call throws, so a failed attempt is not repeated.
            lock (_loaderLock)
            {
                if (_loaderPathSet) return;
                try { CoreWebView2Environment.SetLoaderDllFolderPath(syritiaDir); } catch { }
                _loaderPathSet = true;
            }
        }

        private static void InitWeb()
        {
            // _webInit is raised before the async start so repeated calls don't build a second
            // environment; InitWebAsync lowers it again on failure to let a retry through.
            if (_webInit) return;
            _webInit = true;
            string syritiaDir = Path.GetDirectoryName(typeof(AiFloat).Assembly.Location);
            EnsureLoaderPath(syritiaDir);
            // CRITICAL: own user-data folder.
            string udata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CDRQuickApp", "WebView2", "AiFloat");
            try { Directory.CreateDirectory(udata); } catch { }
            // InitWebAsync is async void, so this returns at once and all errors are caught and
            // logged inside it.
            InitWebAsync(udata);
        }
        private static async void InitWebAsync(string userData)
        {
            try
            {
                // Passing null as the first argument uses the installed WebView2 runtime; userData
                // keeps this panel's browser profile apart.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await _web.EnsureCoreWebView2Async(env);
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _web.CoreWebView2.Settings.AreDevToolsEnabled = true;
                // The handler is attached before navigation so the page's first "ready" message
                // can't be missed.
                _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                _web.CoreWebView2.NavigateToString(Html());
                Log.W("aifloat webview ready");
            }
            catch (Exception e)
            {
                _webInit = false;
                Log.W("aifloat webview init failed: " + e.GetType().Name + ": " + e.Message);
                ScheduleWebRetry();
            }
        }
        private static void ScheduleWebRetry()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Retries after 1.5 s on the UI thread, and only while the panel is active, wanted
                // and neither ready nor initialising; each new failure schedules another try.
                Thread.Sleep(1500);
                try
                {
                    if (_ui == null) return;
                    _ui.BeginInvoke(new Action(delegate
                    {
                        if (_active && _wantShow && !_webReady && !_webInit) InitWeb();
                    }));
                }
                catch { }
            });
        }

        private static void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                Dictionary<string, object> m = J.Obj(J.Parse(e.WebMessageAsJson));
                if (m == null) return;
                string type = J.S(m, "type", "");
                // Queued messages are flushed before the panel is shown, so the page has its state
                // when it appears.
                if (type == "ready") { _webReady = true; FlushPending(); MaybeShow(); }
                else if (type == "close") {
                    Log.W("aifloat closed by page");
                    HidePanel();
                    POINT cp; cp.x = 0; cp.y = 0;
                    GetCursorPos(out cp);
                    // Keeps the cursor position at the moment the page closed the panel, with
                    // _closePtSet marking it as valid.
                    _closePt = cp;
                    _closePtSet = true;
                }
                // panel reports its document height as it grows — resize to fit
                // and re-place it if it's on screen.
                else if (type == "h") {
                    double h = J.N(m, "h", 0);
                    // Heights are accepted only between 120 and 700 exclusive and never while
                    // zoomed; e.g. h=450 sets the window to 450, h=700 is ignored.
                    if (!_zoom && h > 120 && h < 700)
                    {
                        _h = h;
                        if (_win != null)
                        {
                            _win.Height = h;
                            if (_win.IsVisible && _placed) UpdatePlacement();
                        }
                    }
                }
                else if (type == "zoom") { EnterZoom(J.B(m, "on", false)); }
                // panel-side titlebar drag: move ourselves.
                else if (type == "dragStart") {
                    if (_win == null || !_win.IsVisible) return;
                    _dragUi = true;
                    _dragX0 = J.N(m, "x", 0); _dragY0 = J.N(m, "y", 0);
                    _dragL0 = _win.Left; _dragT0 = _win.Top;
                }
                else if (type == "dragMove") {
                    if (!_dragUi || _win == null) return;
                    // New position = start position + pointer delta; e.g. Left 100, x0 10, x 60
                    // gives 150.
                    double nl = _dragL0 + (J.N(m, "x", 0) - _dragX0);
                    double nt = _dragT0 + (J.N(m, "y", 0) - _dragY0);
                    double vx = SystemParameters.VirtualScreenLeft, vy = SystemParameters.VirtualScreenTop;
                    double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
                    // Keeps the window reachable on the virtual screen: left within [vx-60,
                    // vx+vw-80], top within [vy-8, vy+vh-60]; Math.Max stops the upper bound
                    // falling below the lower on a very small screen.
                    _win.Left = Clamp(nl, vx - 60, Math.Max(vx - 60, vx + vw - 80));
                    _win.Top = Clamp(nt, vy - 8, Math.Max(vy - 8, vy + vh - 60));
                }
                else if (type == "dragEnd") {
                    if (!_dragUi) return;
                    _dragUi = false;
                    if (_win == null) return;
                    // ignore a plain click so it doesn't count as a move
                    if (Math.Abs(_win.Left - _dragL0) + Math.Abs(_win.Top - _dragT0) <= 2) return;
                    // The drop position is recorded as the user's chosen spot.
                    _userMoved = true;
                    _userL = _win.Left; _userT = _win.Top;
                    Log.W("aifloat drag moved " + (int)_userL + "," + (int)_userT);
                }
                else if (type == "setText") { SetTextByPath(J.S(m, "path", ""), J.S(m, "text", "")); }
                else if (type == "generate") {
                    // A plain generation passes no second image and honours the page's lockRatio
                    // flag; generateReal passes img2 and never locks the ratio.
                    StartGenerate(J.S(m, "prompt", ""), null, J.B(m, "lockRatio", false));
                }
                else if (type == "generateReal") {
                    StartGenerate(J.S(m, "prompt", ""), J.S(m, "img2", ""), false);
                }
                else if (type == "vector") { StartVectorize(); }
                else if (type == "refWait") { SetRefWait(J.B(m, "on", false)); }
                // clear the reference signature → the next generation goes without it
                else if (type == "refClear") { _ref2Sig = null; Log.W("aifloat ref2 clear by user"); }
            }
            catch (Exception ex) { Log.W("aifloat msg err: " + ex.Message); }
        }

        private static void PostJson(string json)
        {
            Action act = delegate
            {
                // Runs on the UI thread; while the page isn't ready, or if posting throws, the
                // message is kept in _pending for FlushPending.
                if (!_webReady) { _pending.Add(json); return; }
                try { _web.CoreWebView2.PostWebMessageAsJson(json); }
                catch { _pending.Add(json); }
            };
            if (_ui.CheckAccess()) act();
            else _ui.BeginInvoke(act);
        }
        private static void FlushPending()
        {
            if (_pending.Count == 0) return;
            // The queue is copied and cleared first, then sent in its original order.
            var q = _pending.ToArray();
            _pending.Clear();
            foreach (var j in q) { try { _web.CoreWebView2.PostWebMessageAsJson(j); } catch { } }
        }

        // Exports the selection as a PNG off the UI thread, posts it to the page,
        // and OCRs it when the selection holds no text objects.
        private static void StartExport(string sig)
        {
            // A repeat of the last exported signature is skipped; the signature is cleared on
            // failure so the same selection can be exported again.
            if (sig == _exportSig) return;
            _exportSig = sig;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The process and thread ids in the file name keep running instances and exports
                // running at once apart; a later export on the same thread overwrites the file.
                string png = Path.Combine(Path.GetTempPath(), "CDRQuickApp", "ai_ref_" + Process.GetCurrentProcess().Id + "_" + Thread.CurrentThread.ManagedThreadId + ".png");
                try
                {
                    Com.Run(delegate { ExportSelectionPngEx(png, 2048, true); return null; }, 25000);
                    var dataUrl = MakeDataUrl(png);
                    PostJson(J.Str(new Dictionary<string, object> { { "type", "ref" }, { "dataUrl", dataUrl } }));
                    Log.W("aifloat ref exported " + (new FileInfo(png).Length / 1024) + "KB");
                    // OCR runs only when the last count found no text objects, since text in the
                    // selection needs no reading from the image.
                    if (_lastTextCount == 0) TryOcr(png, sig);
                }
                catch (Exception e)
                {
                    _exportSig = null;
                    Log.W("aifloat export failed: " + e.Message);
                    // An empty dataUrl tells the page the export failed.
                    PostJson("{\"type\":\"ref\",\"dataUrl\":\"\"}");
                }
            });
        }

        private static void TryOcr(string png, string sig)
        {
            // _ocrSig is set before the request, so a signature is sent for OCR once whether or
            // not it succeeds.
            if (string.IsNullOrEmpty(sig) || sig == _ocrSig) return;
            _ocrSig = sig;
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["img"] = Convert.ToBase64String(File.ReadAllBytes(png));
                int http;
                string raw = HttpJson(OcrUrl, "POST", J.Str(body), 45000, out http);
                Dictionary<string, object> j = J.Obj(J.Parse(raw));
                // Treated as failure: a status outside 2xx, a body that doesn't parse to an
                // object, or "ok" not true.
                if (http < 200 || http >= 300 || j == null || !J.B(j, "ok", false)) {
                    Log.W("aifloat ocr failed http=" + http + " " + ShortRaw(raw));
                    return;
                }
                string text = J.S(j, "text", "").Trim();
                // The text is capped at 200 characters before it is posted.
                if (text.Length > 200) text = text.Substring(0, 200);
                // The selection may change during the request, which can take up to 45 s; a result
                // for an old signature is dropped.
                if (_sig != sig) return;
                Dictionary<string, object> outj = new Dictionary<string, object>();
                outj["type"] = "ocr";
                outj["text"] = text;
                PostJson(J.Str(outj));
                Log.W("aifloat ocr ok len=" + text.Length);
            }
            catch (Exception e) { Log.W("aifloat ocr err: " + e.Message); }
        }

        private static string ShortRaw(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Line breaks are flattened and the text cut to 120 characters so a failing response
            // fits on one log line.
            raw = raw.Replace("\r", " ").Replace("\n", " ");
            return raw.Length <= 120 ? raw : raw.Substring(0, 120);
        }
    }
}
