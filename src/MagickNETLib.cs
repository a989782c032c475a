/*
 * Holds one MagickNET.Image in the shared image field. Open must run before any other member,
 * because image is null until then. Trim, Resize, Gamma, Levels, Sharpen and Quantize change that
 * image in place, and Save writes it out. Crop alone returns a new wrapper. Numeric settings
 * arrive as semicolon-separated strings, which ParseParams turns into doubles that each caller
 * reads by position.
 */
namespace ZENDALIA
{
	using System;
	using System.Globalization;

	// 图像处理，封装 MagickNET.Image
	public class MagickNETLib
		{
		public MagickNET.Image image;

		public int Width
			{
			get { return (int)image.Columns(); }
			}

		public int Height
			{
			get { return (int)image.Rows(); }
			}

		public void Open(string fn)
			{
			image = new MagickNET.Image(fn);
			}

		// 裁出一块为新图，原图不变
		public MagickNETLib Crop(int width, int height, int x, int y)
			{
			MagickNETLib r = new MagickNETLib();
			r.image = new MagickNET.Image(image);
			r.image.Crop(new MagickNET.Geometry((uint)width, (uint)height, (uint)x, (uint)y, false, false));
			return r;
			}

		// 自动裁边，参数：墨色灰度;内容行列墨点比例;忽略边缘比例;最小内容比例;左右最大裁切;上下最大裁切;左右留边;上下留边
		public void Trim(string trimParams)
			{
			double[] p = ParseParams(trimParams);
			int w = Width;
			int h = Height;
			byte[] px = image.GetGrayPixels();
			int[] cols = new int[w];
			int[] rows = new int[h];
			// 不看边缘(扫描阴影)
			int ex = (int)(w * p[2]);
			int ey = (int)(h * p[2]);
			for(int y = ey; y < h - ey; y++)
				for(int x = ex; x < w - ex; x++)
					if(px[y * w + x] < p[0] * 255)
						{
						cols[x]++;
						rows[y]++;
						}

			int left, right, top, bottom;
			// A column counts as content when more than p[1] times the height of its pixels are
			// darker than p[0]*255, and a row likewise against the width. For 400 rows and 0.003
			// the limit is 1.2, so one dark pixel is not enough.
			if(!FindContent(cols, p[1] * h, out left, out right) || !FindContent(rows, p[1] * w, out top, out bottom))
				return;
			// 内容太小，视为空白页
			if(right - left + 1 < w * p[3] || bottom - top + 1 < h * p[3])
				return;

			// For example, a left blank of 150 with margin 8 and cap 80 cuts 80, and a right blank
			// of 399-349=50 cuts 42.
			int cutL = CutSize(left, w * p[6], w * p[4]);
			int cutR = CutSize(w - 1 - right, w * p[6], w * p[4]);
			int cutT = CutSize(top, h * p[7], h * p[5]);
			int cutB = CutSize(h - 1 - bottom, h * p[7], h * p[5]);
			image.Crop(new MagickNET.Geometry((uint)(w - cutL - cutR), (uint)(h - cutT - cutB), (uint)cutL, (uint)cutT, false, false));
			}

		// 找出墨点数超过min的首末行列
		private static bool FindContent(int[] counts, double min, out int first, out int last)
			{
			first = -1;
			last = -1;
			for(int i = 0; i < counts.Length; i++)
				if(counts[i] > min)
					{
					if(first < 0)
						first = i;
					last = i;
					}
			return first >= 0;
			}

		// 一边裁去的像素：空白减留边，不超过最大裁切
		private static int CutSize(int blank, double margin, double max)
			{
			// A blank narrower than the margin goes negative, the outer Max turns it into 0, and
			// the cast drops any fraction.
			return (int)Math.Max(0, Math.Min(blank - margin, max));
			}

		// gamma为负时直接缩放，否则在线性光下缩放
		public void Resize(MagickNET.Geometry geo, double gamma)
			{
			// The first step darkens toward linear values so the resize averages light, and the
			// last step undoes it. A 0/255 checkerboard then averages to about 186 instead of 128.
			// Zero skips both steps, like a negative value.
			if(gamma > 0)
				image.Gamma(1 / gamma);
			image.Resize(geo);
			if(gamma > 0)
				image.Gamma(gamma);
			}

		public void Gamma(string gammaParams)
			{
			image.Gamma(ParseParams(gammaParams)[0]);
			}

		// 黑点;白点;中间调gamma
		public void Levels(string levelParams)
			{
			double[] p = ParseParams(levelParams);
			image.Level(p[0], p[1], p[2]);
			}

		// 半径;sigma;数量;阈值
		public void Sharpen(string sharpenParams)
			{
			double[] p = ParseParams(sharpenParams);
			image.UnsharpMask(p[0], p[1], p[2], p[3]);
			}

		// 减为最多2^bits级灰度
		public void Quantize(int bits, bool dither)
			{
			image.Quantize(1 << bits, dither);
			}

		// 按扩展名的格式保存
		public void Save(string fn)
			{
			image.Write(fn);
			}

		private static double[] ParseParams(string s)
			{
			string[] arr = s.Split(';');
			double[] p = new double[arr.Length];
			for(int i = 0; i < arr.Length; i++)
				p[i] = double.Parse(arr[i], CultureInfo.InvariantCulture);
			return p;
			}
		}
	}
