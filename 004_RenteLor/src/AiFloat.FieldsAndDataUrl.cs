/*
 * Exports the current selection as an image, shrinks it into a JPEG data URL, and starts the
 * embedded WebView2 browser that will receive it. DoInit creates the browser environment, attaches
 * it with retries, turns off developer and context-menu features, then navigates to PageUrl. A
 * successful navigation marks the page ready and flushes queued messages; any failure clears
 * _webInit and calls ScheduleWebRetry. RefSelectionCapture exports and measures the selection,
 * encodes it through MakeJpegDataUrl, and posts a ref2 message only while the request it belongs
 * to is still current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace RenteLor
{
    public static partial class AiFloat
    {
        /// <summary>
        /// Builds "l,b-r,t" with one decimal in the current culture, e.g. Box(1, 2.5, 10, 20) gives
        /// "1.0,2.5-10.0,20.0"; here it feeds the capture log line.
        /// </summary>
        static string Box(double l, double b, double r, double t)
        {
            return l.ToString("F1") + "," + b.ToString("F1") + "-" + r.ToString("F1") + "," + t.ToString("F1");
        }

        /// <summary>
        /// Default encoding: longest side at most 1600 pixels, JPEG quality 90.
        /// </summary>
        static string MakeDataUrl(string pngPath)
        {
            return MakeJpegDataUrl(pngPath, 1600, 90);
        }

        /// <summary>
        /// Loads any image file GDI+ can read, scales it to fit maxPx on both sides keeping the
        /// aspect ratio, and re-encodes it as base64 JPEG with the given quality.
        /// </summary>
        static string MakeJpegDataUrl(string pngPath, int maxPx, long quality)
        {
            using (System.Drawing.Image img = System.Drawing.Image.FromFile(pngPath))
            {
                int w = img.Width, h = img.Height;
                // Scaling never enlarges: 3200x1200 at 1600 gives min(0.5, 1.33) = 0.5, so
                // 1600x600, while 800x600 keeps sc at 1.0. Max(1, …) avoids dividing by zero.
                double sc = Math.Min(1.0, Math.Min((double)maxPx / Math.Max(1, w), (double)maxPx / Math.Max(1, h)));
                // Each side stays at least one pixel, e.g. 5000x1 scaled by 0.32 rounds the height
                // to 0, which is clamped to 1.
                int nw = Math.Max(1, (int)Math.Round(w * sc)), nh = Math.Max(1, (int)Math.Round(h * sc));
                // An explicit encoder is needed to pass the quality parameter, so the built-in
                // JPEG encoder is found by its format GUID.
                System.Drawing.Imaging.ImageCodecInfo jpgEnc = null;
                foreach (var c in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                    if (c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) { jpgEnc = c; break; }
                using (Bitmap bmp = new Bitmap(nw, nh))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Bicubic sampling with half-pixel offset gives a smoother downscale than
                        // the defaults.
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(img, 0, 0, nw, nh);
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Without a JPEG encoder the image is saved with default settings and
                        // quality is ignored.
                        if (jpgEnc != null)
                        {
                            using (var prm = new System.Drawing.Imaging.EncoderParameters(1))
                            {
                                prm.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                                bmp.Save(ms, jpgEnc, prm);
                            }
                        }
                        else bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }

        static readonly object _lock = new object();
        static readonly List<string> _pending = new List<string>();
        static double _w = 424, _h = 300, _scale = 1.0;

        static readonly object _resLock = new object();
        /// <summary>
        /// Starts signalled, so a wait made before any Reset returns at once.
        /// </summary>
        static System.Threading.ManualResetEventSlim _snapEvt = new System.Threading.ManualResetEventSlim(true);
        static readonly object _snapLock = new object();
        static string _saveDir = "";
        static readonly Dictionary<string, string> _hotkeys = new Dictionary<string, string>();
        static readonly string[] HK_TOOLS = { "fonts", "colors", "hole", "dim", "savedrc", "savepdf", "peri" };
        class FontEntry { public string Name = ""; public string Style = ""; public double Size; public bool SizeMixed; public int N; }

        static readonly object _loaderLock = new object();
        static bool _mascotEnabled = true;
        static bool _rightPin = true;

        async static void DoInit(string userData)
        {
            // Installs a dispatcher context when missing so every await resumes on this thread,
            // which WebView2 requires; any failure here is ignored.
            try { if (!(System.Threading.SynchronizationContext.Current is System.Windows.Threading.DispatcherSynchronizationContext))
                System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext(System.Windows.Threading.Dispatcher.CurrentDispatcher)); } catch {}
            try
            {
                Log.W("aifloat web init start");
                var ce = await CoreWebView2Environment.CreateAsync(null, userData, null);
                Log.W("aifloat web env ok " + ce.BrowserVersionString);
                // EnsureCoreWebView2 可能抛 InvalidOperationException：连续重试直到稳定
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        var ensureTask = _web.EnsureCoreWebView2Async(ce);
                        // The 8-second race turns a hung attach into a TimeoutException, which the
                        // inner catch does not handle, so it goes to the outer catch and a
                        // scheduled retry.
                        Task first = await Task.WhenAny(ensureTask, Task.Delay(8000));
                        if (first != ensureTask) throw new TimeoutException("EnsureCoreWebView2 8s 未完成（窗口未加载？）");
                        // Awaiting the finished task surfaces any exception it ended with.
                        await ensureTask;
                        break;
                    }
                    catch (InvalidOperationException ix)
                    {
                        if (attempt == 0) Log.W("aifloat web attach retry: " + ix.Message);
                        if (attempt >= 15) throw;
                        await Task.Delay(400);
                    }
                }
                var core = _web.CoreWebView2;
                // A null core clears _webInit but returns without scheduling a retry.
                if (core == null) { _webInit = false; Log.W("aifloat web core null"); return; }
                // Each setting has its own try so one failure does not skip the others.
                try { core.Settings.AreDevToolsEnabled = false; } catch { }
                try { core.Settings.IsStatusBarEnabled = false; } catch { }
                try { core.Settings.AreDefaultContextMenusEnabled = false; } catch { }
                // The handler is attached before Navigate, so messages sent while the page loads
                // are handled.
                core.WebMessageReceived += OnWebMessage;
                _web.NavigationCompleted += (s, e) => {
                    Log.W("aifloat nav ok=" + e.IsSuccess + " err=" + e.WebErrorStatus);
                    if (e.IsSuccess) { _webReady = true; _webRetries = 0; FlushPending(); MaybeShow(); }
                    else { _webInit = false; ScheduleWebRetry(); }
                };
                Log.W("aifloat web ready, navigate " + PageUrl);
                core.Navigate(PageUrl);
            }
            catch (Exception ex)
            {
                _webInit = false;
                Log.W("aifloat web init failed: " + ex.GetType().Name + ": " + ex.Message);
                ScheduleWebRetry();
            }
        }

        sealed class RefSelectionCapture { public string png; public string sig;
            /// <summary>
            /// state is ignored; png and sig must be set before this runs.
            /// </summary>
            public void Capture(object state)
            {
                try
                {
                    double[] bb = new double[4];
                    double wmm = 0, hmm = 0;
                    // Export and measurement run inside the lambda given to Com.Run; results come
                    // back through the captured bb, wmm and hmm.
                    Com.Run(() =>
                    {
                        double[] r = AiFloat.ExportSelectionPngEx(png, 1600, false);
                        bb[0] = r[0]; bb[1] = r[1]; bb[2] = r[2]; bb[3] = r[3];
                        // Width is r[2]-r[0] and height r[3]-r[1], in millimetres rounded to 0.1;
                        // if this fails both stay 0.
                        try { dynamic doc = Cdr.Doc(); wmm = Math.Round(DocMm(doc, r[2] - r[0]), 1); hmm = Math.Round(DocMm(doc, r[3] - r[1]), 1); } catch { }
                        return null;
                    }, 30000);
                    // This result is guarded by _ref2Lock rather than _snapLock, and no event signals
                    // that it is done.
                    lock (_ref2Lock) { _ref2 = png; _ref2Bb = bb; }
                    // Encoding runs after Com.Run returns, reading the file at png with quality
                    // 88.
                    string durl = MakeJpegDataUrl(png, 1600, 88);
                    // A capture whose sig no longer matches, or that arrives when nothing waits,
                    // is not posted but is still logged.
                    if (_refWait && _sig == sig)
                    {
                        var m = new Dictionary<string, object> { { "type", "ref2" }, { "dataUrl", durl }, { "w", wmm }, { "h", hmm } };
                        PostJson(J.Str(m));
                    }
                    // The size logged is that of the exported file at png, in whole KB.
                    Log.W("aifloat ref2 sel " + Box(bb[0], bb[1], bb[2], bb[3]) + " " + new System.IO.FileInfo(png).Length / 1024 + "KB");
                }
                catch (Exception ex)
                {
                    Log.W("aifloat ref2 failed: " + ex.Message);
                    // Failure posts an empty dataUrl with the error text; a failed post is
                    // swallowed.
                    if (_refWait && _sig == sig)
                    {
                        var m = new Dictionary<string, object> { { "type", "ref2" }, { "dataUrl", "" }, { "error", ex.Message } };
                        try { PostJson(J.Str(m)); } catch { }
                    }
                }
            }
        }
    }
}
