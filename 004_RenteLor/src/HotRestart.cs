/*
 * Saves and counts unsaved documents through the application's COM object, and restarts the
 * running process. TryRestart can first save dirty named documents through SaveDirtyDocs, and
 * holds the restart with a message while any document is still unsaved after that. It then writes
 * a PowerShell script that kills this process id, waits for it to exit and relaunches the same
 * executable, and starts that script hidden without waiting for it. It returns null on
 * success or a user-facing message on failure. TryCountDirty returns false when the check cannot
 * be completed, so callers can tell an unknown count from zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RenteLor
{
    /// <summary>Forced CDRQuick restart: checked saves via COM first, then a delayed helper starts a new session.</summary>
    public static class HotRestart
    {
        /// <summary>
        /// When discardUnsaved is true nothing is saved, so unsaved edits are lost when the script
        /// kills the process.
        /// </summary>
        public static string TryRestart(bool discardUnsaved)
        {
            try
            {
                if (!discardUnsaved)
                {
                    SaveDirtyDocs();
                    // A document that could not be saved (unnamed or failed) holds the restart.
                    int left;
                    if (TryCountDirty(out left) && left > 0) return "有 " + left + " 个文档没能保存，请先手动保存，或选择不保存直接重启";
                }

                // The pid and executable path are written into the script so it can target this
                // exact process after the method has returned.
                Process self = Process.GetCurrentProcess();
                int pid = self.Id;
                string exe = self.MainModule.FileName;
                if (String.IsNullOrEmpty(exe)) return "找不到 CorelDRAW 启动文件，请手动重启";

                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CDRQuickApp");
                Directory.CreateDirectory(dir);
                string script = Path.Combine(dir, "hot_restart.ps1");

                StringBuilder sb = new StringBuilder();
                // This first delay gives the method time to return and the caller time to finish
                // before the kill.
                sb.Append("Start-Sleep -Milliseconds 1200\r\n");
                sb.Append("$p = Get-Process -Id ").Append(pid).Append(" -ErrorAction SilentlyContinue\r\n");
                sb.Append("if ($p) { try { [void]$p.Kill() } catch { } }\r\n");
                sb.Append("$n = 0\r\n");
                // Polls up to 60 times at 500 ms, about 30 seconds in total, for the process to
                // disappear.
                sb.Append("while ($n -lt 60) { if (-not (Get-Process -Id ").Append(pid).Append(" -ErrorAction SilentlyContinue)) { break }; Start-Sleep -Milliseconds 500; $n++ }\r\n");
                // If the process still runs after the wait, the script exits without starting a
                // second instance.
                sb.Append("if (Get-Process -Id ").Append(pid).Append(" -ErrorAction SilentlyContinue) { exit }\r\n");
                sb.Append("Start-Sleep -Milliseconds 1200\r\n");
                // Single quotes are doubled because that is the only escape in a PowerShell
                // single-quoted string. For example, C:\a'b\x.exe becomes 'C:\a''b\x.exe'.
                sb.Append("Start-Process '").Append(exe.Replace("'", "''")).Append("'\r\n");

                // The UTF-8 byte order mark lets Windows PowerShell read non-ASCII characters in
                // the path correctly.
                File.WriteAllText(script, sb.ToString(), new UTF8Encoding(true));

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The script is not awaited, so success here only means it was launched.
                Process.Start(psi);
                try { Log.W("HOTRESTART pid=" + pid + " exe=" + exe); } catch { }
                return null;
            }
            catch (Exception ex)
            {
                // Any exception becomes this message, including one from MainModule, the folder or
                // the file write, and no restart is attempted.
                return "强制重启没成功：" + ex.Message + "，请手动关闭再打开 CorelDRAW";
            }
        }

        /// <summary>Count open unsaved documents; false when the check cannot be completed.</summary>
        public static bool TryCountDirty(out int dirty)
        {
            // Failing to reach the app, the collection, the count or any single document returns
            // false. In that case dirty holds only the documents counted so far.
            dirty = 0;
            dynamic app = null;
            try { app = Cdr.App; } catch (Exception e) { Log.W("RESTART CHECK app unavailable: " + e.Message); }
            if (app == null) return false;
            dynamic docs = null;
            try { docs = app.Documents; } catch (Exception e) { Log.W("RESTART CHECK docs unavailable: " + e.Message); }
            if (docs == null) return false;
            int count = 0;
            try { count = (int)docs.Count; }
            catch (Exception e)
            {
                Log.W("RESTART CHECK count failed: " + e.Message);
                return false;
            }
            // The COM collection is indexed from 1, so the loop runs from 1 to count inclusive.
            for (int i = 1; i <= count; i++)
            {
                dynamic doc = null;
                try { doc = docs[i]; }
                catch { return false; }
                try
                {
                    bool isDirty = false;
                    try { isDirty = (bool)doc.Dirty; }
                    catch { return false; }
                    if (isDirty) dirty++;
                }
                catch { return false; }
            }
            return true;
        }

        /// <summary>Save dirty files through COM before any visible restart becomes destructive.</summary>
        private static void SaveDirtyDocs()
        {
            dynamic app = null;
            try { app = Cdr.App; } catch (Exception ex) { Log.W("HOTRESTART app unavailable: " + ex.Message); }
            SaveDirtyDocs(app);
        }

        /// <summary>
        /// Unlike TryCountDirty, failures here are logged or skipped per document and never stop
        /// the loop. A failed Count leaves count at 0, so nothing is saved.
        /// </summary>
        internal static void SaveDirtyDocs(dynamic app)
        {
            if (app == null) return;
            dynamic docs = null;
            try { docs = app.Documents; } catch (Exception ex) { Log.W("HOTRESTART docs unavailable: " + ex.Message); }
            if (docs == null) return;
            int count = 0;
            try { count = (int)docs.Count; }
            catch (Exception ex) { Log.W("HOTRESTART count failed: " + ex.Message); }
            for (int i = 1; i <= count; i++)
            {
                dynamic doc = null;
                try { doc = docs[i]; }
                catch { continue; }
                bool dirty = false;
                try { dirty = (bool)doc.Dirty; } catch { }
                if (!dirty) continue;
                string name = "";
                try { name = (string)doc.FullFileName; } catch { }
                // Dirty documents with an empty path, or a path without a dot, are logged and
                // skipped rather than saved.
                if (String.IsNullOrEmpty(name) || name.IndexOf('.') < 0)
                {
                    Log.W("HOTRESTART skip unnamed dirty document");
                    continue;
                }
                try { doc.Save(); }
                catch (Exception ex) { Log.W("HOTRESTART save failed " + Path.GetFileName(name) + ": " + Short(ex.Message)); }
            }
        }

        /// <summary>
        /// Replaces line breaks with spaces and cuts the text to 60 characters plus an ellipsis for
        /// log lines. Null or empty input returns a fixed fallback text.
        /// </summary>
        private static string Short(string s)
        {
            if (String.IsNullOrEmpty(s)) return "未知原因";
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Length > 60) return s.Substring(0, 60) + "…";
            return s;
        }
    }
}
