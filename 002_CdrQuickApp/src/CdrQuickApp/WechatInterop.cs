/*
 * Finds one top-level window by a fixed title and reports its screen rectangle and minimized
 * state. It also serves as an OLE drop target that accepts CDR files dragged in as virtual files.
 * WechatWin caches the window handle and checks it again on each call before falling back to a
 * full window enumeration. WindowDropTarget reads only the file-group descriptor names on drag
 * enter to decide whether to accept, and keeps that decision in _accepting for DragOver and Drop.
 * On drop it copies each entry's contents into a temp folder and hands the .cdr paths to its owner
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace CDRQuickApp
{
    static class WechatWin {
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT rc);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        delegate bool EnumProc(IntPtr h, IntPtr l);
        public struct RECT { public int left, top, right, bottom; }
        /// <summary>
        /// Last handle returned by Find, or zero; it is reused only while it still passes Find's
        /// title check.
        /// </summary>
        static IntPtr _cached = IntPtr.Zero;

        public static bool TryGetRect(out RECT rc) {
            rc = new RECT();
            RECT cur;
            bool minimized;
            // A minimized window counts as a failure here because its rectangle is not read.
            if (!TryGetState(out cur, out minimized) || minimized) return false;
            rc = cur;
            return true;
        }

        public static bool TryGetState(out RECT rc, out bool minimized) {
            rc = new RECT();
            minimized = false;
            var h = Find();
            if (h == IntPtr.Zero) return false;
            // Returns true with a zeroed rectangle, so callers must check minimized before using
            // rc.
            if (IsIconic(h)) { minimized = true; return true; }
            if (!GetWindowRect(h, out rc)) return false;
            // A window with zero or negative width or height is treated as not found.
            return rc.right > rc.left && rc.bottom > rc.top;
        }

        static IntPtr Find() {
            // The cached handle is reused only if it still exists, its rectangle can be read and
            // its title still matches, so a reused handle value from another window is rejected.
            if (_cached != IntPtr.Zero && IsWindow(_cached)) {
                RECT r; if (GetWindowRect(_cached, out r)) {
                    var t = new StringBuilder(256); GetWindowText(_cached, t, 256);
                    if (t.ToString() == "微信") return _cached;
                }
                _cached = IntPtr.Zero;
            }
            IntPtr found = IntPtr.Zero;
            // The callback returns true to continue enumerating and false to stop at the first
            // match, which becomes the new cache value, including zero when nothing matched.
            EnumWindows(delegate(IntPtr h, IntPtr l) {
                if (!IsWindowVisible(h)) return true;
                var t = new StringBuilder(256); if (GetWindowText(h, t, 256) <= 0) return true;
                if (t.ToString() != "微信") return true;
                var c = new StringBuilder(256); GetClassName(h, c, 256);
                string cls = c.ToString();
                uint pid; GetWindowThreadProcessId(h, out pid);
                // The title alone is not enough: the class must start with Qt, or the owning
                // process must have the fixed name.
                if (cls.StartsWith("Qt") || IsWechatProcess(pid)) { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            _cached = found;
            return found;
        }

        static bool IsWechatProcess(uint pid) {
            // An exited process or an access error makes the lookup throw, which counts as no
            // match.
            try { using (var p = Process.GetProcessById((int)pid)) return string.Equals(p.ProcessName, "WeChat", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }

    [ComVisible(true)]
    public class WindowDropTarget : IDropTarget
    {
        [DllImport("user32.dll")] static extern int RegisterClipboardFormat(string name);
        [DllImport("ole32.dll")]
        static extern void ReleaseStgMedium(ref STGMEDIUM pMedium);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);

        const uint DROPEFFECT_COPY = 1;
        const int DVASPECT_CONTENT = 1, TYMED_HGLOBAL = 1, TYMED_ISTREAM = 4;
        static readonly int CF_FILEDESCRIPTORW = RegisterClipboardFormat("FileGroupDescriptorW");
        static readonly int CF_FILECONTENTS = RegisterClipboardFormat("FileContents");

        readonly PortraitWindow _owner;
        bool _accepting;
        /// <summary>
        /// Starts far below zero so the first DragEnter always falls in a different 2-second bucket
        /// and logs.
        /// </summary>
        int _lastEnterLog = -100000;
        const uint DROPEFFECT_NONE = 0;
        public WindowDropTarget(PortraitWindow owner) {
            _owner = owner;
        }

        public void DragEnter(IDataObject data, uint keyState, POINTL pt, ref uint effect) {
            // Logs at most once per 2000 ms bucket of the masked tick count; for example ticks
            // 5000 and 5999 share bucket 2, so only the first logs, and 6000 starts bucket 3.
            if ((Environment.TickCount & 0x7fffffff) / 2000 != _lastEnterLog / 2000) {
                _lastEnterLog = Environment.TickCount & 0x7fffffff;
                AppShell.Log("DROP ENTER names=" + string.Join(",", DescriptorNames(data).ToArray()));
            }
            // Only descriptor names are read here, so hovering never pulls file contents; names
            // rejected by NameAt are not counted.
            var names = DescriptorNames(data).FindAll(delegate(string n) { return n.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase); });
            _accepting = names.Count > 0;
            effect = _accepting ? DROPEFFECT_COPY : DROPEFFECT_NONE;
            if (_accepting) _owner.SetDropOverlay(true, "松开：导入 " + names.Count + " 个 CDR 到 3D 建模");
            else _owner.SetDropOverlay(false, null);
        }
        /// <summary>
        /// Reuses the DragEnter decision for every mouse move, so acceptance cannot change
        /// mid-drag.
        /// </summary>
        public void DragOver(uint keyState, POINTL pt, ref uint effect) { effect = _accepting ? DROPEFFECT_COPY : DROPEFFECT_NONE; }
        public void DragLeave() { _accepting = false; _owner.SetDropOverlay(false, null); }
        public void Drop(IDataObject data, uint keyState, POINTL pt, ref uint effect) {
            effect = _accepting ? DROPEFFECT_COPY : DROPEFFECT_NONE;
            // Cleared before extraction so a failed or empty drop leaves no stale acceptance for
            // the next drag.
            _accepting = false;
            if (effect == DROPEFFECT_NONE) { _owner.SetDropOverlay(false, null); return; }
            try {
                // ExtractFiles writes every named entry that has content, and the .cdr filter
                // applies only to the returned paths.
                var cdr = ExtractFiles(data).FindAll(delegate(string f) { return f.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase); });
                AppShell.Log("DROP extracted=" + cdr.Count);
                if (cdr.Count == 0) {
                    effect = DROPEFFECT_NONE;
                    _owner.SetDropOverlay(false, null);
                    return;
                }
                _owner.OnFilesDropped(cdr.ToArray());
            } catch (Exception e) { effect = DROPEFFECT_NONE; _owner.SetDropOverlay(false, null); AppShell.Log("DROP ERR " + e.Message); }
        }

        // 取文件名不下载正文，用于悬停时快速判断是否为 CDR
        static List<string> DescriptorNames(IDataObject data) {
            var names = new List<string>();
            STGMEDIUM med = new STGMEDIUM();
            try {
                var fe = NewFormat(CF_FILEDESCRIPTORW, TYMED_HGLOBAL, -1);
                data.GetData(ref fe, out med);
                if (med.unionmember == IntPtr.Zero) return names;
                IntPtr p = GlobalLock(med.unionmember);
                // The block starts with a 32-bit item count, followed by 592-byte FILEDESCRIPTORW
                // entries whose UTF-16 name field sits 72 bytes in; entry 2's name is at 4 + 2 *
                // 592 + 72 = 1260.
                int count = Marshal.ReadInt32(p);
                // At most 30 entries are read, whatever the count says.
                for (int i = 0; i < count && i < 30; i++) {
                    string n = NameAt(IntPtr.Add(p, 4 + i * 592 + 72));
                    if (n != null) names.Add(n);
                }
                GlobalUnlock(med.unionmember);
            } catch (Exception e) { AppShell.Log("NAMES ERR " + e.Message); }
            finally { if (med.unionmember != IntPtr.Zero || med.pUnkForRelease != null) ReleaseStgMedium(ref med); }
            return names;
        }

        static bool HasFileDescriptor(IDataObject data) {
            try {
                if (data == null) return false;
                var fe = NewFormat(CF_FILEDESCRIPTORW, TYMED_HGLOBAL, -1);
                STGMEDIUM med;
                data.GetData(ref fe, out med);
                if (med.unionmember == IntPtr.Zero) return false;
                // Reports whether the descriptor lists at least one item; any failure gives false.
                int n = Marshal.ReadInt32(GlobalLock(med.unionmember));
                GlobalUnlock(med.unionmember);
                ReleaseStgMedium(ref med);
                return n > 0;
            } catch { return false; }
        }

        static List<string> ExtractFiles(IDataObject data) {
            var paths = new List<string>();
            STGMEDIUM med = new STGMEDIUM();
            try {
            var fe = NewFormat(CF_FILEDESCRIPTORW, TYMED_HGLOBAL, -1);
            data.GetData(ref fe, out med);
            if (med.unionmember == IntPtr.Zero) return paths;
            IntPtr h = GlobalLock(med.unionmember);
            int count = Marshal.ReadInt32(h);
            // Every drop lands in one shared temp folder; the HHmmss_ prefix below separates drops
            // made in different seconds.
            string dir = Path.Combine(Path.GetTempPath(), "cdrappstore_drop");
            Directory.CreateDirectory(dir);
            // At most 20 entries are extracted; index i is also the lindex used to ask for that
            // entry's contents.
            for (int i = 0; i < count && i < 20; i++) {
                IntPtr e = IntPtr.Add(h, 4 + i * 592);
                string rel = Marshal.PtrToStringUni(IntPtr.Add(e, 72), 260);
                int z = rel.IndexOf('\0');
                if (z >= 0) rel = rel.Substring(0, z).Trim();
                if (rel.Length == 0) continue;
                byte[] bytes = ReadContents(data, i);
                if (bytes == null || bytes.Length == 0) continue;
                // Invalid file-name characters are replaced rather than rejected, for example
                // a/b.cdr becomes a_b.cdr.
                string safe = string.Join("_", rel.Split(Path.GetInvalidFileNameChars()));
                string dest = Path.Combine(dir, DateTime.Now.ToString("HHmmss_") + safe);
                File.WriteAllBytes(dest, bytes);
                paths.Add(dest);
            }
            } finally {
                // The unlock runs even when the lock step was never reached, so it depends on
                // GlobalUnlock tolerating an unlocked handle.
                if (med.unionmember != IntPtr.Zero) GlobalUnlock(med.unionmember);
                if (med.unionmember != IntPtr.Zero || med.pUnkForRelease != null) ReleaseStgMedium(ref med);
            }
            return paths;
        }

        // 从 FILEDESCRIPTORW 条目里取出有效的 UTF-16 文件名（非空、合法）
        static string NameAt(IntPtr pName) {
            try {
                // Reads the fixed 260-character field and cuts it at the first null.
                string s = Marshal.PtrToStringUni(pName, 260);
                int z = s.IndexOf('\0');
                if (z >= 0) s = s.Substring(0, z).Trim();
                // Names with path separators or other invalid characters are skipped instead of
                // sanitized.
                if (s.Length == 0 || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
                return s;
            } catch { return null; }
        }

        static byte[] ReadContents(IDataObject data, int index) {
            STGMEDIUM med = new STGMEDIUM();
            try {
                var fe = NewFormat(CF_FILECONTENTS, TYMED_ISTREAM, index);
                data.GetData(ref fe, out med);
                // The stream pointer is taken from unionmember, or from pUnkForRelease when
                // unionmember is empty.
                IStream strm = med.unionmember != IntPtr.Zero
                    ? (Marshal.GetObjectForIUnknown(med.unionmember) as IStream)
                    : (med.pUnkForRelease as IStream);
                if (strm == null) return null;
                System.Runtime.InteropServices.ComTypes.STATSTG stat; strm.Stat(out stat, 1);
                long size = stat.cbSize;
                // Empty streams and streams over 2 GiB (2147483648 bytes) are refused.
                if (size <= 0 || size > 2L * 1024 * 1024 * 1024) return null;
                byte[] all = new byte[size]; int got = 0;
                // Native 4-byte slot that IStream.Read fills with the number of bytes actually
                // read.
                IntPtr pRead = Marshal.AllocHGlobal(4);
                try {
                    while (got < size) {
                        // Reads in chunks of up to 1 MiB; a 2621440-byte file takes 1048576,
                        // 1048576, then 524288.
                        byte[] buf = new byte[(int)Math.Min(1024 * 1024, size - got)];
                        strm.Read(buf, buf.Length, pRead);
                        int n = Marshal.ReadInt32(pRead);
                        // A read that returns no bytes before the full size is reached discards
                        // the whole file.
                        if (n <= 0) return null;
                        Buffer.BlockCopy(buf, 0, all, got, n);
                        got += n;
                    }
                } finally { Marshal.FreeHGlobal(pRead); }
                return all;
            } catch (Exception e) { AppShell.Log("CONTENTS ERR " + e.Message); return null; }
            finally { if (med.unionmember != IntPtr.Zero || med.pUnkForRelease != null) ReleaseStgMedium(ref med); }
        }

        static FORMATETC NewFormat(int cf, int tymed, int lindex) {
            // lindex -1 asks for the whole data; for FileContents it selects which descriptor
            // entry's contents to return.
            return new FORMATETC { cfFormat = (short)cf, ptd = IntPtr.Zero, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = lindex, tymed = (TYMED)tymed };
        }
    }
}
