/*
 * Each test calls one handler directly with a JSON message string and a reply callback, then
 * parses what was collected; Reply insists on exactly one reply per call. With swaps the
 * process-wide Cdr.App and environment variables around a body and puts them back even when the
 * body throws. Design files come from the DesignApp stub through Cdr_, with their write times set
 * to fix the list order. The upgrade tests build an installed tree, serve a zip through LocalHttps
 * and run a separately loaded copy of the updater by reflection, while WithoutPluginVersion clears
 * and later restores a per-user registry value around them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using CdrQuickApp;
using Microsoft.Win32;
using RenteLor;
using Stubs;
using Xunit;

namespace QuickApp.Tests
{
    /// <summary>
    /// The main docker's page-message handlers (upgrade, local projects, WeChat files, dirty check) as
    /// Host.OnWebMessage calls them.
    /// </summary>
    [Collection("Cdr.App")]
    public class DockerTests
    {
        /// <summary>
        /// The docker's start URL doubles as the message source, and LocalProjects must treat it as
        /// trusted for its handlers to act.
        /// </summary>
        const string Page = AdvertDocker.Host.StartUrl;

        static string NewDir()
        {
            // Format N gives the GUID as 32 hex digits without dashes, so each call makes a new,
            // empty folder under the temp path.
            string d = Path.Combine(Path.GetTempPath(), "docker_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static string AddonFile(string name, [CallerFilePath] string here = "")
        {
            // CallerFilePath supplies this source file's path; two GetDirectoryName steps go from
            // the file to its folder's parent, where the docker project's add-on folder is looked
            // up by name.
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(here)), "003_AdvertDocker", "addon", name);
        }

        /// <summary>Runs body with environment variables (name, value, ...) and Cdr.App set, then restores them.</summary>
        static void With(object app, string[] env, Action body)
        {
            // env holds name, value pairs; old[i] keeps the prior value of env[i] at each even
            // index, and a null prior value removes the variable again on restore.
            var old = new string[env.Length];
            object oldApp = Cdr.App;
            for (int i = 0; i < env.Length; i += 2)
            {
                old[i] = Environment.GetEnvironmentVariable(env[i]);
                Environment.SetEnvironmentVariable(env[i], env[i + 1]);
            }
            // Cdr.App is set only after the variables and is restored first in finally, so the
            // body runs with both swapped together.
            Cdr.App = app;
            try { body(); }
            finally
            {
                Cdr.App = oldApp;
                for (int i = 0; i < env.Length; i += 2) Environment.SetEnvironmentVariable(env[i], old[i]);
            }
        }

        static string Cdr_(string path, DateTime utc)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A new empty document from the stub is saved, then its write time is forced so tests
            // can fix the newest-first order no matter when the files were made.
            new DesignApp().CreateDocument().SaveAs(path);
            File.SetLastWriteTimeUtc(path, utc);
            return path;
        }

        static Dictionary<string, object> Reply(List<string> replies)
        {
            // Each handler call must answer exactly once; clearing the list lets the next call's
            // reply be checked on its own.
            Assert.Single(replies);
            var r = J.Obj(J.Parse(replies[0]));
            replies.Clear();
            return r;
        }

        static string Names(Dictionary<string, object> r)
        {
            var names = new List<string>();
            foreach (object f in J.Arr(J.Get(r, "files"))) names.Add(J.S(J.Obj(f), "name", ""));
            // Joining the names with commas lets one string compare check both which files came
            // back and their order, e.g. b.CDR,a.cdr.
            return string.Join(",", names);
        }

        // ---- upgrade (SyritiaUpdater.Handle → HotUpdate) ----

        /// <summary>
        /// An installed tree: root\runtime holds a copy of AdvertDocker.dll (the updater takes its
        /// runtime folder from its own assembly's location, so the copy is what runs) and the shared
        /// DLLs, root\runtime_20200101_000000 is an older runtime, and the add-on manifest is the repo's
        /// AppUI.xslt as the installer writes it, in a design-program folder found through ProgramW6432.
        /// The package is served at https://dl.updates.example through the local proxy/TLS helper.
        /// Returns the last progress message (installed or error).
        /// </summary>
        static string Upgrade(string tmp, bool goodMd5, out string root, out string old, out string xslt)
        {
            root = Path.Combine(tmp, "root");
            old = Path.Combine(root, "runtime");
            // This older runtime folder, with a fixed stamp, is the one the upgrade is expected to
            // prune.
            Directory.CreateDirectory(Path.Combine(root, "runtime_20200101_000000"));
            Directory.CreateDirectory(old);
            // Each shared DLL holds the text shared, so its copy in the new runtime can be told
            // apart from the packaged files, whose text starts with new.
            foreach (string f in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Wpf.dll", "WebView2Loader.dll" })
                File.WriteAllText(Path.Combine(old, f), "shared");
            File.Copy(typeof(SyritiaUpdater).Assembly.Location, Path.Combine(old, "AdvertDocker.dll"));
            xslt = Path.Combine(tmp, "pf", "Corel", "Suite", "Programs64", "Addons", "CDRQuickApp", "AppUI.xslt");
            Directory.CreateDirectory(Path.GetDirectoryName(xslt));
            // The placeholder in the repository's manifest is replaced by the current runtime
            // path, as an installed manifest would hold it.
            File.WriteAllText(xslt, File.ReadAllText(AddonFile("AppUI.xslt")).Replace("__RUNTIME_DIR__", old));

            var ms = new MemoryStream();
            // leaveOpen is true so ms outlives the archive; the zip is complete only once the
            // archive is disposed, which is why ToArray comes after the using block.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (string n in HotUpdate.RequiredFiles)
                    using (var w = new StreamWriter(z.CreateEntry("pkg/" + n).Open())) w.Write("new " + n);
            byte[] zip = ms.ToArray();
            // A good digest is the uppercase hex MD5 of the zip with BitConverter's dashes
            // removed; otherwise it is 32 zeros, which the wrong-digest test expects to be
            // refused.
            string md5 = goodMd5 ? BitConverter.ToString(MD5.Create().ComputeHash(zip)).Replace("-", "") : new string('0', 32);

            Type updater = Assembly.LoadFile(Path.Combine(old, "AdvertDocker.dll")).GetType("CdrQuickApp.SyritiaUpdater");
            var msgs = new BlockingCollection<string>();
            string last = null;
            using (new LocalHttps().Map("/cdr/plugin.zip", req => LocalHttps.File(req, zip, null)))
                With((object)Cdr.App, new[] { "ProgramW6432", Path.Combine(tmp, "pf"), "XDG_DATA_HOME", Path.Combine(tmp, "data") }, () =>
                {
                    string msg = "{\"syritiaUpgrade\":{\"url\":\"https://dl.updates.example/cdr/plugin.zip\",\"md5\":\"" + md5 + "\",\"version\":\"9.8.7\"}}";
                    // Handle returning true means the message was taken; progress messages arrive
                    // later, possibly from another thread, hence the blocking collection.
                    Assert.True((bool)updater.GetMethod("Handle").Invoke(null, new object[] { msg, (Action<string>)msgs.Add }));
                    // Messages are drained until the first one naming installed or error; each
                    // take waits up to 30 seconds, and a timeout leaves last null, which fails the
                    // callers' asserts.
                    while (msgs.TryTake(out last, 30000) && !last.Contains("\"installed\"") && !last.Contains("\"error\"")) { }
                });
            return last;
        }

        /// <summary>Runs body with PluginVersion cleared, then puts the registry back as it was.</summary>
        static void WithoutPluginVersion(Action body)
        {
            bool had;
            string was;
            // Whether the key existed and its old value are recorded first, so finally can tell a
            // missing key from a key without the value.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(HotUpdate.RegUninstall)) { had = k != null; was = k == null ? null : k.GetValue("PluginVersion") as string; }
            if (was != null) using (RegistryKey k = Registry.CurrentUser.OpenSubKey(HotUpdate.RegUninstall, true)) k.DeleteValue("PluginVersion");
            try { body(); }
            finally
            {
                // A key that did not exist before is removed whole, and its absence is not an
                // error; otherwise the old value is put back, or any value the body wrote is
                // deleted.
                if (!had) Registry.CurrentUser.DeleteSubKeyTree(HotUpdate.RegUninstall, false);
                else using (RegistryKey k = Registry.CurrentUser.CreateSubKey(HotUpdate.RegUninstall))
                {
                    if (was != null) k.SetValue("PluginVersion", was);
                    else k.DeleteValue("PluginVersion", false);
                }
            }
        }

        [Fact]
        public void UpgradeInstallsNewRuntimeRewritesManifestAndPrunes()
        {
            WithoutPluginVersion(() =>
            {
                string root, old, xslt;
                string last = Upgrade(NewDir(), true, out root, out old, out xslt);
                // The final progress message must be exactly this JSON, carrying the version from
                // the request.
                Assert.Equal("{\"type\":\"syritiaUpgrade\",\"stage\":\"installed\",\"version\":\"9.8.7\"}", last);

                string[] rts = Directory.GetDirectories(root, "runtime_*");
                Assert.Single(rts);                                        // the older one is pruned
                string rt = rts[0], stamp = Path.GetFileName(rt).Substring("runtime_".Length);
                // The new folder's suffix is eight digits, an underscore and six digits, the same
                // shape as the pruned folder's name.
                Assert.Matches(@"^\d{8}_\d{6}$", stamp);
                Assert.True(Directory.Exists(old));                        // the running one stays
                Assert.Equal("new QuickAppClean.dll", File.ReadAllText(Path.Combine(rt, "QuickAppClean.dll")));   // flattened
                Assert.Equal("shared", File.ReadAllText(Path.Combine(rt, "WebView2Loader.dll")));                  // carried forward

                string text = File.ReadAllText(xslt);
                // All three hosted types in the manifest now point into the new runtime folder,
                // and no path into the old one is left.
                Assert.Contains("hostedType=\"" + rt + "\\AdvertDocker.dll,AdvertDocker.Host\"", text);
                Assert.Contains("hostedType=\"" + rt + "\\QuickAppClean.dll,QuickAppClean.CleanerHost\"", text);
                Assert.Contains("hostedType=\"" + rt + "\\RenteLor.dll,RenteLor.AiToggleButton\"", text);
                Assert.DoesNotContain(old + "\\", text);
                // The previous manifest is kept as a backup named with the same stamp as the new
                // runtime folder.
                Assert.Contains("hostedType=\"" + old + "\\AdvertDocker.dll,AdvertDocker.Host\"", File.ReadAllText(xslt + ".bak_" + stamp));
                Assert.Equal("9.8.7", HotUpdate.InstalledPluginVersion());
            });
        }

        [Fact]
        public void UpgradeWithWrongMd5FailsAndKeepsOldRuntime()
        {
            WithoutPluginVersion(() =>
            {
                string root, old, xslt;
                string last = Upgrade(NewDir(), false, out root, out old, out xslt);
                Assert.Contains("\"stage\":\"error\"", last);
                // Only the older runtime folder is left: a failed digest check neither installs a
                // new folder nor prunes the old one.
                Assert.Equal(new[] { Path.Combine(root, "runtime_20200101_000000") }, Directory.GetDirectories(root, "runtime_*"));
                Assert.Contains("hostedType=\"" + old + "\\AdvertDocker.dll,AdvertDocker.Host\"", File.ReadAllText(xslt));
                // No manifest backup is made, and the recorded plugin version stays empty.
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(xslt), "AppUI.xslt*"));
                Assert.Equal("", HotUpdate.InstalledPluginVersion());
            });
        }

        [Fact]
        public void ApplyFilesMissingRequiredFileLeavesNoPartialFolder()
        {
            // The zip holds just two files at its root, so QuickAppClean.dll from the required set
            // is missing.
            string root = NewDir(), old = Path.Combine(root, "runtime"), xslt = Path.Combine(root, "AppUI.xslt"), zip = Path.Combine(root, "p.zip");
            Directory.CreateDirectory(old);
            File.WriteAllText(xslt, "hostedType=\"" + old + "\\AdvertDocker.dll,AdvertDocker.Host\"");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string n in new[] { "AdvertDocker.dll", "RenteLor.dll" })
                    using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(n);
            var ex = Assert.ThrowsAny<Exception>(() => HotUpdate.ApplyFiles(zip, "9.8.7", root, xslt, old, null));
            Assert.Contains("QuickAppClean.dll", ex.Message);
            // The failure leaves no half-filled runtime folder and no manifest backup behind.
            Assert.Empty(Directory.GetDirectories(root, "runtime_*"));
            Assert.Single(Directory.GetFiles(root, "AppUI.xslt*"));
        }

        // ---- local projects ----

        [Fact]
        public void LocalProjectsListsCdrFilesNewestFirstAndOpensOne()
        {
            string dir = NewDir();
            // a.cdr is older than b.CDR, so the upper-case extension must still match and be
            // listed first; c.txt must not be listed.
            string a = Cdr_(Path.Combine(dir, "a.cdr"), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Cdr_(Path.Combine(dir, "b.CDR"), new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            File.WriteAllText(Path.Combine(dir, "c.txt"), "x");
            var app = new DesignApp();
            var replies = new List<string>();
            With(app, new string[0], () =>
            {
                // The listing request uses the nested form and the open request below uses the
                // flat form with a type field; both must be accepted.
                Assert.True(LocalProjects.Handle("{\"syritiaLocalProjects\":{\"action\":\"list\",\"dir\":" + J.Str(dir) + "}}", Page, replies.Add));
                var r = Reply(replies);
                Assert.Equal("list", J.S(r, "stage", ""));
                Assert.Equal("b.CDR,a.cdr", Names(r));
                var first = J.Obj(J.Arr(J.Get(r, "files"))[1]);
                Assert.Equal(a, J.S(first, "path", ""));
                Assert.Equal(new FileInfo(a).Length, (long)J.N(first, "size", 0));
                // The time field is the write time set for a.cdr, as milliseconds since the Unix
                // epoch.
                Assert.Equal(1704067200000L, (long)J.N(first, "time", 0));

                Assert.True(LocalProjects.Handle("{\"type\":\"syritiaLocalProjects\",\"action\":\"open\",\"path\":" + J.Str(a) + "}", Page, replies.Add));
                Assert.Equal("opened", J.S(Reply(replies), "stage", ""));
                Assert.Equal(a, app.ActiveDocument.FullFileName);

                // Opening a non-design file gives an error stage and adds no document, so only
                // a.cdr stays open.
                LocalProjects.Handle("{\"type\":\"syritiaLocalProjects\",\"action\":\"open\",\"path\":" + J.Str(Path.Combine(dir, "c.txt")) + "}", Page, replies.Add);
                Assert.Equal("error", J.S(Reply(replies), "stage", ""));
                Assert.Equal(1, app.Documents.Count);
            });
        }

        [Fact]
        public void UntrustedSourceIsRefusedAndOtherMessagesPass()
        {
            Assert.True(LocalProjects.IsTrustedSource(Page));
            Assert.True(LocalProjects.IsTrustedSource("https://app.quickhost.example/app/#/home"));
            // Refused: plain http, a host that merely begins with the trusted name, an explicit
            // non-default port, a file URL, the empty string and null.
            foreach (string s in new[] { "http://cdr.quickapp.example/app/login", "https://cdr.quickapp.example.evil.test/",
                                         "https://cdr.quickapp.example:8443/", "file:///C:/x.html", "", null })
                Assert.False(LocalProjects.IsTrustedSource(s), s);

            string dir = NewDir(), a = Cdr_(Path.Combine(dir, "a.cdr"), DateTime.UtcNow);
            var app = new DesignApp();
            var replies = new List<string>();
            With(app, new string[0], () =>
            {
                // A message from an untrusted page is still claimed, returning true, yet it gets
                // no reply and opens nothing.
                Assert.True(LocalProjects.Handle("{\"type\":\"syritiaLocalProjects\",\"action\":\"open\",\"path\":" + J.Str(a) + "}", "https://evil.test/", replies.Add));
                Assert.Empty(replies);
                Assert.Equal(0, app.Documents.Count);
                // A message meant for another handler returns false, leaving it to the next
                // handler.
                Assert.False(LocalProjects.Handle("{\"type\":\"syritiaWxFiles\",\"action\":\"list\"}", Page, replies.Add));
            });
        }

        [Fact]
        public void GetJsonStringReadsHostFieldsAtAnyDepth()
        {
            // A JSON true comes back as True and a number as its text, whether nested or flat; an
            // escaped quote inside a string is unescaped, and a missing field gives null.
            Assert.Equal("True", LocalProjects.GetJsonString("{\"type\":\"syritiaRestart\",\"force\":true}", "force"));
            Assert.Equal("1", LocalProjects.GetJsonString("{\"syritiaRestart\":{\"force\":1}}", "force"));
            Assert.Equal("mouse", LocalProjects.GetJsonString("{\"type\":\"ydaInsert\",\"x\":\"url\",\"mode\":\"mouse\"}", "mode"));
            Assert.Equal("https://a/b?c=\"d\"", LocalProjects.GetJsonString("{\"ydaInsert\":{\"url\":\"https://a/b?c=\\\"d\\\"\"}}", "url"));
            Assert.Null(LocalProjects.GetJsonString("{\"type\":\"syritiaRestart\"}", "force"));
        }

        // ---- WeChat files ----

        [Fact]
        public void NormalizeUnwrapsStringifiedMessages()
        {
            const string obj = "{\"type\":\"syritiaDirtyCheck\",\"p\":\"a\\\"b\"}";
            // Both forms must yield the same object text, including the escaped quote inside p.
            Assert.Equal(obj, WxFiles.Normalize(J.Str(obj)));     // postMessage(JSON.stringify(o))
            Assert.Equal(obj, WxFiles.Normalize(obj));            // postMessage(o)
        }

        [Fact]
        public void WxFilesWarmupCachesListingAndListOpensFiles()
        {
            string tmp = NewDir(), docs = Path.Combine(tmp, "home", "Documents"), cache = Path.Combine(tmp, "cfg", "CDRQuickApp");
            // Files are placed under both folder layouts; skip.cdr sits in a config folder and
            // note.txt is not a design file, and neither may be listed.
            string oldWx = Cdr_(Path.Combine(docs, "WeChat Files", "wxid_a", "FileStorage", "File", "2024-05", "old.cdr"), new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc));
            Cdr_(Path.Combine(docs, "xwechat_files", "wxid_b_1a2b", "msg", "file", "2025-01", "new.cdr"), new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Cdr_(Path.Combine(docs, "WeChat Files", "All Users", "config", "skip.cdr"), DateTime.UtcNow);
            File.WriteAllText(Path.Combine(docs, "WeChat Files", "wxid_a", "FileStorage", "File", "2024-05", "note.txt"), "x");
            var app = new DesignApp();
            var replies = new List<string>();
            // USERPROFILE moves the Documents search into tmp\home, and XDG_CONFIG_HOME puts the
            // cache files under tmp\cfg\CDRQuickApp.
            With(app, new[] { "USERPROFILE", Path.Combine(tmp, "home"), "XDG_CONFIG_HOME", Path.Combine(tmp, "cfg") }, () =>
            {
                // Warmup scans before any request and writes both the listing, newest first, and
                // its hash to the cache.
                WxFiles.Warmup();
                string listing = File.ReadAllText(Path.Combine(cache, "wxfiles.json"));
                string hash = File.ReadAllText(Path.Combine(cache, "wxhash.txt"));
                Assert.Equal("new.cdr,old.cdr", Names(new Dictionary<string, object> { { "files", J.Parse(listing) } }));

                Assert.True(WxFiles.Handle("{\"syritiaWxFiles\":{\"action\":\"list\"}}", replies.Add));
                var r = Reply(replies);
                // A list request right after warmup answers with the cached hash and exactly the
                // same files JSON.
                Assert.Equal(hash, J.S(r, "hash", ""));
                Assert.Equal(listing, J.Str(J.Get(r, "files")));

                // A file added after warmup must appear on the next list request: the folders are
                // scanned again, the hash changes and both cache files are rewritten.
                Cdr_(Path.Combine(docs, "WeChat Files", "wxid_a", "FileStorage", "File", "2025-02", "newer.cdr"), new DateTime(2025, 2, 1, 0, 0, 0, DateTimeKind.Utc));
                WxFiles.Handle("{\"syritiaWxFiles\":{\"action\":\"list\"}}", replies.Add);
                r = Reply(replies);
                Assert.Equal("newer.cdr,new.cdr,old.cdr", Names(r));
                Assert.NotEqual(hash, J.S(r, "hash", ""));
                Assert.Equal(J.S(r, "hash", ""), File.ReadAllText(Path.Combine(cache, "wxhash.txt")));
                Assert.Contains("newer.cdr", File.ReadAllText(Path.Combine(cache, "wxfiles.json")));

                Assert.True(WxFiles.Handle("{\"syritiaWxFiles\":{\"action\":\"open\",\"path\":" + J.Str(oldWx) + "}}", replies.Add));
                Assert.Equal("opened", J.S(Reply(replies), "stage", ""));
                Assert.Equal(oldWx, app.ActiveDocument.FullFileName);
            });
        }

        // ---- dirty check ----

        [Fact]
        public void TryCountDirtyCountsUnsavedDocuments()
        {
            var app = new DesignApp();
            // The first document gains a shape and the third a changed page size, so both count as
            // unsaved; the second was saved under a name.
            app.CreateDocument().ActiveLayer.CreateRectangle2(0, 0, 10, 10);
            app.CreateDocument().SaveAs(Path.Combine(NewDir(), "saved.cdr"));
            app.CreateDocument().ActivePage.SetSize(100, 100);
            int dirty = -1;
            With(app, new string[0], () => Assert.True(HotRestart.TryCountDirty(out dirty)));
            Assert.Equal(2, dirty);
            // Both are unnamed, so saving them fails and the restart is held.
            With(app, new string[0], () => Assert.StartsWith("有 2 个文档没能保存", HotRestart.TryRestart(false)));
            With(null, new string[0], () => Assert.False(HotRestart.TryCountDirty(out dirty)));   // unknown, not zero
            // An application object of the wrong type also gives false rather than a count.
            With(new object(), new string[0], () => Assert.False(HotRestart.TryCountDirty(out dirty)));
        }
    }
}
