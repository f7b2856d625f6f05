/*
 * Draws dimension segments through the host's dynamic automation interface and formats lengths as
 * two-decimal millimetre labels.
 */
using System.Globalization;

namespace RenteLor
{
    public static partial class AiFloat
    {
        // 在文档活动图层上从 (x1,y1) 到 (x2,y2) 绘制一条尺寸线段。
        // 通过 dynamic 调用宿主程序的自动化接口。
        private static void DimSeg(dynamic doc, double x1, double y1, double x2, double y2, dynamic color)
        {
            dynamic seg = doc.ActiveLayer.CreateLineSegment(x1, y1, x2, y2);
            // Errors while setting outline or name are swallowed, so the segment stays drawn with
            // whatever defaults the host gives.
            try { seg.Outline.Width = 0.5; seg.Outline.Color = color; } catch { }
            try { seg.Name = "尺寸线"; } catch { }
        }

        private static string DimVal(double v)
        {
            // Invariant culture always gives a dot separator, e.g. 12.345 becomes "12.35 mm".
            return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        }
    }
}
