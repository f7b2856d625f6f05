/*
 * Rewrites the text of one object in the active document's current selection and posts a textAck
 * message back to the panel. The object is located by a slash-separated index path, and the
 * message carries either the written text or an error. A second helper returns the current
 * selection, or throws a user-facing message when there is no document or selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // 精准改字:按 shape 路径(如 "2/0/1" = 选区第2个对象/其子对象/…)找到文本对象并写回文字.
        static void SetTextByPath(string path, string text)
        {
            // These are declared outside the try so the acknowledgement after the catch can report
            // either outcome.
            bool ok = false; string err = null, clean = null;
            try
            {
                dynamic doc = Cdr.A.ActiveDocument;
                if (doc == null) throw new Exception("没有打开的文档");
                dynamic sel = null;
                // Falls back to the Selection property when reading SelectionRange throws.
                try { sel = doc.SelectionRange; } catch { sel = doc.Selection; }
                if (sel == null) throw new Exception("选区已失效，请重新点选");
                var parts = (path ?? "").Split('/');
                // Split always yields at least one element, so a null or non-numeric first segment
                // is what fails here.
                if (parts.Length < 1 || !int.TryParse(parts[0], out int idx)) throw new Exception("对象路径无效，请重新点选");
                dynamic cur = sel.Item(idx);
                // Each later segment descends into the current object's Shapes; "2/0" resolves to
                // sel.Item(2).Shapes.Item(0).
                for (int i = 1; i < parts.Length; i++)
                {
                    if (!int.TryParse(parts[i], out idx)) throw new Exception("对象路径无效，请重新点选");
                    cur = cur.Shapes.Item(idx);
                }
                // 只允许改文本对象(Type=6),防止把整页/组写废
                int typ = 0; try { typ = (int)cur.Type; } catch { }
                // If reading Type threw, typ stays 0, so the object is rejected too.
                if (typ != 6) throw new Exception("这个对象已转曲，不能直接改字");
                // Turns "a\r\nb\rc" into "a\nb\nc"; the logged length counts this normalized text.
                clean = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
                cur.Text.Story.Text = clean;
                ok = true;
                Log.W("aifloat setText ok path=" + path + " len=" + clean.Length);
            }
            catch (Exception e) { err = e.Message; Log.W("aifloat setText failed: " + e); }
            // One ack is posted per call; a failure with no captured message falls back to a
            // default error text.
            PostJson(J.Str(new Dictionary<string, object>
            {
                {"type","textAck"}, {"ok",ok}, {"path",path ?? ""},
                {ok?"text":"error", ok?clean:(err??"写入失败")}
            }));
        }

        // 取当前选区,没有文档或没有选区时抛出提示
        static dynamic CurrentSelectionOrThrow()
        {
            dynamic doc = Cdr.A.ActiveDocument;
            if (doc == null) throw new Exception("没有打开的文档");
            dynamic sel = null;
            try { sel = doc.SelectionRange; } catch { sel = doc.Selection; }
            if (sel == null) throw new Exception("请先在画布上选中对象");
            return sel;
        }
    }
}
