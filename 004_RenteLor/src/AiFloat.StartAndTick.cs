/*
 * Drives a floating AI panel by polling the active drawing document on a 400 ms background
 * dispatcher timer. Start runs its setup once, on the UI dispatcher at idle priority. From then
 * on, each Tick reads the current selection, reduces it to a signature and compares that with the
 * cached one. A changed signature shows the panel, posts the selection state and starts an export.
 * A change of document clears every cached signature and the frozen reference image, and while
 * reference-wait mode is on, a new selection is captured as a second reference instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenteLor
{
    // ===== 智绘AI · 悬浮入口 =====
    public static partial class AiFloat
    {
        public const string PageUrl = "https://app.example/mock/ai-zhihui.html?v=20261127k";
        internal const string GenUrl = "https://api.example/api/ai/cdr-gen.php";
        const string OcrUrl = "https://api.example/api/ai/cdr-ocr.php";
        internal const string GenToken = "YOUR_GEN_TOKEN"; // 与服务端令牌成对配置
        /// <summary>
        /// _started makes Start a one-time call, and _ui is the dispatcher that SetActive marshals
        /// onto.
        /// </summary>
        static bool _started; static Dispatcher _ui; static DispatcherTimer _timer;
        static Window _win; static WebView2 _web; static bool _webInit, _webReady;
        static volatile bool _active; // 开关
        public static event Action<bool> StateChanged; // 开关状态变化事件(供开关按钮高亮)
        static string _sig, _exportSig, _ocrSig;
        static volatile bool _genBusy;
        static volatile bool _refWait;   // 参考图等待态
        static string _refWaitSig;       // 进入参考图等待态时的选区指纹
        static string _ref2Sig;          // 第二参考图选区指纹
        static string _docKey;           // 当前文档key
        static string _snapPng;          // 本文档冻结参考图
        static double[] _snapBb;         // 参考图 bbox
        static POINT _closePt;           // 面板关闭时的鼠标位置(移开后再显示)
        static bool _closePtSet;
        static bool _zoom;
        static bool _wantShow; static DateTime _showReq;
        static bool _placed;
        static bool _dragUi; static double _dragX0, _dragY0, _dragL0, _dragT0; // 面板自身拖动
        static bool _userMoved; static double _userL, _userT; // 用户拖动后的保持位置
        static bool _loaderPathSet;

        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref POINT p);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr h, IntPtr rgn, bool redraw);
        [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int ew, int eh);

        public static bool IsActive { get { return _active; } }

        public static void Start(object app)
        {
            // The check and the set happen inside one lock, so when calls race only one of them
            // goes on to initialize.
            lock (_lock)
            {
                if (_started) return;
                _started = true;
            }
            // The calling thread's dispatcher becomes the UI dispatcher, and the timer is created
            // on it below, so Start is expected to be called from the UI thread.
            _ui = Dispatcher.CurrentDispatcher;
            // Setup waits until the application is idle. If it throws, the error is only logged
            // and _started stays true, so setup is not retried.
            _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                try
                {
                    _scale = ScaleOf();
                    _timer = new DispatcherTimer(DispatcherPriority.Background, _ui);
                    _timer.Interval = TimeSpan.FromMilliseconds(400);
                    _timer.Tick += delegate { Tick(); };
                    _timer.Start();
                    LoadSettings(); // 恢复已保存的设置与快捷键
                    Log.W("aifloat started scale=" + _scale);
                    ProbeDoc();
                }
                catch (Exception ex) { Log.W("aifloat init failed: " + ex); }
            }));
        }

        public static bool SetActive(bool active)
        {
            // Invoke blocks until the change is applied, so the _active returned below already
            // reflects it.
            if (_ui != null && !_ui.CheckAccess()) { _ui.Invoke(new Action(delegate { SetActiveOnUi(active); })); }
            else SetActiveOnUi(active);
            return _active;
        }
        public static bool ToggleActive() { return SetActive(!_active); }
        static void SetActiveOnUi(bool active)
        {
            _active = active;
            // Clearing the cached signatures makes the next Tick treat the current selection as
            // new, so it is re-shown and re-exported.
            _sig = null; _exportSig = null; _ocrSig = null; _lastTextCount = 0; _closePtSet = false;
            if (!active) HidePanel(); else Tick();
            NotifyState();
        }
        static void NotifyState()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot null it. Exceptions from subscribers are logged and swallowed.
            bool now = _active; Action<bool> ev = StateChanged;
            if (ev != null) { try { ev(now); } catch (Exception ex) { Log.W("aifloat state event: " + ex.Message); } }
        }
        static void Tick()
        {
            try
            {
                if (!_active) return;
                MaybeShow();
                // 鼠标左键按下时不刷新状态,等松开后下一周期再评估
                if ((GetAsyncKeyState(0x01) & 0x8000) != 0) return;
                // Any failure while reading the COM document counts as having no document.
                dynamic doc = null; try { doc = Cdr.A.ActiveDocument; } catch { }
                if (doc == null) { Reset(); return; }
                string dk = DocKey(doc);
                // Both keys must be known and different. A null key neither clears the state nor
                // replaces the stored key. For example, switching from document A to document B
                // clears the references, while a null key leaves A as the stored key.
                if (dk != null && _docKey != null && dk != _docKey)
                {
                    _sig = null; _exportSig = null; _ocrSig = null; _lastTextCount = 0; _refWait = false; _refWaitSig = null; _ref2Sig = null;
                    lock (_snapLock) { _snapPng = null; _snapBb = null; }
                    PostJson("{\"type\":\"ref2\",\"clear\":true}");
                    Log.W("aifloat doc changed, refs cleared");
                }
                if (dk != null) _docKey = dk;
                // This check comes after the document tracking, so switching documents still
                // clears the references while a generation is running.
                if (_genBusy) return; // 生成中不改变面板状态
                dynamic sel = null; int n = 0;
                try { sel = doc.SelectionRange; n = (int)sel.Count; } catch { n = 0; }
                // In wait mode an empty selection keeps the wait, and nulling _sig lets the same
                // shapes count as new later.
                if (n <= 0) { if (_refWait) { _sig = null; return; } Reset(); return; }
                string sig; string name;
                // If no signature can be built, this cycle is skipped and no state changes.
                if (!Signature(sel, n, out sig, out name)) return;
                if (_refWait)
                {   // 参考图等待态:新选区作为第二参考图
                    _sig = sig;
                    // Neither the selection that started the wait nor the one already taken as the
                    // second reference is captured again.
                    if (!_genBusy && sig != _refWaitSig && sig != _ref2Sig) { _ref2Sig = sig; CaptureRef2(sig); }
                    return;
                }
                if (sig == _sig)
                {
                    if ((_win == null || !_win.IsVisible))
                    {
                        POINT mp; mp.x = 0; mp.y = 0; GetCursorPos(out mp);
                        // The cursor's Manhattan distance from where the panel was closed must
                        // exceed 24 px times the scale; at scale 1.5 that is 36 px. The panel also
                        // reopens when no close point is recorded.
                        if (!_closePtSet || Math.Abs(mp.x - _closePt.x) + Math.Abs(mp.y - _closePt.y) > 24 * _scale) { _closePtSet = false; ShowPanel(false); }
                    }
                    return;
                }
                _sig = sig;
                ShowPanel(false);
                PostState(sel, n, name);
                StartExport(sig);
            }
            catch (Exception ex)
            {
                // Errors are logged, and the timer keeps running, so polling resumes on the next
                // tick.
                Log.W("aifloat tick: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
