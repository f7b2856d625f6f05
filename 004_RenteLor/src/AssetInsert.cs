/*
 * Places a web image into the active CorelDRAW document at the spot the user clicks in the
 * document window. A caller starts a request that runs on a background thread. The thread checks
 * that a document and window exist, then polls the mouse and Esc key until there is a valid click,
 * Esc is pressed, the timeout passes, or the request is superseded. It then downloads the file,
 * re-encodes it as PNG, imports it, sizes and centres it on the click, and deletes the temp files.
 * Every outcome reaches the caller as a small JSON message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenteLor
{
    // AssetCanvas 选资源插入链路：等用户在设计画布点一下插入 / Esc 取消，超时自动取消。
    //
    // 插入落点用 CorelDRAW 自己的 ScreenToDocument 把文档窗口内的一次点击转换到文档坐标，
    // 再按可见区域和页面宽度定尺寸，保持图片宽高比。
    public static class AssetInsert
    {
        /// <summary>
        /// Guards _gen and the writes to _waiting, so that bumping the generation and setting the
        /// flag happen together.
        /// </summary>
        static readonly object _gate = new object();
        /// <summary>
        /// Request generation number. Each new request or cancel increments it, and a worker keeps
        /// going only while its captured value still equals this field.
        /// </summary>
        static int _gen;
        /// <summary>
        /// Volatile so that IsWaiting can read it without taking the lock.
        /// </summary>
        static volatile bool _waiting;

        public static bool IsWaiting { get { return _waiting; } }

        // Win32 鼠标键：VK_LBUTTON=1，VK_ESCAPE=0x1B，最高位(0x8000)=按下。
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref POINT p);

        struct POINT { public int x, y; }
        struct RECT { public int left, top, right, bottom; }

        /// <summary>
        /// Returns null once the worker has started, or an error string if the callback is missing
        /// or the address is not absolute https. A timeout of zero or less becomes 45 seconds.
        /// </summary>
        public static string BeginAtMouse(string url, int[] panelRect, Action<string> notify, int timeoutSec)
        {
            if (notify == null) return "缺少回调";
            Uri src;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out src) || src.Scheme != Uri.UriSchemeHttps)
                return "图片地址不可用";
            int gen;
            lock (_gate)
            {
                // Incrementing makes any earlier worker inactive, so only the newest request can
                // insert.
                gen = ++_gen;
                _waiting = true;
            }
            string target = src.AbsoluteUri;
            int timeout = timeoutSec <= 0 ? 45 : timeoutSec;
            // The worker is a background thread, so it does not keep the process alive while it
            // waits for a click.
            var th = new Thread(delegate()
            {
                Run(gen, target, panelRect, notify, timeout);
            });
            th.IsBackground = true;
            th.Name = "syritia-asset-insert";
            th.Start();
            return null;
        }

        /// <summary>
        /// The worker notices the bumped generation on its next poll and returns without sending
        /// any notification.
        /// </summary>
        public static void Cancel()
        {
            lock (_gate)
            {
                ++_gen;
                _waiting = false;
            }
        }

        static bool Active(int gen) { lock (_gate) { return gen == _gen; } }

        /// <summary>
        /// Builds the message by hand. For example, stage "waiting" with no error gives
        /// {"type":"ydaInsertState","stage":"waiting"}. Exceptions thrown by the callback are
        /// swallowed so the worker is not aborted.
        /// </summary>
        static void Notify(Action<string> notify, string stage, string error)
        {
            string json = "{\"type\":\"ydaInsertState\",\"stage\":\"" + stage + "\"";
            if (!string.IsNullOrEmpty(error)) json += ",\"error\":\"" + JsonEsc(error) + "\"";
            json += "}";
            try { notify(json); } catch { }
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes are not doubled again.
        /// For example, a"b becomes a\"b. Line breaks become spaces.
        /// </summary>
        static string JsonEsc(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Reports the stages waiting, then done, error, or cancelled. A superseded or cancelled
        /// request ends silently. The outer finally clears _waiting only if this generation is
        /// still current, so it never clears the flag of a newer request.
        /// </summary>
        static void Run(int gen, string url, int[] panelRect, Action<string> notify, int timeoutSec)
        {
            try
            {
                IntPtr docHwnd;
                string cerr = Preflight(out docHwnd);
                if (cerr != null) { Notify(notify, "error", cerr); return; }
                Notify(notify, "waiting", null);

                // 等鼠标松开，别接着上一次按键（侧栏那次点击）
                var q0 = DateTime.UtcNow;
                // Waits up to 3 seconds for the button press that started the request to be
                // released, so that press is not taken as the canvas click.
                while ((GetAsyncKeyState(0x01) & 0x8000) != 0)
                {
                    if (!Active(gen)) break;
                    if ((DateTime.UtcNow - q0).TotalSeconds > 3) break;
                    Thread.Sleep(20);
                }

                POINT pt = new POINT();
                bool pressed = false;
                // The timeout is measured from this moment.
                DateTime waitStart = DateTime.UtcNow;
                while (Active(gen))
                {
                    if ((DateTime.UtcNow - waitStart).TotalSeconds > timeoutSec)
                    {
                        Notify(notify, "cancelled", "超时没有点画布，已取消插入");
                        return;
                    }
                    if ((GetAsyncKeyState(0x1B) & 0x8000) != 0) { Notify(notify, "cancelled", "已取消插入"); return; }
                    // 左键按下；只认文档窗口客户区内、上方面板之外
                    if ((GetAsyncKeyState(0x01) & 0x8000) != 0)
                    {
                        POINT pnt;
                        // Presses outside the document view or inside the panel are ignored, and
                        // polling continues.
                        if (GetCursorPos(out pnt) && InDocView(docHwnd, panelRect, pnt)) { pt = pnt; pressed = true; break; }
                    }
                    Thread.Sleep(25);
                }
                if (!pressed || !Active(gen)) return;
                // 等这次按下真的松开，别把这一下再当成后续点击
                var q1 = DateTime.UtcNow;
                // Waits up to 2 seconds for the accepted press to be released before the slow work
                // begins.
                while ((GetAsyncKeyState(0x01) & 0x8000) != 0 && (DateTime.UtcNow - q1).TotalSeconds < 2)
                    Thread.Sleep(20);

                // A GUID in the name keeps concurrent or repeated requests from sharing a temp
                // file.
                string tmp = Path.Combine(Path.GetTempPath(), "syritia_asset_" + Guid.NewGuid().ToString("N") + ".bin");
                string png = null;
                try
                {
                    Download(url, tmp);
                    int iw, ih;
                    // The PNG is written next to the download with the extension changed, so there
                    // are two files to delete.
                    png = NormalizePng(tmp, out iw, out ih);
                    // Images under 2 pixels on either side are rejected before anything is
                    // imported.
                    if (iw < 2 || ih < 2) throw new Exception("图片尺寸异常");
                    // A request cancelled or superseded during the download ends silently here.
                    if (!Active(gen)) return;
                    string err2 = InsertAt(png, pt, iw, ih);
                    if (err2 != null) Notify(notify, "error", err2);
                    else Notify(notify, "done", null);
                }
                finally
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    // The check against tmp avoids deleting the same path twice.
                    if (png != null && png != tmp) { try { if (File.Exists(png)) File.Delete(png); } catch { } }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including download and decode errors, ends up here and is
                // reported as an error stage.
                Log.W("assetinsert err " + ex.GetType().Name + ": " + ex.Message);
                Notify(notify, "error", ex.Message);
            }
            finally { lock (_gate) { if (gen == _gen) _waiting = false; } }
        }

        /// <summary>
        /// Any exception message thrown inside the delegate becomes the return value. On failure
        /// docHwnd stays zero, and InDocView then rejects every click.
        /// </summary>
        static string Preflight(out IntPtr docHwnd)
        {
            docHwnd = IntPtr.Zero;
            IntPtr dh = IntPtr.Zero;
            string err = null;
            try
            {
                Com.Run(delegate()
                {
                    dynamic A = Cdr.A;
                    if (A == null) throw new Exception("CorelDRAW 未就绪");
                    dynamic doc = A.ActiveDocument;
                    if (doc == null) throw new Exception("没有打开的文档，请先新建或打开一个文档");
                    dynamic w = A.ActiveWindow;
                    if (w == null) throw new Exception("没有活动的文档窗口");
                    dh = new IntPtr((int)w.Handle);
                    return null;
                }, 8000);
            }
            catch (Exception ex) { err = ex.Message; }
            docHwnd = dh;
            return err;
        }

        // 只认文档窗口客户区内部，再排除上方面板所在的矩形。
        static bool InDocView(IntPtr docHwnd, int[] panelRect, POINT p)
        {
            // The client area is converted to screen coordinates. With an origin of (100,200) and
            // a size of 800×600, only x from 102 to 897 and y from 202 to 797 pass. panelRect is
            // read as screen left, top, right, bottom, with the right and bottom edges excluded.
            if (docHwnd == IntPtr.Zero) return false;
            RECT r;
            if (!GetClientRect(docHwnd, out r)) return false;
            POINT org = new POINT { x = 0, y = 0 };
            if (!ClientToScreen(docHwnd, ref org)) return false;
            int left = org.x, top = org.y;
            int right = org.x + (r.right - r.left), bottom = org.y + (r.bottom - r.top);
            // 留 2px 内边，避免贴边框误判。
            if (p.x < left + 2 || p.x >= right - 2 || p.y < top + 2 || p.y >= bottom - 2) return false;
            // 排除面板矩形。
            if (panelRect != null && panelRect.Length >= 4 &&
                p.x >= panelRect[0] && p.x < panelRect[2] && p.y >= panelRect[1] && p.y < panelRect[3]) return false;
            return true;
        }

        /// <summary>
        /// Reports the source pixel size. Copying into a new Bitmap before saving means the PNG is
        /// written from a plain bitmap, whatever the source format was.
        /// </summary>
        static string NormalizePng(string src, out int iw, out int ih)
        {
            iw = 0; ih = 0;
            using (Image im = Image.FromFile(src))
            {
                iw = im.Width; ih = im.Height;
                string dst = Path.ChangeExtension(src, ".png");
                using (Bitmap bmp = new Bitmap(im)) bmp.Save(dst, ImageFormat.Png);
                return dst;
            }
        }

        static void Download(string url, string path)
        {
            // OR-ing adds TLS 1.2 and keeps the protocols already enabled.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = "RenteLor/1.0";
            using (WebResponse resp = req.GetResponse()) using (Stream s = resp.GetResponseStream())
            using (FileStream fs = File.Create(path)) s.CopyTo(fs);
            // Responses shorter than 1024 bytes are treated as failed downloads.
            if (!File.Exists(path) || new FileInfo(path).Length < 1024) throw new Exception("图片下载失败");
        }

        /// <summary>
        /// Returns null on success or the error message. All COM work runs inside a single Com.Run
        /// call.
        /// </summary>
        static string InsertAt(string png, POINT pt, int iw, int ih)
        {
            try
            {
                Com.Run(delegate()
                {
                    dynamic A = Cdr.A;
                    if (A == null) throw new Exception("CorelDRAW 未就绪");
                    dynamic doc = Cdr.Doc();
                    dynamic w = A.ActiveWindow;
                    if (w == null) throw new Exception("没有活动的文档窗口");

                    // 用 CorelDRAW 的 ScreenToDocument 把点击处的屏幕坐标换成文档坐标。
                    object ox = 0d, oy = 0d;
                    w.ScreenToDocument((double)pt.x, (double)pt.y, ref ox, ref oy);
                    double docX = Convert.ToDouble(ox), docY = Convert.ToDouble(oy);

                    IntPtr h = new IntPtr((int)w.Handle);
                    RECT hr;
                    POINT c0 = new POINT { x = 0, y = 0 };
                    if (h == IntPtr.Zero || !GetClientRect(h, out hr) || !ClientToScreen(h, ref c0))
                        throw new Exception("读不到画布区域");
                    object zx0 = 0d, zy0 = 0d, zx1 = 0d, zy1 = 0d;
                    // Maps the two opposite corners of the client area into document space.
                    // Math.Abs removes the sign, since screen and document y run in opposite
                    // directions.
                    w.ScreenToDocument((double)c0.x, (double)c0.y, ref zx0, ref zy0);
                    w.ScreenToDocument((double)(c0.x + hr.right - hr.left), (double)(c0.y + hr.bottom - hr.top), ref zx1, ref zy1);
                    double viewWidth = Math.Abs(Convert.ToDouble(zx1) - Convert.ToDouble(zx0));
                    double viewHeight = Math.Abs(Convert.ToDouble(zy1) - Convert.ToDouble(zy0));
                    double pageWidth = 0;
                    try { pageWidth = (double)doc.ActivePage.SizeWidth; } catch { }

                    // 宽度取可见宽度的一半，且不超过页面宽度的 60%；高度不超过可见高度的 80%，宽高比不变。
                    double aspect = (double)iw / Math.Max(1, ih);
                    double normWidth = viewWidth * 0.5;
                    if (pageWidth > 0 && pageWidth * 0.6 < normWidth) normWidth = pageWidth * 0.6;
                    // Written as !(x > 0.01) so that NaN also fails.
                    if (!(normWidth > 0.01) || double.IsNaN(normWidth) || double.IsInfinity(normWidth))
                        throw new Exception("画布尺寸异常");
                    double normHeight = normWidth / aspect;
                    if (viewHeight > 0 && normHeight > viewHeight * 0.8)
                    {
                        normHeight = viewHeight * 0.8;
                        normWidth = normHeight * aspect;
                    }
                    // Target box centred on the document point of the click.
                    double left = docX - normWidth / 2.0, bottom = docY - normHeight / 2.0;
                    double right = docX + normWidth / 2.0, top = docY + normHeight / 2.0;

                    dynamic lay = doc.ActivePage.ActiveLayer;
                    dynamic opts = null;
                    // The import is tried with options and, if that throws, again without them.
                    try { opts = Cdr.A.CreateStructImportOptions(); } catch { }
                    dynamic shape = null;
                    try { shape = lay.Import(png, 0, opts); }
                    catch (Exception)
                    {
                        try { shape = lay.Import(png, 0); }
                        catch (Exception e2) { throw new Exception("导入图片失败：" + e2.Message); }
                    }
                    dynamic sel = null;
                    // The import result may be a collection, in which case its first item is used.
                    if (shape != null)
                    {
                        sel = shape;
                        try
                        {
                            int count = (int)shape.Count;
                            if (count > 0)
                            {
                                try { sel = shape.Item(1); }
                                catch
                                {
                                    try { sel = shape[1]; } catch { }
                                }
                            }
                        }
                        catch { }
                    }
                    // Falls back to the document selection, then to the last shape on the layer.
                    if (sel == null)
                    {
                        try
                        {
                            dynamic range = null;
                            try { range = doc.SelectionRange; }
                            catch
                            {
                                try { range = doc.Selection; } catch { }
                            }
                            int selCount = 0;
                            if (range != null)
                            {
                                try { selCount = (int)range.Count; } catch { }
                            }
                            if (selCount > 0) sel = range.Item(1);
                        }
                        catch { }
                    }
                    if (sel == null)
                    {
                        try
                        {
                            dynamic shapes = lay.Shapes;
                            int shapeCount = (int)shapes.Count;
                            if (shapeCount > 0) sel = shapes.Item(1);
                        }
                        catch { }
                    }
                    if (sel == null) throw new Exception("导入图片失败：找不到新对象");
                    // 先定尺寸再定位，按实际边界框最多微调三次。
                    try { sel.SizeWidth = normWidth; } catch (Exception e) { Log.W("assetinsert size-w: " + e.Message); }
                    try { sel.SizeHeight = normHeight; } catch (Exception e) { Log.W("assetinsert size-h: " + e.Message); }
                    // Moves the measured lower-left corner of the bounding box onto the target.
                    // Stops when both offsets are under 0.05, the box can't be read, a move fails,
                    // or after 3 passes.
                    for (int passes = 0; passes < 3; passes++)
                    {
                        double l, b, r, t;
                        if (!ShapeBox(sel, out l, out b, out r, out t)) break;
                        double dx = left - l, dy = bottom - b;
                        if (Math.Abs(dx) < 0.05 && Math.Abs(dy) < 0.05) break;
                        try
                        {
                            sel.PositionX = (double)sel.PositionX + dx;
                            sel.PositionY = (double)sel.PositionY + dy;
                        }
                        catch (Exception e) { Log.W("assetinsert nudge: " + e.Message); break; }
                    }
                    // Leaves the new shape selected.
                    try { sel.CreateSelection(); } catch { }
                    // Logs the intended box, not the one measured after the moves.
                    Log.W("assetinsert done pt=" + pt.x + "," + pt.y + " box=" + left.ToString("F1") + "," + bottom.ToString("F1") + "," + right.ToString("F1") + "," + top.ToString("F1"));
                    return null;
                }, 45000);
                return null;
            }
            catch (Exception ex)
            {
                Log.W("assetinsert insert err: " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Tries three ways to read the bounds: a BoundingBox object, a BoundingBox array, then
        /// position and size. Min and max sort the edges, so a box with swapped edges still works.
        /// </summary>
        static bool ShapeBox(dynamic s, out double l, out double b, out double r, out double t)
        {
            l = b = r = t = 0;
            try
            {
                dynamic bb = s.BoundingBox;
                if (bb != null)
                {
                    double left = Convert.ToDouble(bb.Left), bottom = Convert.ToDouble(bb.Bottom);
                    double right = Convert.ToDouble(bb.Right), top = Convert.ToDouble(bb.Top);
                    l = Math.Min(left, right); r = Math.Max(left, right);
                    b = Math.Min(bottom,top); t = Math.Max(bottom,top);
                    if (r > l && t > b) return true;
                }
            }
            catch { }
            try
            {
                // Array order read as left, bottom, right, top.
                Array a = s.BoundingBox as Array;
                if (a != null && a.Length >= 4)
                {
                    double left = Convert.ToDouble(a.GetValue(0)), bottom = Convert.ToDouble(a.GetValue(1));
                    double right = Convert.ToDouble(a.GetValue(2)), top = Convert.ToDouble(a.GetValue(3));
                    l = Math.Min(left, right); r = Math.Max(left, right);
                    b = Math.Min(bottom,top); t = Math.Max(bottom,top);
                    if (r > l && t > b) return true;
                }
            }
            catch { }
            try
            {
                // This last fallback treats PositionX and PositionY as the centre of the shape.
                double x = (double)s.PositionX, y = (double)s.PositionY;
                double wd = (double)s.SizeWidth, ht = (double)s.SizeHeight;
                l = x - wd / 2; r = x + wd / 2; b = y - ht / 2; t = y + ht / 2;
                return r > l && t > b;
            }
            catch { return false; }
        }
    }
}
