/*
 * Stands in for the design program's file output and input (part of the object-model stand-in in
 * DesignApp.cs): bitmap export (PNG/JPEG of the asked pixel size, drawn from the page's shapes with
 * System.Drawing), SVG export, PDF publishing (a small valid PDF, one page per published page, shapes
 * as filled paths), and the native document file. The native file here is the stand-in's own: a RIFF
 * container (form type "CDRs") whose "sdoc" chunk holds the pages and shapes as tab-separated lines;
 * OpenDocument reads it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs
{
    static class DesignFiles
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const double PtMm = 25.4 / 72;

        static string N(double v) { return Math.Round(v, 4).ToString("0.####", Inv); }
        static double D(string s) { return double.Parse(s, Inv); }
        static Color Rgb(DesignColor c) { return Color.FromArgb(c.R, c.G, c.B); }

        static void EnsureDir(string path)
        {
            string d = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
        }

        // ---------- 位图 ----------
        internal static void WriteBitmap(DesignPage p, DesignRect area, double k, string path, int filter, int w, int h, bool transparent)
        {
            // Only the two filter values that the save step below maps to PNG and JPEG are
            // handled; any other export filter throws NotSupportedException here, whereas the
            // design program itself writes many more bitmap formats.
            if (filter != 802 && filter != 774) throw new NotSupportedException("bitmap filter " + filter);
            double ax = area != null ? area.X * k : 0, ay = area != null ? area.Y * k : 0;
            double aw = area != null ? area.W * k : p.Wmm, ah = area != null ? area.H * k : p.Hmm;
            EnsureDir(path);
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(transparent && filter == 802 ? Color.Transparent : Color.White);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    float sx = (float)(w / aw), sy = (float)(h / ah);
                    foreach (var s in p.List)
                    {
                        var r = new RectangleF((float)((s.X - ax) * sx), (float)((ay + ah - s.Y - s.H) * sy), (float)(s.W * sx), (float)(s.H * sy));
                        Draw(g, s, r, sy);
                    }
                }
                bmp.Save(path, filter == 802 ? ImageFormat.Png : ImageFormat.Jpeg);
            }
        }

        static void Draw(Graphics g, DesignShape s, RectangleF r, float pxPerMm)
        {
            if (s.Kind == "image")
            {
                if (s.Source.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) DrawSvg(g, File.ReadAllText(s.Source), r);
                else using (var img = Image.FromFile(s.Source)) g.DrawImage(img, r);
                return;
            }
            if (s.Text != null)
            {
                if (s.Fill.Type != 1) return;
                // GDI+ may lack the named font: the generic sans-serif family draws in its place.
                using (var f = new Font(FontFamily.GenericSansSerif, (float)Math.Max(1, s.Text.Story.Size * PtMm * pxPerMm), GraphicsUnit.Pixel))
                using (var b = new SolidBrush(Rgb(s.Fill.UniformColor)))
                {
                    // Artistic text runs on one line from its corner; paragraph text wraps in its frame.
                    if (s.Kind == "art") g.DrawString(s.Text.Story.Text, f, b, r.Location);
                    else g.DrawString(s.Text.Story.Text, f, b, r);
                }
                return;
            }
            if (s.Fill.Type == 1)
                using (var b = new SolidBrush(Rgb(s.Fill.UniformColor)))
                {
                    if (s.Kind == "ellipse") g.FillEllipse(b, r); else g.FillRectangle(b, r);
                }
            if (s.Outline.Width > 0)
                using (var pen = new Pen(Rgb(s.Outline.Color), (float)(s.Outline.Width * pxPerMm)))
                {
                    if (s.Kind == "ellipse") g.DrawEllipse(pen, r.X, r.Y, r.Width, r.Height); else g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                }
        }

        /// <summary>
        /// An imported SVG is drawn roughly: its box in the first colour the file names, then its
        /// embedded PNG images at their viewBox places. Gradients, paths and text are not drawn.
        /// </summary>
        static void DrawSvg(Graphics g, string svg, RectangleF r)
        {
            Match c = Regex.Match(svg, "(?:fill|stop-color)=\"(#[0-9A-Fa-f]{6})\"");
            if (c.Success) using (var b = new SolidBrush(ColorTranslator.FromHtml(c.Groups[1].Value))) g.FillRectangle(b, r);
            Match vb = Regex.Match(svg, "viewBox=\"([-0-9. ]+)\"");
            if (!vb.Success) return;
            double[] v = vb.Groups[1].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(D).ToArray();
            float kx = (float)(r.Width / v[2]), ky = (float)(r.Height / v[3]);
            foreach (Match m in Regex.Matches(svg, "<image[^>]*?\\sx=\"([-0-9.]+)\" y=\"([-0-9.]+)\" width=\"([0-9.]+)\" height=\"([0-9.]+)\" xlink:href=\"data:image/png;base64,([^\"]+)\""))
                using (var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(m.Groups[5].Value))))
                    g.DrawImage(img, r.X + (float)((D(m.Groups[1].Value) - v[0]) * kx), r.Y + (float)((D(m.Groups[2].Value) - v[1]) * ky),
                        (float)(D(m.Groups[3].Value) * kx), (float)(D(m.Groups[4].Value) * ky));
        }

        // ---------- SVG ----------
        internal static void WriteSvg(DesignPage p, string path)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"")
              .Append(N(p.Wmm)).Append("mm\" height=\"").Append(N(p.Hmm)).Append("mm\" viewBox=\"0 0 ").Append(N(p.Wmm)).Append(' ').Append(N(p.Hmm)).Append("\">\n");
            foreach (var s in p.List)
            {
                double top = p.Hmm - s.Y - s.H;
                string fill = s.Fill.Type == 1 ? s.Fill.UniformColor.HexValue : "none";
                string stroke = s.Outline.Width > 0 ? " stroke=\"" + s.Outline.Color.HexValue + "\" stroke-width=\"" + N(s.Outline.Width) + "\"" : "";
                string id = s.Name != "" ? " id=\"" + Esc(s.Name) + "\"" : "";
                if (s.Kind == "image")
                {
                    string mime = s.Source.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml" : "image/png";
                    sb.Append("<image").Append(id).Append(" x=\"").Append(N(s.X)).Append("\" y=\"").Append(N(top)).Append("\" width=\"").Append(N(s.W))
                      .Append("\" height=\"").Append(N(s.H)).Append("\" xlink:href=\"data:").Append(mime).Append(";base64,")
                      .Append(Convert.ToBase64String(File.ReadAllBytes(s.Source))).Append("\"/>\n");
                }
                else if (s.Text != null)
                    sb.Append("<text").Append(id).Append(" x=\"").Append(N(s.X)).Append("\" y=\"").Append(N(top + s.Text.Story.Size * PtMm)).Append("\" font-family=\"")
                      .Append(Esc(s.Text.Story.Font)).Append("\" font-size=\"").Append(N(s.Text.Story.Size * PtMm)).Append("\"")
                      .Append(s.Text.Story.Bold ? " font-weight=\"bold\"" : "").Append(" fill=\"").Append(fill).Append("\">").Append(Esc(s.Text.Story.Text)).Append("</text>\n");
                else if (s.Kind == "ellipse")
                    sb.Append("<ellipse").Append(id).Append(" cx=\"").Append(N(s.X + s.W / 2)).Append("\" cy=\"").Append(N(top + s.H / 2)).Append("\" rx=\"").Append(N(s.W / 2))
                      .Append("\" ry=\"").Append(N(s.H / 2)).Append("\" fill=\"").Append(fill).Append('"').Append(stroke).Append("/>\n");
                else
                    sb.Append("<rect").Append(id).Append(" x=\"").Append(N(s.X)).Append("\" y=\"").Append(N(top)).Append("\" width=\"").Append(N(s.W)).Append("\" height=\"").Append(N(s.H))
                      .Append("\" rx=\"").Append(N(s.Radius)).Append("\" fill=\"").Append(fill).Append('"').Append(stroke).Append("/>\n");
            }
            sb.Append("</svg>\n");
            EnsureDir(path);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        static string Esc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }

        // ---------- PDF ----------
        internal static void WritePdf(List<DesignPage> pages, double bleedMm, string path)
        {
            var objs = new List<string> { null, null };   // 1 catalog, 2 pages
            var kids = new List<int>();
            double b = bleedMm / PtMm;
            foreach (var p in pages)
            {
                var c = new StringBuilder();
                c.Append("1 0 0 1 ").Append(N(b)).Append(' ').Append(N(b)).Append(" cm\n");
                foreach (var s in p.List)
                {
                    // Only shapes with a uniform fill that are neither text nor images reach the
                    // PDF, and outlines are never drawn, whereas the design program's own
                    // publishing keeps text, images and outlines.
                    if (s.Fill.Type != 1 || s.Text != null || s.Kind == "image") continue;
                    var col = s.Fill.UniformColor;
                    c.Append(N(col.R / 255.0)).Append(' ').Append(N(col.G / 255.0)).Append(' ').Append(N(col.B / 255.0)).Append(" rg\n");
                    double x = s.X / PtMm, y = s.Y / PtMm, w = s.W / PtMm, h = s.H / PtMm;
                    if (s.Kind == "ellipse")
                    {
                        // Four Bézier quarters, 0.5523 being the control-point ratio for a circle.
                        double rx = w / 2, ry = h / 2, cx = x + rx, cy = y + ry, kx = rx * 0.5523, ky = ry * 0.5523;
                        c.Append(N(cx + rx)).Append(' ').Append(N(cy)).Append(" m\n")
                         .Append(string.Join(" ", new[] { cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry }.Select(N))).Append(" c\n")
                         .Append(string.Join(" ", new[] { cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy }.Select(N))).Append(" c\n")
                         .Append(string.Join(" ", new[] { cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry }.Select(N))).Append(" c\n")
                         .Append(string.Join(" ", new[] { cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy }.Select(N))).Append(" c f\n");
                    }
                    else c.Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n");
                }
                string content = c.ToString();
                objs.Add("<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
                int contentId = objs.Count;
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(p.Wmm / PtMm + 2 * b) + " " + N(p.Hmm / PtMm + 2 * b) + "] /Contents " + contentId + " 0 R >>");
                kids.Add(objs.Count);
            }
            objs[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(i => i + " 0 R")) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            EnsureDir(path);
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        // ---------- 导入尺寸 ----------
        internal static double[] ImportSize(string path)
        {
            if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                string head = File.ReadAllText(path);
                Match mw = Regex.Match(head, "<svg[^>]*?\\swidth=\"([0-9.]+)(mm|px)?\""), mh = Regex.Match(head, "<svg[^>]*?\\sheight=\"([0-9.]+)(mm|px)?\"");
                if (!mw.Success || !mh.Success) throw new InvalidDataException("SVG 缺少 width/height：" + path);
                // Unitless and px lengths are CSS pixels, 96 to the inch.
                Func<Match, double> mm = m => D(m.Groups[1].Value) * (m.Groups[2].Value == "mm" ? 1 : 25.4 / 96);
                return new[] { mm(mw), mm(mh) };
            }
            using (var img = Image.FromFile(path))
                return new[] { img.Width / img.HorizontalResolution * 25.4, img.Height / img.VerticalResolution * 25.4 };
        }

        // ---------- 文档文件 ----------
        static string E(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

        static string U(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        internal static void WriteCdr(DesignDocument d, string path)
        {
            var sb = new StringBuilder();
            sb.Append("doc\t").Append(d.Unit).Append('\t').Append(N(d.Resolution)).Append('\n');
            foreach (var p in d.PageList)
            {
                sb.Append("page\t").Append(N(p.Wmm)).Append('\t').Append(N(p.Hmm)).Append('\n');
                foreach (var s in p.List)
                {
                    var st = s.Text != null ? s.Text.Story : null;
                    sb.Append(string.Join("\t", new[] {
                        "shape", s.Kind, N(s.X), N(s.Y), N(s.W), N(s.H), N(s.Radius),
                        s.Fill.Type.ToString(Inv), s.Fill.UniformColor.HexValue, N(s.Outline.Width), s.Outline.Color.HexValue, E(s.Name),
                        st != null ? E(st.Text) : "", st != null ? E(st.Font) : "", st != null ? N(st.Size) : "", st != null && st.Bold ? "1" : "0",
                        st != null ? st.Alignment.ToString(Inv) : "", E(s.Source) })).Append('\n');
                }
            }
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            EnsureDir(path);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                int pad = body.Length % 2;
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(4 + 8 + body.Length + pad);
                w.Write(Encoding.ASCII.GetBytes("CDRs"));
                w.Write(Encoding.ASCII.GetBytes("sdoc")); w.Write(body.Length); w.Write(body);
                if (pad == 1) w.Write((byte)0);
            }
        }

        internal static void ReadCdr(DesignDocument d, string path)
        {
            byte[] all = File.ReadAllBytes(path);
            // Only files written by WriteCdr pass this check: a document saved by the design
            // program itself does not have this tab-separated chunk layout and is refused with
            // InvalidDataException.
            if (all.Length < 20 || Encoding.ASCII.GetString(all, 0, 4) != "RIFF" || Encoding.ASCII.GetString(all, 8, 4) != "CDRs" || Encoding.ASCII.GetString(all, 12, 4) != "sdoc")
                throw new InvalidDataException("无法识别的文档文件：" + path);
            string text = Encoding.UTF8.GetString(all, 20, BitConverter.ToInt32(all, 16));
            DesignPage page = null;
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.Split('\t');
                if (f[0] == "doc") { d.Unit = int.Parse(f[1], Inv); d.Resolution = D(f[2]); }
                else if (f[0] == "page") { page = d.AddPage(); page.Wmm = D(f[1]); page.Hmm = D(f[2]); }
                else if (f[0] == "shape")
                {
                    var s = new DesignShape(page, f[1]) { X = D(f[2]), Y = D(f[3]), W = D(f[4]), H = D(f[5]), Radius = D(f[6]), Name = U(f[11]), Source = U(f[17]) };
                    if (f[1] == "art" || f[1] == "para") { s.MakeText(U(f[12]), U(f[13]), D(f[14])); s.Text.Story.Bold = f[15] == "1"; s.Text.Story.Alignment = int.Parse(f[16], Inv); }
                    Color fc = ColorTranslator.FromHtml(f[8]), oc = ColorTranslator.FromHtml(f[10]);
                    s.Fill.UniformColor.RGBAssign(fc.R, fc.G, fc.B);
                    if (f[7] == "0") s.Fill.ApplyNoFill();
                    s.Outline.Color.RGBAssign(oc.R, oc.G, oc.B);
                    s.Outline.Width = D(f[9]);
                    page.List.Add(s);
                }
            }
            if (page == null) throw new InvalidDataException("文档没有页面：" + path);
        }
    }
}
