/*
 * Example host: does what AdvertDocker.Host's constructor does for the runtime and no more —
 * RenteLor.Startup.Attach(app), failures ignored — with the design-program stand-in (stubs/) as app.
 * When CDR_GEN_URL is not set, the generation-service stand-in is started and the setting points at
 * it, so the ai_* tools reach 127.0.0.1. The tool bridge then serves 127.0.0.1:MCP_BRIDGE_PORT until
 * the process is stopped.
 */
using System;
using System.Threading;

namespace HostExample
{
    static class Program
    {
        static void Main()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CDR_GEN_URL")))
                Environment.SetEnvironmentVariable("CDR_GEN_URL", new Stubs.GenService().Url);
            var app = new Stubs.DesignApp();
            // Same as Host.Init: an Attach failure is ignored and the host keeps running.
            try { RenteLor.Startup.Attach(app); }
            catch { }
            Console.WriteLine("bridge http://127.0.0.1:" + RenteLor.Bridge.Port + "/ output " + RenteLor.ToolsCore.OutputDir
                + " gen " + Environment.GetEnvironmentVariable("CDR_GEN_URL"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
