/*
 * Funnels COM work through one entry point so that each caller gets a result or an exception
 * within its timeout. Run prefers the UiInvoker when one is set, and falls back to a queue drained
 * by a single background STA thread that Start creates lazily. Both paths wrap the delegate in a
 * Job whose Done event is set only after Result or Error is stored, and the caller rethrows Error
 * on its own thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace RenteLor
{
    /// <summary>
    /// 串行化 COM 执行器。大画布（100+ 对象）下：
    ///   1. CorelDRAW 没准备好就暴力访问 ActivePage/Shapes 结果不确定；
    ///   2. 前景线程（expose 的内部线程）和后台线程交替请求 Common.Corel 的 COM 缓存会反复失效卡死。
    /// 所以把所有 COM 访问丢到一条专用 STA 线程里排队执行，调用方用超时等结果。
    /// </summary>
    public static class Com
    {
        /// <summary>设置后优先把 COM 请求派发到 WPF Dispatcher：CorelDRAW 脚本注册的 COM 对象只应该在启动它的 STA/UI 线程访问。</summary>
        public static Action<Action> UiInvoker;

        class Job
        {
            public Func<object> Fn;
            public object Result;
            public Exception Error;
            /// <summary>
            /// Done is set last in Execute, so a waiter that sees it signalled can read Result and
            /// Error.
            /// </summary>
            public ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }
        static readonly BlockingCollection<Job> _q = new BlockingCollection<Job>();
        static bool _started;
        static readonly object _startLock = new object();

        public static void Start()
        {
            // The lock and the flag make Start idempotent, so only one worker thread is ever
            // created.
            lock (_startLock)
            {
                if (_started) return;
                _started = true;
                var t = new Thread(Loop);
                t.IsBackground = true;
                t.Name = "syritia-com";
                // A failure to set STA is ignored and the thread starts in its default apartment.
                try { t.SetApartmentState(ApartmentState.STA); } catch { }
                t.Start();
            }
        }

        static void Loop()
        {
            // The queue is never marked complete, so this blocks for the life of the process;
            // IsBackground stops it from holding the process open.
            foreach (var job in _q.GetConsumingEnumerable())
                Execute(job);
        }

        static void Execute(Job job)
        {
            try { job.Result = job.Fn(); }
            catch (Exception e) { job.Error = e; }
            job.Done.Set();
        }

        public static object Run(Func<object> fn, int timeoutMs)
        {
            // Start runs even on the invoker path, so the fallback thread already exists if
            // dispatching throws.
            Start();
            var invoker = UiInvoker;
            if (invoker != null)
            {
                var job = new Job { Fn = fn };
                bool dispatched = false;
                try
                {
                    invoker(() => Execute(job));
                    dispatched = true;
                }
                catch (Exception e)
                {
                    Log.W("ui invoke failed, use sta thread: " + e.Message);
                }
                if (dispatched)
                {
                    // The wait covers an invoker that runs the action inline as well as one that
                    // posts it. The seconds shown use integer division, so a timeout of 15000 ms
                    // reads as 15.
                    if (!job.Done.Wait(timeoutMs))
                        throw new Exception("CorelDRAW 忙，操作超时（" + (timeoutMs / 1000) + " 秒）");
                    if (job.Error != null) throw job.Error;
                    return job.Result;
                }
            }
            var job2 = new Job { Fn = fn };
            _q.Add(job2);
            if (!job2.Done.Wait(timeoutMs))
                throw new Exception("COM 执行超时（" + (timeoutMs / 1000) + " 秒）");
            if (job2.Error != null) throw job2.Error;
            return job2.Result;
        }

        public static T Run<T>(Func<T> fn, int timeoutMs)
        {
            return (T)Run(() => (object)fn(), timeoutMs);
        }
    }
}
