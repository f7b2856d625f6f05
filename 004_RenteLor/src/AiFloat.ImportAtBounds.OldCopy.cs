/*
 * Imports a PNG into the active layer of the current document and places it directly below a given
 * box. The image is scaled to the box width while keeping its aspect ratio. It tries an import
 * with options first, then one without. The new shape is taken from the import result, or else
 * from the current selection, or else from the layer's shapes. Up to three position nudges then
 * line up its bottom-left corner before it is selected.
 */
using System;

namespace RenteLor {
  public static partial class AiFloat {
    private static void ImportAtBounds(string png, double[] bb) {
      double l = bb[0]; double b = bb[1]; double r = bb[2]; double t = bb[3];
      dynamic doc = Cdr.Doc();
      double g = 0;
      // The gap is 20 times a one-unit conversion. It stays 0 if the conversion throws.
      try { double ang = 20; g = ang * (double)doc.ToUnits(1.0, 3); } catch { }
      // A gap that is zero, negative, NaN or over a million is dropped to 0.
      if (g <= 0 || double.IsNaN(g) || g > 1000000) g = 0;
      double iw = r - l, ih = t - b, rh = ih;
      try {
        using (System.Drawing.Image im = System.Drawing.Image.FromFile(png)) {
          // Height follows the image ratio: a box 100 wide with an 800x400 image gives 50. An
          // unreadable image keeps the box height.
          if (im.Width > 0 && im.Height > 0) rh = iw * im.Height / im.Width;
        }
      } catch { }
      // Top edge sits one gap below the box bottom.
      double yT = b - g, yB = yT - rh;
      double xL = l, xR = r;
      dynamic page = doc.ActivePage.ActiveLayer;
      object opt = null;
      try { opt = Cdr.A.CreateStructImportOptions(); } catch { }
      dynamic shapes = null;
      try { shapes = page.Import(png, 0, opt); }
      catch (Exception) {
        try { shapes = page.Import(png, 0); }
        catch (Exception e) { throw new Exception("导入结果图失败：" + e.Message); }
      }
      dynamic sh = null;
      if (shapes != null) {
        sh = shapes;
        try {
          if ((int)shapes.Count > 0) {
            try { sh = shapes.Item(1); }
            catch { try { sh = shapes[1]; } catch { } }
          }
        } catch { }
      }
      if (sh == null) {
        dynamic sel = null;
        try { sel = doc.SelectionRange; } catch {
          try { sel = doc.Selection; } catch { }
        }
        if (sel != null) {
          try { if ((int)sel.Count > 0) sh = sel.Item(1); } catch { }
        }
      }
      // Last resort takes the front-most shape, item 1, which is the newest one.
      if (sh == null) {
        dynamic ots = null;
        try { ots = page.Shapes; } catch { }
        if (ots != null) {
          try { int n = (int)ots.Count; if (n > 0) sh = ots.Item(1); } catch { }
        }
      }
      if (sh == null) throw new Exception("导入结果图失败：找不到新对象");
      try { sh.SizeWidth = (double)(r - l); } catch (Exception e) { Log.W("aifloat import size-w: " + e.Message); }
      try { sh.SizeHeight = (double)rh; } catch (Exception e) { Log.W("aifloat import size-h: " + e.Message); }
      for (int k = 0; k < 3; k++) {
        double bl, bb0, br, bt;
        if (!ShapeBox(sh, out bl, out bb0, out br, out bt)) { Log.W("aifloat import box fail"); break; }
        // Only the left and bottom edges are matched. Size errors above were logged, not thrown.
        double dx = l - bl, dy = yB - bb0;
        Log.W("aifloat import k" + k + " box=" + Box(bl, bb0, br, bt) + " d=" + dx.ToString("F2") + "," + dy.ToString("F2") + " target=" + Box(xL, yB, xR, yT));
        if (Math.Abs(dx) < 0.05 && Math.Abs(dy) < 0.05) break;
        try { sh.PositionX = (double)sh.PositionX + dx; sh.PositionY = (double)sh.PositionY + dy; }
        catch (Exception e) { Log.W("aifloat import nudge: " + e.Message); break; }
      }
      try { sh.CreateSelection(); } catch { }
    }
  }
}
