/*
 * Manages a borderless floating panel that hosts a WebView2. The panel is owned by the host
 * process's main window and sits next to the current selection, or is enlarged and centred in the
 * document viewport. ShowPanel creates the window when needed and parks it off-screen until the
 * web view is ready or 1600 ms have passed, then UpdatePlacement positions it. HidePanel, Reset
 * and the Closing handler all clear the shared flags _wantShow, _placed and _dragUi, so a later
 * MaybeShow tick starts from a clean state. Screen pixels are converted to DIPs by dividing by
 * _scale.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace RenteLor
{
// 本文件是 AI 浮动面板：一个无边框的小窗，内嵌 WebView2，
// 按当前选中对象定位（下 / 上 / 右 / 左），可放大到视口中央。
public static partial class AiFloat
{
    // 用户要求的面板定位：紧贴选中对象正下方，水平居中；放不下就上方 / 右 / 左。
    const double Gap = 12;

    /// <summary>
    /// Builds the count followed by, for at most the first eight items, their type, name, and
    /// position and size rounded to 0.1. For example, n=1 with a type-3 shape "A" at (10.04, 5)
    /// sized 2x2 gives "1|3,A,10,5,2,2". The out name is the first item's name.
    /// </summary>
    static bool Signature(object sel, int n, out string sig, out string name)
    {
        sig = ""; name = "";
        var s2 = new System.Text.StringBuilder();
        s2.Append(n);
        try {
            // The cap of eight bounds the work on large selections, so items past the eighth only
            // affect the signature through the leading count.
            for (int i = 1; i <= n && i <= 8; i++) {
                dynamic shp = ((dynamic)sel).Item(i);
                string tn = ""; int tp = 0;
                // A failing Name or Type read falls back to "" or 0, but any failure reading the
                // item or its geometry lands in the outer catch and returns false with an empty
                // sig.
                try { tn = (string)shp.Name; } catch { }
                try { tp = (int)shp.Type; } catch { }
                if (i == 1) name = tn;
                s2.Append('|').Append(tp).Append(',').Append(tn).Append(',')
                  .Append(Math.Round((double)shp.PositionX, 1)).Append(',')
                  .Append(Math.Round((double)shp.PositionY, 1)).Append(',')
                  .Append(Math.Round((double)shp.SizeWidth, 1)).Append(',')
                  .Append(Math.Round((double)shp.SizeHeight, 1));
            }
        } catch { return false; }
        sig = s2.ToString();
        return true;
    }

    // 页面变化 / AI 隐藏：仅重置签名；已显示要先关，避免换文档没重算位置
    static void Reset()
    {
        // Does nothing when no signature is tracked and no window is visible, so repeated resets
        // are cheap.
        if (_sig == null && (_win == null || !_win.IsVisible)) return;
        _sig = null; _exportSig = null; _ocrSig = null; _lastTextCount = 0;
        HidePanel();
    }
    static void EnsureWindow()
    {
        if (_win != null) return;
        var w = new Window();
        w.Title = "CDR助手";
        w.WindowStyle = WindowStyle.None;
        w.ResizeMode = ResizeMode.NoResize;
        w.ShowInTaskbar = false;
        w.Topmost = false;
        w.ShowActivated = false;
        w.Background = Brushes.White;
        w.Width = _w; w.Height = _h;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = -20000; w.Top = -20000; // 屏幕外藏身，就绪后再定位显示
        // The region is recomputed on handle creation, resize and load because it is built from
        // the current window rect in pixels.
        w.SourceInitialized += (s,e2)=>{ ApplyRoundCorners(w); };
        w.SizeChanged += (s,e2)=>{ ApplyRoundCorners(w); };
        w.Loaded += (s,e2)=>{ ApplyRoundCorners(w); };
        // Alt+F4 / 系统菜单关闭：不真关，藏起来回到逻辑关闭。
        w.Closing += (s, e2) => {
            // Cancelling the close keeps _win and _web alive for reuse. The cursor position at
            // that moment is recorded in _closePt and flagged by _closePtSet.
            e2.Cancel = true;
            w.Hide(); _wantShow = false; _placed = false; _dragUi = false;
            POINT p0; p0.x = 0; p0.y = 0;
            if (GetCursorPos(out p0)) { _closePt = p0; _closePtSet = true; }
        };
        // 挂到 CDR 下：父窗用当前进程主窗口（CDR）。
        try {
            var h = Process.GetCurrentProcess().MainWindowHandle;
            // An owned window stays above its owner and is hidden when the owner is minimized.
            if (h != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(w).Owner = h;
        } catch (Exception e2) { Log.W("aifloat owner err: " + e2.Message); }
        _web = new Microsoft.Web.WebView2.Wpf.WebView2();
        // 白底，避免透明/黑底闪烁
        try { _web.DefaultBackgroundColor = System.Drawing.Color.White; } catch {}
        w.Content = _web;
        _win = w;
    }

    static void ApplyRoundCorners(Window win) {
        try {
            if (win == null) return;
            var h = new WindowInteropHelper(win).Handle;
            if (h == IntPtr.Zero) return;
            RECT rect;
            if (!GetWindowRect(h, out rect)) return;
            int w = rect.right - rect.left;
            int hh = rect.bottom - rect.top;
            // Windows under 20 px in either direction are skipped.
            if (w < 20 || hh < 20) return;
            // The radius is 24 DIP scaled to pixels, with a minimum of 12 px; at _scale 1.5 it is
            // 36.
            int rad = (int)Math.Round(24.0 * _scale);
            if (rad < 12) rad = 12;
            // The +1 is needed because CreateRoundRectRgn excludes the right and bottom edges.
            var rgn = CreateRoundRectRgn(0, 0, w + 1, hh + 1, rad, rad);
            if (rgn != IntPtr.Zero) SetWindowRgn(h, rgn, true);
        } catch (Exception e) { Log.W("aifloat round err: " + e.Message); }
    }

    // 面板「应该显示」时调用（没有窗口就创建）。WebView2 尚未就绪且未超时时，
    // 先把窗口放在屏幕外（-20000）显示；就绪后由 UpdatePlacement 定位再显示。
    static void ShowPanel(bool keepPlace)
    {
        if (!keepPlace) _userMoved = false; // 首次打开 / 跨文档复位（keepPlace=false）重新随选区
        EnsureWindow();
        // 只在转为「应显示」时记下时刻。
        if (!_wantShow) { _wantShow = true; _showReq = DateTime.UtcNow; }
        if (!_webInit) InitWeb();
        // WebView2 就绪，或请求显示已过 1600ms，即视为可显示。
        bool ready = _webReady || (DateTime.UtcNow - _showReq).TotalMilliseconds >= 1600;
        // While hidden and not ready, the window is shown at -20000 so the web view can initialise
        // unseen; once ready it is placed first and then shown.
        if (!_win.IsVisible) {
            if (!ready) {
                _win.Left = -20000; _win.Top = -20000;
                _placed = false;
                try { _win.Show(); } catch { }
                return;
            }
            // 已 Ready：先定位再显示。
            UpdatePlacement(); _placed = true;
            try { _win.Show(); } catch { }
            return;
        }
        // A visible but not-ready window is still parked off-screen, so nothing is repositioned
        // yet.
        if (!ready) return;
        // 可见时只在未定位过或不保留位置时重新定位。
        if (!_placed || !keepPlace) { UpdatePlacement(); _placed = true; }
    }

    // 定时轮询：上一拍没显示出来时，下一拍补 Show。
    static void MaybeShow()
    {
        if (!_wantShow) return;
        ShowPanel(true);
    }

    static void HidePanel()
    {
        if (_zoom) {
            _zoom = false;
            // Zoom is undone before hiding so the next show starts at the normal size, and the
            // page is told zoom is off.
            try { if (_win != null) { _win.Width = _w; _win.Height = _h; } } catch {}
            try { PostJson("{\"type\":\"zoom\",\"on\":false}"); } catch {}
        }
        if (_win != null && _win.IsVisible) _win.Hide();
        _wantShow = false; _placed = false; _dragUi = false;
        _refWait = false;
        _refWaitSig = null;
        _ref2Sig = null;
        lock (_snapLock) { _snapPng = null; _snapBb = null; }
    }

    // "放大"：把窗口撑大并放到视口中央；"恢复"：还原尺寸，回到用户拖动的位置或重新定位。
    static void EnterZoom(bool on)
    {
        if (_win == null) { _zoom = on; return; }
        if (on == _zoom) return;
        _zoom = on;
        try {
            if (on) {
                double l, t, r, b;
                // Falls back to a 1920x1040 viewport.
                if (!ViewportDip(out l, out t, out r, out b)) { l = 0; t = 0; r = 1920; b = 1040; }
                double vw = r - l, vh = b - t;
                // For example, a 1600x900 viewport gives w = min(880, max(480, 992)) = 880 and h =
                // min(680, max(360, 594)) = 594.
                double w = Math.Min(880, Math.Max(480, vw * 0.62));
                double h = Math.Min(680, Math.Max(360, vh * 0.66));
                _win.Width = w; _win.Height = h;
                // The window is centred and then kept 6 DIP inside the viewport. Math.Max keeps
                // the upper bound at or above the lower one, so an oversized window pins to the
                // left/top edge.
                _win.Left = Clamp(l + (vw - w) / 2, l + 6, Math.Max(l + 6, r - 6 - w));
                _win.Top = Clamp(t + (vh - h) / 2, t + 6, Math.Max(t + 6, b - 6 - h));
                Log.W("aifloat zoom on " + (int)w + "x" + (int)h);
            } else {
                _win.Width = _w; _win.Height = _h;
                if (_userMoved) { _win.Left = _userL; _win.Top = _userT; }
                else UpdatePlacement();
                Log.W("aifloat zoom off");
            }
        } catch (Exception e) { Log.W("aifloat zoom err: " + e.Message); }
    }

    // 定位规则（用户拍板）：面板紧挨着选中对象下方，使其水平中心与对象水平中心对齐；
    // 选区靠屏幕下沿时依次改放上方 / 右 / 左（有越界就换放置方向）。
    static void UpdatePlacement()
    {
        // Placement is left alone while zoomed, after the user has moved the panel, or during a
        // drag.
        if (_zoom || _userMoved || _dragUi) return;
        double l, t, r, b;
        if (!ViewportDip(out l, out t, out r, out b))
        { l = 0; t = 0; r = 1920; b = 1080; }
        double ol, ot, orr, ob;
        if (!ObjectScreenRect(out ol, out ot, out orr, out ob))
        {
            // With no selection rectangle, the panel is centred in the viewport.
            _win.Left = (l + r) / 2 - _w / 2;
            _win.Top = (t + b) / 2 - _h / 2;
            Log.W("aifloat place no selection box, center");
            return;
        }
        double ocx = (ol + orr) / 2, ocy = (ot + ob) / 2;
        // 按 下 / 上 / 右 / 左 优先级排候选放置框，全部先钳进视口。
        var cand = new[] {
            new[] { ocx - _w / 2, ob + Gap },            // 正下方（优先）
            new[] { ocx - _w / 2, ot - Gap - _h },       // 正上方
            new[] { orr + Gap, ocy - _h / 2 },           // 正右方
            new[] { ol - Gap - _w, ocy - _h / 2 }        // 正左方
        };
        string[] mode = { "below", "above", "right", "left" };
        // 逐候选取未与选区（外扩 4）重叠的放置框；全部重叠时取重叠面积最小的。
        {
            double vl = l + 6, vt = t + 6;
            double sOv = double.MaxValue;
            int idx = 0;
            for (int i = 0; i < cand.Length; i++)
            {
                double fl = Clamp(cand[i][0], l + 6, Math.Max(l + 6, r - 6 - _w));
                double ft = Clamp(cand[i][1], t + 6, Math.Max(t + 6, b - 6 - _h));
                double ov = OverlapArea(fl, ft, fl + _w, ft + _h,
                    ol - 4, ot - 4, orr + 4, ob + 4);
                // The first candidate that does not overlap wins. Otherwise the smallest overlap
                // is kept, and the strict < keeps the earlier direction on ties. For example, a
                // selection near the bottom edge clamps the below slot back onto it, so the above
                // slot wins.
                if (ov <= 0) { vl = fl; vt = ft; idx = i; break; }
                if (ov < sOv) { sOv = ov; vl = fl; vt = ft; idx = i; }
            }
            _win.Left = vl; _win.Top = vt;
            Log.W("aifloat place mode=" + mode[idx] + " obj=" + (int)ol + "," + (int)ot + "-" + (int)orr + "," + (int)ob + " view=" + (int)l + "," + (int)t + "-" + (int)r + "," + (int)b + " -> " + (int)vl + "," + (int)vt + " " + (int)_w + "x" + (int)_h);
        }
    }

    /// <summary>
    /// The lower bound is tested first, so lo wins when lo &gt; hi.
    /// </summary>
    static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

    // 两轴对齐矩形的重叠面积（<=0 即不相交）。
    static double OverlapArea(double al, double at, double ar, double ab,
                              double bl, double bt, double br, double bb)
    {
        double w = Math.Min(ar, br) - Math.Max(al, bl);
        double h = Math.Min(ab, bb) - Math.Max(at, bt);
        // Touching or disjoint rectangles give 0.
        return (w > 0 && h > 0) ? (w * h) : 0;
    }

    // CorelDRAW 文档视口的 dip 矩形 (l, t, r, b)；失败返回 false。
    static bool ViewportDip(out double l, out double t, out double r, out double b)
    {
        l = t = r = b = 0;
        IntPtr h = GetDocHwnd();
        // Falls back to the process main window when no document window handle is available.
        if (h == IntPtr.Zero) h = Process.GetCurrentProcess().MainWindowHandle;
        RECT rc; POINT o;
        if (h == IntPtr.Zero || !GetClientRect(h, out rc)) return false;
        o.x = 0; o.y = 0; ClientToScreen(h, ref o);
        // The client origin is converted from pixels to DIPs; an origin of 300 px at _scale 1.5
        // becomes 200.
        l = o.x / _scale; t = o.y / _scale;
        r = (o.x + (rc.right - rc.left)) / _scale;
        b = (o.y + (rc.bottom - rc.top)) / _scale;
        // Viewports of 50 DIP or less in either direction count as failure, so callers use their
        // fallback size.
        return (r - l) > 50 && (b - t) > 50;
    }
}
}
