using System;
using System.Collections.Generic;
using System.IO;

namespace RenteLor
{
    public static class ToolsFiles
    {
        public static Dictionary<string, object> PutFile(string name, string ext, string b64, string mode)
        {
            try
            {
                string dir = Path.Combine(ToolsCore.OutputDir, "incoming");
                Directory.CreateDirectory(dir);
                string safe = name ?? "file";
                foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                string path = Path.Combine(dir, safe);
                if (!string.IsNullOrEmpty(ext))
                {
                    foreach (char c in Path.GetInvalidFileNameChars()) ext = ext.Replace(c, '_');
                }
                // Skip adding the extension when the name already ends with it in any case, so
                // "a.PNG" with "png" stays "a.PNG".
                if (!string.IsNullOrEmpty(ext) && !path.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase)) path += "." + ext;
                string fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                // The trailing separator keeps a sibling such as "incoming2" from passing the
                // prefix test, and the length test rejects names like "." that resolve to the
                // folder itself.
                if (!fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase) || fullPath.Length == fullDir.Length)
                    throw new IOException("无效的文件名");
                // A null body writes an empty file, and malformed base64 throws, which is reported
                // as a failure.
                byte[] data = Convert.FromBase64String(b64 ?? "");
                // An existing file with the same name is overwritten.
                File.WriteAllBytes(path, data);
                return R.Ok("已接收 " + Path.GetFileName(path), "path", path, "size", data.Length, "mode", mode);
            }
            catch (Exception e) { return R.Fail("接收文件失败：" + e.Message); }
        }
    }
}
