/*
 * Drives the bridge end to end with HTTP POSTs to its loopback port, checking the JSON reply's ok
 * and msg fields and the files written under a per-run temp folder. Static fields set up the
 * output path, the generation service URL and one DesignApp for the whole class. The constructor
 * runs before every test: it sets the environment variables, chooses a port if Bridge reports
 * none, and attaches the shared app. Tool wraps a name and arguments into the tool/args shape,
 * while some tests send raw bodies through Send. Tests change the shared app's active document, so
 * most begin with create_document or layout_sign. The Collection attribute stops tests in that
 * collection from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenteLor;
using Stubs;
using Xunit;

namespace QuickApp.Tests
{
    /// <summary>
    /// The tool bridge as an outside client uses it: JSON posted to 127.0.0.1, answered by ToolRunner
    /// inside the design-program stand-in, with the generation-service stand-in behind the ai_* tools.
    /// </summary>
    [Collection("Cdr.App")]
    public class ToolBridgeTests
    {
        /// <summary>
        /// A new GUID per run keeps files from earlier runs out of the assertions.
        /// </summary>
        static readonly string Out = Path.Combine(Path.GetTempPath(), "toolbridge_" + Guid.NewGuid().ToString("N"));
        static readonly string GenUrl = new GenService().Url;
        static readonly DesignApp App = new DesignApp();

        public ToolBridgeTests()
        {
            Environment.SetEnvironmentVariable("MCP_OUTPUT_DIR", Out);
            Environment.SetEnvironmentVariable("CDR_GEN_URL", GenUrl);
            // With no port reported, a listener bound to port 0 finds a free one, its number goes
            // into MCP_BRIDGE_PORT, and the listener is stopped so the port is free again.
            if (Bridge.Port == 0)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Environment.SetEnvironmentVariable("MCP_BRIDGE_PORT", ((IPEndPoint)l.LocalEndpoint).Port.ToString());
                l.Stop();
            }
            Startup.Attach(App);
        }

        /// <summary>
        /// Posts the body to the bridge's root path and parses the reply as a JSON object.
        /// </summary>
        static Dictionary<string, object> Send(string body)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                return J.Obj(J.Parse(wc.UploadString("http://127.0.0.1:" + Bridge.Port + "/", body)));
        }

        /// <summary>
        /// kv alternates keys and values: Tool("x", "width", 21, "height", 29.7) sends args {width:
        /// 21, height: 29.7}. Keys must be strings.
        /// </summary>
        static Dictionary<string, object> Tool(string name, params object[] kv)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) args[(string)kv[i]] = kv[i + 1];
            return Send(J.Str(new Dictionary<string, object> { { "tool", name }, { "args", args } }));
        }

        /// <summary>
        /// A missing ok counts as false; msg is the assertion message, so the bridge's error text
        /// shows when a test fails.
        /// </summary>
        static Dictionary<string, object> Ok(Dictionary<string, object> r)
        {
            Assert.True(J.B(r, "ok", false), J.S(r, "msg", ""));
            return r;
        }

        /// <summary>
        /// A missing ok counts as true so the check fails, and msg must begin with the given text.
        /// </summary>
        static void Fails(Dictionary<string, object> r, string msgStart)
        {
            Assert.False(J.B(r, "ok", true));
            Assert.StartsWith(msgStart, J.S(r, "msg", ""));
        }

        /// <summary>
        /// Creates the output folder if needed and writes a w-by-h PNG holding a filled ellipse
        /// there, returning its path.
        /// </summary>
        static string Png(string name, int w, int h)
        {
            string p = Path.Combine(Out, name);
            Directory.CreateDirectory(Out);
            using (var b = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(b)) g.FillEllipse(Brushes.SteelBlue, 0, 0, w, h);
                b.Save(p, System.Drawing.Imaging.ImageFormat.Png);
            }
            return p;
        }

        [Fact]
        public void CreateDocumentTakesItsUnitAndInfoReadsMillimetres()
        {
            // 21 by 29.7 in cm must come back from get_document_info as 210 by 297 mm.
            Ok(Tool("create_document", "width", 21, "height", 29.7, "unit", "cm"));
            var info = Ok(Tool("get_document_info"));
            Assert.Equal(210, J.N(info, "width", 0));
            Assert.Equal(297, J.N(info, "height", 0));
            Assert.Equal(0, J.I(info, "shapes_count", -1));
            Fails(Tool("create_document", "width", 0, "height", 10), "宽高必须大于 0");
        }

        [Fact]
        public void SetPageSizeThenCheckDimensionsPassesAndFails()
        {
            Ok(Tool("create_document", "width", 100, "height", 100));
            Ok(Tool("set_page_size", "width", 300, "height", 150));
            // Expects 150.4 against a 150 page to pass, but 310 against 300 to fail with a width
            // diff of 10.
            Assert.True(J.B(Ok(Tool("check_dimensions", "expected_width", 300, "expected_height", 150.4)), "passed", false));
            var bad = Ok(Tool("check_dimensions", "expected_width", 310, "expected_height", 150));
            Assert.False(J.B(bad, "passed", true));
            Assert.Equal(10, J.N(J.Obj(J.Get(bad, "diff")), "width", 0));
        }

        [Theory]
        [InlineData("export_preview_png", "e1.png", "\u0089PNG")]
        [InlineData("export_png", "e2.png", "\u0089PNG")]
        [InlineData("export_pdf", "e3.pdf", "%PDF")]
        [InlineData("export_svg", "e4.svg", "<?xml")]
        public void ExportWritesTheAskedFile(string tool, string file, string magic)
        {
            Ok(Tool("create_document", "width", 300, "height", 150));
            Ok(Tool("layout_sign", "room", "301"));
            string path = Path.Combine(Out, file);
            var r = Ok(Tool(tool, "path", path, "width", 1200));
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal(b.Length, J.I(r, "file_size", 0));
            Assert.Equal(7, J.I(r, "shapes_count", 0));   // 301 without a department: 7 shapes
            Assert.Equal(magic, Encoding.GetEncoding(28591).GetString(b, 0, magic.Length));
            if (file.EndsWith(".png"))
                using (var img = Image.FromFile(path))
                {
                    // export_png reports width_px and height_px; the other PNG export reports
                    // actual_width_px and actual_height_px.
                    string pre = tool == "export_png" ? "" : "actual_";
                    Assert.Equal(J.I(r, pre + "width_px", 0), img.Width);
                    Assert.Equal(J.I(r, pre + "height_px", 0), img.Height);
                }
            // With no path argument, every export tool must refuse.
            Fails(Tool(tool), "缺少导出路径");
        }

        [Fact]
        public void SaveDocumentWritesTheFileAndNamesTheDocument()
        {
            Ok(Tool("create_document", "width", 50, "height", 50));
            // The new document has never been saved, so saving without a path must fail.
            Fails(Tool("save_document"), "保存失败");   // never named: nothing to save to
            string path = Path.Combine(Out, "saved", "doc.cdr");
            // The "saved" subfolder does not exist beforehand, so the save must create it.
            Assert.Equal(path, J.S(Ok(Tool("save_document", "path", path)), "path", ""));
            // A saved document starts with the four bytes "RIFF".
            Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
            Assert.Equal("doc.cdr", J.S(Ok(Tool("get_document_info")), "name", ""));
        }

        [Fact]
        public void ReadOutputFileReturnsBase64AndRefusesOtherFolders()
        {
            string p = Png("read.png", 20, 10);
            var r = Ok(Tool("read_output_file", "path", p));
            Assert.Equal(File.ReadAllBytes(p), Convert.FromBase64String(J.S(r, "base64", "")));
            Assert.Equal("image/png", J.S(r, "mime", ""));
            // The same file name directly under the temp folder lies outside Out, so reading it
            // must be refused.
            Fails(Tool("read_output_file", "path", Path.Combine(Path.GetTempPath(), "read.png")), "只允许读取导出目录");
        }

        [Fact]
        public void LayoutSignBuildsCanvasThenDrawsFromTheRoomNumber()
        {
            // The canvas stage with session "t1" makes an empty 300-by-150 canvas; the next call
            // draws into it.
            var c = Ok(Tool("layout_sign", "stage", "canvas", "width", 300, "height", 150, "session", "t1"));
            Assert.Equal(0, J.I(c, "shapes", -1));
            var r = Ok(Tool("layout_sign", "stage", "all", "room", "A1203", "dept", "内科"));
            // Room "A1203" with a department must report floor "1F" and 8 shapes.
            Assert.Equal("1F", J.S(r, "floor", ""));
            Assert.Equal(8, J.I(r, "shapes", 0));
            Assert.Equal(300, J.N(Ok(Tool("get_document_info")), "width", 0));
            Fails(Tool("layout_sign", "stage", "text", "room", " "), "房间号为空");

            // The session's canvas comes back as the active document over a newer one.
            Ok(Tool("create_document", "width", 100, "height", 100));
            // After create_document makes a 100-wide document active, calling the canvas stage
            // again with session "t1" must report reused_doc, and the active width must be 300
            // again.
            Assert.True(J.B(Ok(Tool("layout_sign", "stage", "canvas", "width", 300, "height", 150, "session", "t1")), "reused_doc", false));
            Assert.Equal(300, J.N(Ok(Tool("get_document_info")), "width", 0));
        }

        [Fact]
        public void PosterCarSavesCdrPngPreviewAndSvg()
        {
            // No car_image: the bundled assets/su7_car.png beside RenteLor.dll is used.
            var r = Ok(Tool("poster_car", "width", 400, "height", 300, "model", "x9",
                "save_path", Path.Combine(Out, "poster.cdr")));
            Assert.Equal("X9", J.S(r, "model", ""));
            foreach (string k in new[] { "cdr", "png", "preview", "svg" })
                Assert.True(new FileInfo(J.S(r, k, "none")).Length > 0, k);
            using (var img = Image.FromFile(J.S(r, "png", "")))
                Assert.Equal(4.0 / 3, (double)img.Width / img.Height, 2);
        }

        [Fact]
        public void GrabSelectionNeedsASelectionAndNamesIt()
        {
            Ok(Tool("create_document", "width", 300, "height", 150));
            Ok(Tool("layout_sign", "room", "301"));
            // Nothing is selected yet, so grab_selection must fail.
            Fails(Send("{\"action\":\"grab_selection\"}"), "当前没有选中对象");
            var shapes = App.ActiveDocument.ActivePage.Shapes;
            // The chained assignment selects the first two shapes.
            shapes.Item(1).Selected = shapes.Item(2).Selected = true;   // the user clicks two shapes
            var r = Ok(Send("{\"action\":\"grab_selection\"}"));
            Assert.Equal(2, J.I(r, "count", 0));
            Assert.Equal("[\"dsg_bg\",\"dsg_frame\"]", J.Str(J.Get(r, "names")));
        }

        [Fact]
        public void FileUploadLandsInIncomingAndRefusesEscapingNames()
        {
            // "AAEC" is base64 for the bytes 0, 1, 2, which the next assertion reads back from
            // incoming/logo.png.
            var r = Ok(Send("{\"name\":\"logo\",\"ext\":\"png\",\"b64\":\"AAEC\",\"mode\":\"asset\"}"));
            Assert.Equal(Path.Combine(Out, "incoming", "logo.png"), J.S(r, "path", ""));
            Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(J.S(r, "path", "")));
            // The name ".." must be refused.
            Fails(Send("{\"name\":\"..\",\"ext\":\"\",\"b64\":\"AAEC\"}"), "接收文件失败：无效的文件名");
        }

        [Fact]
        public void AiDesignSubmitsThenStatusDownloadsTheResult()
        {
            // Expects "2k" on a 300-by-200 reference to give 2048 wide and 2048×200/300 ≈ 1365
            // high.
            var t = Ok(Tool("ai_design", "prompt", "红色门牌", "image", Png("ref.png", 300, 200), "res", "2k"));
            string id = J.S(t, "task_id", "");
            // The first status call must report processing; the second must return the downloaded
            // file in Out.
            Assert.Equal("processing", J.S(Ok(Tool("ai_design_status", "task_id", id)), "status", ""));
            var done = Ok(Tool("ai_design_status", "task_id", id));
            string path = J.S(done, "path", "");
            Assert.Equal(Out, Path.GetDirectoryName(path));
            using (var img = Image.FromFile(path)) Assert.Equal(new Size(2048, 1365), img.Size);
            Fails(Tool("ai_design_status", "task_id", "nope"), "服务返回错误：任务不存在");
        }

        [Fact]
        public void AiChatReturnsTheServiceText()
        {
            // Expects the prompt trimmed of its spaces to appear inside 「」 in the reply text.
            Assert.Contains("「门牌用什么颜色？」", J.S(Ok(Tool("ai_chat", "prompt", " 门牌用什么颜色？ ")), "text", ""));
        }

        [Fact]
        public void ScanCorpusOpensEveryCdrAndProfileReturnsIt()
        {
            string dir = Path.Combine(Out, "corpus");
            Fails(Tool("get_corpus_profile"), "还没有样本画像");
            // Saves two signs, one of them in a subfolder, so the scan must search subfolders.
            foreach (var f in new[] { new object[] { "a.cdr", 300 }, new object[] { Path.Combine("sub", "b.cdr"), 200 } })
            {
                Ok(Tool("create_document", "width", f[1], "height", 100));
                Ok(Tool("layout_sign", "room", "A1203", "dept", "内科"));
                Ok(Tool("save_document", "path", Path.Combine(dir, (string)f[0])));
            }
            // A text file with the .cdr extension must be counted as failed, not as a drawing.
            File.WriteAllText(Path.Combine(dir, "bad.cdr"), "not a drawing");
            var s = Ok(Tool("scan_cdr_corpus", "folder", dir));
            Assert.Equal(2, J.I(s, "files", 0));
            Assert.Equal(1, J.I(s, "failed", 0));
            var p = Ok(Tool("get_corpus_profile"));
            // Page sizes are keyed "WxH" with counts; fonts and shapes total across both files, 16
            // shapes being two signs of 8.
            Assert.Equal("{\"300x100\":1,\"200x100\":1}", J.Str(J.Get(p, "page_sizes")));
            Assert.Equal(8, J.I(J.Obj(J.Get(p, "fonts")), "微软雅黑", 0));
            Assert.Equal(16, J.I(p, "shapes", 0));
        }

        [Theory]
        [InlineData("{\"tool\":\"nope\"}", "本机 C# 桥未实现工具：nope")]
        [InlineData("{\"action\":\"nope\"}", "本机 C# 桥未实现动作：nope")]
        [InlineData("not json", "请求不是 JSON 对象")]
        public void UnknownRequestsAreRefused(string body, string msg)
        {
            // An unknown tool, an unknown action and a body that is not JSON must each fail with
            // their own message.
            Fails(Send(body), msg);
        }
    }
}
