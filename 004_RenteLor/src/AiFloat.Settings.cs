/*
 * Keeps the floating panel's preferences in a JSON file under the local application data folder:
 * the rightPin and mascot flags, the save folder, and one shortcut string per tool. It also sends
 * them to the panel as a "settingsState" message. Loading reads the file, then registers the
 * shortcuts and posts the state. Applying a change from the panel updates the fields, saves,
 * registers again and sends back the tools whose shortcut failed. Each shortcut is registered on
 * one hidden window with id i+1 for entry i of HK_TOOLS, and WM_HOTKEY maps that id back to a
 * tool. The helpers pick and create the save folder, avoid file-name clashes, copy text to the
 * clipboard and total the outline lengths of shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // 递归累计形状周长：组(Type=7)逐个递归子 Shapes（深度上限 8），
        // 其它形状取 DisplayCurve.SubPaths 各段 Length 相加；单项出错跳过。
        private static void SumPerimeter(dynamic s, ref double sum, int depth)
        {
            // Depth values above 8 return at once, which limits how deeply nested groups are
            // followed.
            if (s == null || depth > 8) return;
            int type = 0;
            // If reading Type throws, type stays 0 and the shape is measured as a plain curve.
            try { type = (int)s.Type; } catch { }
            if (type == 7)
            {
                try
                {
                    dynamic shapes = s.Shapes;
                    int count = (int)shapes.Count;
                    // These collections are indexed from 1 to Count inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        dynamic child = null;
                        // A child that can't be fetched is skipped, and the remaining children
                        // still count.
                        try { child = shapes.Item(i); } catch { continue; }
                        SumPerimeter(child, ref sum, depth + 1);
                    }
                }
                catch { }
                // Groups return here so only their children's outlines are added, never a separate
                // outline for the group itself.
                return;
            }
            try
            {
                dynamic subPaths = s.DisplayCurve.SubPaths;
                int n = (int)subPaths.Count;
                for (int i = 1; i <= n; i++)
                {
                    // Each subpath is added on its own, so a failing one loses only its share;
                    // lengths 10, error, 5 give 15.
                    try { sum += (double)subPaths.Item(i).Length; } catch { }
                }
            }
            catch { }
        }

        private static string DesktopDir()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // A failed create is ignored, and the path is returned whether or not it exists.
            try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        private static string AppendFileNumber(string file)
        {
            // A free name is returned unchanged; numbering starts at 1, so with "a.txt" and
            // "a(1).txt" taken the result is "a(2).txt".
            if (!System.IO.File.Exists(file)) return file;
            string dir = System.IO.Path.GetDirectoryName(file);
            string name = System.IO.Path.GetFileNameWithoutExtension(file);
            string ext = System.IO.Path.GetExtension(file);
            for (int n = 1; ; n++)
            {
                string candidate = System.IO.Path.Combine(dir, name + "(" + n + ")" + ext);
                if (!System.IO.File.Exists(candidate)) return candidate;
            }
        }

        private static string EnsureSaveDir()
        {
            string dir = ResolveSaveDir();
            try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        private static string ResolveSaveDir()
        {
            // The desktop fallback is computed on each call and never stored, so an unset folder
            // stays empty in the saved file.
            return string.IsNullOrEmpty(_saveDir) ? System.IO.Path.Combine(DesktopDir(), "CDR助手") : _saveDir;
        }

        // 把路径文本写进系统剪贴板：先在当前线程试，出异常就退到独立 STA 线程（最多等 1.5 秒）。
        private static bool TryCopyPath(string p)
        {
            // WinForms clipboard calls need an STA thread, so this first attempt can throw when
            // the caller isn't one.
            try { System.Windows.Forms.Clipboard.SetText(p); return true; }
            catch { }
            try
            {
                bool ok = false;
                var t = new Thread(() => { try { System.Windows.Forms.Clipboard.SetText(p); ok = true; } catch { } });
                t.SetApartmentState(ApartmentState.STA);
                // As a background thread it can't keep the process alive if the clipboard call
                // hangs.
                t.IsBackground = true;
                t.Start();
                // If the copy hasn't succeeded within 1500 ms, the method returns false.
                t.Join(1500);
                return ok;
            }
            catch { return false; }
        }

        private static string SettingsFile()
        {
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CDRQuickApp");
            try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
            return System.IO.Path.Combine(dir, "aifloat_settings.json");
        }
        private static Dictionary<string, object> ReadHotkeysDict()
        {
            var d = new Dictionary<string, object>();
            // Returns a separate dictionary, so callers that serialize or change it don't alter
            // _hotkeys.
            foreach (var kv in _hotkeys) d[kv.Key] = kv.Value;
            return d;
        }
        private static void LoadHotkeys(Dictionary<string, object> hk)
        {
            // Clearing first makes the incoming map replace every binding; a null map removes all
            // shortcuts.
            _hotkeys.Clear();
            if (hk == null) return;
            foreach (var kv in hk)
            {
                string v = kv.Value == null ? "" : Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
                // Values become invariant-culture strings, and null or empty values drop that
                // tool's binding.
                if (!string.IsNullOrEmpty(v)) _hotkeys[kv.Key] = v;
            }
        }
        private static void LoadSettings()
        {
            try
            {
                string f = SettingsFile();
                if (System.IO.File.Exists(f))
                {
                    var m = J.Obj(J.Parse(System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8)));
                    if (m != null)
                    {
                        // Missing keys fall back to defaults: both flags true and an empty folder,
                        // which means the desktop subfolder.
                        _rightPin = J.B(m, "rightPin", true);
                        _mascotEnabled = J.B(m, "mascot", true);
                        string sd = J.S(m, "saveDir", "");
                        _saveDir = sd == null ? "" : sd;
                        LoadHotkeys(J.Obj(J.Get(m, "hotkeys")));
                    }
                }
            }
            catch (Exception ex) { Log.W("aifloat settings load err: " + ex.Message); }
            // This runs even when the file is missing or unreadable, so the defaults are still
            // registered and posted.
            RegisterHotkeys(); // 应用已保存的快捷键；组合非法/被占用的会被跳过（不影响其它项）
            PostSettings(null); // 把当前设置下发给 UI
            Log.W("aifloat settings loaded mascot=" + _mascotEnabled + " rightPin=" + _rightPin
                + " dir=" + ResolveSaveDir() + " hk=" + _hotkeys.Count);
        }

        private static void SaveSettings()
        {
            try
            {
                var m = new Dictionary<string, object>();
                m["rightPin"] = _rightPin;
                m["mascot"] = _mascotEnabled;
                m["saveDir"] = _saveDir;
                m["hotkeys"] = ReadHotkeysDict();
                // UTF8Encoding(false) writes no byte-order mark, and each save rewrites the whole
                // file.
                System.IO.File.WriteAllText(SettingsFile(), J.Str(m), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { Log.W("aifloat settings save err: " + ex.Message); }
        }

        // 把当前设置下发给「设置」面板（复选框/保存目录/快捷键）；failed 为快捷键注册失败项（需改组合）
        private static void PostSettings(List<string> failed)
        {
            var m = new Dictionary<string, object>();
            m["type"] = "settingsState";
            m["rightPin"] = _rightPin; m["mascot"] = _mascotEnabled; m["saveDir"] = ResolveSaveDir();
            m["hotkeys"] = ReadHotkeysDict();
            // The "failed" key is sent only when at least one tool failed.
            if (failed != null && failed.Count > 0) m["failed"] = failed;
            PostJson(J.Str(m));
        }

        private static void ApplySettings(Dictionary<string, object> m)
        {
            _rightPin = J.B(m, "rightPin", true);
            _mascotEnabled = J.B(m, "mascot", true);
            string sd = J.S(m, "saveDir", "");
            // Unlike loading, an empty folder from the panel keeps the current one instead of
            // clearing it.
            if (!string.IsNullOrEmpty(sd)) _saveDir = sd;
            LoadHotkeys(J.Obj(J.Get(m, "hotkeys")));
            // Mascot errors are swallowed so that saving and shortcut registration still run.
            if (_mascotEnabled) { try { ShowMascot(); } catch { } }
            else { try { AiMascot.Hide(); } catch { } }
            // Saving comes before registering, so combinations that fail to register are still
            // kept; the panel learns about them through failed.
            SaveSettings();
            var failed = RegisterHotkeys();
            Log.W("aifloat settings mascot=" + _mascotEnabled + " rightPin=" + _rightPin + " dir=" + _saveDir
                + " hk=" + _hotkeys.Count + " fail=" + failed.Count);
            PostSettings(failed);
        }

        // 系统文件夹选择器（WinForms FolderBrowserDialog，模态）；选定后保存并回显设置
        private static void PickDir()
        {
            try
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "选择 CDR助手 的保存目录";
                    dlg.ShowNewFolderButton = true;
                    string cur = ResolveSaveDir();
                    // Preselects the current folder, or the desktop when that folder doesn't exist
                    // yet.
                    try { dlg.SelectedPath = System.IO.Directory.Exists(cur) ? cur : DesktopDir(); } catch { }
                    // A cancelled dialog or an empty selection leaves _saveDir untouched and posts
                    // nothing.
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath))
                    {
                        _saveDir = dlg.SelectedPath;
                        SaveSettings();
                        Log.W("aifloat saveDir=" + _saveDir);
                        PostSettings(null);
                    }
                }
            }
            catch (Exception ex) { Log.W("aifloat pickDir err: " + ex.Message); }
        }

        // ---- 快捷键注册（RegisterHotKey + 隐藏 HwndSource 接收 WM_HOTKEY）----
        private static List<string> RegisterHotkeys()
        {
            var failed = new List<string>();
            try
            {
                // The window is created once and reused, and the hook is added only here, so
                // calling again doesn't add a second hook.
                if (_hkSrc == null)
                {
                    // A zero-size window far off screen with style 0 serves only to receive
                    // WM_HOTKEY messages.
                    _hkSrc = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("SyritiaAiFloatHotkeys")
                        { WindowStyle = 0, Width = 0, Height = 0, PositionX = -32000, PositionY = -32000 });
                    _hkSrc.AddHook(HotkeyWndProc);
                }
                // Every id is released first, so tools that are now unbound or rebound lose their
                // old combination.
                for (int i = 0; i < HK_TOOLS.Length; i++) UnregisterHotKey(_hkSrc.Handle, i + 1);
                for (int i = 0; i < HK_TOOLS.Length; i++)
                {
                    string combo;
                    // Tools without a combination are skipped and aren't reported as failed.
                    if (!_hotkeys.TryGetValue(HK_TOOLS[i], out combo) || string.IsNullOrEmpty(combo)) continue;
                    uint mods, vk;
                    if (!ParseHotkey(combo, out mods, out vk)) { failed.Add(HK_TOOLS[i]); continue; }
                    // MOD_NOREPEAT stops a held combination from firing repeatedly; RegisterHotKey
                    // returns false when another program already holds the combination.
                    if (!RegisterHotKey(_hkSrc.Handle, i + 1, mods | MOD_NOREPEAT, vk)) failed.Add(HK_TOOLS[i]);
                }
            }
            catch (Exception ex) { Log.W("aifloat hotkey err: " + ex.GetType().Name + ": " + ex.Message); }
            return failed;
        }
        // WM_HOTKEY: wParam 是 RegisterHotKey 时的 id（1..HK_TOOLS.Length），命中则运行对应工具
        // 始终返回 IntPtr.Zero
        private static IntPtr HotkeyWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                // Ids are one-based, so id 3 runs HK_TOOLS[2]; other ids leave handled false.
                // fonts/colors 走与页面消息相同的处理，其余交给 RunToolAsync。
                if (id >= 1 && id <= HK_TOOLS.Length)
                {
                    handled = true;
                    string tool = HK_TOOLS[id - 1];
                    if (tool == "fonts") PostFonts();
                    else if (tool == "colors") PostColors();
                    else RunToolAsync(tool);
                }
            }
            return IntPtr.Zero;
        }

        // "Ctrl+Shift+1" → RegisterHotKey 的 mods/vk（须含至少一个修饰键和一个键名），非法返回 false
        private static bool ParseHotkey(string combo, out uint mods, out uint vk)
        {
            mods = 0; vk = 0;
            if (string.IsNullOrEmpty(combo)) return false;
            // Parts are trimmed and matched case-insensitively; a later key replaces an earlier
            // one, so "Ctrl+A+B" registers Ctrl+B.
            foreach (var p in combo.Split('+'))
            {
                string s = p.Trim().ToUpperInvariant();
                if (s == "CTRL" || s == "CONTROL") { mods = mods | 0x0002; }
                else if (s == "ALT") { mods = mods | 0x0001; }
                else if (s == "SHIFT") { mods = mods | 0x0004; }
                else if (s == "WIN") { mods = mods | 0x0008; }
                else if (s.Length == 1 && ((s[0] >= 'A' && s[0] <= 'Z') || (s[0] >= '0' && s[0] <= '9'))) { vk = (uint)s[0]; }
                else if (s.Length >= 2 && s[0] == 'F')
                {
                    // F1 to F12 map to 0x70 to 0x7B, so "F5" gives 0x74; "F13" or "FX" rejects the
                    // whole combination.
                    int n; if (int.TryParse(s.Substring(1), out n) && n >= 1 && n <= 12) { vk = (uint)(0x70 + n - 1); }
                    else return false;
                }
                else return false;
            }
            // Both parts are required, so "Ctrl+Shift" (no key) and "A" (no modifier) are
            // rejected.
            return vk != 0 && mods != 0;
        }
    }
}
