/*
 * The panel's state and helpers: web-retry counters, pin and close from the page, the
 * shared busy/result fields, the second-reference slot, the hotkey window and its user32 calls,
 * the mascot placement, the panel window and viewport for AiResultCard, and the two HTTP helpers
 * the generate, vectorize and OCR workers use. HttpJson returns the response body for every HTTP
 * status, so callers read the error text the server sends with a non-2xx code.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // WebView2 初始化重试：已排队一次 / 累计次数（ScheduleWebRetry 最多 12 次）
        static volatile bool _retryQueued;
        static int _webRetries;
        // 预加载：为 true 时面板未显示也重试初始化网页；目前只有 ShowPanel 启动初始化，保持 false
        static volatile bool _preload;
        static volatile bool _pinned;        // 面板置顶(页面 pin 按钮)
        static int _toolBusy;                // RunToolAsync 用 Interlocked 切换 0/1
        static object _lastResult;           // 最近一次 AI 生成导入的形状(_resLock 保护)
        static readonly object _ref2Lock = new object(); // 第二参考图结果锁
        static string _ref2;                 // 第二参考图 PNG
        static double[] _ref2Bb;             // 第二参考图 bbox
        static System.Windows.Interop.HwndSource _hkSrc; // 接收 WM_HOTKEY 的隐藏窗口

        const uint MOD_NOREPEAT = 0x4000;
        const int WM_HOTKEY = 0x0312;
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);

        /// <summary>面板窗口（未创建时为 null），结果卡片据此定位。</summary>
        public static Window PanelWindow { get { return _win; } }

        /// <summary>文档视口的 dip 矩形，规则同 ViewportDip。</summary>
        public static bool Viewport(out double l, out double t, out double r, out double b)
        {
            return ViewportDip(out l, out t, out r, out b);
        }

        // 页面 pin：置顶开关，回 pinAck 让页面同步按钮状态
        static void SetPinned(bool on)
        {
            _pinned = on;
            try { if (_win != null) _win.Topmost = on; } catch (Exception e) { Log.W("aifloat pin err: " + e.Message); }
            PostJson("{\"type\":\"pinAck\",\"on\":" + (on ? "true" : "false") + "}");
            Log.W("aifloat pin " + on);
        }

        // 页面 ×：收起面板，记下鼠标位置（移开后再随选区显示）
        static void CloseFromUser()
        {
            Log.W("aifloat closed by page");
            HidePanel();
            POINT cp; cp.x = 0; cp.y = 0;
            if (GetCursorPos(out cp)) { _closePt = cp; _closePtSet = true; }
        }

        // "AI助手"招牌：放在文档视口右下角，点击即激活 AI
        static void ShowMascot()
        {
            double l, t, r, b;
            if (!ViewportDip(out l, out t, out r, out b)) { l = 0; t = 0; r = 1920; b = 1040; }
            double s = AiMascot.FixedSize;
            AiMascot.Clicked = delegate { SetActive(true); };
            AiMascot.ShowAt(r - s - 16, b - s - 16, s);
        }

        // POST/GET JSON，带生成令牌；非 2xx 也返回响应正文，status 为 HTTP 状态码；连不上则抛出（同 ToolsAi）
        static string HttpJson(string url, string method, string body, int timeoutMs, out int status)
        {
            return ToolsAi.HttpJson(url, method, body, timeoutMs, out status);
        }

        // 下载到文件（覆盖）；HTTP 出错或内容为空时抛出
        static void DownloadTo(string url, string path, int timeoutMs)
        {
            ToolsAi.DownloadTo(url, path, timeoutMs);
        }
    }
}
