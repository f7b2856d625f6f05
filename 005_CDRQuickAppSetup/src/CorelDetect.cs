/*
 * Finds CorelDRAW installs by walking candidate Corel folders and recording each CorelDRW.exe that
 * sits in a Programs or Programs64 folder, along with its Addons folder and a suite label. Scan
 * gathers start folders from the Program Files locations and from each ready fixed drive. Walk
 * then recurses into each one, sharing a seen set so that each Addons path is reported once.
 * FromExe builds the same record from an exe path the user picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CDRQuickApp.Setup {

    public static class CorelDetect {
        public class Found {
            public string Exe;       // CorelDRW.exe 完整路径
            public string AddonsDir; // <安装根>\Programs\Addons
            public string DisplayName { get { return Suite + (Is64 ? "（64 位）" : "（32 位）"); } }
            public string Suite;     // 如 "CorelDRAW Graphics Suite 2019"
            /// <summary>
            /// Goes two levels up from the exe, so X\Suite\Programs64\CorelDRW.exe gives X\Suite.
            /// </summary>
            public string RootDir { get { return Path.GetDirectoryName(Path.GetDirectoryName(Exe)); } }
            public bool Is64 = true; // 位于 Programs64 → true
        }

        // 跨盘符 + 子目录深度扫描
        public static List<Found> Scan() {
            var cand = new List<string>();
            Add(cand, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));     // C:\Program Files\Corel
            Add(cand, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)); // C:\Program Files (x86)\Corel
            string w6432 = Environment.GetEnvironmentVariable("ProgramW6432");
            if (!string.IsNullOrEmpty(w6432)) cand.Add(Path.Combine(w6432, "Corel"));
            foreach (var dr in DriveInfo.GetDrives()) {
                try {
                    // A drive that throws while being queried is skipped by the empty catch, so
                    // one bad drive does not stop the scan.
                    if (!dr.DriveType.Equals(DriveType.Fixed) || !dr.IsReady) continue;
                    cand.Add(Path.Combine(dr.RootDirectory.FullName, "Program Files", "Corel"));
                    cand.Add(Path.Combine(dr.RootDirectory.FullName, "Corel")); // 自定义安装位置（盘符根下的 Corel）
                }
                catch { }
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hits = new List<Found>();
            // Distinct drops start folders listed twice, such as Program Files from both the
            // special folder and ProgramW6432; overlapping start folders are caught later by seen.
            foreach (string c in cand.Distinct(StringComparer.OrdinalIgnoreCase)) {
                if (string.IsNullOrEmpty(c) || !Directory.Exists(c)) continue;
                Walk(c, 0, seen, hits);
            }
            // Labels are compared as strings, so "Suite 2019" sorts before "Suite 2018".
            return hits.OrderByDescending(h => h.Suite).ToList();
        }
        static void Add(List<string> list, string programFiles) {
            if (string.IsNullOrEmpty(programFiles)) return;
            list.Add(Path.Combine(programFiles, "Corel"));
        }
        static string SuiteLabel(string programsDir) {
            // programsDir = <根>\<suite>\Programs64 → 取 <suite> 名
            string suiteDir = Path.GetDirectoryName(programsDir) ?? "";
            string name = Path.GetFileName(suiteDir) ?? "";
            string programsName = Path.GetFileName(programsDir) ?? "";
            if (string.IsNullOrEmpty(name)) return programsName;
            int ver;
            // A purely numeric folder name takes its parent as a prefix: CorelDRAW\24\Programs64
            // gives "CorelDRAW 24".
            if (int.TryParse(name, out ver)) {
                string parent = Path.GetFileName(Path.GetDirectoryName(suiteDir)) ?? "";
                if (!string.IsNullOrEmpty(parent)) return parent + " " + name;
            }
            return name;
        }
        static void Walk(string dir, int depth, HashSet<string> seen, List<Found> hits) {
            // The start folder is depth 0, so folders up to four levels below it are visited.
            if (depth > 4) return;
            try {
                string d = Path.GetFileName(dir) ?? "";
                bool is64 = string.Equals(d, "Programs64", StringComparison.OrdinalIgnoreCase);
                bool is32 = string.Equals(d, "Programs", StringComparison.OrdinalIgnoreCase);
                if (is64 || is32) {
                    string exe = Path.Combine(dir, "CorelDRW.exe");
                    if (File.Exists(exe)) {
                        string addons = Path.Combine(dir, "Addons");
                        string key = addons.ToLowerInvariant(); // 同路径去重（多个扫描起点会重复发现）
                        if (seen.Add(key)) hits.Add(new Found { Exe = exe, AddonsDir = addons, Suite = SuiteLabel(dir), Is64 = is64 });
                    }
                }
                // Recursion goes on after a hit; if GetDirectories throws, none of this folder's
                // children are visited.
                foreach (string sub in Directory.GetDirectories(dir)) Walk(sub, depth + 1, seen, hits);
            }
            catch { } // 权限不足 / 符号链接（如 Program Files\Common Files）→ 跳过本目录
        }

        // 手选路径修正（按 CorelDRW.exe 推导，扫描漏检时使用）
        public static Found FromExe(string exePath) {
            // Callers must handle null for an empty or nonexistent path.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return null;
            string dir = Path.GetDirectoryName(exePath);
            var parName = Path.GetFileName(dir) ?? "";
            return new Found { Exe = exePath, AddonsDir = Path.Combine(dir, "Addons"), Suite = SuiteLabel(dir),
                               Is64 = !string.Equals(parName, "Programs", StringComparison.OrdinalIgnoreCase) };
        }
    }
}
