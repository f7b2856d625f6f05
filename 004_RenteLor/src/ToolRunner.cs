/*
 * Dispatches named tool requests to handlers registered in a static table. Each handler runs
 * through Com.Run with a timeout and is retried when the failure looks like a busy COM server. Run
 * looks up the handler, substitutes an empty argument dictionary for null, and turns a
 * non-dictionary result or the final exception into an R.Fail result. RunAction supports only
 * grab_selection, which reports the names of up to 50 shapes selected in the current document.
 * Busy decides whether a failure may be retried.
 */
using System; using System.Collections.Generic; using System.Threading;
namespace RenteLor {
public static class ToolRunner {
  private static readonly Dictionary<string, Func<Dictionary<string,object>, Dictionary<string,object>>> _tools;
  /// <summary>
  /// The table is filled once here, and lookups use the dictionary's default comparer, so tool
  /// names are matched case-sensitively.
  /// </summary>
  static ToolRunner() {
    _tools = new Dictionary<string, Func<Dictionary<string,object>, Dictionary<string,object>>>();
    _tools["layout_sign"] = ToolsDesign.LayoutSign;
    _tools["poster_car"] = ToolsPoster.PosterCar;
    _tools["check_dimensions"] = ToolsCore.CheckDimensions;
    _tools["export_preview_png"] = ToolsCore.ExportPreviewPng;
    _tools["export_png"] = ToolsCore.ExportPng;
    _tools["export_pdf"] = ToolsCore.ExportPdf;
    _tools["export_svg"] = ToolsCore.ExportSvg;
    _tools["read_output_file"] = ToolsCore.ReadOutputFile;
    _tools["create_document"] = ToolsCore.CreateDocument;
    _tools["save_document"] = ToolsCore.SaveDocument;
    _tools["set_page_size"] = ToolsCore.SetPageSize;
    _tools["get_document_info"] = ToolsCore.GetDocumentInfo;
    _tools["ai_chat"] = ToolsAi.Chat;
    _tools["ai_design"] = ToolsAi.Design;
    _tools["ai_design_status"] = ToolsAi.DesignStatus;
    _tools["get_corpus_profile"] = ToolsAi.CorpusProfile;
    _tools["scan_cdr_corpus"] = ToolsAi.ScanCorpus;
  }

  public static Dictionary<string, object> Run(string tool, Dictionary<string, object> args) {
    Func<Dictionary<string,object>, Dictionary<string,object>> fn;
    if (!_tools.TryGetValue(tool, out fn)) return R.Fail("本机 C# 桥未实现工具：" + tool);
    Exception last = null;
    // There are up to four attempts, and only busy errors are retried. After failed attempts 1
    // through 4 the loop sleeps 400, 800, 1200 and 1600 ms, so the last sleep happens right before
    // giving up.
    for (int i = 0; i < 4; i++) {
      try {
        Func<object> inner = () => fn(args ?? new Dictionary<string, object>());
        var raw = Com.Run<object>(inner, Bridge.ToolTimeout);
        return raw as Dictionary<string, object> ?? R.Fail("工具返回格式异常");
      } catch (Exception e) {
        last = e;
        if (!Busy(e)) break;
        Log.W("corel busy, retry " + (i + 1) + ": " + e.Message);
        Thread.Sleep(400 * (i + 1));
      }
    }
    // last is non-null here because the loop only falls through after catching an exception.
    Log.W("tool error " + tool + ": " + last.GetType().Name + ": " + last.Message);
    return R.Fail(last.Message);
  }

  public static Dictionary<string, object> RunAction(string action) {
    try {
      Func<object> inner = () => action == "grab_selection" ? GrabSelection() : R.Fail("本机 C# 桥未实现动作：" + action);
      // Actions get a fixed 30-second timeout and are never retried.
      var raw = Com.Run(inner, 30000);
      return raw as Dictionary<string, object> ?? R.Fail("动作返回格式异常");
    } catch (Exception e) { return R.Fail(e.Message); }
  }

  static Dictionary<string, object> GrabSelection() {
    dynamic doc = Cdr.Doc();
    dynamic sel = doc.SelectionRange;
    int n = 0;
    // If reading Count throws, n stays 0 and this is reported as an empty selection.
    try { n = (int)sel.Count; } catch { }
    if (n <= 0) return R.Fail("当前没有选中对象");
    var names = new List<object>();
    int take = Math.Min(n, 50);
    // Shape indices start at 1, and shapes that fail are skipped. For example, 80 selected shapes
    // give count 80 but at most 50 names.
    for (int i = 1; i <= take; i++) {
      try {
        dynamic sh = sel.Item(i);
        names.Add(sh.Name);
      } catch { }
    }
    return R.Ok("已抓取选区 " + n + " 个对象", "count", n, "names", names);
  }

  static bool Busy(Exception e) {
    var ce = e as System.Runtime.InteropServices.COMException;
    if (ce != null) {
      const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;
      const uint RPC_E_CALL_REJECTED = 0x80010001;
      const uint RPC_E_DISCONNECTED = 0x80010108;
      uint code = (uint)ce.HResult;
      if (code == RPC_E_SERVERCALL_RETRYLATER || code == RPC_E_CALL_REJECTED || code == RPC_E_DISCONNECTED) return true;
    }
    // When the HRESULT doesn't match, the message is checked for the Chinese word for busy, "busy"
    // or "rejected".
    var m = (e.Message ?? "").ToLowerInvariant();
    return m.Contains("忙") || m.Contains("busy") || m.Contains("rejected");
  }
}
}
