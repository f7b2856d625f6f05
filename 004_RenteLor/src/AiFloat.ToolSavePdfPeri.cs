/*
 * Two panel tool actions each read the host's active document through dynamic calls, require a
 * selection via SelOrThrow, and return the ToolMsg result with a "copy" entry that holds text
 * for the clipboard. Problems reach the panel as thrown exceptions carrying user-facing text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;
using ControlSize = System.Windows.Size;
using DataObject = System.Windows.DataObject;
using FlowDirection = System.Windows.FlowDirection;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace RenteLor
{
    public static partial class AiFloat
    {
        private static object ToolSavePdf()
        {
            dynamic doc = Cdr.A.ActiveDocument;
            if (doc == null) throw new Exception("没有打开的文档");
            SelOrThrow(doc);
            string stem = "";
            // The name comes from the full path's stem, then from the document name, then from a
            // fixed default, so an unsaved document still gets a file name.
            try { stem = System.IO.Path.GetFileNameWithoutExtension(Convert.ToString(doc.FullFileName)); } catch { }
            if (string.IsNullOrEmpty(stem))
            {
                try { stem = Convert.ToString(doc.Name); } catch { }
                stem = System.IO.Path.GetFileNameWithoutExtension(stem);
            }
            if (string.IsNullOrEmpty(stem)) stem = "未命名";
            string dir = EnsureSaveDir();
            string pdfPath = System.IO.Path.Combine(dir, stem + ".pdf");
            // An existing file of the same name is removed before publishing, and a failed delete
            // is ignored.
            try { if (System.IO.File.Exists(pdfPath)) System.IO.File.Delete(pdfPath); }
            catch { }
            dynamic s = doc.PDFSettings;
            s.PublishRange = 2;    // 仅发布当前选择
            s.TextAsCurves = true; // 转曲，避免对方电脑缺字体/文字无法再编辑
            doc.PublishToPDF(pdfPath);
            Cdr.Verify(pdfPath);
            Log.W("aifloat tool savepdf " + pdfPath);
            // The result only changes the message wording, because the path is always stored in
            // "copy".
            bool copied = TryCopyPath(pdfPath);
            var m = ToolMsg("savepdf", true,
                "已另存 PDF：" + System.IO.Path.GetFileName(pdfPath) + " · 目录 " + dir
                + (copied ? " · 路径已复制到剪贴板，按 Ctrl+V 粘贴" : " · 点击复制路径"));
            m["copy"] = pdfPath;
            return m;
        }
        private static object ToolPeri()
        {
            dynamic doc = Cdr.A.ActiveDocument;
            if (doc == null) throw new Exception("没有打开的文档");
            dynamic sel = SelOrThrow(doc);
            // Only the first 100 items are summed, so a larger selection reports a partial total.
            // Items are indexed from 1 through n inclusive.
            int n = Math.Min((int)sel.Count, 100);   // 限制上限，防止大选区拖死主程序
            double total = 0;
            for (int i = 1; i <= n; i++)
            {
                dynamic sh;
                try { sh = sel.Item(i); } catch { continue; }
                SumPerimeter(sh, ref total, 0);
            }
            if (total <= 0) throw new Exception("选中的对象没有可测量的曲线（位图或文字请先转曲）");
            double mm;
            // If the conversion call fails, the raw total is shown without conversion.
            try { mm = (double)doc.FromUnits(total, Cdr.UnitMM); }
            catch { mm = total; }
            // For example, 123.456 becomes "123.5" and 20.0 becomes "20". The invariant culture
            // keeps the dot as the separator.
            mm = Math.Round(mm, 1);
            string txt = mm.ToString("0.#", CultureInfo.InvariantCulture);
            var m = ToolMsg("peri", true, "周长：" + txt + " mm · 点击复制");
            m["copy"] = txt + " mm";
            return m;
        }
    }
}
