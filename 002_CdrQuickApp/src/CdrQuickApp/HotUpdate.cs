/*
 * Installs an update package next to the running copy. ApplyFiles validates its inputs, extracts
 * the zip into a new timestamped runtime folder under root, flattens a lone wrapper folder, checks
 * the required files, carries shared DLLs forward from the old runtime, and then, after a backup,
 * rewrites the manifest's references from the old runtime path to the new one. Older runtime
 * folders are pruned only after the manifest has been written. FindAddonXslt locates that
 * manifest, and the registry helpers read and record the plugin version under a per-user key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CdrQuickApp
{
    // Hot updater. Leaves the running copy alone, extracts the new runtime into a fresh
    // runtime_<yyyyMMdd_HHmmss> folder and rewrites every runtime path inside the plugin manifest
    // onto it. Older runtime folders are pruned afterwards.
    public static class HotUpdate
    {
        // Files every update package must contain.
        public static readonly string[] RequiredFiles = { "AdvertDocker.dll", "RenteLor.dll", "QuickAppClean.dll" };

        /// <summary>
        /// These DLLs need not be in the package; a copy inside the package wins, otherwise the
        /// running runtime's copy is used, and if both lack one the update fails.
        /// </summary>
        private static readonly string[] SharedFiles =
        {
            "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Wpf.dll", "WebView2Loader.dll"
        };

        /// <summary>
        /// Relative key path opened under HKEY_CURRENT_USER by both InstalledPluginVersion and
        /// MarkInstalled.
        /// </summary>
        public const string RegUninstall =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CDRQuickApp";

        /// <summary>
        /// Returns the new runtime folder path. Every failure surfaces as an exception, after the
        /// new folder has been removed.
        /// </summary>
        public static string ApplyFiles(string zip, string version, string root,
            string xsltPath, string oldRuntimeDir, Action<string> log)
        {
            if (string.IsNullOrEmpty(zip) || !File.Exists(zip)) throw new Exception("更新包不存在");
            if (string.IsNullOrEmpty(root)) throw new Exception("找不到运行目录");
            if (string.IsNullOrEmpty(xsltPath) || !File.Exists(xsltPath))
                throw new Exception("找不到 CDR 插件清单，请重新运行安装器");

            // Second-resolution stamp, reused below as the manifest backup suffix.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string rt = Path.Combine(root, "runtime_" + stamp);
            // Never extract into a folder that already exists.
            int seq = 0;
            // Two updates within the same second would collide, so the loop tries
            // runtime_<stamp>_1, then _2, and so on until a name is free.
            while (Directory.Exists(rt))
            {
                seq++;
                rt = Path.Combine(root, "runtime_" + stamp + "_" +
                                        seq.ToString(CultureInfo.InvariantCulture));
            }
            Directory.CreateDirectory(rt);

            try
            {
                // The target folder is new and empty, so extraction never hits an existing file.
                ZipFile.ExtractToDirectory(zip, rt);
                // Must run before the required-file check, which looks only at the folder's top
                // level.
                FlattenSingleFolder(rt);

                foreach (string f in RequiredFiles)
                    if (!File.Exists(Path.Combine(rt, f))) throw new Exception("更新包里缺少 " + f);

                // Copy missing shared DLLs forward from the running runtime.
                foreach (string f in SharedFiles)
                {
                    string dst = Path.Combine(rt, f);
                    if (File.Exists(dst)) continue;
                    string src = Path.Combine(oldRuntimeDir, f);
                    if (!File.Exists(src)) throw new Exception("缺少运行库 " + f);
                    File.Copy(src, dst);
                }
                if (log != null) log("hot extract ok rt=" + rt);

                string txt = File.ReadAllText(xsltPath, Encoding.UTF8);
                // Both paths are normalised to end without a backslash. The pattern below then
                // requires a backslash after the old path, so with old runtime_X it matches
                // runtime_X\a.dll but not the sibling runtime_X_1\a.dll.
                string oldPath = oldRuntimeDir.TrimEnd('\\');
                string newPath = rt.TrimEnd('\\');
                // Escape makes backslashes and dots literal; case is ignored because Windows paths
                // are case-insensitive.
                Regex oldRe = new Regex(Regex.Escape(oldPath) + @"\\", RegexOptions.IgnoreCase);
                string replaced = oldRe.Replace(txt, newPath + @"\");
                // Hits are counted on the original text. Zero means the manifest does not
                // reference the running runtime, so the update aborts before the manifest is
                // touched.
                int hits = oldRe.Matches(txt).Count;
                if (hits == 0) throw new Exception("清单里没找到当前运行时路径，无法切换");

                // Back up the manifest before rewriting it.
                File.Copy(xsltPath, xsltPath + ".bak_" + stamp, true);
                // UTF8Encoding(false) writes the manifest without a byte order mark.
                File.WriteAllText(xsltPath, replaced, new UTF8Encoding(false));
                if (log != null) log("hot manifest ok hits=" + hits);

                // Runs only once the manifest points at rt. Passing the old runtime as the one to
                // keep leaves it as the previous copy. Prune swallows its own errors, so it cannot
                // trigger the cleanup below.
                Prune(root, rt, oldRuntimeDir, log);
                return rt;
            }
            catch
            {
                // Remove the partial extract; the old runtime stays in use.
                try { Directory.Delete(rt, true); } catch { }
                // A bare rethrow keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        // If the package unpacked to a single subfolder, move its contents up one level.
        private static void FlattenSingleFolder(string rt)
        {
            // Acts only when there is exactly one entry and it is a directory. For example,
            // pkg\AdvertDocker.dll becomes rt\AdvertDocker.dll. A package holding a file beside a
            // folder is left unchanged.
            string[] entries = Directory.GetFileSystemEntries(rt);
            if (entries.Length != 1 || !Directory.Exists(entries[0])) return;
            string inner = entries[0];
            foreach (string f in Directory.GetFiles(inner))
                File.Move(f, Path.Combine(rt, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(inner))
                Directory.Move(d, Path.Combine(rt, Path.GetFileName(d)));
            Directory.Delete(inner);
        }

        // Keep the current and previous runtime folders, remove anything older. A locked folder is
        // not an error, it is simply left in place.
        private static void Prune(string root, string current, string previous, Action<string> log)
        {
            try
            {
                // Only runtime_* folders directly under root are matched. GetDirectories returns
                // paths combined with root, the same form ApplyFiles used to build current.
                List<string> all = new List<string>(Directory.GetDirectories(root, "runtime_*"));
                foreach (string d in all)
                {
                    if (
                        string.Equals(d, current, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(d, previous, StringComparison.OrdinalIgnoreCase)
                    ) continue;
                    try
                    {
                        Directory.Delete(d, true);
                        if (log != null) log("hot prune " + Path.GetFileName(d));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Locates the add-on manifest AppUI.xslt, or returns null.
        public static string FindAddonXslt()
        {
            // Check next to our own exe first, before scanning drives.
            try
            {
                // MainModule can throw, for example on access denial; that only skips this
                // shortcut.
                string main = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string dir = string.IsNullOrEmpty(main) ? null : Path.GetDirectoryName(main);
                if (!string.IsNullOrEmpty(dir))
                {
                    string p = Path.Combine(dir, "Addons", "CDRQuickApp", "AppUI.xslt");
                    if (File.Exists(p)) return p;
                }
            }
            catch { }

            // ProgramW6432 gives the 64-bit Program Files even to a 32-bit process. Duplicates
            // from these sources are dropped later by the seen set.
            var corelRoots = new List<string>();
            AddCorelRoot(corelRoots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            AddCorelRoot(corelRoots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            AddCorelRoot(corelRoots, Environment.GetEnvironmentVariable("ProgramW6432"));
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Only fixed, ready drives are scanned, so removable and network drives
                        // are never walked.
                        if (!drive.DriveType.Equals(DriveType.Fixed) || !drive.IsReady) continue;
                        string drv = drive.RootDirectory.FullName;
                        AddCorelRoot(corelRoots, Path.Combine(drv, "Program Files"));
                        AddCorelRoot(corelRoots, Path.Combine(drv, "Program Files (x86)"));
                        string altCorel = Path.Combine(drv, "Corel");
                        // Picks up a vendor folder installed directly at the drive root.
                        if (Directory.Exists(altCorel)) corelRoots.Add(altCorel);
                    }
                    catch { }
                }
            }
            catch { }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string cr in corelRoots)
            {
                // Candidates are searched in insertion order, and the first manifest found wins.
                if (string.IsNullOrEmpty(cr) || !seen.Add(cr)) continue;
                string found = WalkAddon(cr, 0);
                if (found != null) return found;
            }
            return null;
        }

        private static void AddCorelRoot(List<string> roots, string programFiles)
        {
            if (string.IsNullOrEmpty(programFiles)) return;
            string corel = Path.Combine(programFiles, "Corel");
            try { if (Directory.Exists(corel)) roots.Add(corel); } catch { }
        }

        private static string WalkAddon(string dir, int depth)
        {
            // Roots start at depth 0, so folders up to four levels below a root are examined. An
            // unreadable subtree ends only that branch, because each recursive call catches its
            // own errors.
            if (depth > 4) return null;
            try
            {
                string name = Path.GetFileName(dir) ?? "";
                if (string.Equals(name, "Programs64", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Programs", StringComparison.OrdinalIgnoreCase))
                {
                    // The manifest is looked for only inside folders named Programs or Programs64.
                    string p = Path.Combine(dir, "Addons", "CDRQuickApp", "AppUI.xslt");
                    if (File.Exists(p)) return p;
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string r = WalkAddon(sub, depth + 1);
                    if (r != null) return r;
                }
            }
            catch { }
            return null;
        }

        // Plugin version recorded in the registry, or an empty string.
        public static string InstalledPluginVersion()
        {
            try
            {
                // OpenSubKey returns null when the key is missing, which falls through to the
                // empty result.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegUninstall))
                {
                    if (k != null)
                    {
                        // A value of a non-string type becomes null through the cast and is
                        // treated as absent.
                        string v = k.GetValue("PluginVersion") as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { }
            return "";
        }

        public static void MarkInstalled(string version)
        {
            // Strings that are not versions are ignored silently. Unlike the reader, registry
            // errors here propagate to the caller.
            if (!IsVersion(version)) return;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegUninstall))
            {
                if (k != null) k.SetValue("PluginVersion", version, RegistryValueKind.String);
            }
        }

        public static bool IsVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            return Regex.IsMatch(v.Trim(), @"^\d+(\.\d+){1,3}$");
        }
    }
}
