/*
 * Installs and removes a desktop app and an add-on for detected host application versions on
 * Windows. On install, DefaultRoot picks a writable root and InstallDesktop extracts the "app/"
 * payload. Outside test mode it also copies the running setup exe to a per-user uninstaller,
 * writes a current-user uninstall registry entry and creates shortcuts. InstallAddon extracts the
 * runtime and copies the add-on into each version's addons folder, patching the runtime path into
 * XSLT files. Uninstall reads GetUninstallInfo, then closes running copies and deletes add-on
 * folders, the program folder, the registry key and the shortcuts in that order, throwing while
 * folders remain. SetupApp.TestMode redirects paths into a test root and skips system changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CDRQuickApp.Setup
{
    public static class Installer
    {
        static Action<int, string, int, string> _guiProgress;

        /// <summary>
        /// Outside test mode, candidates are tried in order: D:\Program Files\&lt;product&gt; (only
        /// if drive D is ready and fixed), then the Program Files folder, with C:\Program Files if
        /// that folder path is empty. The first candidate CanWrite accepts is returned. Otherwise
        /// LocalApplicationData\Programs\&lt;product&gt; is returned without probing.
        /// </summary>
        public static string DefaultRoot()
        {
            if (SetupApp.TestMode) return Path.Combine(SetupApp.TestRoot, "root");
            var cands = new List<string>();
            try // prefer a fixed non-system drive
            {
                // Any exception while querying drive D only drops that candidate; the Program
                // Files candidate is still tried.
                var di = new DriveInfo("D");
                if (di.IsReady && di.DriveType == DriveType.Fixed)
                    cands.Add(Path.Combine(@"D:\Program Files", SetupApp.ProductName));
            }
            catch { }
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            cands.Add(Path.Combine(string.IsNullOrEmpty(pf) ? @"C:\Program Files" : pf, SetupApp.ProductName));
            // CanWrite creates the directory as part of its probe, so a returned candidate already
            // exists.
            foreach (var c in cands)
                if (CanWrite(c)) return c;
            var la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(la, "Programs", SetupApp.ProductName);
        }

        /// <summary>
        /// Write access is tested by creating the directory, writing and deleting a ".wtest" file.
        /// Any exception (access denied, bad path, IO error) gives false instead of propagating.
        /// </summary>
        public static bool CanWrite(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".wtest");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        public static string DesktopExe(string root) { return Path.Combine(root, "CDRQuickApp.exe"); }
        /// <summary>
        /// A null root counts as not installed; otherwise only the presence of the exe in root is
        /// checked.
        /// </summary>
        public static bool IsDesktopInstalled(string root) { return root != null && File.Exists(DesktopExe(root)); }

        // Extract desktop-app payload into root. Progress = percent of files.
        public static string InstallDesktop(string root, Action<int> progress)
        {
            Directory.CreateDirectory(root);
            // Extract reports files done and total, scaled to an integer percent: 3 of 8 gives
            // 300/8 = 37. A total of zero or less reports 0 so there is no division by zero.
            Payload.Extract("app/", root, null, (done, total) =>
            {
                if (progress != null) progress(total <= 0 ? 0 : done * 100 / total);
            });
            // In test mode only extraction happens; the uninstaller copy, registry entry and
            // shortcuts are not touched.
            if (!SetupApp.TestMode)
            {
                // The registry UninstallString and the uninstall shortcut both point at
                // UninstallerPath, which this call fills with the running exe.
                CopyUninstaller();
                WriteUninstallRegistry(root);
                CreateShortcuts(root);
            }
            return DesktopExe(root);
        }

        // Put the app under the user's profile so it runs with no admin rights at all.
        public static string EnsurePortableCopy()
        {
            // The portable folder is fixed under LocalApplicationData\CDRQuickApp\portable, so it
            // needs no elevated rights.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "CDRQuickApp", "portable");
            string exe = Path.Combine(dir, "CDRQuickApp.exe");
            // Extraction runs only when the exe is absent; an existing copy is reused without
            // re-extracting.
            if (!File.Exists(exe)) Payload.Extract("app/", dir, null);
            return exe;
        }

        public static void Launch(string exe)
        {
            // The shell starts the exe, and its working directory is the exe's folder so relative
            // files resolve next to it.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            Process.Start(psi);
        }

        public static void OpenUrl(string url)
        {
            try
            {
                // A resolved browser is started directly; with none found, the URL goes to the
                // shell's default handler. Any exception is logged, not thrown.
                var browser = DefaultBrowserExe();
                SetupLog.Write("open url " + url + " -> " + (browser == null ? "(shell)" : browser));
                if (!string.IsNullOrEmpty(browser))
                {
                    // Direct Process.Start with the resolved exe path hands the URL in argv;
                    // no shell, no cmd.exe /c, so '&' / '?' / '=' pass through untouched.
                    Process.Start(new ProcessStartInfo(browser, "\"" + url + "\"") { UseShellExecute = false, CreateNoWindow = true });
                    return;
                }
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { SetupLog.Write("open url fail " + url + " " + ex.Message); }
        }

        // Returns the user's default http/https browser EXE, skipping IE.
        static string DefaultBrowserExe()
        {
            // https is checked before http; the first usable exe found wins.
            string[] protos = { "https", "http" };
            foreach (string proto in protos)
            {
                // The per-user UserChoice ProgId names the chosen handler; a missing ProgId skips
                // to the next protocol.
                string progId = ReadReg(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + proto + @"\UserChoice", "ProgId", currentUser: true);
                if (string.IsNullOrEmpty(progId)) continue;
                // The open command is looked up under HKCU Software\Classes first, then under
                // HKEY_CLASSES_ROOT.
                string cmd = ReadReg(@"Software\Classes\" + progId + @"\shell\open\command", "", currentUser: true);
                if (string.IsNullOrEmpty(cmd)) cmd = ReadReg(progId + @"\shell\open\command", "", currentUser: false);
                string exe = ExeFromCommand(cmd);
                // A handler whose file is iexplore.exe is rejected and the search goes on.
                if (exe != null && !IsIe(exe)) return exe;
            }
            // Last registry source: the machine-wide http open command, also rejected if it is
            // iexplore.exe.
            string fallback = ExeFromCommand(ReadReg(@"http\shell\open\command", "", currentUser: false));
            if (fallback != null && !IsIe(fallback)) return fallback;
            // Fixed install locations, expanded from environment variables and checked in array
            // order; the first existing file is returned.
            string[] known = {
                @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe",
                @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe",
                @"%ProgramFiles%\Google\Chrome\Application\chrome.exe",
                @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe",
                @"%LocalAppData%\Google\Chrome\Application\chrome.exe",
                @"%ProgramFiles%\Mozilla Firefox\firefox.exe",
                @"%ProgramFiles(x86)%\Mozilla Firefox\firefox.exe",
                @"%LocalAppData%\360Chrome\Chrome\Application\360chrome.exe",
            };
            foreach (string k in known)
            {
                string p = Environment.ExpandEnvironmentVariables(k);
                if (File.Exists(p)) return p;
            }
            // Null makes OpenUrl fall back to the shell.
            return null;
        }

        static string ReadReg(string subKey, string name, bool currentUser)
        {
            try
            {
                // currentUser selects HKCU, otherwise HKEY_CLASSES_ROOT. A missing key or a
                // non-string value returns null, and so does any exception.
                using (var k = (currentUser ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.ClassesRoot).OpenSubKey(subKey))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }

        // Pulls the executable from a shell\open\command line such as
        // "C:\path\to\msedge.exe" --single-argument "%1" or "C:\path\chrome.exe" "%1".
        static string ExeFromCommand(string command)
        {
            // Quoted form: for "C:\p\chrome.exe" "%1" the closing quote is found from index 1 and
            // the text between the quotes is taken.
            if (string.IsNullOrEmpty(command)) return null;
            command = command.Trim();
            string exe;
            if (command[0] == '"')
            {
                int end = command.IndexOf('"', 1);
                // end of -1 (no closing quote) or 1 (empty quotes "") gives null.
                if (end <= 1) return null;
                exe = command.Substring(1, end - 1);
            }
            else
            {
                // Unquoted form is cut after the first ".exe", case-insensitive: C:\App\b.exe -url
                // %1 gives C:\App\b.exe.
                int dot = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (dot < 0) return null;
                exe = command.Substring(0, dot + 4);
            }
            // Variables such as %ProgramFiles% are expanded; null is returned unless the file
            // exists.
            exe = Environment.ExpandEnvironmentVariables(exe.Trim());
            return File.Exists(exe) ? exe : null;
        }

        static bool IsIe(string exe)
        {
            // Only the file name is compared, case-insensitive, so the folder it sits in does not
            // matter.
            return string.Equals(Path.GetFileName(exe), "iexplore.exe", StringComparison.OrdinalIgnoreCase);
        }

        // Extract the runtime, then copy the add-on into every detected version's addons dir.
        public static List<string> InstallAddon(string root, List<CorelDetect.Found> versions, out string runtimeDir, Action<int, int> progress)
        {
            // The runtime is extracted once under root\runtime, even when versions is empty; in
            // that case an empty list is returned.
            string runtime = Path.Combine(root, "runtime");
            Payload.Extract("runtime/", runtime, null);
            runtimeDir = runtime;

            var targets = new List<string>();
            int done = 0;
            foreach (var c in versions)
            {
                // Each version gets <AddonsDir>\CDRQuickApp; in test mode it is
                // TestRoot\addons\<suite name with invalid characters replaced>.
                string dir = SetupApp.TestMode
                    ? Path.Combine(SetupApp.TestRoot, "addons", SafeName(c.Suite))
                    : Path.Combine(c.AddonsDir, "CDRQuickApp");
                // For .xslt files the __RUNTIME_DIR__ placeholder is replaced with the absolute
                // runtime path so the add-on can find the runtime; other files pass through
                // unchanged.
                Payload.Extract("addon/", dir, (rel, text) =>
                    rel.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase)
                        ? text.Replace("__RUNTIME_DIR__", runtime) : text);
                targets.Add(dir);
                done++;
                // Progress is (done, total) per version, e.g. (2, 3) after the second of three.
                if (progress != null) progress(done, versions.Count);
            }
            // addon_targets.txt holds one folder per line; it is not written in test mode or when
            // there are no targets.
            if (!SetupApp.TestMode && targets.Count > 0)
                File.WriteAllText(Path.Combine(root, "addon_targets.txt"), string.Join(Environment.NewLine, targets.ToArray()));
            return targets;
        }

        static string SafeName(string name)
        {
            var sb = new System.Text.StringBuilder();
            // Each character invalid in file names becomes '_', so "A:B" gives "A_B".
            foreach (char ch in name) sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) < 0 ? ch : '_');
            return sb.ToString();
        }

        /// <summary>
        /// The installed versions are rescanned on each call, so the result reflects disk state at
        /// that moment; Uninstall uses this to recount after deleting.
        /// </summary>
        public static List<string> AddonTargets()
        {
            var list = new List<string>();
            foreach (var c in CorelDetect.Scan())
            {
                string dir = Path.Combine(c.AddonsDir, "CDRQuickApp");
                if (File.Exists(Path.Combine(dir, "CorelDrw.addon"))) list.Add(dir); // only real installs
            }
            return list;
        }

        public static void RemoveAddon()
        {
            // Failures are ignored here, unlike Uninstall, which logs them and recounts.
            foreach (var dir in AddonTargets()) { try { Directory.Delete(dir, true); } catch { } }
        }

        public static string UninstallerPath()
        {
            // The folder is created as a side effect. This path is shared by CopyUninstaller, the
            // registry entry, the uninstall shortcut and SelfDeleteRunningCopy.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CDRQuickApp");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Uninstall.exe");
        }

        static void CopyUninstaller()
        {
            try
            {
                string self = Process.GetCurrentProcess().MainModule.FileName;
                string dst = UninstallerPath();
                // Copying is skipped when this process already runs from the destination;
                // otherwise an existing copy is overwritten.
                if (!string.Equals(self, dst, StringComparison.OrdinalIgnoreCase)) File.Copy(self, dst, true);
            }
            catch { }
        }

        static void WriteUninstallRegistry(string root)
        {
            try
            {
                // The entry is under HKCU, so no admin rights are needed. GetUninstallInfo reads
                // the same key and Uninstall deletes it.
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    SetupApp.UninstallKey))
                {
                    if (k == null) return;
                    k.SetValue("DisplayName", SetupApp.ProductName);
                    k.SetValue("DisplayVersion", SetupApp.Version);
                    k.SetValue("Publisher", "Example Software Ltd.");
                    k.SetValue("InstallLocation", root);
                    k.SetValue("DisplayIcon", DesktopExe(root));
                    // The uninstaller path is quoted and followed by /uninstall, the same argument
                    // the Start menu shortcut passes.
                    k.SetValue("UninstallString", "\"" + UninstallerPath() + "\" /uninstall");
                }
            }
            catch { }
        }

        static void CreateShortcuts(string root)
        {
            string exe = DesktopExe(root);
            string ico = Path.Combine(root, "quickapp.ico");
            // Shortcuts are made through the WScript.Shell COM object by late binding; without
            // that ProgID no shortcuts are created.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic sh = Activator.CreateInstance(t);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                            "Microsoft", "Windows", "Start Menu", "Programs");
            string startDir = Path.Combine(startRoot, SetupApp.ProductName);
            try
            {
                // The desktop shortcut has its own try, so a failure there still lets the Start
                // menu folder be created.
                dynamic dl = sh.CreateShortcut(Path.Combine(desktop, "CDR快应用.lnk"));
                dl.TargetPath = exe; dl.WorkingDirectory = root;
                if (File.Exists(ico)) dl.IconLocation = ico;
                dl.Description = SetupApp.ProductName;
                dl.Save();
            }
            catch { }

            // Replace any old top-level shortcut with a folder holding the app and uninstaller.
            string oldTop = Path.Combine(startRoot, "CDR快应用.lnk");
            try
            {
                // An older shortcut directly under Programs is deleted first, so only the product
                // folder remains.
                try { File.Delete(oldTop); } catch { }
                Directory.CreateDirectory(startDir);

                dynamic ds = sh.CreateShortcut(Path.Combine(startDir, "CDR快应用.lnk"));
                ds.TargetPath = exe; ds.WorkingDirectory = root;
                if (File.Exists(ico)) ds.IconLocation = ico;
                ds.Description = SetupApp.ProductName;
                ds.Save();

                dynamic du = sh.CreateShortcut(Path.Combine(startDir, "卸载 CDR快应用.lnk"));
                du.TargetPath = UninstallerPath();
                du.Arguments = "/uninstall";
                // The uninstaller's working directory is the System folder, outside the install
                // root that it deletes.
                du.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (File.Exists(ico)) du.IconLocation = ico;
                du.Description = "卸载 CDR快应用";
                du.Save();
            }
            catch { }
        }

        // Test: replicate the install file operations (extract, addon copy + XSLT substitution,
        // CorelDRAW detection) into a scratch root and log the result.
        public static void DryRun()
        {
            // All three payloads are extracted into a temp scratch folder and every file is logged
            // with its size. The patched hostedType lines of AppUI.xslt, the detected versions and
            // header bytes of two files are logged too.
            var sb = new System.Text.StringBuilder();
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "CDRQuickApp_dryrun");
                // The scratch folder is wiped first so leftover files from an earlier run are not
                // listed.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                string root = Path.Combine(tmp, "root");
                string runtime = Path.Combine(root, "runtime");
                string target = Path.Combine(tmp, "addons", "CDRQuickApp");

                foreach (var f in Payload.Extract("app/", root, null)) sb.AppendLine("APP " + f + " " + new FileInfo(f).Length);
                foreach (var f in Payload.Extract("runtime/", runtime, null)) sb.AppendLine("RUNTIME " + f + " " + new FileInfo(f).Length);
                foreach (var f in Payload.Extract("addon/", target, (rel, text) =>
                        rel.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase)
                            ? text.Replace("__RUNTIME_DIR__", runtime) : text))
                    sb.AppendLine("ADDON " + f + " " + new FileInfo(f).Length);

                string xslt = File.ReadAllText(Path.Combine(target, "AppUI.xslt"), System.Text.Encoding.UTF8);
                foreach (string line in xslt.Split('\n'))
                    if (line.Contains("hostedType")) sb.AppendLine("HOSTED " + line.Trim());

                foreach (var c in CorelDetect.Scan()) sb.AppendLine("COREL " + c.Suite + " " + c.Exe + " -> " + c.AddonsDir);

                string ico = Path.Combine(root, "quickapp.ico");
                // BitConverter.ToString writes the first 8 bytes as dash-separated hex pairs.
                sb.AppendLine("ICO_HEAD " + BitConverter.ToString(File.ReadAllBytes(ico).Take(8).ToArray()));
                string quickappFile = Path.Combine(target, "quickapp");
                sb.AppendLine("ADDON_HEAD " + BitConverter.ToString(File.ReadAllBytes(quickappFile).Take(4).ToArray()) + " " + new FileInfo(quickappFile).Length);
                sb.AppendLine("DRYRUN OK");
            }
            catch (Exception ex) { sb.AppendLine("DRYRUN FAIL " + ex); }
            // The log is written as UTF-8 without BOM. Any earlier exception, such as a missing
            // AppUI.xslt, is logged as DRYRUN FAIL with the full exception text. A failed write is
            // ignored.
            try { File.WriteAllText(SetupApp.DryRunLog, sb.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
        }

        // --- Uninstall ---
        public class UninstallInfo
        {
            /// <summary>
            /// Null or empty when no install location was found.
            /// </summary>
            public string Root;
            public List<string> Addons = new List<string>();
        }

        /// <summary>
        /// The install location comes from the registry first. The default Program Files location
        /// is used only if the desktop exe is present there.
        /// </summary>
        public static UninstallInfo GetUninstallInfo()
        {
            var info = new UninstallInfo();
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    SetupApp.UninstallKey))
                {
                    if (k != null) info.Root = k.GetValue("InstallLocation") as string;
                }
            }
            catch { }
            // The add-on list comes from a fresh scan, not from the registry.
            info.Addons = AddonTargets();
            if (string.IsNullOrEmpty(info.Root))
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string def = Path.Combine(string.IsNullOrEmpty(pf) ? @"C:\Program Files" : pf, SetupApp.ProductName);
                if (IsDesktopInstalled(def)) info.Root = def;
            }
            return info;
        }

        /// <summary>
        /// Four steps, indexed 0 to 3, are each reported first as "run" at 0 and then as "ok" at
        /// 100, with a message for the user. A null report becomes a no-op.
        /// </summary>
        public static void Uninstall(UninstallInfo info, Action<int, string, int, string> report)
        {
            if (report == null) report = (i, s, p, t) => { };
            string root = info == null ? null : info.Root;
            // Moving the current directory to temp keeps this process from holding the install
            // root open as its working directory while it is deleted.
            try { Environment.CurrentDirectory = Path.GetTempPath(); } catch { }

            report(0, "run", 0, string.IsNullOrEmpty(root) ? "未发现安装目录，无需关闭" : "正在关闭桌面版进程…");
            // Running copies are closed only when a root is known.
            if (!string.IsNullOrEmpty(root)) CloseDesktopApp(root);
            report(0, "ok", 100, string.IsNullOrEmpty(root) ? "无需处理" : "已关闭");

            // remove add-on first
            int nAddon = info == null ? 0 : info.Addons.Count;
            report(1, "run", 0, nAddon > 0 ? "正在移除 " + nAddon + " 个版本…" : "未安装插件，跳过");
            // Deletion works on a fresh scan; info.Addons is used only for the counts in messages.
            foreach (var dir in AddonTargets())
            {
                try { Directory.Delete(dir, true); }
                catch (Exception ex) { SetupLog.Write("UNINSTALL addon fail " + dir + " " + ex.Message); }
            }
            // Folders that still exist after the attempt (usually because they are locked) throw
            // before the program folder, registry or shortcuts are touched, so the uninstall can
            // be run again.
            int remainAddon = AddonTargets().Count;
            if (remainAddon > 0)
                throw new IOException("有 " + remainAddon + " 个插件目录被占用，请先关闭 CorelDRAW 再重试");
            report(1, "ok", 100, nAddon > 0 ? "已移除 " + nAddon + " 个版本" : "未安装插件，已跳过");

            // remove program directory
            report(2, "run", 0, string.IsNullOrEmpty(root) ? "未找到安装目录，跳过" : "正在删除 " + root);
            bool dirOk = true;
            // A root that is already gone from disk counts as success.
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
            {
                if (!TryDeleteDir(root))
                {
                    dirOk = false;
                    SetupLog.Write("UNINSTALL dir busy " + root);
                }
            }
            // The throw leaves the registry entry and shortcuts in place, so the uninstall entry
            // stays available for another attempt.
            if (!dirOk) throw new IOException("安装目录删除失败，请重启电脑后重试");
            report(2, "ok", 100, string.IsNullOrEmpty(root) ? "无安装目录，已跳过" : "已删除");

            // shortcuts + uninstall registry
            report(3, "run", 0, "正在清理快捷方式与注册表…");
            // false suppresses the exception when the key is missing.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                SetupApp.UninstallKey, false); }
            catch { }
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            try { File.Delete(Path.Combine(desktop, "CDR快应用.lnk")); } catch { }
            string startRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                            "Microsoft", "Windows", "Start Menu", "Programs");
            try
            {
                string startDir = Path.Combine(startRoot, SetupApp.ProductName);
                if (Directory.Exists(startDir)) Directory.Delete(startDir, true);
            }
            catch { }
            // The older top-level shortcut is removed as well as the product folder.
            try { File.Delete(Path.Combine(startRoot, "CDR快应用.lnk")); } catch { }
            report(3, "ok", 100, "已清理");
        }

        static bool TryDeleteDir(string dir)
        {
            // Up to 5 attempts are made with a 400 ms pause after each exception, about 2 seconds
            // in all. A delete that does not throw ends the loop, and the result is whether the
            // folder is gone.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (!Directory.Exists(dir)) return true;
                    Directory.Delete(dir, true);
                    return !Directory.Exists(dir);
                }
                catch { System.Threading.Thread.Sleep(400); }
            }
            return !Directory.Exists(dir);
        }

        public static void CloseDesktopApp(string root)
        {
            // Processes are matched by name and killed only if their main module path starts with
            // root, case-insensitive. Each kill waits up to 5 seconds for exit.
            foreach (var p in Process.GetProcessesByName("CDRQuickApp"))
            {
                try
                {
                    string path = null;
                    // Reading MainModule can throw for some processes; those are left with a null
                    // path and skipped.
                    try { path = p.MainModule == null ? null : p.MainModule.FileName; } catch { }
                    if (path != null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
            }
        }

        public static void SelfDeleteRunningCopy()
        {
            // Only the per-user uninstaller copy schedules its own deletion after it exits
            try
            {
                string self = Process.GetCurrentProcess().MainModule.FileName;
                // The comparison is case-insensitive, as in CopyUninstaller.
                if (!string.Equals(self, UninstallerPath(), StringComparison.OrdinalIgnoreCase)) return;
                // cmd waits through two pings to localhost, about one second, so this process can
                // exit and release its exe, then force-deletes it quietly.
                var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 2 127.0.0.1 >nul & del /f /q \"" + self + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
            }
            catch { }
        }
    }
}
