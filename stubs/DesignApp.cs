/*
 * Stands in for the design program's COM object model (the host application that RenteLor drives
 * through `dynamic`). Only the members that ToolsCore, ToolsDesign, ToolsPoster, Cdr,
 * ToolRunner.GrabSelection, HotRestart and ToolsAi call are here: application, documents, pages,
 * layers, shapes (rectangle, ellipse, artistic/paragraph text, import), selection, fill, outline,
 * colour, text story, struct options, PDF settings, and export/save/open (DesignFiles.cs writes the
 * files). Collections are indexed from 1. Lengths are kept in millimetres and converted through the
 * document's Unit (3 mm, 4 cm, 1 inch, 14 point, 5 pixel at the document resolution).
 * Shape.Selected stands in for the user clicking shapes on the canvas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    /// <summary>1-based collection: Count, Item(i), [i], foreach (over a snapshot).</summary>
    public class Items<T> : IEnumerable
    {
        internal readonly List<T> L;
        internal Items(IEnumerable<T> items) { L = items.ToList(); }
        public int Count { get { return L.Count; } }
        public T Item(int index) { return L[index - 1]; }
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public T this[int index] { get { return Item(index); } }
        public IEnumerator GetEnumerator() { return L.GetEnumerator(); }
    }

    public class ShapeRange : Items<DesignShape>
    {
        internal ShapeRange(IEnumerable<DesignShape> items) : base(items) { }
        public ShapeRange All() { return new ShapeRange(L); }
        public void Delete() { foreach (var s in L) s.Delete(); }
    }

    public class DesignApp
    {
        internal readonly List<DesignDocument> Docs = new List<DesignDocument>();
        public DesignDocument ActiveDocument { get; internal set; }
        public Items<DesignDocument> Documents { get { return new Items<DesignDocument>(Docs); } }

        public DesignDocument CreateDocument()
        {
            var d = new DesignDocument(this);
            d.AddPage();
            Docs.Add(d);
            d.Activate();
            return d;
        }

        public DesignDocument OpenDocument(string fileName)
        {
            var d = new DesignDocument(this);
            DesignFiles.ReadCdr(d, fileName);
            d.FullPath = Path.GetFullPath(fileName);
            d.Dirty = false;
            Docs.Add(d);
            d.Activate();
            return d;
        }

        public DesignRect CreateRect(double x, double y, double width, double height) { return new DesignRect(x, y, width, height); }
        public StructOptions CreateStructExportOptions() { return new StructOptions(); }
        public StructOptions CreateStructPaletteOptions() { return new StructOptions(); }
        public StructOptions CreateStructImportOptions() { return new StructOptions(); }
        public StructOptions CreateStructSaveAsOptions() { return new StructOptions(); }
    }

    public class StructOptions { }

    public class DesignRect
    {
        internal readonly double X, Y, W, H;
        internal DesignRect(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
    }

    public class PdfSettings
    {
        public int ColorMode { get; set; }
        public double BleedingLimit { get; set; }
        public bool PrintCropMarks { get; set; }
        public bool MultiPage { get; set; }
        public int PublishRange { get; set; }
        public string PageRange { get; set; } = "";
        public bool TextAsCurves { get; set; }
        public string ColorProfileName { get; set; } = "";
    }

    /// <summary>ExportBitmap's result: the file is written by Finish.</summary>
    public class ExportFilter
    {
        readonly Action _write;
        internal ExportFilter(Action write) { _write = write; }
        public void Finish() { _write(); }
    }

    public class DesignDocument
    {
        internal readonly DesignApp App;
        internal readonly List<DesignPage> PageList = new List<DesignPage>();
        internal string FullPath = "";
        int _unit = 3;

        internal DesignDocument(DesignApp app) { App = app; Resolution = 72; }

        public int Unit
        {
            get { return _unit; }
            set { if (value != 1 && value != 3 && value != 4 && value != 5 && value != 14) throw new ArgumentException("unsupported unit " + value); _unit = value; }
        }
        public double Resolution { get; set; }
        public bool Dirty { get; internal set; }
        public DesignPage ActivePage { get; internal set; }
        public DesignLayer ActiveLayer { get { return ActivePage.ActiveLayer; } }
        public Items<DesignPage> Pages { get { return new Items<DesignPage>(PageList); } }
        public PdfSettings PDFSettings { get; } = new PdfSettings();
        public string FileName { get { return FullPath == "" ? "" : Path.GetFileName(FullPath); } }
        public string FilePath { get { return FullPath == "" ? "" : Path.GetDirectoryName(FullPath) + Path.DirectorySeparatorChar; } }
        public string FullFileName { get { return FullPath; } }
        public ShapeRange SelectionRange { get { return new ShapeRange(PageList.SelectMany(p => p.List).Where(s => s.Selected)); } }

        /// <summary>Millimetres per document unit.</summary>
        internal double K
        {
            get
            {
                switch (_unit)
                {
                    case 1: return 25.4;
                    case 4: return 10;
                    case 5: return 25.4 / Resolution;
                    case 14: return 25.4 / 72;
                    default: return 1;
                }
            }
        }

        internal DesignPage AddPage()
        {
            var p = new DesignPage(this);
            PageList.Add(p);
            if (ActivePage == null) ActivePage = p;
            return p;
        }

        public void Activate() { App.ActiveDocument = this; }
        public void ClearSelection() { foreach (var p in PageList) foreach (var s in p.List) s.Selected = false; }

        public void Close()
        {
            App.Docs.Remove(this);
            if (App.ActiveDocument == this) App.ActiveDocument = App.Docs.LastOrDefault();
        }

        public void Save()
        {
            if (FullPath == "") throw new InvalidOperationException("文档尚未命名");
            SaveAs(FullPath);
        }

        public void SaveAs(string fileName, StructOptions options = null)
        {
            DesignFiles.WriteCdr(this, fileName);
            FullPath = Path.GetFullPath(fileName);
            Dirty = false;
        }

        public ExportFilter ExportBitmap(string fileName, int filter, int range = 1, int imageType = 4,
            int width = 0, int height = 0, int resolutionX = 72, int resolutionY = 72, int antiAliasing = 1,
            bool dithered = false, bool transparent = false, bool useColorProfile = true, bool maintainLayers = false,
            int compression = 0, StructOptions paletteOptions = null, DesignRect exportArea = null)
        {
            DesignPage p = ActivePage;
            // Only width, height, resolutionX, exportArea and transparent reach the writer in this
            // stub; range, imageType, antiAliasing, dithered, compression and the colour options
            // are ignored, whereas the host applies them to the exported bitmap.
            double aw = exportArea != null ? exportArea.W * K : p.Wmm, ah = exportArea != null ? exportArea.H * K : p.Hmm;
            // A zero width or height follows from the other side and the area's aspect, or from the resolution.
            int w = width > 0 ? width : (height > 0 ? (int)Math.Round(height * aw / ah) : (int)Math.Round(aw / 25.4 * resolutionX));
            int h = height > 0 ? height : (int)Math.Round(w * ah / aw);
            return new ExportFilter(() => DesignFiles.WriteBitmap(p, exportArea, K, fileName, filter, w, h, transparent));
        }

        public void Export(string fileName, int filter, int range = 1, StructOptions options = null, StructOptions paletteOptions = null)
        {
            DesignPage p = ActivePage;
            if (filter == 1345) { DesignFiles.WriteSvg(p, fileName); return; }
            int w = Math.Max(1, (int)Math.Round(p.Wmm / 25.4 * Resolution)), h = Math.Max(1, (int)Math.Round(p.Hmm / 25.4 * Resolution));
            DesignFiles.WriteBitmap(p, null, K, fileName, filter, w, h, false);
        }

        public void PublishToPDF(string fileName)
        {
            var pages = PageList;
            int n;
            if (!PDFSettings.MultiPage && int.TryParse(PDFSettings.PageRange, out n) && n >= 1 && n <= PageList.Count) pages = new List<DesignPage> { PageList[n - 1] };
            else if (!PDFSettings.MultiPage) pages = new List<DesignPage> { ActivePage };
            DesignFiles.WritePdf(pages, PDFSettings.BleedingLimit, fileName);
        }
    }

    public class DesignPage
    {
        internal readonly DesignDocument Doc;
        internal readonly List<DesignShape> List = new List<DesignShape>();
        internal double Wmm = 210, Hmm = 297;
        readonly DesignLayer _layer;

        internal DesignPage(DesignDocument doc) { Doc = doc; _layer = new DesignLayer(this); }

        public int Index { get { return Doc.PageList.IndexOf(this) + 1; } }
        public double SizeWidth { get { return Wmm / Doc.K; } }
        public double SizeHeight { get { return Hmm / Doc.K; } }
        public ShapeRange Shapes { get { return new ShapeRange(List); } }
        /// <summary>
        /// Every page has exactly one layer in this stub, returned by both Layers and ActiveLayer,
        /// whereas the host lets a page hold several layers.
        /// </summary>
        public Items<DesignLayer> Layers { get { return new Items<DesignLayer>(new[] { _layer }); } }
        public DesignLayer ActiveLayer { get { return _layer; } }

        public void SetSize(double width, double height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("page size must be positive");
            Wmm = width * Doc.K; Hmm = height * Doc.K;
            Doc.Dirty = true;
        }

        public void Activate() { Doc.ActivePage = this; }
    }

    public class DesignLayer
    {
        internal readonly DesignPage Page;
        internal DesignLayer(DesignPage page) { Page = page; Name = "图层 1"; Visible = true; Editable = true; Printable = true; }

        public string Name { get; set; }
        public bool Visible { get; set; }
        public bool Editable { get; set; }
        public bool Printable { get; set; }
        public ShapeRange Shapes { get { return Page.Shapes; } }
        double K { get { return Page.Doc.K; } }

        internal DesignShape Add(string kind, double x, double y, double w, double h)
        {
            var s = new DesignShape(Page, kind) { X = x, Y = y, W = w, H = h };
            Page.List.Add(s);
            Page.Doc.Dirty = true;
            return s;
        }

        public DesignShape CreateRectangle(double left, double top, double right, double bottom,
            double cornerUL = 0, double cornerUR = 0, double cornerLR = 0, double cornerLL = 0)
        {
            var s = Add("rect", Math.Min(left, right) * K, Math.Min(top, bottom) * K, Math.Abs(right - left) * K, Math.Abs(top - bottom) * K);
            // Only cornerUL is kept, as one radius for the whole rectangle, whereas the host
            // rounds each corner by its own argument.
            s.Radius = cornerUL * K;
            return s;
        }

        public DesignShape CreateRectangle2(double x, double y, double width, double height)
        {
            return Add("rect", x * K, y * K, width * K, height * K);
        }

        public DesignShape CreateEllipse2(double centerX, double centerY, double radius1, double radius2)
        {
            return Add("ellipse", (centerX - radius1) * K, (centerY - radius2) * K, 2 * radius1 * K, 2 * radius2 * K);
        }

        public DesignShape CreateParagraphText(double left, double top, double right, double bottom, string text = "")
        {
            var s = Add("para", Math.Min(left, right) * K, Math.Min(top, bottom) * K, Math.Abs(right - left) * K, Math.Abs(top - bottom) * K);
            s.MakeText(text, "Arial", 24);
            return s;
        }

        public DesignShape CreateArtisticText(double left, double bottom, string text, int languageId = 0, int charSet = 0,
            string font = "", double size = 0, int bold = 0)
        {
            // languageId, charSet and bold are ignored in this stub, whereas the host applies bold
            // to the text it creates.
            var s = Add("art", left * K, bottom * K, 0, 0);
            s.MakeText(text, string.IsNullOrEmpty(font) ? "Arial" : font, size > 0 ? size : 24);
            return s;
        }

        /// <summary>Places the file at the page's top-left corner at its own size (SVG width/height, bitmap pixels at its dpi).</summary>
        public void Import(string fileName, int filter = 0, StructOptions options = null)
        {
            double[] wh = DesignFiles.ImportSize(fileName);
            var s = Add("image", 0, Page.Hmm - wh[1], wh[0], wh[1]);
            s.Source = Path.GetFullPath(fileName);
        }
    }

    public class DesignShape
    {
        internal readonly DesignPage Page;
        internal readonly string Kind;   // rect / ellipse / para / art / image
        internal double X, Y, W, H, Radius;  // mm, Y is the bottom edge
        internal string Source = "";

        internal DesignShape(DesignPage page, string kind)
        {
            Page = page; Kind = kind; Name = "";
            Fill = new DesignFill(this);
            Outline = new DesignOutline(this);
        }

        double K { get { return Page.Doc.K; } }
        internal void Touch() { Page.Doc.Dirty = true; }

        internal void MakeText(string text, string font, double size)
        {
            Text = new DesignText(this, text, font, size);
            Fill.UniformColor.RGBAssign(0, 0, 0);
            Fit();
        }

        /// <summary>Artistic text takes its size from the story: CJK glyphs 1 em wide, others 0.6 em.</summary>
        internal void Fit()
        {
            if (Kind != "art") return;
            var st = Text.Story;
            double em = 0;
            foreach (char c in st.Text ?? "") em += c > 0x2E80 ? 1.0 : 0.6;
            W = em * st.Size * 25.4 / 72;
            H = st.Size * 25.4 / 72;
        }

        public string Name { get; set; }
        public bool Selected { get; set; }
        public DesignFill Fill { get; private set; }
        public DesignOutline Outline { get; private set; }
        public DesignText Text { get; private set; }

        public double LeftX { get { return X / K; } }
        public double RightX { get { return (X + W) / K; } }
        public double BottomY { get { return Y / K; } }
        public double TopY { get { return (Y + H) / K; } }
        public double SizeWidth { get { return W / K; } }
        public double SizeHeight { get { return H / K; } }

        public void Move(double deltaX, double deltaY) { X += deltaX * K; Y += deltaY * K; Touch(); }

        public void SetSize(double width, double height)
        {
            if (Kind == "art") { Text.Story.Size *= height * K / H; return; }
            W = width * K; H = height * K; Touch();
        }

        /// <summary>
        /// As in CreateRectangle, only cornerUL is stored here and the other three corner arguments
        /// are ignored.
        /// </summary>
        public void SetCornerRadius(double cornerUL, double cornerUR, double cornerLR, double cornerLL) { Radius = cornerUL * K; Touch(); }

        public void Delete() { Page.List.Remove(this); Touch(); }
    }

    public class DesignColor
    {
        readonly Action _changed;
        internal DesignColor(Action changed) { _changed = changed; }
        internal int R, G, B;

        public void RGBAssign(int red, int green, int blue) { R = red; G = green; B = blue; _changed(); }

        public void CMYKAssign(int cyan, int magenta, int yellow, int black)
        {
            double k = 1 - black / 100.0;
            RGBAssign((int)Math.Round(255 * (1 - cyan / 100.0) * k), (int)Math.Round(255 * (1 - magenta / 100.0) * k), (int)Math.Round(255 * (1 - yellow / 100.0) * k));
        }

        public string HexValue { get { return "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); } }
    }

    public class DesignFill
    {
        internal DesignFill(DesignShape owner) { UniformColor = new DesignColor(() => { Type = 1; owner.Touch(); }); }
        /// <summary>0 no fill, 1 uniform.</summary>
        public int Type { get; private set; }
        public DesignColor UniformColor { get; private set; }
        public void ApplyNoFill() { Type = 0; }
    }

    public class DesignOutline
    {
        internal DesignOutline(DesignShape owner) { Color = new DesignColor(owner.Touch); }
        public double Width { get; set; }
        public DesignColor Color { get; private set; }
        public void SetNoOutline() { Width = 0; }
    }

    public class DesignText
    {
        internal DesignText(DesignShape owner, string text, string font, double size) { Story = new TextStory(owner) { Text = text, Font = font, Size = size }; }
        public TextStory Story { get; private set; }
    }

    public class TextStory
    {
        readonly DesignShape _owner;
        string _text = "", _font = "";
        double _size;
        internal TextStory(DesignShape owner) { _owner = owner; Alignment = 1; LineSpacing = 100; }

        public string Text { get { return _text; } set { _text = value ?? ""; Changed(); } }
        public string Font { get { return _font; } set { _font = value ?? ""; Changed(); } }
        public double Size { get { return _size; } set { if (value <= 0) throw new ArgumentException("size must be positive"); _size = value; Changed(); } }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public int Alignment { get; set; }
        public double LineSpacing { get; set; }

        void Changed() { if (_owner.Text != null) _owner.Fit(); _owner.Touch(); }
    }
}
