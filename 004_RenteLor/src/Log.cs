/*
 * Appends timestamped UTF-8 lines to a log file under local application data, or under the temp
 * folder if that folder can't be created. One lock serializes every write, and each write swallows
 * its errors, so a failed write never reaches the caller.
 */
using System;
using System.IO;
using System.Text;

namespace RenteLor
{
    public static class Log
    {
        static readonly object _lock = new object();
        static string _path;
        public static string FilePath
        {
            get
            {
                if (_path == null)
                {
                    try
                    {
                        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CDRQuickApp");
                        Directory.CreateDirectory(dir);
                        _path = System.IO.Path.Combine(dir, "rentelor.log");
                    }
                    catch { _path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rentelor.log"); }
                }
                return _path;
            }
        }
        public static void W(string msg)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + "\r\n";
                lock (_lock)
                {
                    try
                    {
                        var fi = new FileInfo(FilePath);
                        // The limit is 4,194,304 bytes and is checked before the append, so the
                        // file can pass it by one line. Any old .1 file is deleted first because
                        // File.Move fails when the target exists.
                        if (fi.Exists && fi.Length > 4 * 1024 * 1024)
                        {
                            if (File.Exists(FilePath + ".1"))
                                File.Delete(FilePath + ".1");
                            File.Move(FilePath, FilePath + ".1");
                        }
                    }
                    catch { }
                    File.AppendAllText(FilePath, line, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
