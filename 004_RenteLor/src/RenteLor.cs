/*
 * Finds running CorelDRW or CorelDraw processes, picks the largest visible window among them whose
 * class name starts with "coreldraw", and builds a ProgID by appending that class name's digits to
 * CorelDRAW.Application. It then looks in the Running Object Table under that ProgID and the plain
 * one, accepting an object only if its app window belongs to one of the found processes. Failing
 * that, it creates an instance through the ProgID; if a new process appeared and holds no
 * documents, it quits it and returns null. A separate bridge forwards generated assets to whoever
 * subscribes to its event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace RenteLor
{
    public static class CdrAttach
    {
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CLSIDFromProgID(string progId, out Guid clsid);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Returns the COM application object or null; every exception is logged and swallowed, so
        /// callers only need a null check.
        /// </summary>
        public static object Attach()
        {
            try
            {
                var pids = Pids();
                if (pids.Count == 0) { Log.W("attach: no CorelDRW.exe"); return null; }

                IntPtr best; string bestCls; int bestPid;
                // When no window matches, best is zero, bestCls is empty and bestPid is 0.
                FindWindow(pids, out best, out bestCls, out bestPid);

                // ProgID from window class: CorelDRAW.Application.X
                string progid = "CorelDRAW.Application";
                // For example, a class "CorelDRAW12" yields "12" and the ProgID
                // "CorelDRAW.Application.12"; an empty class leaves the plain ProgID.
                string ver = OnlyDigits(bestCls);
                if (ver.Length > 0) progid += "." + ver;
                Log.W("attach: target pid=" + bestPid + " cls=" + bestCls + " progid=" + progid);

                object app = TryActive(progid, pids);
                if (app != null) return app;

                // bestPid may be 0 here when no window matched.
                return Dispatch(progid, bestPid, pids);
            }
            catch (Exception ex) { Log.W("attach failed: " + ex); return null; }
        }

        private static List<int> Pids()
        {
            var list = new List<int>();
            foreach (var p in Process.GetProcessesByName("CorelDRW")) list.Add(p.Id);
            // Merges both process names, skipping ids already listed.
            foreach (var p in Process.GetProcessesByName("CorelDraw"))
                if (!list.Contains(p.Id)) list.Add(p.Id);
            return list;
        }

        private static void FindWindow(List<int> pids, out IntPtr best, out string bestCls, out int bestPid)
        {
            // bestArea starts at -1 so a zero-area window can still win; the strict comparison
            // keeps the earlier window on equal areas.
            IntPtr found = IntPtr.Zero; string foundCls = ""; int foundPid = 0; long bestArea = -1;
            EnumWindows((h, l) =>
            {
                if (!IsWindowVisible(h)) return true;
                var sb = new StringBuilder(256); GetClassName(h, sb, 256);
                string cls = sb.ToString();
                if (cls.IndexOf("coreldraw", StringComparison.OrdinalIgnoreCase) != 0) return true; // class name must start with CorelDRAW
                int wp; GetWindowThreadProcessId(h, out wp);
                if (!pids.Contains(wp)) return true;
                RECT rc; GetWindowRect(h, out rc);
                // Negative widths or heights count as zero, and the cast to long before
                // multiplying keeps large rectangles from overflowing int.
                long area = (long)Math.Max(0, rc.Right - rc.Left) * Math.Max(0, rc.Bottom - rc.Top);
                if (area > bestArea) { bestArea = area; found = h; foundCls = cls; foundPid = wp; }
                return true;
            }, IntPtr.Zero);
            best = found; bestCls = foundCls; bestPid = foundPid;
        }

        private static string OnlyDigits(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (char.IsDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        private static object TryActive(string progid, List<int> pids)
        {
            // Versioned ProgID first, then the plain one; with no digits the same name is tried
            // twice.
            foreach (string candidate in new[] { progid, "CorelDRAW.Application" })
            {
                try
                {
                    Guid clsid;
                    // A nonzero HRESULT means the ProgID is not registered, so the next candidate
                    // is tried.
                    if (CLSIDFromProgID(candidate, out clsid) != 0) continue;
                    object unk;
                    if (GetActiveObject(ref clsid, IntPtr.Zero, out unk) != 0 || unk == null) continue;
                    int got = PidOf(unk);
                    // An active object whose window is in another process, or whose pid cannot be
                    // read (0), is passed over.
                    if (pids.Contains(got)) { Log.W("attach: ROT hit " + candidate); return unk; }
                }
                catch (Exception e) { Log.W("attach: ROT err " + candidate + ": " + e.Message); }
            }
            return null;
        }

        private static object Dispatch(string progid, int wantPid, List<int> before)
        {
            object app;
            try
            {
                Type t = Type.GetTypeFromProgID(progid);
                if (t == null) { Log.W("attach: progid not found " + progid); return null; }
                app = Activator.CreateInstance(t);
            }
            catch (Exception e) { Log.W("attach: dispatch err: " + e.Message); return null; }

            int gotPid = PidOf(app);
            // Success only when the created object's window is in the process chosen by
            // FindWindow.
            if (gotPid == wantPid) { Log.W("attach: dispatch ok"); return app; }

            // Dispatch may have spawned a new Corel process — quit it if it holds no documents
            var after = new List<int>();
            // before is the process list taken at the start of Attach, so any id present now but
            // not then counts as new.
            foreach (int p in Pids()) if (!before.Contains(p)) after.Add(p);
            if (after.Count > 0)
            {
                Log.W("attach: dispatch spawned new instance pid=" + gotPid);
                // Quitting happens only when Documents.Count reads zero; if the check throws, the
                // object is returned as is.
                try { if ((int)((dynamic)app).Documents.Count == 0) { ((dynamic)app).Quit(); return null; } } catch { }
            }
            return app;
        }

        private static int PidOf(object app)
        {
            try
            {
                // Any failure reading the window handle yields 0, which callers treat as no match.
                int h = (int)((dynamic)app).AppWindow.Handle;
                if (h == 0) return 0;
                int p; GetWindowThreadProcessId(new IntPtr(h), out p);
                return p;
            }
            catch { return 0; }
        }
    }

    public static class GalleryBridge
    {
        /// <summary>
        /// Arguments are the data URL, prompt and model.
        /// </summary>
        public static event Action<string, string, string> AssetReady;

        public static void EmitAsset(string dataUrl, string prompt, string model)
        {
            if (string.IsNullOrEmpty(dataUrl)) return;
            // The local copy keeps the handler list from turning null between the check and the
            // call.
            var h = AssetReady;
            if (h == null) return;
            // Null prompt or model become empty strings; subscriber exceptions are logged instead
            // of reaching the caller.
            try { h(dataUrl, prompt ?? "", model ?? ""); }
            catch (Exception ex) { Log.W("gallery emit: " + ex.Message); }
        }
    }
}
