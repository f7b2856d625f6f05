/*
 * Tool handlers that each take an argument dictionary, act on the open drawing document through
 * the Cdr helpers and late-bound dynamic calls, and return a result dictionary. Document tools
 * create, save, resize and describe the active page. Export tools call PrepareExport first to get
 * a shapes_count, write the file, then call Verify to get its size. Several handlers set the
 * document's Unit to millimetres before reading or setting sizes, and leave it that way.
 * ReadOutputFile returns only files under OutputDir, which is read from the environment on every
 * access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace RenteLor
{
    /// <summary>
    /// CorelDRAW 工具集合。
    /// </summary>
    public static class ToolsCore
    {
        /// <summary>
        /// Upper bound for ReadOutputFile: 12 × 1024 × 1024 = 12,582,912 bytes, checked before the
        /// file is read into memory.
        /// </summary>
        private const long MaxBytes = 12 * 1024 * 1024;

        // 导出输出目录。可以通过 MCP_OUTPUT_DIR 进行覆盖设置。
        public static string OutputDir
        {
            get
            {
                // An unset or empty variable falls through to the built-in default, so setting it
                // to an empty string does not clear the directory.
                var env = Environment.GetEnvironmentVariable("MCP_OUTPUT_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
                return @"D:\cdr_test";
            }
        }

        // ---------------- 文档 ----------------

        public static Dictionary<string, object> CreateDocument(Dictionary<string, object> a)
        {
            double w = J.N(a, "width", 0);
            double h = J.N(a, "height", 0);
            string u = J.S(a, "unit", "mm").ToLowerInvariant();
            // Validation runs before NewDoc, so zero or negative sizes return a failure without
            // opening a new document.
            if (w <= 0 || h <= 0) return R.Fail("宽高必须大于 0");
            dynamic doc = Cdr.NewDoc();
            // The unit is assigned before SetSize so the width and height are applied in the
            // requested unit.
            doc.Unit = UnitOf(u);
            dynamic page = doc.ActivePage;
            page.SetSize(w, h);
            // The pages count is always reported as 1 because the handler never adds pages.
            return R.Ok("新建文档: " + w + "×" + h + " " + u,
                "width", w, "height", h, "unit", u, "pages", 1);
        }

        /// <summary>
        /// Maps a lowercased unit name to the numeric unit code the document expects. Any name not
        /// listed, including "mm" and unknown spellings, falls back to Cdr.UnitMM.
        /// </summary>
        private static int UnitOf(string unit)
        {
            switch (unit)
            {
                case "cm":  return 4;
                case "inch":return 1;
                case "pt":  return 14;
                case "px":  return 5;
                default:    return Cdr.UnitMM;
            }
        }

        public static Dictionary<string, object> SaveDocument(Dictionary<string, object> a)
        {
            string path = J.S(a, "path", "");
            dynamic doc = Cdr.Doc();
            // With an explicit path, SaveAs runs outside any try, so a failure there throws to the
            // caller. Only the plain Save branch turns an exception into a failure result.
            if (!string.IsNullOrEmpty(path))
            {
                Cdr.EnsureDir(path);
                doc.SaveAs(path);
            }
            else
            {
                try { doc.Save(); } catch (Exception e) { return R.Fail("保存失败：" + e.Message); }
            }
            string outPath = path;
            if (string.IsNullOrEmpty(outPath))
            {
                // With no path given, the reported path is rebuilt from the document's folder and
                // file name. If reading either property throws, a placeholder name is used
                // instead.
                try { outPath = (string)(doc.FilePath) + (string)(doc.FileName); } catch { outPath = "未命名.cdr"; }
            }
            // Also covers FilePath and FileName both being empty, which leaves the combined string
            // empty without throwing.
            if (string.IsNullOrEmpty(outPath)) outPath = "未命名.cdr";
            return R.Ok("文档已保存: " + outPath, "path", outPath);
        }

        public static Dictionary<string, object> SetPageSize(Dictionary<string, object> a)
        {
            double w = J.N(a, "width", 0);
            double h = J.N(a, "height", 0);
            if (w <= 0 || h <= 0) return R.Fail("宽高必须大于 0");
            dynamic doc = Cdr.Doc();
            // Forces millimetres so the width and height are applied in mm, which is why the
            // message and result always say mm whatever unit the document had before.
            doc.Unit = Cdr.UnitMM;
            dynamic page = doc.ActivePage;
            page.SetSize(w, h);
            return R.Ok("页面尺寸已设为: " + w + "×" + h + " mm",
                "width", w, "height", h, "unit", "mm");
        }

        public static Dictionary<string, object> GetDocumentInfo(Dictionary<string, object> a)
        {
            dynamic doc = Cdr.Doc();
            // Switching to millimetres first makes SizeWidth and SizeHeight come back in mm. Every
            // later read has its own try, so one failing property leaves its default and the rest
            // are still reported.
            doc.Unit = Cdr.UnitMM;
            dynamic page = doc.ActivePage;
            double w = 0, h = 0;
            try { w = (double)page.SizeWidth; h = (double)page.SizeHeight; } catch { }
            int count = 0; int textCount = 0;
            try
            {
                dynamic shapes = page.Shapes;
                count = (int)shapes.Count;
                // A shape counts as text when its Text property is non-null. Shapes whose Text
                // access throws are skipped rather than aborting the count.
                foreach (dynamic s in shapes) { try { if (s.Text != null) textCount++; } catch { } }
            }
            catch { }
            var layers = new List<object>();
            try
            {
                // Each layer gets a name and visibility and editability flags. Flags that cannot
                // be read default to true, and a name that cannot be read defaults to an empty
                // string.
                foreach (dynamic l in page.Layers)
                {
                    var li = new Dictionary<string, object>();
                    try { li["name"] = (string)l.Name; } catch { li["name"] = ""; }
                    bool vis = true, ed = true;
                    try { vis = (bool)l.Visible; } catch { }
                    try { ed = (bool)l.Editable; } catch { }
                    li["visible"] = vis; li["editable"] = ed;
                    layers.Add(li);
                }
            }
            catch { }
            string name = "未命名", path = "";
            int pages = 1, curPage = 1;
            try { name = (string)doc.FileName; if (string.IsNullOrEmpty(name)) name = "未命名"; } catch { }
            try { path = (string)doc.FilePath ?? ""; } catch { }
            try { pages = (int)(doc.Pages.Count); } catch { }
            try { curPage = (int)(page.Index); } catch { }
            return R.OkD("文档信息获取成功", new Dictionary<string, object>
            {
                { "name", name },
                { "path", path },
                { "pages", pages },
                {"current_page", curPage},
                {"width", Math.Round(w, 2)},
                {"height", Math.Round(h, 2)},
                {"unit", "mm"},
                {"shapes_count", count},
                {"text_shapes_count", textCount},
                {"layers", layers}
            });
        }

        public static Dictionary<string, object> CheckDimensions(Dictionary<string, object> a)
        {
            double expW = J.N(a, "expected_width", 0);
            double expH = J.N(a, "expected_height", 0);
            // Missing expected sizes default to 0, so the check only passes for a page no larger
            // than the tolerance.
            double tol = J.N(a, "tolerance", 0.5);
            dynamic doc = Cdr.Doc();
            doc.Unit = Cdr.UnitMM;
            dynamic page = doc.ActivePage;
            double w = (double)page.SizeWidth;
            double h = (double)page.SizeHeight;
            double dw = Math.Abs(w - expW), dh = Math.Abs(h - expH);
            // Both axes must be within tolerance, inclusive. Example: page 210×297, expected
            // 210×297.3, tolerance 0.5 gives diffs 0 and 0.3, so the check passes.
            bool pass = dw <= tol && dh <= tol;
            var o = new Dictionary<string, object>
            {
                {"passed", pass}, {"expected", new Dictionary<string, object>{ {"width", expW}, {"height", expH} }},
                {"actual", new Dictionary<string, object>{ {"width", Math.Round(w,2)}, {"height", Math.Round(h,2)} }},
                {"diff", new Dictionary<string, object>{ {"width", Math.Round(dw,2)}, {"height", Math.Round(dh,2)} }},
                {"tolerance", tol}
            };
            return R.OkD(pass ? "尺寸校验通过" : "尺寸校验未通过", o);
        }

        // ---------------- 导出 ----------------

        // 使用简单导出方式对文档进行导出。
        private static void ExportSimple(dynamic doc, string path, int filter)
        {
            Cdr.ExportSimple(doc, path, filter);
        }

        public static Dictionary<string, object> ExportPreviewPng(Dictionary<string, object> a)
        {
            string path = J.S(a, "path", "");
            int outW = J.I(a, "width", 800);
            if (string.IsNullOrEmpty(path)) return R.Fail("缺少导出路径");
            Cdr.EnsureDir(path);
            dynamic doc = Cdr.Doc();
            // PrepareExport runs before any size is read, and its shapes_count is echoed in the
            // result.
            Dictionary<string, object> so = Cdr.PrepareExport(doc);
            double[] ps = Cdr.PageSize(doc);
            double wMm = ps[0], hMm = ps[1];
            // The DPI is chosen so the page width comes out near the requested pixel width.
            // Example: 800 px over a 210 mm page (8.27 in) gives 96 dpi after truncation. A zero
            // page width falls back to 72.
            int dpi = wMm > 0 ? (int)(outW / (wMm / 25.4)) : 72;
            // The DPI is clamped to 72–300, so very small or very wide requests no longer match
            // the requested width.
            dpi = Math.Max(72, Math.Min(dpi, 300));
            // 按页面尺寸计算导出像素大小。
            int pixW = (wMm > 0 && hMm > 0) ? Math.Max(1, (int)(wMm / 25.4 * dpi)) : outW;
            // Pixels are recomputed from the clamped DPI and truncated. For 210×297 mm at 96 dpi
            // this gives 793×1122, which is why actual_width_px can differ from width_px.
            int pixH = (wMm > 0 && hMm > 0) ? Math.Max(1, (int)(hMm / 25.4 * dpi)) : 0;

            bool ok = false;
            try
            {
                // The export area is built from the page size in mm and passed as the last
                // ExportBitmap argument.
                dynamic exp = Cdr.ExportArea(doc, wMm, hMm);
                dynamic eflt = doc.ExportBitmap(path, Cdr.FilterPNG,
                        Cdr.RangeCurrentPage, Cdr.ColorRGB,
                        pixW, pixH, dpi, dpi, Cdr.AntialiasNormal,
                        false, false, true, false,
                        Cdr.CompressionNone,
                        Cdr.PaletteOptions(), exp);
                // The returned filter object is finished when there is one. Errors from Finish are
                // ignored, so they do not trigger the fallback.
                if (eflt != null) { try { eflt.Finish(); } catch { } }
                ok = true;
            }
            catch (Exception ex)
            {
                Log.W("ExportBitmap preview failed: " + ex.Message);
                ok = false;
            }
            // Any exception from the bitmap export falls back to the simple PNG export, which does
            // not use the computed size or DPI.
            if (!ok)
                ExportSimple(doc, path, Cdr.FilterPNG);

            // Verify supplies the file size. The message divides it by 1024 with integer division,
            // so 153,600 bytes shows as 150 KB.
            long size = Cdr.Verify(path);
            return R.Ok("已生成预览图 " + (size / 1024) + " KB",
                    "path", path, "width_px", outW,
                    "actual_width_px", pixW, "actual_height_px", pixH,
                    "dpi", dpi,
                    "shapes_count", so["shapes_count"], "file_size", size);
        }

        public static Dictionary<string, object> ExportPng(Dictionary<string, object> a)
        {
            string path = J.S(a, "path", "");
            int dpi = J.I(a, "dpi", 300);
            int outW = J.I(a, "width", 0);
            bool transparentBg = J.B(a, "background_transparent", false);
            if (string.IsNullOrEmpty(path)) return R.Fail("缺少导出路径");
            Cdr.EnsureDir(path);
            dynamic doc = Cdr.Doc();
            Dictionary<string, object> so = Cdr.PrepareExport(doc);
            double[] ps = Cdr.PageSize(doc);
            double wMm = ps[0], hMm = ps[1];
            // A positive width overrides the dpi argument. Example: 1000 px over 210 mm gives 120
            // dpi. Otherwise the requested dpi, 300 by default, is used.
            int finalDpi = outW > 0 && wMm > 0 ? (int)(outW / (wMm / 25.4)) : dpi;
            // Only a lower bound of 72 applies here, unlike the preview, so large widths can
            // produce high DPI values.
            finalDpi = Math.Max(72, finalDpi);
            // At 300 dpi an A4 page (210×297 mm) becomes 2480×3507 px. An unknown page size leaves
            // both dimensions 0.
            int pixW = wMm > 0 && hMm > 0 ? Math.Max(1, (int)(wMm / 25.4 * finalDpi)) : 0;
            int pixH = wMm > 0 && hMm > 0 ? Math.Max(1, (int)(hMm / 25.4 * finalDpi)) : 0;

            bool ok = false;
            try
            {
                dynamic exp = Cdr.ExportArea(doc, wMm, hMm);
                dynamic eflt = doc.ExportBitmap(path, Cdr.FilterPNG,
                        Cdr.RangeCurrentPage, Cdr.ColorRGB,
                        pixW, pixH, finalDpi, finalDpi, Cdr.AntialiasNormal,
                        false, transparentBg, true, false,
                        Cdr.CompressionNone,
                        Cdr.PaletteOptions(), exp);
                if (eflt != null) { try { eflt.Finish(); } catch { } }
                ok = true;
            }
            catch (Exception ex)
            {
                Log.W("ExportBitmap png failed: " + ex.Message);
                ok = false;
            }
            // This fallback ignores background_transparent as well as the computed size.
            if (!ok)
                ExportSimple(doc, path, Cdr.FilterPNG);

            long size = Cdr.Verify(path);
            return R.Ok("PNG 已导出: " + path,
                    "path", path, "dpi", finalDpi, "width_px", pixW, "height_px", pixH,
                    "format", "png",
                    "shapes_count", so["shapes_count"], "file_size", size);
        }

        public static Dictionary<string, object> ExportPdf(Dictionary<string, object> a)
        {
            string path = J.S(a, "path", "");
            double bleed = J.N(a, "bleed", 3);
            bool crop = J.B(a, "crop_marks", true);
            bool multi = J.B(a, "multi_page", false);
            string profile = J.S(a, "color_profile", "ISO_Coated_v2");
            if (string.IsNullOrEmpty(path)) return R.Fail("缺少导出路径");
            Cdr.EnsureDir(path);
            dynamic doc = Cdr.Doc();
            Dictionary<string, object> so = Cdr.PrepareExport(doc);
            int curPage = 1;
            try { curPage = (int)(doc.ActivePage.Index); } catch { }

            try
            {
                // Each setting goes through TrySet on its own, so a property the document does not
                // expose is skipped without stopping the others.
                Cdr.TrySet(() => doc.PDFSettings.ColorMode = 1);
                Cdr.TrySet(() => doc.PDFSettings.BleedingLimit = bleed);
                Cdr.TrySet(() => doc.PDFSettings.PrintCropMarks = crop);
                Cdr.TrySet(() => doc.PDFSettings.MultiPage = multi);
                Cdr.TrySet(() => doc.PDFSettings.PublishRange = multi ? 0 : 1);
                // For a single-page export the range is the active page's index, read earlier with
                // 1 as the default.
                Cdr.TrySet(() => doc.PDFSettings.PageRange = multi ? "" : curPage.ToString());
                Cdr.TrySet(() => doc.PDFSettings.TextAsCurves = true);
            }
            catch { }
            if (!string.IsNullOrEmpty(profile))
            {
                // The profile name is tried against several property names in turn, stopping at
                // the first assignment that TrySet reports as successful. If none succeeds, the
                // profile is silently not applied but is still echoed in the result.
                if (!Cdr.TrySet(() => doc.PDFSettings.ColorProfileName = profile))
                    if (!Cdr.TrySet(() => doc.PDFSettings.ColorProfile = profile))
                        if (!Cdr.TrySet(() => doc.PDFSettings.OutputColorProfile = profile))
                            Cdr.TrySet(() => doc.PDFSettings.ICCProfileName = profile);
            }
            // PublishToPDF is not wrapped, so a publishing error throws to the caller.
            doc.PublishToPDF(path);
            long size = Cdr.Verify(path);
            return R.Ok("PDF 已导出: " + path,
                    "path", path, "color_profile", profile, "bleed", bleed, "crop_marks", crop,
                    "shapes_count", so["shapes_count"], "file_size", size);
        }

        public static Dictionary<string, object> ExportSvg(Dictionary<string, object> a)
        {
            string path = J.S(a, "path", "");
            if (string.IsNullOrEmpty(path)) return R.Fail("缺少导出路径");
            Cdr.EnsureDir(path);
            dynamic doc = Cdr.Doc();
            Dictionary<string, object> so = Cdr.PrepareExport(doc);
            // The SVG export uses fresh export and palette option objects from Cdr and covers only
            // the current page.
            doc.Export(path, Cdr.FilterSVG, Cdr.RangeCurrentPage, Cdr.ExportOptions(), Cdr.PaletteOptions());
            long size = Cdr.Verify(path);
            return R.Ok("SVG 已导出: " + path,
                    "path", path, "format", "svg",
                    "shapes_count", so["shapes_count"], "file_size", size);
        }

        // ---------------- 文件读取（以 base64 返回导出文件）----------------

        private static readonly Dictionary<string, string> Mimes =
            new Dictionary<string, string>
            {
                {".png","image/png"},{".jpg","image/jpeg"},
                {".jpeg","image/jpeg"},{".webp","image/webp"},
                {".pdf","application/pdf"}
            };

        public static Dictionary<string, object> ReadOutputFile(Dictionary<string, object> a)
        {
            string path = J.S(a, "path", "");
            if (string.IsNullOrEmpty(path)) return R.Fail("缺少文件路径");
            // Resolving to a full path collapses relative segments such as ".." before the prefix
            // test, so the comparison is made on the real location.
            string full = Path.GetFullPath(path);
            // A trailing separator is added so that a sibling folder whose name merely starts with
            // the output folder's name does not match the prefix.
            string allow = OutputDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!full.StartsWith(allow, StringComparison.OrdinalIgnoreCase))
                return R.Fail("只允许读取导出目录：" + OutputDir);
            string ext = Path.GetExtension(full).ToLowerInvariant();
            string mime;
            // Lookup uses the lowercased extension with its dot. Anything missing from Mimes,
            // including .svg, is rejected before the file system is touched.
            if (!Mimes.TryGetValue(ext, out mime)) return R.Fail("不支持的文件类型：" + ext);
            if (!File.Exists(full)) return R.Fail("文件不存在：" + full);
            long size = new FileInfo(full).Length;
            if (size > MaxBytes) return R.Fail("文件过大（上限 12MB）");
            // The whole file is read and encoded in one step. Base64 adds about a third, so a 12
            // MB file yields roughly a 16 MB string.
            string b64 = Convert.ToBase64String(File.ReadAllBytes(full));
            return R.Ok("已读取 " + Path.GetFileName(full),
                    "path", full,
                    "size", size,
                    "mime", mime,
                    "base64", b64);
        }
    }
}
