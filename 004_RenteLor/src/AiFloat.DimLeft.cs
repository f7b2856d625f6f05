/*
 * Draws the left-side height dimension with five DimSeg calls for the lines and ticks, then
 * creates a label from DimVal(t - b) on the active layer, styles it, rotates it and positions it.
 */
using System;
using System.Windows.Forms;

namespace RenteLor {
    public static partial class AiFloat {
        /// <summary>
        /// 左侧竖向尺寸标注：上下两条水平引出线 + 一条竖直尺寸线（位于 l-gap）+ 两端斜向标记线；
        /// 尺寸文字旋转后放在尺寸线左侧、上下居中
        /// </summary>
        static void DimLeft(dynamic doc, double l, double t, double b, double gap,
            int fsize, dynamic color) {
            // With gap 10, inset is max(1.8, 2.5) = 2.5 and ex is min(0.8, 2.0) = 0.8; with gap 50
            // they become 9 and 2.
            double inset = Math.Max(gap * 0.18, 2.5);
            double ex = Math.Min(gap * 0.08, 2.0);
            // 尺寸线位于 l-gap；引出线从图形左边缘外 ex 处引出，越过尺寸线 inset*0.6
            DimSeg(doc, l - ex, b, l - gap - inset * 0.6, b, color);              // 底部水平引出线
            DimSeg(doc, l - ex, t, l - gap - inset * 0.6, t, color);              // 顶部水平引出线
            DimSeg(doc, l - gap, b - inset * 0.6, l - gap, t + inset * 0.6, color);// 竖直尺寸线（上下各延伸 inset*0.6）
            DimSeg(doc, l - gap - inset, b - inset, l - gap + inset, b + inset, color);   // 底端斜向标记线
            DimSeg(doc, l - gap - inset, t - inset, l - gap + inset, t + inset, color);   // 顶端斜向标记线

            // 尺寸文字：美术字，填充为标注色、无轮廓，旋转 -90° 后放在尺寸线左侧中点
            var f = doc.ActiveLayer.CreateArtisticText(
                0.0, 0.0, DimVal(t - b), 5124, 0, "黑体", (float)fsize);
            // Each call is guarded on its own, so a failing property skips only that step.
            try { f.Fill.ApplyUniformFill(color); } catch { }
            try { f.Outline.SetNoOutline(); } catch { }
            try { f.Name = "尺寸文字"; } catch { }
            try { f.Rotate(-90.0); } catch { }
            try {
                // Size is read after the rotation, so width and height are those of the rotated
                // label.
                double fw = (double)f.SizeWidth, fh = (double)f.SizeHeight;
                f.LeftX = l - gap - 1.5 - fw;                                // 文字放在尺寸线左侧 1.5 之外
                f.BottomY = (b + t) / 2.0 - fh / 2.0;                        // 竖排沿中点上下居中
            } catch { }
        }

    }
}
