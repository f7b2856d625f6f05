/*
 * Sets up the floating panel's WebView2 and captures the current selection as a reference image
 * for it. InitWebAsync makes sure awaits resume on the dispatcher, creates the environment,
 * attaches it to _web with retries and navigates to PageUrl. A successful navigation sets
 * _webReady, flushes pending messages and may show the panel, while any failure clears _webInit
 * and schedules a retry. RefCaptureJob exports the selection through Com.Run and turns the PNG
 * into a JPEG data URL. It posts a "ref2" message only while _refWait is set and _sig still equals
 * the job's sig.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.IO;

namespace RenteLor {
    public static partial class AiFloat {


        /// <summary>
        /// Declared async void, so every exception must be caught inside or it would escape to the
        /// dispatcher.
        /// </summary>
        private static async void InitWebAsync(string userData)
        {
            // 必须在 Dispatcher 线程建 Environment（修 InvalidCast）
            try
            {
                // With this context installed, the continuations after each await run on the same
                // dispatcher thread that owns _web.
                if (!(System.Threading.SynchronizationContext.Current is System.Windows.Threading.DispatcherSynchronizationContext))
                    System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext(System.Windows.Threading.Dispatcher.CurrentDispatcher));
            }
            catch { }
            try
            {
                Log.W("aifloat web init start");
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userData);
                Log.W("aifloat web env ok " + env.BrowserVersionString);
                const int maxAttach = 15;
                // Only InvalidOperationException is retried, after a 400 ms pause. Attempts 0
                // through 15 give 16 tries, and the sixteenth failure is rethrown. A timeout or
                // any other exception goes straight to the outer catch.
                for (int attempt = 0; ; attempt++)
                {
                    bool attached = false;
                    try
                    {
                        var ensure = _web.EnsureCoreWebView2Async(env);
                        var done = await Task.WhenAny(ensure, Task.Delay(8000));
                        if (!ReferenceEquals(done, ensure))
                            throw new TimeoutException("EnsureCoreWebView2 8s 未完成（窗口未加载？）");
                        // The task has already finished at this point, so awaiting it only
                        // rethrows its own failure.
                        await ensure; // 抛出原始 COM 异常
                        attached = true;
                    }
                    catch (System.InvalidOperationException ioex)
                    {
                        if (attempt == 0) Log.W("aifloat web attach retry: " + ioex.Message);
                        if (attempt >= maxAttach) throw;
                    }
                    if (!attached) { await Task.Delay(400); continue; }
                    break;
                }
                var core = _web.CoreWebView2;
                // This path returns without calling ScheduleWebRetry, so no retry follows.
                if (core == null) { _webInit = false; Log.W("aifloat web core null"); return; }
                try { core.Settings.AreDevToolsEnabled = false; } catch { }
                try { core.Settings.IsStatusBarEnabled = false; } catch { }
                try { core.Settings.AreDefaultContextMenusEnabled = false; } catch { }
                core.WebMessageReceived += OnWebMessage;
                // A failed navigation clears _webInit and schedules a retry, in the same way as a
                // failed init.
                _web.NavigationCompleted += (s, e) => {
                    Log.W("aifloat nav ok=" + e.IsSuccess + " err=" + e.WebErrorStatus);
                    if (e.IsSuccess) { _webReady = true; FlushPending(); MaybeShow(); }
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

        private sealed class RefCaptureJob
        {
            public string png;
            public string sig;

            public void Run(object state)
            {
                try
                {
                    // These locals are filled inside the Com.Run delegate so their values can be
                    // used after it returns.
                    double[] bb={0,0,0,0};
                    double wmm=0,hmm=0;
                    Com.Run(delegate {
                        var s = AiFloat.ExportSelectionPngEx(png, 1600, false);
                        bb[0]=s[0];bb[1]=s[1];bb[2]=s[2];bb[3]=s[3];
                        try {
                            dynamic doc = Cdr.Doc();
                            // The width and height come from the bounds (s[2]-s[0] and s[3]-s[1])
                            // converted by DocMm and rounded to 0.1, so 12.345 becomes 12.3.
                            wmm = Math.Round(DocMm(doc, (s[2]-s[0])),1);
                            hmm = Math.Round(DocMm(doc, (s[3]-s[1])),1);
                        } catch { }
                        return null;
                    }, 30000);
                    string url = MakeJpegDataUrl(png, 1600, 88L);
                    // A result from an outdated capture is dropped unless the page is still
                    // waiting for this same sig.
                    if(_refWait && _sig==sig){
                        PostJson(J.Str(new Dictionary<string,object>{
                            {"type","ref2"},{"dataUrl",url},{"w",wmm},{"h",hmm}}));
                    }
                    // The file size is shown in whole KB by integer division, so 250000 bytes logs
                    // as 244KB.
                    Log.W("aifloat ref2 sel "+Box(bb[0],bb[1],bb[2],bb[3])+" "+(new FileInfo(png).Length/1024)+"KB");
                } catch (Exception ex) {
                    Log.W("aifloat ref2 failed: " + ex.Message);
                    if(_refWait && _sig == sig) {
                        // An empty dataUrl together with the error lets the waiting page stop
                        // waiting.
                        var err = new Dictionary<string,object>{{"type","ref2"},{"dataUrl",""},
                            {"error",ex.Message}};
                        try { PostJson(J.Str(err)); } catch {}
                    }
                }
            }
        }
    }
}
