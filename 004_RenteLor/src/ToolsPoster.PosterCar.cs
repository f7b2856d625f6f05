/*
 * Builds a car launch poster in a connected CorelDRAW instance from an argument dictionary and
 * returns an R result dictionary. It clamps the page size, picks the car image and output paths,
 * writes a generated SVG background, and imports that background into a new document. It then
 * draws text, rectangles and color dots, laid out in a fixed design coordinate space that is
 * scaled to the page. Measured shape sizes come back in page units, so they are divided by sx
 * before being mixed with design numbers. After saving the CDR file, it tries the PNG, JPG preview
 * and SVG exports one by one, and a failed export leaves an empty path instead of failing the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace RenteLor
{
    // =====================================================================
    //  汽车发布会海报
    // ---------------------------------------------------------------------
    //  全部直接用 CorelDRAW 原生对象绘制（SVG 背景 + 文字 + 矩形 + 色点），
    //  保存 CDR 后导出 PNG、预览 JPG 与 SVG。
    // =====================================================================
    public static partial class ToolsPoster
    {
        public static Dictionary<string, object> PosterCar(Dictionary<string, object> a)
        {
            if (Cdr.App == null) return R.Fail("CorelDRAW 未连接");
            // Width and height are clamped independently, so a requested width of 5000 becomes
            // 3000 and 50 becomes 80; the missing-argument default is the design size itself,
            // giving a scale of 1.
            double dw = Math.Max(80, Math.Min(3000, J.N(a, "width", DesignW)));
            double dh = Math.Max(60, Math.Min(3000, J.N(a, "height", DesignH)));
            string carImage = J.S(a, "car_image", "");
            // A supplied car_image is used only if it is non-empty and exists on disk; otherwise
            // AssetPath() is used, and only that fallback is checked below.
            string carPath = !string.IsNullOrEmpty(carImage) && File.Exists(carImage) ? carImage : AssetPath();
            if (!File.Exists(carPath)) return R.Fail("实车图缺失：" + carPath);
            // The image ratio is only passed to BgSvg, so the car's proportions are set inside the
            // background rather than by a CorelDRAW shape.
            double carRatio = Cdr.PngRatio(carPath);
            var specs  = ParseSpecs(J.S(a, "specs", ""));
            var colors = ParseColors(J.S(a, "colors", ""));
            // The model is trimmed and upper-cased, so " su7x " becomes "SU7X"; a blank value
            // falls back to "SU7" because it also builds the file name and the headline.
            string model     = J.S(a, "model", "SU7").Trim().ToUpperInvariant(); if (model.Length == 0) model = "SU7";
            string brand     = J.S(a, "brand", "小米").Trim();
            string tagline   = J.S(a, "tagline", "C 级高性能生态科技轿车").Trim();
            string price     = J.S(a, "price", "27").Trim();
            string priceUnit = J.S(a, "price_unit", "万").Trim();
            string priceLbl  = J.S(a, "price_label", "低配版售价").Trim();
            string ctaTop    = J.S(a, "cta_top", "星期五").Trim();
            string ctaSub    = J.S(a, "cta_sub", "可预约看车").Trim();

            var sw = Stopwatch.StartNew();
            string outDir = ToolsCore.OutputDir;
            Directory.CreateDirectory(outDir);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string savePath = J.S(a, "save_path", "");
            if (string.IsNullOrEmpty(savePath))
                savePath = Path.Combine(outDir, "海报_" + model + "_" + (int)dw + "x" + (int)dh + "_" + stamp);
            // A trailing ".cdr" in any letter case is stripped, so "out/a.CDR" becomes the base
            // "out/a" for a.cdr, a.png, a_preview.jpg and a.svg.
            if (savePath.ToLowerInvariant().EndsWith(".cdr")) savePath = savePath.Substring(0, savePath.Length - 4);
            string cdrPath     = savePath + ".cdr";
            string pngPath     = savePath + ".png";
            string previewPath = savePath + "_preview.jpg";

            // 背景 SVG（由本程序生成）
            string bgSvgPath = Path.Combine(outDir, "_poster_bg.svg");
            // The background is written without a BOM to a fixed name in the output directory, so
            // each call overwrites the previous one.
            File.WriteAllText(bgSvgPath, BgSvg(dw, dh, carPath, carRatio), new System.Text.UTF8Encoding(false));

            // ---- 新建文档 ----
            dynamic cdr = Cdr.App;
            dynamic doc  = cdr.CreateDocument();
            Cdr.TrySet(() => doc.Unit = Cdr.UnitMM);
            Cdr.TrySet(() => doc.Resolution = 100);
            dynamic page = doc.ActivePage;
            try { page.Activate(); } catch { }
            page.SetSize(dw, dh);
            dynamic layer = doc.ActiveLayer;

            // ---- 背景 ----
            try
            {
                dynamic importOpts = cdr.CreateStructImportOptions();
                layer.Import(bgSvgPath, 0, importOpts);
            }
            catch (Exception ex)
            {
                return R.Fail("导入海报背景失败：" + ex.Message);
            }

            // 缩放：设计坐标 → 页面尺寸
            double sx = dw / DesignW, sy = dh / DesignH;
            // Font and dot sizes use the smaller axis scale, so a page stretched in only one
            // direction does not distort the type; positions still use sx and sy separately.
            double sizeScale = Math.Min(sx, sy);
            Func<double, double> X = v => v * sx;
            Func<double, double> Y = v => v * sy;
            Func<double, double> M = v => v * sizeScale;
            // Converts a design size to a point size: M scales it to page millimetres and 72/25.4
            // turns millimetres into points, with a floor of 6 pt; ptCentered differs only in its
            // divisor.
            Func<double, double> ptPlace    = ink => Math.Max(6, M(ink) / 0.925 * 72.0 / 25.4);
            Func<double, double> ptCentered = cap => Math.Max(6, M(cap) / 0.716 * 72.0 / 25.4);

            try
            {
                // ================= 标志与标题 =================
                dynamic t;
                dynamic logo = Cdr.ArtText(layer, "mi", ptCentered(19.5), new int[]{255,255,255}, FontEn, true);
                // Centers the logo inside a 40-unit box starting at design (40, 34) by converting
                // its measured page size back into design units before halving the leftover space.
                PlaceLeftTop(logo, 40 + (40 - (double)logo.SizeWidth / sx) / 2.0, 34 + (40 - (double)logo.SizeHeight / sy) / 2.0, dh, X, Y);
                t = Cdr.ArtText(layer, brand + "汽车", ptPlace(18.0), White, FontCn, true);
                PlaceLeftTop(t, 94, 36, dh, X, Y);
                t = Cdr.ArtText(layer, "XIAOMI  " + model, ptCentered(6.4), Muted, FontEn, true);
                PlaceLeftTop(t, 95, 61, dh, X, Y);
                t = Cdr.ArtText(layer, "迎宾台 · 到店品鉴", ptPlace(8.4), Muted, FontCn, true);
                PlaceRightTop(t, 536, 46, dh, X, Y);
                t = Cdr.ArtText(layer, brand, ptPlace(24.0), new int[]{200,216,223}, FontCn, true);
                PlaceLeftTop(t, 40, 108, dh, X, Y);
                // Models of up to four characters get the 96-unit headline and longer ones drop to
                // 64, so a long model name is less likely to run into the right-hand column.
                t = Cdr.ArtText(layer, model, ptCentered(model.Length <= 4 ? 96.0 : 64.0), White, FontEn, true);
                PlaceLeftTop(t, 35, 142, dh, X, Y);
                if (!string.IsNullOrEmpty(tagline))
                {
                    t = Cdr.ArtText(layer, tagline, ptPlace(12.6), Muted, FontCn, true);
                    PlaceLeftTop(t, 40, 256, dh, X, Y);
                }

                // ================= 参数 =================
                var bullets = new List<object>();
                for (int i = 0; i < specs.Count; i++)
                {
                    // Only the first spec value is highlighted in orange; the others are white.
                    int[] scol = (i == 0) ? Orange : White;
                    dynamic kv = Cdr.ArtText(layer, specs[i][0], ptCentered(21.0), scol, FontEn, true);
                    bullets.Add(kv);
                }
                double totalWidth = 0;
                foreach (dynamic bk in bullets) { totalWidth += (double)bk.SizeWidth; }
                // The spec values share a 496-unit-wide row: with three values of total width W,
                // each of the two gaps is (X(496) − W) / 2; with one value the divisor stays 1,
                // and with no specs both loops are skipped.
                double gap = (X(496.0) - totalWidth) / Math.Max(1, bullets.Count - 1);
                double bx = X(40.0);
                for (int i = 0; i < specs.Count; i++)
                {
                    dynamic bk = bullets[i];
                    // bx advances in page units, so it is divided by sx to give the design x that
                    // PlaceLeftTop expects.
                    PlaceLeftTop(bk, bx / sx, 474, dh, X, Y);
                    // 旁注
                    dynamic sub = Cdr.ArtText(layer, specs[i][1], ptPlace(8.8), Muted, FontCn, true);
                    PlaceLeftTop(sub, bx / sx, 504, dh, X, Y);
                    // 竖线（除最后一组外）
                    if (i < bullets.Count - 1)
                    {
                        // Puts a 0.4-wide divider at the middle of the gap after this value, and
                        // the −0.2 centers it on that midpoint; no divider follows the last value.
                        RectPlace(layer, bx / sx + (double)bk.SizeWidth / sx + gap / sx / 2.0 - 0.2,
                                  472, 0.4, 46, new int[]{62,84,94}, 0, dh, X, Y, M);
                    }
                    bx = bx + ((double)bk.SizeWidth + gap);
                }

                t = Cdr.ArtText(layer, brand + "汽车 · 高性能纯电轿车", ptPlace(8.2), Muted, FontCn, true);
                PlaceLeftTop(t, 40, 566, dh, X, Y);
                t = Cdr.ArtText(layer, "实车颜色以到店为准", ptPlace(8.2), new int[]{99,116,124}, FontCn, true);
                PlaceRightTop(t, 536, 566, dh, X, Y);

                // ================= 价格 =================
                t = Cdr.ArtText(layer, priceLbl, ptPlace(11.0), new int[]{176,194,202}, FontCn, true);
                PlaceLeftTop(t, 588, 56, dh, X, Y);
                dynamic priceText = Cdr.ArtText(layer, price, ptCentered(price.Length <= 3 ? 72.0 : 52.0), Orange, FontEn, true);
                PlaceLeftTop(priceText, 584, 82, dh, X, Y);
                dynamic unitText = Cdr.ArtText(layer, priceUnit, ptPlace(34.0), Orange, FontCn, true);
                // The unit is bottom-aligned 6 design units right of the measured price, so it
                // follows the price width whatever the digit count.
                PlaceLeftBottom(unitText, 584 + (double)priceText.SizeWidth / sx + 6.0, 154, dh, X, Y); // +6 间距
                double parsedPrice;
                string priceCn;
                // A numeric price is spelled out in full with invariant grouping, e.g. "27" with
                // unit 万 gives 270000 and "270,000 元"; any other unit multiplies by 1, and
                // unparseable text such as "27.9k" is shown as price plus unit.
                if (double.TryParse(price, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedPrice))
                    priceCn = (parsedPrice * (priceUnit == "万" ? 10000 : 1)).ToString("N0", CultureInfo.InvariantCulture) + " 元";
                else
                    priceCn = price + priceUnit;
                t = Cdr.ArtText(layer, priceCn, ptCentered(10.0), White, FontEn, true);
                PlaceLeftTop(t, 589, 180, dh, X, Y);
                RectPlace(layer, 588, 212, 180, 0.5, new int[]{55,214,200}, 0, dh, X, Y, M);
                t = Cdr.ArtText(layer, "现车到店", ptPlace(12.5), White, FontCn, true);
                PlaceLeftTop(t, 588, 232, dh, X, Y);

                // 颜色色板
                for (int ci = 0; ci < colors.Count; ci++)
                {
                    // Each color entry holds a name at index 0 and an int[] RGB at index 1;
                    // swatches step 62 design units right, with the label 13 units right of its
                    // dot.
                    int[] rgb = (int[])colors[ci][1];
                    dynamic dot = Cdr.Ellipse(layer, M(9.0), M(9.0));
                    Cdr.FillRgb(dot, rgb);
                    Cdr.NoOutline(dot);
                    PlaceLeftTop(dot, 588 + ci * 62, 264, dh, X, Y);
                    t = Cdr.ArtText(layer, (string)colors[ci][0], ptPlace(8.2), Muted, FontCn, true);
                    PlaceLeftTop(t, 601 + ci * 62, 263, dh, X, Y);
                }

                // ================= 到店信息 =================
                RectPlace(layer, 584, 340, 196, 96, Orange, 16, dh, X, Y, M);
                t = Cdr.ArtText(layer, ctaTop, ptPlace(30.0), new int[]{255,255,255}, FontCn, true);
                // Each call-to-action line is centered in the 196-unit-wide orange box that starts
                // at design x 584, using its own measured width.
                PlaceLeftTop(t, 584 + (196 - (double)t.SizeWidth / sx) / 2.0, 354, dh, X, Y);
                t = Cdr.ArtText(layer, ctaSub, ptPlace(16.5), new int[]{255,255,255}, FontCn, true);
                PlaceLeftTop(t, 584 + (196 - (double)t.SizeWidth / sx) / 2.0, 396, dh, X, Y);
                t = Cdr.ArtText(layer, "到店试乘试驾 · 顾问一对一", ptPlace(8.2), Muted, FontCn, true);
                PlaceLeftTop(t, 584 + (196 - (double)t.SizeWidth / sx) / 2.0, 456, dh, X, Y);
                t = Cdr.ArtText(layer, "实车已到 · 欢迎品鉴", ptPlace(9.4), new int[]{150,170,178}, FontCn, true);
                PlaceLeftTop(t, 588, 536, dh, X, Y);

                // ================= 导出 =================
                doc.SaveAs(cdrPath, cdr.CreateStructSaveAsOptions());

                string pngOut = "";
                try
                {
                    Cdr.ExportSimple(doc, pngPath, Cdr.FilterPNG);
                    // The PNG counts as produced only when a non-empty file exists after export;
                    // later steps test pngOut, not pngPath.
                    if (File.Exists(pngPath) && new FileInfo(pngPath).Length > 0) pngOut = pngPath;
                }
                catch (Exception ex) { Log.W("poster png failed: " + ex.Message); pngOut = ""; }

                // The preview path falls back to the PNG, and it stays empty when there is no PNG,
                // because the JPG is made from the PNG.
                string previewOut = pngOut;
                if (!string.IsNullOrEmpty(pngOut))
                {
                    Cdr.SavePreviewJpg(pngOut, previewPath);
                    if (File.Exists(previewPath)) previewOut = previewPath;
                }

                string svgOut = "";
                try
                {
                    string svgPath = savePath + ".svg";
                    doc.Export(svgPath, Cdr.FilterSVG, Cdr.RangeCurrentPage, cdr.CreateStructExportOptions(), cdr.CreateStructPaletteOptions());
                    // The SVG path is reported whenever Export returns without throwing; its file
                    // is not checked.
                    svgOut = svgPath;
                } catch { svgOut = ""; }

                int shapes = 0;
                // The shape count is informational only and stays 0 if it cannot be read.
                try { shapes = (int)page.Shapes.Count; } catch { }
                return R.Ok("海报已生成: " + (int)dw + "×" + (int)dh + " mm · " + model,
                    "cdr", cdrPath, "png", pngOut, "preview", previewOut, "svg", svgOut,
                    "width", dw, "height", dh, "model", model,
                    "shapes", shapes, "elapsed_ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                return R.Fail("海报生成失败：" + ex.Message);
            }
        }
    }
}
