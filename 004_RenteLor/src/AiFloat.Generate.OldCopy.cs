/*
 * Sends an image of the current selection and a prompt to the generation endpoint, polls until a
 * result URL appears, downloads it, can crop it to the selection's aspect ratio, and places it
 * back at the selection's bounds. The bounds come from a precaptured box, then a snapshot shared
 * under _snapLock, then a fresh export run through Com.Run. RunGenerate resets _genBusy, _refWait
 * and _ref2Sig in its finally block and then posts one "gen" message, either done or error.
 * StartVectorize checks the same _genBusy flag before queuing vectorization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace RenteLor
{
	public static partial class AiFloat
	{
		/// <summary>
		/// Returns the union box [minX, minY, maxX, maxY] of at most the first 500 selected shapes.
		/// It returns null when the count is zero, no shape gives a box, the union has no width or
		/// height, or anything throws; throws are logged.
		/// </summary>
		private static double[] CaptureSelectionBounds()
		{
			try
			{
				dynamic doc = Cdr.Doc();
				dynamic value;
				// SelectionRange is tried first, and Selection is used only if reading it throws.
				try
				{
					value = doc.SelectionRange;
				}
				catch
				{
					value = doc.Selection;
				}
				int num = 0;
				// A Count that throws leaves num at 0, so the method returns null.
				try
				{
					num = (int)value.Count;
				}
				catch
				{
				}
				if (num <= 0)
				{
					return null;
				}
				int num2 = Math.Min(num, 500);
				// The ±1e9 seeds make the first good box win every comparison; if no ShapeBox
				// succeeds, the width test sees -2e9 and returns null.
				double num3 = 1000000000.0;
				double num4 = 1000000000.0;
				double num5 = -1000000000.0;
				double num6 = -1000000000.0;
				double val;
				double val2;
				double val3;
				double val4;
				// Items are 1-based, and an item whose lookup throws is skipped. For example,
				// boxes (0,0,10,5) and (4,2,20,8) fold to (0,0,20,8).
				for (int i = 1; i <= num2; i++)
				{
					dynamic item;
					try
					{
						item = value.Item(i);
					}
					catch
					{
						continue;
					}
					if (ShapeBox(item, out val, out val2, out val3, out val4))
					{
						if (val < num3)
						{
							num3 = val;
						}
						if (val2 < num4)
						{
							num4 = val2;
						}
						if (val3 > num5)
						{
							num5 = val3;
						}
						if (val4 > num6)
						{
							num6 = val4;
						}
					}
				}
				if (num5 - num3 <= 0.0 || num6 - num4 <= 0.0)
				{
					return null;
				}
				return new double[4]
				{
					num3,
					num4,
					num5,
					num6
				};
			}
			catch (Exception ex)
			{
				Log.W("aifloat gen precapture: " + ex.Message);
				return null;
			}
		}

		private static void RunGenerate(string prompt, string img2, double[] preBb, bool lockRatio)
		{
			string text = null;
			string text2 = null;
			try
			{
				int id = Process.GetCurrentProcess().Id;
				string tempPath = Path.Combine(Path.GetTempPath(), "CDRQuickApp");
				Directory.CreateDirectory(tempPath);
				string text3 = Path.Combine(tempPath, "ai_gen_in_" + id + ".png");
				string outPng = Path.Combine(tempPath, "ai_gen_out_" + id + ".png");
				// array holds the bounds used for import, and flag marks them as settled; preBb
				// takes precedence, then the snapshot, which is consulted only when img2 is given.
				double[] array = new double[4];
				bool flag = false;
				if (preBb != null)
				{
					Array.Copy(preBb, array, 4);
					flag = true;
					Log.W("aifloat gen precapture=" + Box(array[0], array[1], array[2], array[3]));
				}
				if (!flag && !string.IsNullOrEmpty(img2))
				{
					string snapOut = null;
					double[] snapBb = null;
					ManualResetEventSlim snapEvt;
					// The event is read under the lock, but the wait of up to 20 s happens outside
					// it; the path and box are then read together under the lock again.
					lock (_snapLock)
					{
						snapEvt = _snapEvt;
					}
					try
					{
						if (snapEvt != null)
						{
							snapEvt.Wait(20000);
						}
					}
					catch
					{
					}
					lock (_snapLock)
					{
						snapOut = _snapPng;
						snapBb = _snapBb;
					}
					if (!string.IsNullOrEmpty(snapOut) && snapBb != null && File.Exists(snapOut))
					{
						text3 = snapOut;
						Array.Copy(snapBb, array, 4);
						flag = true;
						Log.W("aifloat gen real primary=snapshot");
					}
				}
				// The export is skipped only when img2 is given and bounds are already settled; if
				// bounds were settled earlier, the exported bounds are discarded.
				if (string.IsNullOrEmpty(img2) || !flag)
				{
					double[] got = new double[4];
					Com.Run((Func<object>)delegate
					{
						double[] array3 = ExportSelectionPngEx(text3, 1536, false);
						got[0] = array3[0];
						got[1] = array3[1];
						got[2] = array3[2];
						got[3] = array3[3];
						return null;
					}, 30000);
					if (!flag)
					{
						Array.Copy(got, array, 4);
						flag = true;
					}
				}
				Log.W("aifloat gen bounds=" + Box(array[0], array[1], array[2], array[3]) + " in=" + new FileInfo(text3).Length / 1024 + "KB");
				Dictionary<string, object> dictionary = new Dictionary<string, object>();
				dictionary["img"] = Convert.ToBase64String(File.ReadAllBytes(text3));
				dictionary["prompt"] = prompt;
				if (!string.IsNullOrEmpty(img2))
				{
					dictionary["img2"] = img2;
					Log.W("aifloat gen real img2=" + img2.Length / 1024 + "KB");
				}
				int code;
				// The POST must return 2xx and a non-empty task_id, or an error built by ErrText
				// is thrown.
				string text4 = HttpJson(GenUrl, "POST", J.Str(dictionary), 90000, out code);
				Dictionary<string, object> dictionary2 = J.Obj(J.Parse(text4));
				string text5 = ((dictionary2 != null) ? J.S(dictionary2, "task_id", "") : "");
				if (code < 200 || code >= 300 || text5 == "")
				{
					throw new Exception(ErrText(dictionary2, text4));
				}
				Log.W("aifloat gen task=" + text5 + " size=" + ((dictionary2 != null) ? J.S(dictionary2, "size", "?") : "?"));
				string text6 = "";
				// Polling stops after 180 s, with a 2 s pause between GETs of up to 25 s each. A
				// "failed" status throws whatever the code is, and a "completed" status with an
				// empty url ends in the timeout error.
				DateTime utcNow = DateTime.UtcNow;
				utcNow = utcNow.AddSeconds(180.0);
				DateTime dateTime = utcNow;
				while (DateTime.UtcNow < dateTime)
				{
					string text7 = HttpJson(GenUrl + "?task_id=" + Uri.EscapeDataString(text5), "GET", null, 25000, out code);
					Dictionary<string, object> dictionary3 = J.Obj(J.Parse(text7));
					string text8 = ((dictionary3 != null) ? J.S(dictionary3, "status", "") : "");
					if (code >= 200 && code < 300 && text8 == "completed")
					{
						text6 = J.S(dictionary3, "url", "");
						break;
					}
					if (text8 == "failed")
					{
						throw new Exception("生成失败：" + J.S(dictionary3, "error", "上游失败"));
					}
					if (code < 200 || code >= 300)
					{
						throw new Exception(ErrText(dictionary3, text7));
					}
					Thread.Sleep(2000);
				}
				if (text6 == "")
				{
					throw new Exception("生成超时（180 秒）");
				}
				DownloadTo(text6, outPng, 60000);
				if (lockRatio)
				{
					// Target ratio is the width over the height of the bounds, with the divisor
					// floored at 1e-6; a 300×200 box gives 1.5. Crop errors are only logged, so
					// the uncropped image is imported.
					double num = (array[2] - array[0]) / Math.Max(1E-06, array[3] - array[1]);
					try
					{
						CropToRatio(outPng, num);
					}
					catch (Exception ex)
					{
						Log.W("aifloat gen ratiolock err: " + ex.Message);
					}
				}
				Com.Run((Func<object>)delegate
				{
					ImportAtBounds(outPng, array);
					return null;
				}, 30000);
				// The data URL is read from outPng after the import, so any crop is included.
				text = MakeDataUrl(outPng);
				Log.W("aifloat gen ok out=" + new FileInfo(outPng).Length / 1024 + "KB url=" + text6);
				try
				{
					// The gallery asset is a JPEG capped at 1600 with quality 85; its failures are
					// logged and do not change the result.
					string text9 = MakeJpegDataUrl(outPng, 1600, 85L);
					if (!string.IsNullOrEmpty(text9))
					{
						GalleryBridge.EmitAsset(text9, prompt, "gpt-image-2-vip");
					}
					Log.W("aifloat gen asset " + ((text9 == null) ? 0 : (text9.Length / 1024)) + "KB");
				}
				catch (Exception ex2)
				{
					Log.W("aifloat gen asset err: " + ex2.Message);
				}
			}
			catch (Exception ex3)
			{
				text2 = ex3.Message;
				Log.W("aifloat gen failed: " + ex3);
			}
			finally
			{
				// These run on success and failure alike, so a later StartVectorize is not refused
				// as busy.
				_genBusy = false;
				_refWait = false;
				_ref2Sig = null;
			}
			Dictionary<string, object> dictionary4 = new Dictionary<string, object>();
			dictionary4["type"] = "gen";
			if (text2 == null)
			{
				dictionary4["status"] = "done";
				dictionary4["image"] = text ?? "";
			}
			else
			{
				dictionary4["status"] = "error";
				dictionary4["msg"] = text2;
			}
			PostJson(J.Str(dictionary4));
		}

		/// <summary>
		/// Centre-crops the image file in place to the width/height ratio target, ignoring targets
		/// outside (0.05, 20) and images already within 0.4%. For example, 1024×1024 with target
		/// 1.5 keeps height round(1024/1.5)=683 from y=170.
		/// </summary>
		private static void CropToRatio(string path, double target)
		{
			if (target <= 0.05 || target >= 20.0)
			{
				return;
			}
			// The crop goes to a side file, because Image.FromFile keeps path open until the image
			// is disposed.
			string text = path + ".crop.png";
			bool flag = false;
			using (Image image = Image.FromFile(path))
			{
				int width = image.Width;
				int height = image.Height;
				if (width <= 0 || height <= 0)
				{
					return;
				}
				double num = (double)width / (double)height;
				int num2 = width;
				int num3 = height;
				if (num > target * 1.004)
				{
					num2 = Math.Max(1, (int)Math.Round((double)height * target));
				}
				else
				{
					if (!(num < target / 1.004))
					{
						return;
					}
					num3 = Math.Max(1, (int)Math.Round((double)width / target));
				}
				int srcX = (width - num2) / 2;
				int srcY = (height - num3) / 2;
				using (Bitmap bitmap = new Bitmap(num2, num3))
				{
					using (Graphics graphics = Graphics.FromImage(bitmap))
					{
						graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
						graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
						graphics.DrawImage(image, new Rectangle(0, 0, num2, num3), new Rectangle(srcX, srcY, num2, num3), GraphicsUnit.Pixel);
						bitmap.Save(text, ImageFormat.Png);
					}
				}
				flag = true;
				Log.W("aifloat gen ratiolock " + width + "x" + height + " -> " + num2 + "x" + num3 + " target=" + target.ToString("0.####"));
			}
			// The copy waits until the using block has closed the source image.
			if (flag)
			{
				File.Copy(text, path, overwrite: true);
				try
				{
					File.Delete(text);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Replies "busy" while _genBusy is set; otherwise it sets the flag, posts a progress
		/// message and runs RunVectorize on a thread-pool thread.
		/// </summary>
		private static void StartVectorize()
		{
			if (_genBusy)
			{
				PostJson("{\"type\":\"act\",\"status\":\"busy\",\"msg\":\"上一张还在生成中\"}");
				return;
			}
			_genBusy = true;
			PostJson("{\"type\":\"act\",\"status\":\"doing\",\"msg\":\"正在把位图转成矢量图…\"}");
			ThreadPool.QueueUserWorkItem(delegate
			{
				RunVectorize();
			});
		}
	}
}
