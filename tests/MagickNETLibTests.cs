/*
 * xUnit tests run MagickNETLib on black-on-white PNG pages drawn by Make. The pages are written
 * under a temporary folder unique to each test instance, which Dispose deletes. The tests check a
 * full page conversion's final size, that Crop leaves the source untouched, Trim's cut sizes and
 * its blank-page guard, the three resize geometry modes, gamma-aware resizing, and the gray-level
 * count after Quantize.
 */
namespace ZENDALIA.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using Xunit;

	public class MagickNETLibTests : IDisposable
		{
		// Config 的默认参数
		private const string TrimParams = "0.7;0.003;0.02;0.3;0.2;0.2;0.02;0.02";

		private string dir = Path.Combine(Path.GetTempPath(), "zendalia_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
			{
			if(Directory.Exists(dir))
				Directory.Delete(dir, true);
			}

		// 白底上画黑块(左,上,右,下)，存为PNG后用MagickNETLib打开
		private MagickNETLib Make(uint width, uint height, params int[][] blackRects)
			{
			string fn = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
			using(ImageMagick.MagickImage img = new ImageMagick.MagickImage(ImageMagick.MagickColors.White, width, height))
				{
				foreach(int[] r in blackRects)
					new ImageMagick.Drawing.Drawables().FillColor(ImageMagick.MagickColors.Black).Rectangle(r[0], r[1], r[2], r[3]).Draw(img);
				Directory.CreateDirectory(dir);
				img.Write(fn);
				}
			MagickNETLib lib = new MagickNETLib();
			lib.Open(fn);
			return lib;
			}

		private static double Mean(MagickNETLib img)
			{
			// The result is the average of 0..255 gray values, so 0 means all black and 255 all
			// white.
			return img.image.GetGrayPixels().Average(b => (double)b);
			}

		// 如ProcessSubImage以默认设置转换一页
		[Fact]
		public void ConvertPage_DefaultSettings_TrimsResizesAndSaves()
			{
			MagickNETLib img = Make(1000, 1400, new[] { 100, 100, 899, 1299 });
			img.image.Type(MagickNET.ImageType.Grayscale);
			img.image.Normalize();
			img.Gamma("0.6");
			img.Trim(TrimParams);
			img.Resize(new MagickNET.Geometry("600x800"), -1.0);
			img.Levels("0.01;0.96;1.0");
			img.Sharpen("1.0;0.7;0.5;0.1");
			img.Quantize(4, true);
			string fn = Path.Combine(dir, "0001.png");
			img.Save(fn);

			// 裁边后840x1256，适应600x800
			ImageMagick.MagickImageInfo info = new ImageMagick.MagickImageInfo(fn);
			Assert.Equal(535u, info.Width);
			Assert.Equal(800u, info.Height);
			}

		[Fact]
		public void Crop_DoublePage_HalvesHoldTheirSidesAndOriginalStays()
			{
			MagickNETLib img = Make(200, 100, new[] { 0, 0, 99, 99 });
			MagickNETLib left = img.Crop(100, 100, 0, 0);
			MagickNETLib right = img.Crop(100, 100, 100, 0);

			Assert.Equal(100, left.Width);
			// The block spans columns 0..99, exactly the left half, so the halves average 0 and
			// 255.
			Assert.Equal(0, Mean(left));
			Assert.Equal(255, Mean(right));
			Assert.Equal(200, img.Width);
			}

		[Fact]
		public void Trim_CutsMarginsToContentPlusKeptMarginWithinMaximum()
			{
			// 内容x150..349,y60..339；左边缘有扫描阴影
			MagickNETLib img = Make(400, 400, new[] { 150, 60, 349, 339 }, new[] { 0, 0, 3, 399 });
			img.Trim(TrimParams);

			// 左空白150裁去上限80，右空白50留边8裁42，上下空白60留边8裁52
			Assert.Equal(400 - 80 - 42, img.Width);
			Assert.Equal(400 - 52 - 52, img.Height);
			}

		[Fact]
		public void Trim_BlankOrTinyContent_LeavesPageAlone()
			{
			MagickNETLib blank = Make(400, 400);
			// The 20x20 block is only 0.05 of each side, below the 0.3 minimum, so Trim returns
			// early. The blank page already fails to find any ink line.
			MagickNETLib tiny = Make(400, 400, new[] { 190, 190, 209, 209 });
			blank.Trim(TrimParams);
			tiny.Trim(TrimParams);

			Assert.Equal(400, blank.Width);
			Assert.Equal(400, tiny.Width);
			Assert.Equal(400, tiny.Height);
			}

		[Fact]
		public void Resize_FitStretchFill_GiveTheirSizes()
			{
			MagickNETLib fit = Make(400, 200);
			MagickNETLib stretch = Make(400, 200);
			MagickNETLib fill = Make(400, 200);
			// '!' ignores the aspect ratio and '^' fills the box, so the 2:1 page becomes 100x50,
			// 100x100 and 200x100.
			fit.Resize(new MagickNET.Geometry("100x100"), -1.0);
			stretch.Resize(new MagickNET.Geometry("100x100!"), -1.0);
			fill.Resize(new MagickNET.Geometry("100x100^"), -1.0);

			Assert.Equal(new[] { 100, 50 }, new[] { fit.Width, fit.Height });
			Assert.Equal(new[] { 100, 100 }, new[] { stretch.Width, stretch.Height });
			Assert.Equal(new[] { 200, 100 }, new[] { fill.Width, fill.Height });
			}

		[Fact]
		public void Resize_PositiveGamma_AveragesInLinearLight()
			{
			MagickNETLib plain = new MagickNETLib();
			MagickNETLib linear = new MagickNETLib();
			plain.Open("pattern:gray50");
			linear.Open("pattern:gray50");
			plain.Resize(new MagickNET.Geometry("1x1!"), -1.0);
			linear.Resize(new MagickNET.Geometry("1x1!"), 2.2);

			// 黑白各半：直接平均约128，线性光下约186
			Assert.InRange(Mean(plain), 110, 145);
			Assert.InRange(Mean(linear), 170, 200);
			}

		[Fact]
		public void Quantize_FourBits_LeavesAtMostSixteenGrayLevels()
			{
			string fn = Path.Combine(dir, "gradient.png");
			Directory.CreateDirectory(dir);
			using(ImageMagick.MagickImage g = new ImageMagick.MagickImage("gradient:black-white", 64, 256))
				g.Write(fn);
			MagickNETLib img = new MagickNETLib();
			img.Open(fn);
			// The gradient starts with more than 16 distinct levels, so the later count shows that
			// Quantize reduced it.
			Assert.True(img.image.GetGrayPixels().Distinct().Count() > 16);
			img.Quantize(4, true);

			int levels = img.image.GetGrayPixels().Distinct().Count();
			Assert.InRange(levels, 2, 16);
			}
		}
	}
