/*
 * Cleans a downloaded SVG, widens its frame to a target aspect ratio, then sizes and places a
 * drawn shape against a base box. NormalizeSvg checks the file and strips metadata and the
 * xmlns:c2pa attribute. It reads the frame from viewBox, or else from root width/height, and grows
 * one side evenly. SetSvgFrame rewrites the root tag, and the file is saved in place. MoveBelow
 * works through dynamic calls: it scales the shape to the base width, then moves it by repeated
 * box checks.
 */
using System;
using System.IO;
using System.Text;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // AI 下载的 SVG 去掉 <metadata>，避免放置后留下无法按名称删除的残留组
        private static void NormalizeSvg(string path, double ar)
        {
            // A missing file or one under 1024 bytes counts as a failed download and throws.
            if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length < 1024) throw new Exception("矢量文件下载失败");
            string s = System.IO.File.ReadAllText(path, Encoding.UTF8);
            if (s.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) < 0) throw new Exception("AI 返回的矢量内容异常");
            // The lazy match removes each metadata block on its own, so text between two blocks
            // stays.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"<metadata>[\s\S]*?</metadata>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "\\s+xmlns:c2pa=\"[^\"]*\"", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // 画板比例和选择框的长宽比差太多时，参考图已经有意识地被填充满画板；
            // 放置前等比外扩 viewBox（四周背景延伸，不裁切主体）。绝不再加入背板。
            if (ar > 0.02 && ar < 50)
            {
                // Only a viewBox with exactly four numbers counts; otherwise vx and vy stay 0 and
                // the size comes from the root width and height, with any unit suffix ignored.
                var vbm = System.Text.RegularExpressions.Regex.Match(s, "viewBox=\"\\s*([-+0-9.eE]+)\\s+([-+0-9.eE]+)\\s+([-+0-9.eE]+)\\s+([-+0-9.eE]+)\\s*\"");
                double vx=0,vy=0,sw=0,sh=0;
                if (vbm.Success)
                {
                    vx=Num(vbm.Groups[1].Value); vy=Num(vbm.Groups[2].Value); sw=Num(vbm.Groups[3].Value); sh=Num(vbm.Groups[4].Value);
                }
                else
                {
                    var wm = System.Text.RegularExpressions.Regex.Match(s, "<svg\\b[^>]*\\bwidth=\"\\s*([-+0-9.eE]+)");
                    var hm = System.Text.RegularExpressions.Regex.Match(s, "<svg\\b[^>]*\\bheight=\"\\s*([-+0-9.eE]+)");
                    if (wm.Success) sw=Num(wm.Groups[1].Value);
                    if (hm.Success) sh=Num(hm.Groups[1].Value);
                }
                // If no size is found or it does not parse, Num yields 0 and only the cleanup is
                // saved.
                if (sw > 0.01 && sh > 0.01)
                {
                    double or = sw / sh;
                    double nx=vx, ny=vy, nw=sw, nh=sh;
                    // Example: sw=100, sh=200, ar=1 gives or=0.5, so nw=200 and nx=vx-50, adding
                    // 50 units on each side. Equal ratios change nothing, but the frame is still
                    // rewritten.
                    if (or < ar) { nw = sh * ar; nx = vx - (nw - sw) / 2; }          // 图偏瘦：左右外扩
                    else if (or > ar) { nh = sw / ar; ny = vy - (nh - sh) / 2; }     // 图偏宽：上下外扩
                    s = SetSvgFrame(s, nx, ny, nw, nh, sw, sh);
                    Log.W("aifloat vecai svg frame " + sw.ToString("0.#") + "x" + sh.ToString("0.#") + " -> " + nw.ToString("0.#") + "x" + nh.ToString("0.#") + " ar=" + ar.ToString("0.###"));
                }
            }
            // Passing false writes UTF-8 without a byte order mark.
            System.IO.File.WriteAllText(path, s, new UTF8Encoding(false));
        }

        // 同步 width/height 与 viewBox（保持 1 单位 = 1 pt 的用户单位不变，画面原样显示于新画布）
        private static string SetSvgFrame(string s, double nx, double ny, double nw, double nh, double w0, double h0)
        {
            var sm = System.Text.RegularExpressions.Regex.Match(s, "<svg\\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!sm.Success) return s;
            string tag = sm.Value;
            double ow = 0, oh = 0;
            // Attributes are read only from the root tag.
            var am = System.Text.RegularExpressions.Regex.Match(tag, "\\bwidth=\"\\s*([-+0-9.eE]+)");
            var bm = System.Text.RegularExpressions.Regex.Match(tag, "\\bheight=\"\\s*([-+0-9.eE]+)");
            if (am.Success) ow = Num(am.Groups[1].Value);
            if (bm.Success) oh = Num(bm.Groups[1].Value);
            // A missing or non-positive width or height falls back to the old frame size, so one
            // unit keeps one unit of output.
            if (ow <= 0) ow = w0;
            if (oh <= 0) oh = h0;
            string newTag = System.Text.RegularExpressions.Regex.Replace(tag, "\\s+width=\"[^\"]*\"", "");
            newTag = System.Text.RegularExpressions.Regex.Replace(newTag, "\\s+height=\"[^\"]*\"", "");
            newTag = System.Text.RegularExpressions.Regex.Replace(newTag, "\\s+viewBox=\"[^\"]*\"", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The size scales with the frame. Example: width 300 with frame width 100 widened to
            // 200 gives 600. Invariant culture keeps a dot as the decimal mark.
            string add = " width=\"" + (ow * nw / w0).ToString("0.###", inv) + "\" height=\"" + (oh * nh / h0).ToString("0.###", inv)
                       + "\" viewBox=\"" + nx.ToString("0.####", inv) + " " + ny.ToString("0.####", inv) + " " + nw.ToString("0.####", inv) + " " + nh.ToString("0.####", inv) + "\"";
            // Drops the final '>' and trailing spaces so the new attributes sit inside the tag.
            newTag = newTag.Substring(0, newTag.Length - 1).TrimEnd() + add + ">";
            return s.Substring(0, sm.Index) + newTag + s.Substring(sm.Index + sm.Length);
        }

        /// <summary>
        /// TryParse leaves d at 0 on failure, so bad text reads as 0.
        /// </summary>
        private static double Num(string v) { double d; double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d); return d; }

        // 协议 ComponentPlacement：组必须落在剪影正下方，占满剪影宽度；再贴近并复核
        private static void MoveBelow(dynamic doc, dynamic sh, double[] baseBb)
        {
            // Indexes 0 and 2 give the horizontal span to fill, and 1 gives the edge the shape is
            // placed against.
            double b0 = baseBb[0], b1 = baseBb[1], b2 = baseBb[2];
            double tw = b2 - b0;
            if (tw <= 0.01) return;
            // 第一步：等比放大/缩小到底座宽度；绝不再把矢量塞进统一背板里。
            double x1, y1, x2, y2;
            if (!ShapeBox(sh, out x1, out y1, out x2, out y2)) return;
            double sw = x2 - x1, sh2 = y2 - y1;
            if (sw <= 0.01 || sh2 <= 0.01) return;
            // Example: tw=50 and sw=100 give sc=0.5, halving both sides to keep the ratio. Changes
            // under 0.2% are skipped.
            double sc = tw / sw;
            if (Math.Abs(sc - 1.0) > 0.002)
            {
                // If SetSize throws, width and height are set one by one; a second failure is
                // ignored.
                try { sh.SetSize(sw * sc, sh2 * sc); }
                catch (Exception e0) { Log.W("aifloat below setsize: " + e0.Message); try { sh.SizeWidth = sw * sc; sh.SizeHeight = sh2 * sc; } catch { } }
            }
            double gap = 0;
            // The gap is 20 times what doc.ToUnits(1.0, 3) returns. A failure, a non-positive or
            // NaN value, or a value over 1,000,000 gives no gap.
            try { gap = Math.Max(0, (double)doc.ToUnits(1.0, Cdr.UnitMM)) * 20.0; } catch { }
            if (gap <= 0 || Double.IsNaN(gap) || gap > 1000000) gap = 0;
            double target = b1 - gap;
            // 第二步：轴对齐边框移动。随后逐步复核，兼容 shape 外发光/特效带来的可视包围差。
            for (int i = 0; i < 3; i++)
            {
                double nx1, ny1, nx2, ny2;
                if (!ShapeBox(sh, out nx1, out ny1, out nx2, out ny2)) return;
                double dx = b0 - nx1, dy = target - ny2;
                if (Math.Abs(dx) < 0.05 && Math.Abs(dy) < 0.05) return;
                try
                {
                    sh.PositionX = (double)sh.PositionX + dx;
                    sh.PositionY = (double)sh.PositionY + dy;
                }
                catch (Exception e) { Log.W("aifloat below nudge: " + e.Message); return; }
            }
        }
    }
}
