/*
 * Drives the setup's non-UI jobs on the test machine: a dry-run payload extraction, desktop and
 * add-on installs under a test root, finding design-program installs on disk, uninstalling, and
 * downloading the WebView2 installer from a local HTTPS server. Tests change process-wide state
 * these jobs read (ProgramW6432, SetupApp.TestMode and TestRoot, the working folder) and restore
 * it in finally blocks, so a failing test does not leak its setup into the next. Each test works
 * in its own uniquely named temp folder and deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CDRQuickApp.Setup;
using Xunit;

namespace QuickApp.Tests
{
    // Installer, EnvCheck and CorelDetect hold no WPF types, so the setup's jobs run here through
    // them; the windows only call these. Fake design-program installs are found through
    // ProgramW6432, which the scan adds as a start folder.
    public class SetupTests
    {
        static string NewDir()
        {
            // The GUID in "N" form keeps folders of repeated or parallel runs apart.
            string d = Path.Combine(Path.GetTempPath(), "qa_setup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static string FakeCorel(string start, string rel)
        {
            string dir = Path.Combine(start, "Corel", rel);
            Directory.CreateDirectory(dir);
            // The exe holds only the two text bytes MZ.
            File.WriteAllText(Path.Combine(dir, "CorelDRW.exe"), "MZ");
            return dir;
        }

        // Uninstall moves the working folder to %TEMP%; it is put back too.
        static void WithProgramW6432(Action<string> body)
        {
            // The old value may be null; setting it back to null removes the variable again, as
            // before the test.
            string tmp = NewDir(), old = Environment.GetEnvironmentVariable("ProgramW6432"), cwd = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("ProgramW6432", tmp);
            try { body(tmp); }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramW6432", old);
                Environment.CurrentDirectory = cwd;
                // Recursive delete removes every fake install made under the folder.
                Directory.Delete(tmp, true);
            }
        }

        [Fact]
        public void DryRunExtractsTheEmbeddedPayload()
        {
            // On Linux the fixed C:\ProgramData\... log is a file of that name in the working folder.
            Installer.DryRun();
            // The log is read and deleted before any assert, so a failed match does not leave it
            // behind for the next run.
            string log = File.ReadAllText(SetupApp.DryRunLog);
            File.Delete(SetupApp.DryRunLog);
            Assert.Contains("DRYRUN OK", log);
            string runtime = Path.Combine(Path.GetTempPath(), "CDRQuickApp_dryrun", "root", "runtime");
            // Each entry is a regex matched anywhere in the log; the leading tag names the payload
            // section the file came from, and the WebView2Loader entries require it both under
            // win-x64 and at the root.
            foreach (string f in new[] { "APP .*CDRQuickApp.exe", "APP .*quickapp.ico", "APP .*win-x64.*WebView2Loader.dll", @"APP .*root[/\\]WebView2Loader.dll",
                                         "RUNTIME .*AdvertDocker.dll", "RUNTIME .*RenteLor.dll", "RUNTIME .*QuickAppClean.dll",
                                         "RUNTIME .*WebView2Loader.dll", @"RUNTIME .*assets[/\\]su7_car.png", "ADDON .*AppUI.xslt", "ADDON .*CorelDrw.addon", "ADDON .*quickapp 0",
                                         "ICO_HEAD 00-00-01-00" })
                Assert.Matches(f, log);
            // Exactly three hosted-type lines are expected; the runtime prefix comes from
            // Path.Combine but the separator before the assembly is a literal backslash on any OS.
            var hosted = log.Split('\n').Where(l => l.StartsWith("HOSTED ")).ToList();
            Assert.Equal(3, hosted.Count);
            foreach (string t in new[] { "AdvertDocker.dll,AdvertDocker.Host", "QuickAppClean.dll,QuickAppClean.CleanerHost", "RenteLor.dll,RenteLor.AiToggleButton" })
                Assert.Contains(hosted, l => l.Contains("hostedType=\"" + runtime + "\\" + t + "\""));
        }

        [Fact]
        public void TestModeInstallsDesktopAndAddon()
        {
            string tmp = NewDir();
            // These are static, so they are set before any installer call and cleared in finally.
            SetupApp.TestMode = true;
            SetupApp.TestRoot = tmp;
            try
            {
                string root = Installer.DefaultRoot();
                var pct = new List<int>();
                // pct.Add collects each progress percentage; the last must be 100.
                string exe = Installer.InstallDesktop(root, pct.Add);
                Assert.Equal(Path.Combine(tmp, "root", "CDRQuickApp.exe"), exe);
                Assert.True(File.Exists(exe));
                Assert.True(File.Exists(Path.Combine(root, "runtimes", "win-x64", "native", "WebView2Loader.dll")));
                // The loader under runtimes\win-x64\native must also sit, byte for byte, in the
                // root.
                Assert.Equal(File.ReadAllBytes(Path.Combine(root, "runtimes", "win-x64", "native", "WebView2Loader.dll")),
                             File.ReadAllBytes(Path.Combine(root, "WebView2Loader.dll")));
                Assert.Equal(100, pct.Last());

                string runtimeDir;
                var steps = new List<string>();
                var core = new CorelDetect.Found { Exe = "unused", AddonsDir = "unused", Suite = "Suite/2020" };
                // In test mode the target is TestRoot\addons plus the suite name with "/" turned
                // into "_", so "Suite/2020" gives Suite_2020; the step callback gets done and
                // total, one of one here.
                var targets = Installer.InstallAddon(root, new List<CorelDetect.Found> { core }, out runtimeDir, (d, t) => steps.Add(d + "/" + t));
                Assert.Equal(new[] { Path.Combine(tmp, "addons", "Suite_2020") }, targets);
                Assert.Equal(new[] { "1/1" }, steps);
                Assert.True(File.Exists(Path.Combine(runtimeDir, "AdvertDocker.dll")));
                string xslt = File.ReadAllText(Path.Combine(targets[0], "AppUI.xslt"));
                // The runtime-folder token must be replaced with root\runtime, joined to each
                // assembly name by a backslash.
                Assert.DoesNotContain("__RUNTIME_DIR__", xslt);
                Assert.Contains(Path.Combine(root, "runtime") + "\\RenteLor.dll,", xslt);
                // Each docker opens from a check button in the design program's Dockers menu.
                var ui = System.Xml.Linq.XDocument.Parse(xslt);
                foreach (string d in new[] { "9b8362e1-0185-44f1-80b2-0f002c227ded", "c1c4b1d9-8783-476f-a1bd-ef6524b303a7" })
                    Assert.Contains(ui.Descendants("itemData"), i => (string)i.Attribute("type") == "checkButton"
                        && (string)i.Attribute("check") == "*Docker('" + d + "')"
                        && (string)i.Attribute("dynamicCategory") == "2cc24a3e-fe24-4708-9a74-9c75406eebcd");
                Assert.True(File.Exists(Path.Combine(targets[0], "CorelDrw.addon")));
                // Test mode writes no target list into the root.
                Assert.False(File.Exists(Path.Combine(root, "addon_targets.txt")));
            }
            finally
            {
                SetupApp.TestMode = false;
                SetupApp.TestRoot = null;
                Directory.Delete(tmp, true);
            }
        }

        [Fact]
        public void ScanAndFromExeFindInstalls()
        {
            WithProgramW6432(tmp =>
            {
                // The expected names show the folders between the vendor folder and the program
                // folder joined with a space, and Is64 following a Programs64 folder name.
                string p64 = FakeCorel(tmp, Path.Combine("Suite 2019", "Programs64"));
                string p32 = FakeCorel(tmp, Path.Combine("Draw", "2021", "Programs"));
                FakeCorel(tmp, Path.Combine("a", "b", "c", "d", "Programs64")); // deeper than the walk goes
                // A program folder with no exe must not count.
                Directory.CreateDirectory(Path.Combine(tmp, "Corel", "Empty", "Programs64"));

                // Filtering on tmp drops real installs the machine may have under other start
                // folders; the asserted order is Suite 2019 then Draw 2021, and AddonsDir is the
                // program folder plus Addons.
                var hits = CorelDetect.Scan().Where(h => h.Exe.StartsWith(tmp)).ToList();
                Assert.Equal(new[] { "Suite 2019", "Draw 2021" }, hits.Select(h => h.Suite));
                Assert.Equal(new[] { true, false }, hits.Select(h => h.Is64));
                Assert.Equal(Path.Combine(p64, "Addons"), hits[0].AddonsDir);

                var picked = CorelDetect.FromExe(Path.Combine(p32, "CorelDRW.exe"));
                Assert.Equal("Draw 2021", picked.Suite);
                Assert.False(picked.Is64);
                Assert.Equal(Path.Combine(p32, "Addons"), picked.AddonsDir);
                // A missing exe gives null rather than a partly filled result.
                Assert.Null(CorelDetect.FromExe(Path.Combine(tmp, "missing.exe")));
            });
        }

        // Holds a file the way the running design program does on Windows: the immutable flag
        // (root) or a read-only folder (other users) makes its deletion fail.
        static void Hold(string file, bool on)
        {
            // Both commands run every time: chattr +i makes the file immutable, and chmod a-w on
            // its folder blocks removal because deleting an entry needs write access to the
            // directory. Only the one the current user may run takes effect, and error output is
            // captured rather than printed.
            foreach (var cmd in new[] { new[] { "chattr", on ? "+i" : "-i", file }, new[] { "chmod", on ? "a-w" : "u+w", Path.GetDirectoryName(file) } })
                using (var p = Process.Start(new ProcessStartInfo(cmd[0], cmd[1] + " \"" + cmd[2] + "\"") { UseShellExecute = false, RedirectStandardError = true }))
                    p.WaitForExit();
        }

        [Fact]
        public void UninstallRefusesWhileAddonIsHeldThenRemovesAll()
        {
            WithProgramW6432(tmp =>
            {
                string programs = FakeCorel(tmp, Path.Combine("Suite 2020", "Programs64"));
                // AddonTargets is expected to find this folder under the fake install's Addons
                // folder.
                string addon = Path.Combine(programs, "Addons", "CDRQuickApp");
                Directory.CreateDirectory(addon);
                File.WriteAllText(Path.Combine(addon, "CorelDrw.addon"), "");
                string root = Path.Combine(tmp, "root");
                Directory.CreateDirectory(Path.Combine(root, "runtime"));
                File.WriteAllText(Installer.DesktopExe(root), "MZ");
                var info = new Installer.UninstallInfo { Root = root, Addons = Installer.AddonTargets() };
                Assert.Equal(new[] { addon }, info.Addons);

                var steps = new List<string>();
                // Each call records the step index and status, such as "0run"; percentage and
                // message are ignored.
                Action<int, string, int, string> report = (i, s, p, m) => steps.Add(i + s);
                Hold(Path.Combine(addon, "CorelDrw.addon"), true);
                // The held file must make Uninstall throw IOException; the hold is lifted in
                // finally so cleanup works even if the assert fails.
                try { Assert.Throws<IOException>(() => Installer.Uninstall(info, report)); }
                finally { Hold(Path.Combine(addon, "CorelDrw.addon"), false); }
                // Step 0 finished and step 1 started before the failure while the desktop exe
                // survived, so add-on removal comes before the root is touched and a failure stops
                // the run.
                Assert.Equal(new[] { "0run", "0ok", "1run" }, steps);
                Assert.True(File.Exists(Installer.DesktopExe(root)));

                steps.Clear();
                // With the hold lifted, the same info completes steps 0 to 3, removes the add-on
                // and root folders and leaves the design program's own exe.
                Installer.Uninstall(info, report);
                Assert.Equal(new[] { "0run", "0ok", "1run", "1ok", "2run", "2ok", "3run", "3ok" }, steps);
                Assert.False(Directory.Exists(addon));
                Assert.False(Directory.Exists(root));
                Assert.True(File.Exists(Path.Combine(programs, "CorelDRW.exe")));
            });
        }

        // A stand-in WebView2 installer: over the 50 MB the check wants, starting with MZ.
        static readonly Lazy<byte[]> Wv2 = new Lazy<byte[]>(() =>
        {
            // 52,441,145 bytes in all; bytes from index 2 follow i*7 + (i>>13) cut to a byte, so
            // content varies along the file and a misplaced chunk changes the MD5.
            var b = new byte[50 * 1024 * 1024 + 12345];
            for (int i = 2; i < b.Length; i++) b[i] = (byte)(i * 7 + (i >> 13));
            b[0] = 0x4D;
            b[1] = 0x5A;
            return b;
        });

        static string Md5(byte[] data)
        {
            // Upper-case hex without dashes, from the dashed form BitConverter gives.
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
        }

        [Fact]
        public void DownloadWebView2SplitsChunksOverBothSourcesAndRetriesAFailedChunk()
        {
            string dir = NewDir(), dest = Path.Combine(dir, "wv2.exe");
            byte[] data = Wv2.Value;
            // The quoted lower-case MD5 goes out as the ETag, which the downloader can check the
            // finished file against.
            string etag = "\"" + Md5(data).ToLowerInvariant() + "\"";
            var seen = new List<string>();
            bool failed = false;
            try
            {
                using (var web = new LocalHttps())
                {
                    web.Map(new Uri(SetupApp.WebView2Url).AbsolutePath, req =>
                    {
                        // Chunk requests can arrive concurrently, and seen and failed are shared
                        // between them, hence the lock.
                        lock (seen)
                        {
                            seen.Add(req.Host + " " + req.Method);
                            // the mirror's first range request fails; the chunk is retried on the other source
                            if (req.Host == "mirror.vendor.example" && req.Method == "GET" && !failed)
                            {
                                failed = true;
                                return new LocalHttps.Response { Status = 500 };
                            }
                        }
                        // LocalHttps.File answers both the HEAD probes and the range GETs from
                        // data.
                        return LocalHttps.File(req, data, etag);
                    });
                    long last = 0;
                    // The callback gets downloaded and total bytes; the last downloaded value must
                    // be the full length.
                    EnvCheck.DownloadWebView2(dest, (d, t) => last = d);
                    Assert.Equal(data.Length, last);
                    // Tunnels lists the host:port targets opened through the local server, so the
                    // primary host was reached that way.
                    Assert.Contains("downloads.vendor.example:443", web.Tunnels);
                }
                Assert.True(failed);
                // Each source is probed with one HEAD first, primary before mirror.
                Assert.Equal(new[] { "downloads.vendor.example HEAD", "mirror.vendor.example HEAD" }, seen.Take(2));
                // Ceiling division by 4 MiB: 52,441,145 bytes give 13 chunks, so 14 GETs counting
                // the failed one, and 13 / 2 = 6 of them to the mirror including that failure.
                int chunks = (data.Length + 4194303) / 4194304;
                Assert.Equal(chunks + 1, seen.Count(s => s.EndsWith(" GET")));
                Assert.Equal(chunks / 2, seen.Count(s => s == "mirror.vendor.example GET"));
                Assert.Equal(Md5(data), Md5(File.ReadAllBytes(dest)));
                // The .part file must not remain after a successful download.
                Assert.False(File.Exists(dest + ".part"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void DownloadWebView2RejectsFilesFailingTheChecks()
        {
            string dir = NewDir(), dest = Path.Combine(dir, "wv2.exe");
            try
            {
                using (var web = new LocalHttps())
                {
                    // both sources agree on an md5 the content does not have; the fallback is too small
                    web.Map(new Uri(SetupApp.WebView2Url).AbsolutePath, req => LocalHttps.File(req, Wv2.Value, "\"" + new string('0', 32) + "\""));
                    web.Map(new Uri(SetupApp.WebView2FallbackUrl).AbsolutePath, req => LocalHttps.File(req, new byte[] { 0x4D, 0x5A, 1 }, null));
                    // A null progress callback is accepted; when every source fails the checks,
                    // the call ends in InvalidOperationException with the verification-failure
                    // text.
                    var ex = Assert.Throws<InvalidOperationException>(() => EnvCheck.DownloadWebView2(dest, null));
                    Assert.Contains("下载文件校验失败", ex.Message);
                    // The fallback's host in Tunnels shows it was tried after both primary sources
                    // failed the MD5 check.
                    Assert.Contains("go.microsoft.com:443", web.Tunnels);
                }
                // Neither wv2.exe nor a .part file may remain after the rejection.
                Assert.Empty(Directory.GetFiles(dir));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
