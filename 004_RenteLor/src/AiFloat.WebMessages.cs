/*
 * Hosts the panel's web page in WebView2 and carries JSON messages between it and the drawing
 * application. InitWeb sets the loader folder once, makes a per-user data folder and starts async
 * setup, which maps a virtual host onto the AiFloat folder beside the assembly and subscribes
 * OnWebMessage; a failed setup clears state and schedules up to 12 delayed retries. OnWebMessage
 * dispatches on the message "type": drag messages move the window, and other types start exports,
 * generation, tools or settings changes. PostJson queues outgoing messages until the page reports
 * ready. StartExport renders the selection to a temporary PNG on a pool thread and, when no text
 * was found, sends it for OCR.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenteLor
{
    // 悬浮 AI 面板
    public static partial class AiFloat
    {
        /// <summary>
        /// Returns the active document window's native handle, or zero when there is no host object
        /// or no active window, or when any dynamic call throws.
        /// </summary>
        static IntPtr GetDocHwnd()
        {
            try
            {
                dynamic A = Cdr.A;
                if (A == null) return IntPtr.Zero;
                dynamic aw = A.ActiveWindow;
                if (aw == null) return IntPtr.Zero;
                // The handle is cast to int before widening, so this assumes a value that fits in
                // 32 bits.
                return new IntPtr((int)aw.Handle);
            }
            catch (Exception ex) { Log.W("aifloat doc hwnd: " + ex.GetType().Name + ": " + ex.Message); return IntPtr.Zero; }
        }
        static void EnsureLoaderPath(string syritiaDir)
        {
            // The lock and flag make this run at most once per process, even with concurrent
            // callers; the flag is set even if the call throws, so it is never retried.
            lock (_loaderLock)
            {
                if (_loaderPathSet) return;
                try { CoreWebView2Environment.SetLoaderDllFolderPath(syritiaDir); } catch { }
                _loaderPathSet = true;
            }
        }

        static void InitWeb()
        {
            if (_webInit) return;
            // Set before any async work starts, so calls made while a WebView is still being
            // created return at once.
            _webInit = true;

            // WebView2Loader.dll 与 RenteLor.dll 同在 CDR 安装 Addon\RenteLor 目录,可直接定位
            string syritiaDir = Path.GetDirectoryName(typeof(AiFloat).Assembly.Location);
            EnsureLoaderPath(syritiaDir);

#pragma warning disable 1998
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CDRQuickApp", "WebView2", "AiFloat");
            // A failure here is ignored and is left for CreateAsync to report.
            try { Directory.CreateDirectory(userData); } catch { }
            // InitWebAsync is async void, so InitWeb returns at its first await and its errors are
            // handled only inside InitWebAsync.
            InitWebAsync(userData);
        }
        /// <summary>
        /// Allows one pending retry at a time and 12 in total; each waits 1.5 s on a pool thread,
        /// then runs on the UI dispatcher.
        /// </summary>
        static void ScheduleWebRetry()
        {
            // The give-up line is logged only when the limit is reached and no retry is still
            // pending.
            if (_retryQueued || _webRetries >= 12) { if (_webRetries >= 12 && !_retryQueued) Log.W("aifloat web retry give up"); return; }
            _retryQueued = true; _webRetries++;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(1500);
                // Clearing _retryQueued before InitWeb lets a failure in this attempt queue the
                // next one; nothing reinitializes unless the panel is active, not ready, not
                // initializing, and wanted shown or preloaded.
                try { if (_ui == null) return; _ui.BeginInvoke(new Action(delegate { _retryQueued = false; if (_active && !_webReady && !_webInit && (_wantShow || _preload)) InitWeb(); })); }
                catch { _retryQueued = false; }
            });
        }
        static void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // A message that does not parse to an object is ignored; any exception is logged
                // and swallowed, so later messages still get handled.
                var o = J.Obj(J.Parse(e.WebMessageAsJson));
                if (o == null) return;
                string type = J.S(o, "type", "");
                if (type == "ready")
                {
                    // Ready is marked first, so when this runs on _ui's thread, pinAck and
                    // settings go out directly and arrive before the older messages that
                    // FlushPending sends.
                    _webReady = true;
                    PostJson("{\"type\":\"pinAck\",\"on\":" + (_pinned ? "true" : "false") + "}");
                    PostSettings(null);          // 把当前设置推给 UI(持久化恢复)
                    FlushPending();
                    MaybeShow();
                }
                else if (type == "close") CloseFromUser();
                else if (type == "h")          // UI 用 DIP 单位上报主内容真实高度
                {
                    double hh = J.N(o, "h", 0);
                    // Heights are accepted only strictly between 120 and 900 and outside zoom: 450
                    // resizes the window, while 1000 is ignored.
                    if (!_zoom && hh > 120 && hh < 900)
                    {
                        _h = hh;
                        if (_win != null) { _win.Height = hh; if (_win.IsVisible && _placed) UpdatePlacement(); }
                    }
                }
                else if (type == "zoom") EnterZoom(J.B(o, "on", false));
                else if (type == "pin") SetPinned(J.B(o, "on", false));
                else if (type == "settings")
                {
                    ApplySettings(o);
                }
                else if (type == "pickDir")
                {
                    // 弹文件夹选择框,调度到 UI 线程
                    if (_ui != null) _ui.BeginInvoke(new Action(() => PickDir()), System.Windows.Threading.DispatcherPriority.Background);
                }
                else if (type == "refNow")
                {
                    string sigc = _sig;             // 当前被锁定的选区(不随鼠标变)
                    if (string.IsNullOrEmpty(sigc)) return;
                    // Clearing _exportSig stops StartExport's duplicate check, so the same
                    // selection is exported again.
                    _exportSig = null;
                    StartExport(sigc);
                }
                else if (type == "dragStart")
                {
                    if (_win == null || !_win.IsVisible) return;
                    _dragUi = true;
                    _dragX0 = J.N(o, "x", 0); _dragY0 = J.N(o, "y", 0);
                    // Saves the pointer and window origins that every dragMove offset is measured
                    // from.
                    _dragL0 = _win.Left; _dragT0 = _win.Top;
                }
                else if (type == "dragMove")
                {
                    if (!_dragUi || _win == null) return;
                    // 鼠标以屏幕设备像素上报,换算回 DIP 后算偏移
                    double sc = _scale > 0 ? _scale : 1.0;
                    // Example: at scale 1.5, a pointer that moves 150 device pixels right moves
                    // Left by 100 DIP, from 200 to 300.
                    double nx = _dragL0 + (J.N(o, "x", 0) - _dragX0) / sc;
                    double ny = _dragT0 + (J.N(o, "y", 0) - _dragY0) / sc;
                    double vl = SystemParameters.VirtualScreenLeft / sc, vth = SystemParameters.VirtualScreenTop / sc;
                    double vw = SystemParameters.VirtualScreenWidth / sc, vhh = SystemParameters.VirtualScreenHeight / sc;
                    // The window may hang 60 DIP past the left edge but keeps 80 DIP on screen at
                    // the right; it may sit 8 above the top and keeps 60 above the bottom.
                    // Math.Max keeps each upper bound at or above its lower bound.
                    _win.Left = Clamp(nx, vl - 60, Math.Max(vl - 60, vl + vw - 80));
                    _win.Top = Clamp(ny, vth - 8, Math.Max(vth - 8, vth + vhh - 60));
                }
                else if (type == "dragEnd")
                {
                    if (!_dragUi) return;
                    _dragUi = false;
                    if (_win == null) return;
                    // 拖动超过 2px 才算"用户移动过"
                    if (Math.Abs(_win.Left - _dragL0) + Math.Abs(_win.Top - _dragT0) > 2.0)
                    {
                        // The shift is the sum of both axes, so moving 1.5 right and 1 down (2.5)
                        // counts as a move.
                        _userMoved = true; _userL = _win.Left; _userT = _win.Top;
                        Log.W("aifloat drag moved " + ((int)_userL) + "," + ((int)_userT));
                    }
                }
                else if (type == "setText")
                {
                    SetTextByPath(J.S(o, "path", ""), J.S(o, "text", ""));
                }
                else if (type == "fonts")
                {
                    PostFonts();
                }
                else if (type == "colors")
                {
                    PostColors();
                }
                else if (type == "hole" || type == "dim" || type == "savedrc" || type == "savepdf" || type == "peri")
                {
                    // The tool name is passed on unchanged as the action.
                    RunToolAsync(type);
                }
                else if (type == "generate")
                {
                    // Plain generation passes no second image, while generateReal passes img2; the
                    // format defaults to png.
                    StartGenerate(J.S(o, "prompt", ""), null, J.S(o, "model", ""), J.S(o, "res", ""), J.S(o, "format", "png"));
                }
                else if (type == "generateReal")
                {
                    StartGenerate(J.S(o, "prompt", ""), J.S(o, "img2", ""), J.S(o, "model", ""), J.S(o, "res", ""), J.S(o, "format", "png"));
                }
                else if (type == "vector")
                {
                    StartVectorize();
                }
                else if (type == "vectorAI")
                {
                    StartVectorAI(J.S(o, "prompt", ""));
                }
                else if (type == "refWait")
                {
                    SetRefWait(J.B(o, "on", false));
                }
                else if (type == "refClear")
                {
                    // Drops the second reference selection.
                    _ref2Sig = null;
                    Log.W("aifloat ref2 clear by user");
                }
            }
            catch (Exception ex)
            {
                Log.W("aifloat msg err: " + ex.Message);
            }
        }

        // 推送到 UI:ready 前或出错时缓存,就绪后投递
        static void PostJson(string json)
        {
            // Runs on the UI thread; before ready, or when posting throws, the message is kept in
            // _pending.
            Action act = delegate
            {
                if (!_webReady) { _pending.Add(json); return; }
                try { _web.CoreWebView2.PostWebMessageAsJson(json); }
                catch { _pending.Add(json); }
            };
            if (_ui.CheckAccess()) act();
            else _ui.BeginInvoke(act);
        }
        static void FlushPending()
        {
            if (_pending.Count == 0) return;
            // Takes a snapshot and clears the list before sending; a message that fails here is
            // not queued again.
            string[] arr = _pending.ToArray(); _pending.Clear();
            foreach (string j in arr)
                try { _web.CoreWebView2.PostWebMessageAsJson(j); } catch { }
        }

        // 导出选区参考图,无文本时再做 OCR
        static void StartExport(string sig)
        {
            // Skips a selection already being exported or already exported.
            if (sig == _exportSig) return;
            _exportSig = sig;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The process and thread ids in the file name keep running instances and exports
                // running at once apart; a later export on the same thread overwrites the file.
                string png = Path.Combine(Path.GetTempPath(), "CDRQuickApp", "ai_ref_" + Process.GetCurrentProcess().Id + "_" + Thread.CurrentThread.ManagedThreadId + ".png");
                try
                {
                    // Runs on a pool thread so the panel stays responsive; on failure, _exportSig
                    // is cleared so the selection can be retried, and an empty dataUrl is posted.
                    Com.Run(() => { ExportSelectionPngEx(png, 2048, true); return null; }, 25000);
                    PostJson(J.Str(new Dictionary<string, object> { { "type", "ref" }, { "dataUrl", MakeDataUrl(png) } }));
                    Log.W("aifloat ref exported " + (new FileInfo(png).Length / 1024) + "KB");
                    // OCR runs on the same pool thread, after the image has been posted, and only
                    // when the last text count is zero.
                    if (_lastTextCount == 0) TryOcr(png, sig);
                }
                catch (Exception ex) { _exportSig = null; Log.W("aifloat export failed: " + ex.Message); PostJson("{\"type\":\"ref\",\"dataUrl\":\"\"}"); }
            });
        }
        static void TryOcr(string png, string sig)
        {
            // _ocrSig is set before the request, so a selection that fails OCR is not sent again.
            if (string.IsNullOrEmpty(sig) || sig == _ocrSig) return;
            _ocrSig = sig;
            try
            {
                var body = new Dictionary<string, object>();
                body["img"] = Convert.ToBase64String(File.ReadAllBytes(png));
                int code; string raw = HttpJson(OcrUrl, "POST", J.Str(body), 45000, out code);
                var o = J.Obj(J.Parse(raw));
                // Success needs an HTTP 2xx code, a JSON object and ok set to true.
                if (code < 200 || code >= 300 || o == null || !J.B(o, "ok", false))
                {
                    Log.W("aifloat ocr failed http=" + code + " " + ShortRaw(raw)); return;
                }
                string t = J.S(o, "text", "").Trim();
                // Keeps the first 200 characters, so a 350-character result is cut to 200.
                if (t.Length > 200) t = t.Substring(0, 200);
                if (_sig != sig) return;   // 选区已变,丢弃
                var ev = new Dictionary<string, object>();
                ev["type"] = "ocr"; ev["text"] = t;
                PostJson(J.Str(ev));
                Log.W("aifloat ocr ok len=" + t.Length);
            }
            catch (Exception ex) { Log.W("aifloat ocr err: " + ex.Message); }
        }

        /// <summary>
        /// Flattens line breaks and cuts to 120 characters, giving one short log line; null or
        /// empty input gives an empty string.
        /// </summary>
        static string ShortRaw(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            raw = raw.Replace("\r", " ").Replace("\n", " ");
            return raw.Length > 120 ? raw.Substring(0, 120) : raw;
        }


    }
}
