/*
 * Recursively finds a shape by numeric Type in a dynamic shape tree, builds a prefixed error
 * message from a parsed reply or raw text, and resolves VGCore interop enum values by name,
 * loading the assembly from beside the executable if needed. Failures yield null, plain text or
 * the raw int.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RenteLor
{
    public static partial class AiFloat
    {
        /// <summary>
        /// Depth-first: Type 5 returns the shape itself, and Type 7 scans its Shapes from 1 to
        /// Count and returns the first non-null match.
        /// </summary>
        private static object FindBitmapShape(dynamic s)
        {
            try
            {
                int type = Convert.ToInt32(s.Type);
                if (type == 5) return s;
                if (type == 7)
                {
                    int n = 0;
                    try { n = (int)s.Shapes.Count; } catch { }
                    for (int i = 1; i <= n; i++)
                    {
                        dynamic child = null;
                        try { child = FindBitmapShape(s.Shapes[i]); } catch { }
                        if (child != null) return child;
                    }
                }
            }
            catch { }
            return null;
        }

        private static string ErrText(Dictionary<string, object> r, string raw)
        {
            string msg = r != null ? J.S(r, "error", "") : "";
            // Without an "error" entry, up to 160 characters of the raw text are used.
            if (msg == "") msg = raw == null ? "" : (raw.Length > 160 ? raw.Substring(0, 160) : raw);
            return "服务返回错误：" + msg;
        }

        private static object TraceEnum(string name, int value)
        {
            try
            {
                Type t = Type.GetType("Corel.Interop.VGCore." + name + ", Corel.Interop.VGCore", false);
                if (t == null)
                {
                    string exe = Process.GetCurrentProcess().MainModule.FileName;
                    string path = Path.Combine(Path.Combine(Path.GetDirectoryName(exe), "Assemblies"), "Corel.Interop.VGCore.dll");
                    if (File.Exists(path)) t = Assembly.LoadFrom(path).GetType("Corel.Interop.VGCore." + name);
                }
                if (t != null) return Enum.ToObject(t, value);
            }
            catch (Exception e) { Log.W("aifloat vec enum " + name + ": " + e.Message); }
            // As a fallback the caller gets the plain int, not an enum.
            return value;
        }
    }
}
