/*
 * Finds the first bitmap shape in nested groups depth-first, resolves host enumeration values by
 * name through reflection with the plain integer as fallback, and builds an error message from a
 * parsed reply or its raw text. The helpers share no state, and failures are swallowed rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RenteLor {
  public static partial class AiFloat {
    /// <summary>在组里递归找第一个 Bitmap 形状。s 为动态对象，通过
    /// C# dynamic 绑定 RCW。</summary>
    private static dynamic FindBitmapShape(dynamic s) {
      try {
        int t = Convert.ToInt32(s.Type);
        if (t == 5) return s;   // cdrBitmapShape
        if (t == 7) {           // cdrGroupShape
          // The collection is indexed from 1; if Count throws, n stays 0 and the group counts as
          // empty.
          int n = 0; try { n = (int)s.Shapes.Count; } catch {}
          for (int i = 1; i <= n; i++) {
            dynamic c = null;
            // A failing child is skipped so its siblings are still searched.
            try { c = FindBitmapShape(s.Shapes[i]); } catch {}
            if (c != null) return c;
          }
        }
      } catch {}
      return null;
    }
    // VGCore 枚举在程序集解析失败时（缺 Assemblies\Corel.Interop.VGCore.dll）需要回退为 int。
    private static object TraceEnum(string name, int value) {
      try {
        // Passing false makes a miss return null instead of throwing.
        Type et = Type.GetType("Corel.Interop.VGCore." + name + ", Corel.Interop.VGCore", false);
        if (et == null) {
          // Falls back to the Assemblies folder beside the host executable.
          string cdrApp = Process.GetCurrentProcess().MainModule.FileName;
          string p = Path.Combine(Path.Combine(Path.GetDirectoryName(cdrApp), "Assemblies"), "Corel.Interop.VGCore.dll");
          if (File.Exists(p)) {
            et = Assembly.LoadFrom(p).GetType("Corel.Interop.VGCore." + name);
          }
        }
        if (et != null) {
          return Enum.ToObject(et, value);
        }
      } catch (Exception e) { Log.W("aifloat vec enum " + name + ": " + e.Message); }
      // Reached when the type is not found or reflection threw, so TraceEnum(name, 3) returns a
      // boxed 3.
      return value;
    }
    /// <summary>保底：从解析结果取 error；取不到（含 r == null）时改用原始文本的前 160 个字符。</summary>
    private static string ErrText(Dictionary<string,object> r, string raw) {
      string e = r != null ? J.S(r, "error", "") : "";
      if (e == "") e = raw == null ? "" : (raw.Length > 160 ? raw.Substring(0, 160) : raw);
      return "服务返回错误：" + e;
    }
  }
}
