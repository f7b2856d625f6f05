using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;

namespace RenteLor
{
    /// <summary>
    /// 运行时入口：宿主 docker (AdvertDocker.Host) 和工具栏的 AiToggleButton 在 UI 线程构造时调用 Attach，可重复调用。
    /// 先启动不含 WPF 类型的部分（设计程序连接、COM 执行器、工具桥），再启动 WPF 部分
    /// （结果卡片、AI 悬浮面板）；WPF 部分各在独立小方法里，加载失败（没有 WPF 的机器）只记日志，
    /// 桥照常工作。
    /// </summary>
    public static class Startup
    {
        static bool _uiChecked;

        public static void Attach(object app)
        {
            // 宿主传入 app 就用它；传 null 时自行连接运行中的设计程序（已连上则不重连）。
            if (app != null || Cdr.App == null) Cdr.App = app ?? CdrAttach.Attach();
            Log.W("startup attach app=" + (app != null ? "host" : (Cdr.App != null ? "attached" : "none")));
            // 只在第一次调用时判断：之后 StartCard/AiFloat 会给本线程建 Dispatcher，
            // 再判断就分不清它是否真在泵消息。
            if (!_uiChecked) { _uiChecked = true; try { JoinUiInvoker(); } catch (Exception e) { Log.W("startup invoker: " + e.GetType().Name + ": " + e.Message); } }
            try { Bridge.Start(); } catch (Exception e) { Log.W("startup bridge: " + e.GetType().Name + ": " + e.Message); }
            try { StartCard(); } catch (Exception e) { Log.W("startup result card: " + e.GetType().Name + ": " + e.Message); }
            try { StartFloat(app); } catch (Exception e) { Log.W("startup aifloat: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// COM 请求派发到调用线程的 Dispatcher（设计程序的 COM 对象只应在它的 UI 线程访问）。
        /// 只有调用线程已经有 Dispatcher（宿主的 WPF 控件在这条线程上建成，宿主的消息循环替它泵消息）
        /// 才设置；没有 Dispatcher 的线程（控制台宿主、测试）不会泵消息，派发过去只会超时，
        /// 所以保持 Com 自己的 STA 队列。已在 UI 线程上时直接执行，避免自己等自己。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void JoinUiInvoker()
        {
            Dispatcher ui = Dispatcher.FromThread(Thread.CurrentThread);
            if (ui == null) { Log.W("startup no dispatcher on this thread, com uses its sta thread"); return; }
            Com.UiInvoker = delegate (Action a)
            {
                if (ui.CheckAccess()) a();
                else ui.BeginInvoke(DispatcherPriority.Normal, a);
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartCard()
        {
            AiResultCard.Init(Dispatcher.CurrentDispatcher);
            AiResultCard.DeleteRequested = AiFloat.DeleteLastResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartFloat(object app)
        {
            AiFloat.Start(app);
        }
    }
}
