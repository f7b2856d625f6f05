/*
 * Draws a room door sign on the current drawing page in stages, through calls on Cdr. LayoutSign
 * checks the request, then takes one of two paths. The canvas stage finds or creates a document,
 * sizes its page and empties it. Every other stage reads the real page size, builds a SignLayout
 * with Layout, and runs DrawBg, DrawDecor and DrawText as the stage asks; "all" runs the three in
 * that order. Layout turns fractions of the page width and height into millimetre boxes, and FitPt
 * turns them into point sizes. SessionDocs is static state kept between calls: it maps a session
 * key to a document and the timestamp of its creation, so a later canvas call with the same key
 * reuses that document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RenteLor
{
    /// <summary>
    /// 房间门牌版式：建画板 → canvas|bg|decor|text|all 分阶段绘制，所有图形与文字经 Cdr 写入当前页。
    /// canvas 可按"会话"(session)区分文档：携带同一 session 的调用复用上一张。
    /// </summary>
    public static class ToolsDesign
    {
        /// <summary>
        /// Millimetres per typographic point (25.4 / 72). Sizes in points are multiplied by it to
        /// get millimetres, and mm limits are divided by it to get points.
        /// </summary>
        const double PtMm = 0.352778;
        /// <summary>
        /// Colour arrays hold C, M, Y, K in the range 0–100, the same order as the brand array
        /// built in LayoutSign.
        /// </summary>
        static readonly int[] Cream = new[] { 0, 3, 8, 0 };   // 乳白 C0 M3 Y8
        static readonly int[] Ink = new[] { 0, 0, 0, 90 };    // 深字 C0 M0 Y0 K90
        static readonly int[] Muted = new[] { 0, 0, 0, 45 };
        const int MaxSessions = 4;  // 会话文档上限（超出逐出最早的）

        // ---------- 会话文档表 ----------
        static readonly Dictionary<string, object[]> SessionDocs = new Dictionary<string, object[]>();

        /// <summary>
        /// Each channel is estimated as 255·(1 − min(1, colour + k)) and the three are averaged.
        /// Example: the default brand 0/100/100/10 gives 229.5, 0 and 0, an average of 76.5, so it
        /// counts as dark and gets Cream text.
        /// </summary>
        static bool IsDark(double c, double m, double y, double k)
        {
            var ave = (255 * (1 - Math.Min(1, c / 100 + k / 100)) + 255 * (1 - Math.Min(1, m / 100 + k / 100)) + 255 * (1 - Math.Min(1, y / 100 + k / 100))) / 3.0;
            return ave < 150;
        }

        /// <summary>
        /// Collects every ASCII digit in order. "A-305" yields "305", so the floor is "3F". "12"
        /// has only two digits and gives "". A null room is treated as empty.
        /// </summary>
        static string FloorOf(string room)
        {
            string digits = "";
            foreach (var ch in room ?? "")
                if (ch >= '0' && ch <= '9') digits += ch;
            return digits.Length >= 3 ? digits.Substring(0, 1) + "F" : "";
        }

        // 字宽（em）：CJK ≈1、拉丁字母∕数字 ≈0.62、细字与空格 ≈0.3。
        static double TextWEm(string text)
        {
            // Example: "305" is 3 × 0.62 = 1.86 em.
            double w = 0;
            foreach (var ch in text ?? "")
            {
                if (ch > 0x2E80) w += 1.0;
                else if (ch == ' ') w += 0.32;
                else if ("ilI.,:;!|'".IndexOf(ch) >= 0) w += 0.30;
                else w += 0.62;
            }
            // The 0.6 em floor keeps FitPt's divisor above zero.
            return Math.Max(0.6, w);
        }

        // 字号 pt：按宽度上界与高度上界（1.16× 字号）取小，下限 5pt，上限 cap。
        static double FitPt(string text, double maxW, double maxH, double cap)
        {
            // An empty text gets size 0. DrawText skips an empty dept or floor, and LayoutSign
            // rejects an empty room before any text is placed.
            if (string.IsNullOrEmpty(text)) return 0;
            // Example: "305" on a 300×150 classic sign. byW = 222 / (1.86 × 0.352778) ≈ 338pt and
            // byH = 45 / (1.16 × 0.352778) ≈ 110pt, so the result is ≈110pt. The 5pt floor applies
            // even when cap is smaller.
            double byW = maxW / (TextWEm(text) * PtMm);
            double byH = maxH / (1.16 * PtMm);
            return Math.Max(5.0, Math.Min(cap, Math.Min(byW, byH)));
        }

        /// <summary>
        /// Boxes are x, top y measured downward, width, height, all in mm. A height of 0 on a text
        /// box lets PlaceText estimate the height from the font size.
        /// </summary>
        static double[] R4(double a, double b, double c, double d) { return new[] { a, b, c, d }; }

        // ---------- 版式几何：classic / split / footer ----------
        // 所有 x 按画板宽 W、y 按高 H 相对化（mm，y 自上而下），任意画板尺寸适配。
        class SignLayout
        {
            public string Style;    // classic / split / footer
            public double W, H;     // 编辑文档宽/高（mm）
            public string Floor;    // 楼层（房号第1位数字+F，由 FloorOf 派生）
            public string Font;     // 字体
            public int[] OnBrand;   // 品牌底上的字色（按底色深浅选乳白或深字）
            public double TitleSize, DeptSize;
            public double[] Frame;  // x,y,w,h（外框）
            public double[] Dept;   // 科室文本框
            public double[] Badge;  // 楼层底块
            public double[] Room;   // 房号文本框
            public double[] Rule;   // 品牌细横线
            public double[] Kicker; // "ROOM · 房间"
            public double[] FloorRect, FloorRule, Dot; // split：左侧面
            public double[] Strip;  // footer：底部品牌条
            public double BadgeSize, RoomSize, KickerSize, FloorSize;
            public double PanelW;   // split：左侧面板宽
            public double DeptW;    // split：科室框宽（按字号）
        }

        /// <summary>
        /// Only computes geometry and draws nothing. Each style fills only its own fields and
        /// leaves the rest null or 0, so the Draw methods must branch on Style the same way. Any
        /// style that is not classic or split falls into the footer branch.
        /// </summary>
        static SignLayout Layout(string style, double w, double h, string room, string dept,
                        double c, double m, double y, double k, double titleRatio, string font)
        {
            var g = new SignLayout
            {
                Style = style, W = w, H = h,
                Floor = FloorOf(room),
                Font = string.IsNullOrEmpty(font) ? "微软雅黑" : font,
            };
            g.OnBrand = IsDark(c, m, y, k) ? Cream : Ink;
            // titleRatio>0 时按比例调整房号字号，限于 0.85–1.2 倍。
            double t = titleRatio > 0 ? Math.Min(1.2, Math.Max(0.85, titleRatio / 0.1)) : 1.0;
            // The room size is scaled by t. A titleRatio of 0.1 gives 1.0; 0.15 gives 1.5, clamped
            // to 1.2; 0.05 gives 0.5, clamped to 0.85. t is applied after FitPt, so it also scales
            // past the fitted size and past the 200pt cap.
            if (style == "classic")
            {
                // The frame is inset by 4.5% of the shorter side, which is 6.75mm on a 300×150
                // page.
                double inset = Math.Min(w, h) * 0.045;
                g.Frame = R4(inset, inset, w - 2 * inset, h - 2 * inset);
                g.Dept = R4(w * 0.12, h * 0.115, w * 0.58, 0);
                // Caps are written as a mm height turned into points: 0.072·150 / 0.352778 ≈
                // 30.6pt.
                g.DeptSize = FitPt(dept, w * 0.56, h * 0.085, h * 0.072 / PtMm);
                g.Badge = R4(w * 0.775, h * 0.100, w * 0.125, h * 0.105);
                g.BadgeSize = FitPt(g.Floor, w * 0.10, h * 0.07, h * 0.055 / PtMm);
                g.Room = R4(w * 0.100, h * 0.355, w * 0.800, 0);
                g.RoomSize = FitPt(room, w * 0.74, h * 0.30, 200) * t;
                g.Rule = R4(w * 0.42, h * 0.755, w * 0.16, Math.Max(0.8, h * 0.008));
                g.Kicker = R4(w * 0.30, h * 0.795, w * 0.40, 0);
                g.KickerSize = FitPt("ROOM · 房间", w * 0.38, h * 0.06, h * 0.03 / PtMm);
            }
            else if (style == "split")
            {
                // The floor box, floor rule, dot and dept box are all centred on w·0.17, the
                // middle of the left panel, which is 0.34·w wide.
                g.PanelW = w * 0.34;
                g.FloorRect = R4(w * 0.06, h * 0.105, w * 0.22, 0);
                g.FloorSize = FitPt(g.Floor, w * 0.22, h * 0.13, h * 0.13 / PtMm);
                g.FloorRule = R4(w * 0.06, h * 0.275, w * 0.22, Math.Max(0.8, h * 0.008));
                g.Dot = R4(w * 0.17 - w * 0.016, h * 0.895, w * 0.032, w * 0.032);
                int labelN = string.IsNullOrEmpty(dept) ? 0 : dept.Length;
                // The size is chosen so that dept.Length lines at 1.18× spacing fit in 0.52·h,
                // then capped at 0.058·h. Example: 4 characters with h = 150 gives 46.8pt, capped
                // to ≈24.7pt.
                g.DeptSize = string.IsNullOrEmpty(dept) ? 0 : Math.Min(h * 0.058 / PtMm, h * 0.52 / (Math.Max(1, labelN) * 1.18 * PtMm));
                // The box is about one character wide, 1.1 × the size in mm and at least 4mm, and
                // it stays centred on the panel. For the 24.7pt example it is ≈9.6mm wide.
                g.DeptW = Math.Max(4.0, g.DeptSize * PtMm * 1.1);
                g.Dept = R4(w * 0.17 - g.DeptW / 2, h * 0.34, g.DeptW, 0);
                g.Kicker = R4(w * 0.44, h * 0.165, w * 0.50, 0);
                g.KickerSize = FitPt("ROOM · 房间", w * 0.48, h * 0.06, h * 0.03 / PtMm);
                g.Room = R4(w * 0.42, h * 0.30, w * 0.53, 0);
                g.RoomSize = FitPt(room, w * 0.50, h * 0.33, 200) * t;
            }
            else // footer
            {
                g.Rule = R4(w * 0.44, h * 0.105, w * 0.12, Math.Max(0.8, h * 0.008));
                g.Kicker = R4(w * 0.30, h * 0.145, w * 0.40, 0);
                g.KickerSize = FitPt("ROOM · 房间", w * 0.38, h * 0.06, h * 0.03 / PtMm);
                g.Room = R4(w * 0.12, h * 0.245, w * 0.76, 0);
                g.RoomSize = FitPt(room, w * 0.70, h * 0.34, 200) * t;
                // The footer strip fills the bottom 26% of the page at full width.
                g.Strip = R4(0, h * 0.74, w, h * 0.26);
                g.Dept = R4(w * 0.070, h * 0.79, w * 0.58, 0);
                g.DeptSize = FitPt(dept, w * 0.56, h * 0.100, h * 0.06 / PtMm);
                g.Badge = R4(w * 0.82, h * 0.79, w * 0.11, h * 0.12);
                g.BadgeSize = FitPt(g.Floor, w * 0.09, h * 0.08, h * 0.055 / PtMm);
            }
            // The rounded room size is what LayoutSign reports as title_size.
            g.TitleSize = Math.Round(g.RoomSize);
            return g;
        }

        // ---------- 画板构建 helpers（全部 late binding）----------
        static dynamic PlaceRect(dynamic layer, double pageH, double[] rect, int[] fill, int[] outline, double width, double radius, string name)
        {
            // Layout's y runs downward from the top, so the bottom edge passed to CreateRect is
            // pageH − y − height. Example: the strip at y = 111, height 39, on a 150mm page starts
            // at 0.
            double x = rect[0], y = rect[1], w = rect[2], hh = rect[3];
            dynamic r = Cdr.CreateRect(layer, x, pageH - y - hh, w, hh, radius);
            // A null fill or outline array turns that part off instead of colouring it.
            if (fill != null) Cdr.FillCmyk(r, fill); else Cdr.NoFill(r);
            if (outline != null) Cdr.OutlineCmyk(r, outline, width); else Cdr.NoOutline(r);
            Cdr.Name(r, name);
            return r;
        }

        /// <summary>段落文本框：frameH>0 时用固定框高，否则按字号估算框高。返回 shape。</summary>
        static dynamic PlaceText(dynamic layer, string txt, double x, double yTop, double w, double size,
                         int[] color, bool bold, int align, string name, string font, double pageH, double frameH)
        {
            // With no fixed height, the box is 1.55 × the size in mm and at least 4mm. A 110pt
            // room gives ≈60.2mm.
            double h = frameH > 0 ? frameH : Math.Max(4, size * PtMm * 1.55);
            // A pageH of 0 or less passes yTop through unchanged. Every call here passes the page
            // height.
            double top = pageH > 0 ? pageH - yTop - h : yTop;
            return Cdr.ParaText(layer, txt, x, top, w, h, size, color, bold, align, font, name);
        }

        // ---------- 绘制 ----------
        static void DrawBg(dynamic layer, SignLayout g, int[] brand)
        {
            // The footer style uses a cream page with the brand strip created after it. The other
            // styles fill the whole page with the brand colour, and split adds a cream left panel.
            if (g.Style == "footer")
            {
                PlaceRect(layer, g.H, R4(0, 0, g.W, g.H), Cream, null, 0, 0, "dsg_bg");
                PlaceRect(layer, g.H, g.Strip, brand, null, 0, 0, "dsg_strip");
                return;
            }
            PlaceRect(layer, g.H, R4(0, 0, g.W, g.H), brand, null, 0, 0, "dsg_bg");
            if (g.Style == "split")
                PlaceRect(layer, g.H, R4(0, 0, g.PanelW, g.H), Cream, null, 0, 0, "dsg_panel");
        }

        static void DrawDecor(dynamic layer, SignLayout g, int[] brand)
        {
            if (g.Style == "classic")
            {
                // Outline only, width 0.55, in the text colour chosen for the brand background.
                PlaceRect(layer, g.H, g.Frame, null, g.OnBrand, 0.55, 0, "dsg_frame");
                PlaceRect(layer, g.H, g.Rule, g.OnBrand, null, 0, 0, "dsg_rule");
                // The badge is drawn only when a floor exists, the same condition DrawText uses
                // for the floor label.
                if (!string.IsNullOrEmpty(g.Floor))
                    PlaceRect(layer, g.H, g.Badge, Cream, null, 0, 1.2, "dsg_badge");
            }
            else if (g.Style == "split")
            {
                PlaceRect(layer, g.H, g.FloorRule, brand, null, 0, 0, "dsg_rule");
                PlaceRect(layer, g.H, g.Dot, brand, null, 0, 0.6, "dsg_dot");
            }
            else
            {
                PlaceRect(layer, g.H, g.Rule, brand, null, 0, 0, "dsg_rule");
                if (!string.IsNullOrEmpty(g.Floor))
                    PlaceRect(layer, g.H, g.Badge, Cream, null, 0, 1.2, "dsg_badge");
            }
        }

        /// <summary>
        /// Colours follow the surface each text sits on. Text on the brand fill uses OnBrand. Text
        /// on cream uses Ink, Muted or the brand colour.
        /// </summary>
        static void DrawText(dynamic layer, SignLayout g, string room, string dept, int[] brand)
        {
            string font = g.Font;
            double ph = g.H;
            string floor = g.Floor;
            if (g.Style == "classic")
            {
                if (!string.IsNullOrEmpty(dept))
                    PlaceText(layer, dept, g.Dept[0], g.Dept[1], g.Dept[2], g.DeptSize, g.OnBrand, false, 3, "dsg_dept", font, ph, 0);
                if (!string.IsNullOrEmpty(floor))   // 房号不足 3 位数字时 FloorOf 返回 ""，不画楼层
                    PlaceText(layer, floor, g.Badge[0], g.Badge[1] + g.Badge[3] * 0.22, g.Badge[2], g.BadgeSize, brand, true, 3, "dsg_floor", font, ph, 0);
                PlaceText(layer, room, g.Room[0], g.Room[1], g.Room[2], g.RoomSize, g.OnBrand, true, 3, "dsg_room", font, ph, 0);
                PlaceText(layer, "ROOM · 房间", g.Kicker[0], g.Kicker[1], g.Kicker[2], g.KickerSize, g.OnBrand, false, 3, "dsg_kicker", font, ph, 0);
            }
            else if (g.Style == "split")
            {
                if (!string.IsNullOrEmpty(floor))
                    PlaceText(layer, floor, g.FloorRect[0], g.FloorRect[1], g.FloorRect[2], g.FloorSize, brand, true, 3, "dsg_floor", font, ph, 0);
                if (!string.IsNullOrEmpty(dept))
                    PlaceText(layer, dept, g.Dept[0], g.Dept[1], g.Dept[2], g.DeptSize, Ink, false, 3, "dsg_dept", font, ph, ph * 0.52);
                PlaceText(layer, "ROOM · 房间", g.Kicker[0], g.Kicker[1], g.Kicker[2], g.KickerSize, g.OnBrand, false, 1, "dsg_kicker", font, ph, 0);
                PlaceText(layer, room, g.Room[0], g.Room[1], g.Room[2], g.RoomSize, g.OnBrand, true, 3, "dsg_room", font, ph, 0);
            }
            else
            {
                PlaceText(layer, "ROOM · 房间", g.Kicker[0], g.Kicker[1], g.Kicker[2], g.KickerSize, Muted, false, 3, "dsg_kicker", font, ph, 0);
                PlaceText(layer, room, g.Room[0], g.Room[1], g.Room[2], g.RoomSize, Ink, true, 3, "dsg_room", font, ph, 0);
                if (!string.IsNullOrEmpty(dept))
                    PlaceText(layer, dept, g.Dept[0], g.Dept[1], g.Dept[2], g.DeptSize, g.OnBrand, false, 1, "dsg_dept", font, ph, 0);
                if (!string.IsNullOrEmpty(floor))
                    PlaceText(layer, floor, g.Badge[0], g.Badge[1] + g.Badge[3] * 0.22, g.Badge[2], g.BadgeSize, brand, true, 3, "dsg_floor", font, ph, 0);
            }
        }

        // ---------- 入口 ----------

        public static Dictionary<string, object> LayoutSign(Dictionary<string, object> a)
        {
            // Stage and style are lower-cased before checking, so "ALL" is accepted.
            string stage = J.S(a, "stage", "all").ToLowerInvariant();
            string style = J.S(a, "style", "classic").ToLowerInvariant();
            string room = J.S(a, "room", ""), deptIn = J.S(a, "dept", "");
            double width = J.N(a, "width", 300), height = J.N(a, "height", 150);
            // The default brand colour is C0 M100 Y100 K10.
            double c = J.N(a, "c", 0), m = J.N(a, "m", 100), y = J.N(a, "y", 100), k = J.N(a, "k", 10);
            double titleRatio = J.N(a, "title_ratio", 0);
            string font = J.S(a, "font", "微软雅黑");
            string session = J.S(a, "session", "panel");
            // 画板尺寸限定在 30–2000 × 20–2000 mm
            width = Math.Max(30.0, Math.Min(2000.0, width)); height = Math.Max(20.0, Math.Min(2000.0, height));
            // Arguments are checked before any document is touched. Width and height are already
            // clamped, so a width of 10 becomes 30.
            if (stage != "canvas" && stage != "bg" && stage != "decor" && stage != "text" && stage != "all")
                return R.Fail("stage 只支持 canvas/bg/decor/text/all");
            if (style != "classic" && style != "split" && style != "footer")
                return R.Fail("style 只支持 classic/split/footer");
            if (Cdr.App == null) return R.Fail("CorelDRAW 未连接");
            var sw = Stopwatch.StartNew();
            dynamic doc; bool reused = false;
            // Only the canvas stage picks or creates a document. The other stages draw on whatever
            // document is active.
            if (stage == "canvas")
            {
                doc = null;
                // An empty session turns off reuse and tracking. The default key is "panel".
                if (!string.IsNullOrEmpty(session) && SessionDocs.TryGetValue(session, out object[] sdArr))
                {
                    // Each entry is { document, Stopwatch timestamp taken when it was stored }.
                    dynamic sd = sdArr[0];
                    // 已关闭的文档访问属性会抛异常，视为不可复用。
                    try { int ix = (int)sd.ActivePage.Index; doc = sd; reused = true; }
                    catch { doc = null; }
                }
                if (doc == null)
                {
                    doc = Cdr.NewDoc();
                    if (!string.IsNullOrEmpty(session))
                    {
                        // When the table is full, the session stored earliest (by its timestamp) is
                        // removed before the new session is added. Documents stay open and are only
                        // forgotten.
                        if (SessionDocs.Count >= MaxSessions)
                        {
                            string oldest = null;
                            // Linear search for the smallest timestamp. The timestamp is set only
                            // when a document is created, so reuse does not refresh it.
                            foreach (var k2 in SessionDocs.Keys) if (oldest == null || (long)SessionDocs[k2][1] < (long)SessionDocs[oldest][1]) oldest = k2;
                            if (oldest != null) SessionDocs.Remove(oldest);
                        }
                        // This also replaces a stale entry kept under the same key.
                        SessionDocs[session] = new object[] { doc, Stopwatch.GetTimestamp() };
                    }
                }
                // A reused session document is activated too, so the later stages draw on it.
                try { doc.Activate(); } catch { }
            }
            else
            {
                // After a canvas call activates its document, that document is the one found here.
                doc = Cdr.A.ActiveDocument;
                if (doc == null) return R.Fail("没有打开的文档，先建画板");
            }
            // Document units are set to millimetres for every stage. SetSize and all geometry below
            // are in mm.
            doc.Unit = Cdr.UnitMM;
            dynamic page = doc.ActivePage;
            try { page.Activate(); } catch { }
            if (stage == "canvas")
            {
                // The request's width and height are used only here. Later stages read the page's
                // own size.
                page.SetSize(width, height);
                // Removes every shape, so running canvas again restarts the sign on the same page.
                Cdr.ClearShapes(page);
                try { doc.ClearSelection(); } catch { }
                int canvasShapes = 0;
                try { canvasShapes = (int)page.Shapes.Count; } catch { }
                return R.Ok("画板就绪: " + width + "×" + height + " mm",
                    "stage", stage, "width", width, "height", height, "reused_doc", reused,
                    "shapes", canvasShapes, "elapsed_ms", sw.ElapsedMilliseconds);
            }
            // Layout is based on the actual page size, not on the request's width and height.
            double pageW = (double)page.SizeWidth;    // 页面宽（mm）
            double pageH = (double)page.SizeHeight;   // 页面高（mm）
            dynamic layer = page.ActiveLayer;
            // The brand colour is rounded to whole percentages.
            int[] brand = new[] { (int)Math.Round(c), (int)Math.Round(m), (int)Math.Round(y), (int)Math.Round(k) };
            SignLayout g = Layout(style, pageW, pageH, room, deptIn, c, m, y, k, titleRatio, font);
            // A single stage adds shapes without clearing any first, so running bg twice stacks a
            // second background.
            if (stage == "bg" || stage == "all") DrawBg(layer, g, brand);
            if (stage == "decor" || stage == "all") DrawDecor(layer, g, brand);
            if (stage == "text" || stage == "all")
            {
                // In "all", the background and decoration are already drawn when this check fails.
                if (string.IsNullOrEmpty((room ?? "").Trim())) return R.Fail("房间号为空");
                DrawText(layer, g, room.Trim(), (deptIn ?? "").Trim(), brand);
            }
            int shapes = 0;
            try { shapes = (int)page.Shapes.Count; } catch { }
            string styleName = style == "classic" ? "经典" : (style == "split" ? "分栏" : "底栏");
            // cmyk is reported truncated with (int), while the drawn brand colour was rounded.
            return R.Ok("版式 " + stage + ": " + styleName,
                "stage", stage, "style", style, "style_name", styleName,
                "floor", g.Floor, "title_size", (int)g.TitleSize, "dept_size", (int)Math.Round(g.DeptSize),
                "cmyk", new object[] { (int)c, (int)m, (int)y, (int)k }, "shapes", shapes,
                "elapsed_ms", sw.ElapsedMilliseconds);
        }
    }
}
