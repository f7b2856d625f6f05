/*
 * Draws a width dimension above a top edge: five segments via DimSeg, then a DimVal label centred
 * over them; styling and placement failures are ignored.
 */
using System;

namespace RenteLor
{
    public static partial class AiFloat
    {
        private static void DimTop(dynamic doc, double l, double t, double r, double gap, int fsize, dynamic color)
        {
            double dimY = t + gap;
            // Tick is at least 2.5; gap 20 gives tick 3.6 and offset 1.6.
            double tick = Math.Max(gap * 0.18, 2.5f);
            double offset = Math.Min(gap * 0.08, 2f);
            DimSeg(doc, l, t + offset, l, dimY + tick * 0.6, color);
            DimSeg(doc, r, t + offset, r, dimY + tick * 0.6, color);
            DimSeg(doc, l - tick * 0.6, dimY, r + tick * 0.6, dimY, color);
            DimSeg(doc, l - tick, dimY - tick, l + tick, dimY + tick, color);
            DimSeg(doc, r - tick, dimY - tick, r + tick, dimY + tick, color);
            dynamic tf = doc.ActiveLayer.CreateArtisticText(0.0, 0.0, DimVal(r - l), 5124, 0, "黑体", (float)fsize);
            try { tf.Fill.ApplyUniformFill(color); } catch { }
            try { tf.Outline.SetNoOutline(); } catch { }
            try { tf.Name = "\u5c3a\u5bf8\u6587\u5b57"; } catch { }
            try
            {
                // The label is made at the origin, so its width is read to centre it between l and
                // r; any failure leaves it there.
                double w = (double)tf.SizeWidth;
                tf.LeftX = (l + r) / 2.0 - w / 2.0;
                tf.BottomY = dimY + 1.5;
            }
            catch { }
        }
    }
}
