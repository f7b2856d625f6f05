using System;
using System.Drawing;

namespace RenteLor {
	public static partial class AiFloat {
		/// <summary>
		/// True when the capture at <paramref name="path"/> shows essentially one
		/// colour. Sampled on a coarse grid.
		/// </summary>
		private static bool LooksBlank(string path) {
			try {
				using (var bmp = new System.Drawing.Bitmap(path)) {
					int mn = 255, mx = 0;
					const int g = 32;
					for (int gx = 0; gx < g; gx++) {
						// Maps 32 grid steps onto both edges, so the last column is Width-1; for
						// example, a width of 1920 gives px 0, 61 … 1919.
						int px = gx * (bmp.Width - 1) / (g - 1);
						for (int gy = 0; gy < g; gy++) {
							int py = gy * (bmp.Height - 1) / (g - 1);
							var c = bmp.GetPixel(px, py);
							// The integer luma weights add up to 1000, so pure white stays at 255.
							int lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
							if (lum < mn) mn = lum;
							if (lum > mx) mx = lum;
						}
					}
					// A brightness spread under 16 levels across all 1024 samples counts as one
					// colour.
					return (mx - mn) < 16;
				}
			} catch { return false; }
		}

		/// <summary>
		/// Reads an image-match result as a screen-space bounding box
		/// [left, top, right, bottom), trying each known result shape in turn.
		/// </summary>
		private static bool ShapeBox(dynamic s, out double l, out double b, out double r, out double t) {
			l = b = r = t = 0;
			// 1. BoundingBox with Left / Bottom / Right / Top members.
			try {
				var bb = s.BoundingBox;
				if (bb != null) {
					double cx = Convert.ToDouble(bb.Left), cbm = Convert.ToDouble(bb.Bottom);
					double cr = Convert.ToDouble(bb.Right), cy = Convert.ToDouble(bb.Top);
					// Min and Max order the edges whichever way the axes run. A zero-area box
					// falls through to the next shape.
					l = Math.Min(cx, cr); r = Math.Max(cx, cr); b = Math.Min(cbm, cy); t = Math.Max(cbm, cy);
					if (r > l && t > b) return true;
				}
			} catch { }
			// 2. BoundingBox as an array [left, top, right, bottom].
			try {
				Array bbArr = s.BoundingBox as Array;
				if (bbArr != null && bbArr.Length >= 4) {
					double bLe = Convert.ToDouble(bbArr.GetValue(0)), bTo = Convert.ToDouble(bbArr.GetValue(1));
					double bRi = Convert.ToDouble(bbArr.GetValue(2)), bBo = Convert.ToDouble(bbArr.GetValue(3));
					l = Math.Min(bLe, bRi); r = Math.Max(bLe, bRi); b = Math.Min(bTo, bBo); t = Math.Max(bTo, bBo);
					if (r > l && t > b) return true;
				}
			} catch { }
			// 3. Centre + size.
			try {
				double cx = (double)s.PositionX, cy = (double)s.PositionY;
				double cw = (double)s.SizeWidth, ch = (double)s.SizeHeight;
				// A zero or negative size yields false rather than an inverted box.
				l = cx - cw / 2; r = cx + cw / 2; b = cy - ch / 2; t = cy + ch / 2;
				return (r > l && t > b);
			} catch { return false; }
		}
	}
}
