/*
 * Static helpers drive a drawing application through late-bound automation calls: they create or
 * fetch documents and pages, build rectangles, ellipses and text with CMYK or RGB colours, and
 * export the current page. Most host calls sit in try/catch so that a property the host rejects is
 * skipped rather than aborting the build; TrySet gives text properties a fallback from Story to
 * FontProperties. The preview path runs in order: PrepareExport forces millimetre units and
 * visible layers, PageSize and a DPI calculation size the bitmap, then ExportBitmap runs, with
 * plain Export as fallback. Verify then checks the file and SavePreviewJpg can downscale it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RenteLor
{
    public static class Cdr
    {
        /// <summary>
        /// These codes are passed unchanged as arguments to host calls; the page maths in
        /// ExportPreviewPng assumes the UnitMM setting yields millimetre sizes.
        /// </summary>
        public const int UnitMM = 3;
        public const int FilterPNG = 802;
        public const int FilterJPEG = 774;
        public const int FilterSVG = 1345;
        public const int RangeCurrentPage = 1;
        public const int ColorRGB = 4;
        public const int AntialiasNormal = 1;
        public const int CompressionNone = 0;

        /// <summary>
        /// The host application object must be assigned before Doc, NewDoc, ExportArea,
        /// ExportOptions or PaletteOptions run, since they reach it through A.
        /// </summary>
        public static dynamic App;
        public static dynamic A { get { return App; } }

        public static dynamic Doc()
        {
            // Throws when no document is open, so callers such as ExportPreviewPng stop before any
            // export work.
            dynamic d = A.ActiveDocument;
            if (d == null) throw new Exception("没有打开的文档");
            return d;
        }

        public static dynamic NewDoc()
        {
            dynamic d = A.CreateDocument();
            // Unit and resolution are best-effort; a host that refuses either still returns the
            // new document.
            try { d.Unit = UnitMM; } catch {}
            try { d.Resolution = 100; } catch {}
            return d;
        }

        public static dynamic Page(dynamic doc)
        {
            dynamic p = doc.ActivePage;
            try { p.Activate(); } catch {}
            return p;
        }

        public static double[] PageSize(dynamic doc)
        {
            try
            {
                // Setting Unit here changes the document itself, so the sizes read below are in
                // millimetres; any failure returns {0, 0}, which ExportPreviewPng treats as an
                // unknown page size.
                doc.Unit = UnitMM;
                dynamic p = doc.ActivePage;
                return new double[] { (double)p.SizeWidth, (double)p.SizeHeight };
            }
            catch { return new double[] { 0, 0 }; }
        }

        public static void ClearShapes(dynamic page)
        {
            // Bulk deletion is tried first; if it throws, shapes are removed one at a time from
            // index 1 until the count reaches zero or a read or delete fails.
            try { page.Shapes.All().Delete(); return; }
            catch {}
            int guard = 0;
            while (true)
            {
                int c = 0;
                try { c = (int)page.Shapes.Count; } catch { break; }
                if (c <= 0) break;
                // Guards against a count that never drops: the loop gives up after about 5000
                // single deletions.
                if (guard++ > 5000) return;
                try { page.Shapes.Item(1).Delete(); } catch { break; }
            }
        }

        public static dynamic CreateRect(dynamic layer, double x, double yBottom, double w, double h, double radius)
        {
            // Converts position plus size into corner coordinates, with the top edge at yBottom +
            // h, and uses one radius for all four corners.
            return layer.CreateRectangle(x, yBottom, x + w, yBottom + h, radius, radius, radius, radius);
        }

        public static void FillCmyk(dynamic shape, int[] cmyk)
        {
            shape.Fill.UniformColor.CMYKAssign(cmyk[0], cmyk[1], cmyk[2], cmyk[3]);
        }

        public static void FillRgb(dynamic shape, int[] rgb)
        {
            shape.Fill.UniformColor.RGBAssign(rgb[0], rgb[1], rgb[2]);
        }

        public static void NoFill(dynamic shape)
        {
            try { shape.Fill.ApplyNoFill(); } catch {}
        }

        public static void NoOutline(dynamic shape)
        {
            try { shape.Outline.SetNoOutline(); } catch {}
        }

        public static void OutlineCmyk(dynamic shape, int[] cmyk, double width)
        {
            shape.Outline.Width = width;
            shape.Outline.Color.CMYKAssign(cmyk[0], cmyk[1], cmyk[2], cmyk[3]);
        }

        public static void Name(dynamic shape, string name)
        {
            // Null or empty names leave the host's default name in place.
            if (string.IsNullOrEmpty(name)) return;
            try { shape.Name = name; } catch {}
        }

        public static dynamic ParaText(
            dynamic layer, string text,
            double x, double yBottom, double w, double h,
            double size, int[] cmyk, bool bold, int align, string font, string name)
        {
            // The text box uses the same corner convention as CreateRect.
            dynamic s = layer.CreateParagraphText(x, yBottom, x + w, yBottom + h, text);
            SetFont(s, font);
            SetSize(s, size);
            if (bold) SetBold(s, true);
            // Alignment goes through the story first and falls back to AlignProperties; failure of
            // both is ignored.
            try { s.Text.Story.Alignment = align; }
            catch
            {
                try { s.Text.AlignProperties.HorizontalAlignment = align; } catch {}
            }
            // Fill and outline share one try, so if the CMYK fill throws, the outline is not
            // removed either.
            try
            {
                Cdr.FillCmyk(s, cmyk);
                Cdr.NoOutline(s);
            }
            catch {}
            Cdr.Name(s, name);
            return s;
        }

        public static dynamic ArtText(
            dynamic layer, string text,
            double pt, int[] rgb, string font, bool bold)
        {
            // The shape is created at the origin with its size rounded to whole points, for
            // example 10.6 becomes 11.
            dynamic s = layer.CreateArtisticText(0, 0, text, -1, 0, font, 0, (int)Math.Round(pt));
            try
            {
                // Each story property is set in its own TrySet, so one rejected property does not
                // stop the rest; the outer catch only covers reading s.Text.Story itself.
                dynamic story = s.Text.Story;
                TrySet(() => { story.Font = font; });
                TrySet(() => { story.Size = (int)Math.Round(pt); });
                TrySet(() => { story.Bold = bold; });
                TrySet(() => { story.Italic = false; });
                TrySet(() => { story.Alignment = 1; });
                TrySet(() => { story.LineSpacing = 100; });
            }
            catch {}
            try
            {
                Cdr.FillRgb(s, rgb);
                Cdr.NoOutline(s);
            }
            catch {}
            return s;
        }

        public static dynamic Ellipse(dynamic layer, double w, double h)
        {
            // The shape is created from corner (0, 0) to (w, h), and SetSize is then applied with
            // the same w and h as a best-effort step.
            dynamic s = layer.CreateEllipse2(0, 0, w, h);
            try { s.SetSize(w, h); } catch {}
            return s;
        }

        public static void SetFont(dynamic shape, string font)
        {
            dynamic text = shape.Text;
            // The Story interface is tried first; FontProperties is used only when that assignment
            // throws. SetSize and SetBold follow the same pattern.
            bool ok = TrySet(() => { text.Story.Font = font; });
            if (!ok) TrySet(() => { text.FontProperties.Name = font; });
        }

        public static void SetSize(dynamic shape, double size)
        {
            dynamic text = shape.Text;
            bool ok = TrySet(() => { text.Story.Size = size; });
            if (!ok) TrySet(() => { text.FontProperties.Size = size; });
        }

        public static void SetBold(dynamic shape, bool bold)
        {
            dynamic text = shape.Text;
            bool ok = TrySet(() => { text.Story.Bold = bold; });
            if (!ok) TrySet(() => { text.FontProperties.Bold = bold; });
        }

        // ---------- 小工具 ----------
        public static bool TrySet(Action a)
        {
            // Reports success as true and swallows any exception, which lets callers chain
            // fallbacks.
            try { a(); return true; } catch { return false; }
        }

        public static double Num(object v, double def)
        {
            try { return Convert.ToDouble(v); } catch { return def; }
        }

        // ---------- 导出辅助 ----------
        public static System.Collections.Generic.Dictionary<string, object> PrepareExport(dynamic doc)
        {
            // Forces millimetres, clears the selection and makes every layer visible and
            // printable, so hidden layers appear in the export; the returned map holds only the
            // shape count, 0 if it could not be read.
            doc.Unit = UnitMM;
            dynamic page = doc.ActivePage;
            int shapesCount = 0;
            try { shapesCount = (int)page.Shapes.Count; } catch {}
            try { doc.ClearSelection(); } catch {}
            try { page.Activate(); } catch {}
            try
            {
                foreach (dynamic layer in (System.Collections.IEnumerable)page.Layers)
                {
                    TrySet(() => { layer.Visible = true; });
                    TrySet(() => { layer.Printable = true; });
                }
            }
            catch {}
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "shapes_count", shapesCount },
            };
        }

        public static dynamic ExportArea(dynamic doc, double wMm, double hMm)
        {
            // Returns null for non-positive sizes or a failed CreateRect; ExportBitmap then
            // receives null as its area.
            if (wMm <= 0 || hMm <= 0) return null;
            try { return A.CreateRect(0, 0, wMm, hMm); } catch { return null; }
        }

        public static dynamic ExportOptions()
        {
            try { return A.CreateStructExportOptions(); } catch { return null; }
        }

        public static dynamic PaletteOptions()
        {
            try { return A.CreateStructPaletteOptions(); } catch { return null; }
        }

        public static void ExportSimple(dynamic doc, string path, int filter)
        {
            // Option structures are created fresh for each call and may be null if the host cannot
            // create them.
            doc.Export(path, filter, Cdr.RangeCurrentPage, Cdr.ExportOptions(), Cdr.PaletteOptions());
        }

        public static string ExportPreviewPng(string path, int width)
        {
            dynamic doc = Cdr.Doc();
            Cdr.PrepareExport(doc);
            double[] sz = Cdr.PageSize(doc);
            double pageWMm = sz[0];
            double pageHMm = sz[1];
            // Derives the DPI that makes the page width come out near the requested pixel width,
            // clamped to 72–300. Example: width 1000 on a 210×297 mm page gives 1000 / 8.268 in =
            // 120 dpi, so expW = 992 and expH = 1403. Truncation means expW can fall slightly
            // short of width.
            int dpi = pageWMm > 0 ? (int)(width / (pageWMm / 25.4)) : 72;
            dpi = Math.Max(72, Math.Min(dpi, 300));
            // With an unknown page size, the export uses the requested width, a height of 0 and 72
            // dpi.
            int expW = pageWMm > 0 && pageHMm > 0
                ? Math.Max(1, (int)(pageWMm / 25.4 * dpi))
                : width;
            int expH = pageWMm > 0 && pageHMm > 0
                ? Math.Max(1, (int)(pageHMm / 25.4 * dpi))
                : 0;

            Cdr.EnsureDir(path);

            bool exported = false;
            try
            {
                dynamic area = Cdr.ExportArea(doc, pageWMm, pageHMm);
                dynamic flt = doc.ExportBitmap(path, Cdr.FilterPNG, Cdr.RangeCurrentPage, Cdr.ColorRGB,
                    expW, expH, dpi, dpi, Cdr.AntialiasNormal, false, false, true, false, Cdr.CompressionNone, null, area);
                // ExportBitmap returns a filter object that must be finished for the file to be
                // written; a failed Finish is ignored.
                if (flt != null)
                {
                    try { flt.Finish(); } catch {}
                }
                exported = true;
            }
            catch { exported = false; }

            // Any failure of the bitmap export falls back to a plain PNG export without options;
            // if that also fails, its message is wrapped in a new exception.
            if (!exported)
            {
                try
                {
                    doc.Export(path, Cdr.FilterPNG, Cdr.RangeCurrentPage, null, null);
                }
                catch (Exception ex)
                {
                    throw new Exception("导出预览失败：" + ex.Message);
                }
            }

            // Throws when the file is missing or empty; the reported size uses integer division,
            // so 150000 bytes shows as 146 KB.
            long sz2 = Cdr.Verify(path);
            return "已生成预览图 " + (sz2 / 1024) + " KB";
        }

        public static long Verify(string path)
        {
            long sz = 0;
            // A missing file makes FileInfo.Length throw, which is caught, leaving sz at 0 and
            // triggering the exception below.
            try { sz = new FileInfo(path).Length; } catch {}
            if (sz <= 0) throw new Exception("导出失败，文件未生成或为空: " + path);
            return sz;
        }

        public static void EnsureDir(string path)
        {
            try
            {
                string d = Path.GetDirectoryName(path);
                // A bare file name has no directory part, so nothing is created; creation errors
                // are swallowed and surface later when the file is written.
                if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d);
            }
            catch {}
        }

        public static void SavePreviewJpg(string pngPath, string jpgPath)
        {
            try
            {
                using (Image img = Image.FromFile(pngPath))
                {
                    // Caps the width at 1600 px and keeps the aspect ratio: 3200×1800 becomes
                    // 1600×900, while a 1200 px wide image keeps its size.
                    int maxW = img.Width > 1600 ? 1600 : img.Width;
                    int maxH = (int)Math.Round(img.Height * (double)maxW / img.Width);
                    using (Bitmap bmp = new Bitmap(maxW, maxH))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.DrawImage(img, 0, 0, maxW, maxH);
                            ImageCodecInfo jpgCodec = FindJpegCodec();
                            if (jpgCodec != null)
                            {
                                using (EncoderParameters ep = new EncoderParameters(1))
                                {
                                    // JPEG quality 88 is used when an encoder is found; otherwise
                                    // the default JPEG save is used. Any error anywhere leaves no
                                    // JPEG and is not reported.
                                    ep.Param[0] = new EncoderParameter(Encoder.Quality, 88L);
                                    bmp.Save(jpgPath, jpgCodec, ep);
                                }
                            }
                            else
                            {
                                bmp.Save(jpgPath, ImageFormat.Jpeg);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private static ImageCodecInfo FindJpegCodec()
        {
            try
            {
                foreach (ImageCodecInfo ici in ImageCodecInfo.GetImageEncoders())
                {
                    // Matches the encoder by format GUID; null makes SavePreviewJpg fall back to
                    // the format-only save.
                    if (ici.FormatID == ImageFormat.Jpeg.Guid) return ici;
                }
            }
            catch {}
            return null;
        }

        public static double PngRatio(string path)
        {
            try
            {
                byte[] buf = new byte[33];
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // Reads the PNG signature and IHDR chunk; bytes 16–19 and 20–23 are width and
                    // height as big-endian integers, so the method returns height/width. Short
                    // reads, zero width or read errors return the fixed fallback ratio.
                    if (fs.Read(buf, 0, 33) < 33) return 0.30091438071487947;
                }
                long w = (buf[16] << 24) | (buf[17] << 16) | (buf[18] << 8) | buf[19];
                long h = (buf[20] << 24) | (buf[21] << 16) | (buf[22] << 8) | buf[23];
                if (w <= 0) return 0.30091438071487947;
                return (double)h / (double)w;
            }
            catch { return 0.30091438071487947; }
        }
    }
}
