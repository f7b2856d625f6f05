/*
 * Builds the background layer of a poster as an SVG document with an embedded car PNG, and turns
 * JSON text into lists of spec pairs and named RGB colors, falling back to the defaults when input
 * is missing or bad. BgSvg draws in a fixed 800×600 design space. AssetPath picks the PNG that
 * BgSvg then reads and inlines as base64.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RenteLor
{
    /// <summary>
    /// Tools Poster generator. Builds the poster background as an SVG string.
    /// </summary>
    public static partial class ToolsPoster
    {
        /// <summary>
        /// Design units for the viewBox: the car box starts at (16, 288) and is 532 units wide, and
        /// its height comes from the image ratio in BgSvg.
        /// </summary>
        const double DesignW = 800.0, DesignH = 600.0;
        const double CarX = 16.0, CarY = 288.0, CarW = 532.0;
        const string FontCn = "Noto Sans SC", FontEn = "Arial";

        /// <summary>
        /// Formats with the invariant culture so SVG numbers always use '.', e.g. F(12.5, "0.##")
        /// gives "12.5" even under a comma locale, and F(210.0, "0.##") gives "210".
        /// </summary>
        static string F(double v, string fmt)
        {
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads the whole file into memory. File.ReadAllBytes throws if the path does not exist,
        /// so a missing image stops SVG generation.
        /// </summary>
        static string B64(string path)
        {
            return Convert.ToBase64String(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Returns the first existing candidate in the order below. If none exists, it still
        /// returns the assets path, so the later read fails there.
        /// </summary>
        static string AssetPath()
        {
            // 1) explicit override
            string env = Environment.GetEnvironmentVariable("CDR_CAR_IMAGE");
            if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
            // The null fallback makes the assets path relative to the current directory when no
            // directory can be taken from the assembly location.
            string asm = Path.GetDirectoryName(typeof(ToolsPoster).Assembly.Location);
            // 2) assets/ next to the assembly
            string a = Path.Combine(asm ?? "", "assets", "su7_car.png");
            if (File.Exists(a)) return a;
            // 3) development machine layout
            const string dev = @"D:\我的文档\桌面\CDR-MCP\coreldraw-mcp\assets\su7_car.png";
            if (File.Exists(dev)) return dev;
            return a;
        }

        /// <summary>
        /// Expects an array of pairs. An item is skipped if it has fewer than two elements or a
        /// blank name. Any exception discards everything parsed so far. For example, [["Range","700
        /// km"],["","x"],["Power"]] yields one pair.
        /// </summary>
        static List<string[]> ParseSpecs(string raw)
        {
            var specs = new List<string[]>();
            try
            {
                if (!string.IsNullOrEmpty(raw))
                {
                    var arr = J.Arr(J.Parse(raw));
                    if (arr != null)
                        foreach (var item in arr)
                        {
                            var one = J.Arr(item);
                            if (one != null && one.Count >= 2)
                            {
                                // Convert.ToString turns a null element into an empty string, so a
                                // null value is kept as "".
                                string n = Convert.ToString(one[0], CultureInfo.InvariantCulture).Trim();
                                string v = Convert.ToString(one[1], CultureInfo.InvariantCulture).Trim();
                                if (n.Length > 0) specs.Add(new[] { n, v });
                            }
                        }
                }
            }
            catch { specs.Clear(); }
            // Keeps only the first four pairs, in input order.
            if (specs.Count > 4) specs = specs.GetRange(0, 4);
            // The defaults are used only when nothing valid is left, never merged with parsed
            // pairs.
            if (specs.Count == 0)
                foreach (var d in DefaultSpecs) specs.Add(d);
            return specs;
        }

        /// <summary>
        /// Each item is a name plus an "r,g,b" string. Components beyond three are ignored. Each
        /// component is rounded but not clamped, so "43.6, 211, 198" gives {44, 211, 198}.
        /// </summary>
        static List<object[]> ParseColors(string raw)
        {
            var colors = new List<object[]>();
            try
            {
                if (!string.IsNullOrEmpty(raw))
                {
                    var arr = J.Arr(J.Parse(raw));
                    if (arr != null)
                        foreach (var item in arr)
                        {
                            var one = J.Arr(item);
                            if (one != null && one.Count >= 2)
                            {
                                string nm = Convert.ToString(one[0], CultureInfo.InvariantCulture).Trim();
                                var rgb = Convert.ToString(one[1], CultureInfo.InvariantCulture).Split(',');
                                if (nm.Length > 0 && rgb.Length >= 3)
                                {
                                    int[] c = new int[3];
                                    for (int i = 0; i < 3; i++)
                                        c[i] = (int)Math.Round(double.Parse(rgb[i].Trim(), CultureInfo.InvariantCulture));
                                    colors.Add(new object[] { nm, c });
                                }
                            }
                        }
                }
            }
            catch { colors.Clear(); }
            // At most three colors are kept, the first three given.
            if (colors.Count > 3) colors = colors.GetRange(0, 3);
            if (colors.Count == 0)
                foreach (var d in DefaultColors) colors.Add(d);
            return colors;
        }

        /// <summary>
        /// wMm and hMm set the printed size in millimetres, and the fixed viewBox scales the
        /// 800×600 design into it. carRatio is image height over width: a ratio of 0.4 gives carH
        /// 212.8 and a car bottom at 500.8.
        /// </summary>
        static string BgSvg(double wMm, double hMm, string carPng, double carRatio)
        {
            double carH = CarW * carRatio;
            double carBottom = CarY + carH;
            // The PNG is read before any markup is built, so a missing file throws before any SVG
            // is produced.
            string carB64 = B64(carPng);
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" ");
            sb.Append("width=\"").Append(F(wMm, "0.##")).Append("mm\" height=\"").Append(F(hMm, "0.##"));
            sb.Append("mm\" viewBox=\"0 0 ").Append(F(DesignW, "0.##")).Append(" ").Append(F(DesignH, "0.##")).Append("\">");
            // Gradients are defined once and referenced by id in the fills below.
            sb.Append(@"
<defs>
<linearGradient id=""bg"" x1=""0"" y1=""0"" x2="".3"" y2=""1"">
 <stop offset=""0"" stop-color=""#060A0D""/><stop offset="".5"" stop-color=""#0A1217""/>
 <stop offset=""1"" stop-color=""#101E25""/></linearGradient>
<radialGradient id=""tealglow"" cx="".5"" cy="".5"" r="".5"">
 <stop offset=""0"" stop-color=""#2BD3C6"" stop-opacity="".26""/>
 <stop offset="".55"" stop-color=""#2BD3C6"" stop-opacity="".07""/>
 <stop offset=""1"" stop-color=""#2BD3C6"" stop-opacity=""0""/></radialGradient>
<radialGradient id=""orangeglow"" cx="".5"" cy="".5"" r="".5"">
 <stop offset=""0"" stop-color=""#FF6A1A"" stop-opacity="".14""/>
 <stop offset=""1"" stop-color=""#FF6A1A"" stop-opacity=""0""/></radialGradient>
<radialGradient id=""carglow"" cx="".5"" cy="".5"" r="".5"">
 <stop offset=""0"" stop-color=""#2BD3C6"" stop-opacity="".20""/>
 <stop offset="".6"" stop-color=""#2BD3C6"" stop-opacity="".05""/>
 <stop offset=""1"" stop-color=""#2BD3C6"" stop-opacity=""0""/></radialGradient>
<radialGradient id=""shadow"" cx="".5"" cy="".5"" r="".5"">
 <stop offset=""0"" stop-color=""#000000"" stop-opacity="".42""/>
 <stop offset="".55"" stop-color=""#000000"" stop-opacity="".18""/>
 <stop offset=""1"" stop-color=""#000000"" stop-opacity=""0""/></radialGradient>
<linearGradient id=""panel"" x1=""0"" y1=""0"" x2="".2"" y2=""1"">
 <stop offset=""0"" stop-color=""#0D161C""/><stop offset="".55"" stop-color=""#0A1217""/>
 <stop offset=""1"" stop-color=""#070D11""/></linearGradient>
<linearGradient id=""beam"" x1=""0"" y1=""0"" x2=""0"" y2=""1"">
 <stop offset=""0"" stop-color=""#37D6C8"" stop-opacity=""0""/>
 <stop offset="".5"" stop-color=""#37D6C8"" stop-opacity="".55""/>
 <stop offset=""1"" stop-color=""#37D6C8"" stop-opacity=""0""/></linearGradient>
</defs>");
            // Elements paint in append order, so this full-canvas background goes first and the
            // car image goes last, on top.
            sb.Append("<rect width=\"").Append(F(DesignW, "0")).Append("\" height=\"").Append(F(DesignH, "0"))
              .Append("\" fill=\"url(#bg)\"/>");
            var grid = new StringBuilder();
            // Lines every 20 units, leaving out both edges: x from 20 to 780 gives 39 vertical
            // lines, and y from 20 to 580 gives 29 horizontal ones.
            for (int x = 20; x < (int)DesignW; x += 20)
                grid.Append("<line x1=\"").Append(x).Append("\" y1=\"0\" x2=\"")
                    .Append(x).Append("\" y2=\"").Append(F(DesignH, "0")).Append("\"/>");
            for (int y = 20; y < (int)DesignH; y += 20)
                grid.Append("<line x1=\"0\" y1=\"").Append(y).Append("\" x2=\"")
                    .Append(F(DesignW, "0")).Append("\" y2=\"").Append(y).Append("\"/>");
            sb.Append("<g stroke=\"#8FC4CF\" stroke-width=\".32\" opacity=\".05\">")
              .Append(grid).Append("</g>");
            sb.Append("<ellipse cx=\"300\" cy=\"330\" rx=\"300\" ry=\"250\" fill=\"url(#tealglow)\"/>");
            sb.Append("<ellipse cx=\"110\" cy=\"90\" rx=\"110\" ry=\"90\" fill=\"url(#orangeglow)\"/>");
            // The right panel spans x 556 to 800. The car box ends at 16 + 532 = 548, leaving an
            // 8-unit gap before the panel's edge line and beam.
            sb.Append("<rect x=\"556\" y=\"0\" width=\"244\" height=\"600\" fill=\"url(#panel)\"/>");
            sb.Append("<rect x=\"556\" y=\"0\" width=\"1.3\" height=\"600\" fill=\"#37D6C8\" opacity=\".8\"/>");
            sb.Append("<rect x=\"556\" y=\"0\" width=\"26\" height=\"600\" fill=\"url(#beam)\" opacity=\".18\"/>");
            sb.Append("<rect x=\"40\" y=\"96\" width=\"180\" height=\"0.45\" fill=\"#3E5964\" opacity=\".85\"/>");
            sb.Append("<rect x=\"40\" y=\"34\" width=\"40\" height=\"40\" rx=\"9.5\" fill=\"#FF6A1A\"/>");
            // The glow centre x of 282 is the car's horizontal midpoint (16 + 532/2), and cy sits
            // 55% down the car, e.g. 288 + 0.55 × 212.8 rounds to 405.
            sb.Append("<ellipse cx=\"").Append(F(282.0, "0")).Append("\" cy=\"")
              .Append(F(CarY + carH * 0.55, "0")).Append("\" rx=\"").Append(F(CarW * 0.52, "0"))
              .Append("\" ry=\"").Append(F(carH * 0.62, "0"))
              .Append("\" fill=\"url(#carglow)\"/>");
            // The shadow sits 10 units above the car's bottom edge. Its width scales with the car,
            // but its height is fixed at 26.
            sb.Append("<ellipse cx=\"").Append(F(282.0, "0")).Append("\" cy=\"")
              .Append(F(carBottom - 10, "0")).Append("\" rx=\"")
              .Append(F(CarW * 0.48, "0")).Append("\" ry=\"26\"")
              .Append(" fill=\"url(#shadow)\"/>");
            // Width and height keep two decimals so the drawn box matches the image ratio.
            sb.Append("<image x=\"").Append(F(CarX, "0")).Append("\" y=\"")
              .Append(F(CarY, "0")).Append("\" width=\"").Append(F(CarW, "0.00"))
              .Append("\" height=\"").Append(F(carH, "0.00"))
              .Append("\" xlink:href=\"data:image/png;base64,").Append(carB64).Append("\"/>");
            sb.Append("</svg>");
            return sb.ToString();
        }
    }
}
