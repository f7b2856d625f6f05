/*
 * Saves a copy of the active document as a .cdr file in the save folder, then verifies it and
 * returns a tool message that carries the path under "copy". The file is named after the document,
 * passed through AppendFileNumber. The save happens inside a command group so that edits made by
 * CurveSelectionTexts are undone afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;

namespace RenteLor {
    public static partial class AiFloat {
        private static object ToolSaveCdr() {
            dynamic drawApp = Cdr.A;
            dynamic doc = drawApp.ActiveDocument;
            if (doc == null) throw new Exception("没有打开的文档");
            dynamic sel = SelOrThrow(doc);
            string name = "";
            // A full path like C:\work\logo.cdr becomes logo.cdr. An unsaved document falls back
            // to doc.Name, used as given, so Graphic1 becomes Graphic1.cdr.
            try { name = Convert.ToString(doc.FullFileName); } catch { }
            if (string.IsNullOrEmpty(name)) { try { name = Convert.ToString(doc.Name); } catch { } }
            else name = Path.GetFileName(name);
            if (string.IsNullOrEmpty(name)) name = "未命名";
            if (!name.EndsWith(".cdr", StringComparison.OrdinalIgnoreCase)) name += ".cdr";

            string dir = EnsureSaveDir();
            string outPath = AppendFileNumber(Path.Combine(dir, name));

            bool grouped = false, curved = false;
            dynamic opts;
            try {
                doc.BeginCommandGroup("另存CDR");
                grouped = true;
                curved = CurveSelectionTexts(sel);
                opts = drawApp.CreateStructSaveAsOptions();
                opts.Filter = 1795;
                opts.Range = 2;
                opts.Version = 14;
                doc.SaveAsCopy(outPath, opts);
            } finally {
                // EndCommandGroup runs only if BeginCommandGroup succeeded, and the undo reverts
                // the grouped edits even when SaveAsCopy threw.
                if (grouped) {
                    try { doc.EndCommandGroup(); } catch { }
                    if (curved) { try { doc.Undo(1); } catch { } }
                }
            }

            Cdr.Verify(outPath);
            Log.W("aifloat tool savedrc " + outPath);
            // The message text depends on whether the clipboard copy worked.
            bool copied = TryCopyPath(outPath);
            Dictionary<string, object> m = ToolMsg("savedrc", true,
                "已另存 CDR：" + Path.GetFileName(outPath) + " · 目录 " + dir
                + (copied ? " · 路径已复制到剪贴板，按 Ctrl+V 粘贴" : " · 点击复制路径"));
            m["copy"] = outPath;
            return m;
        }
    }
}
