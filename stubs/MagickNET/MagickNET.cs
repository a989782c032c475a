// 替身：MagickNET（ImageMagick Magick++ 的 .NET 封装）中本程序调用的成员，工作交给 Magick.NET
namespace MagickNET
{
	using ImageMagick;

	public enum ImageType
		{
		Grayscale = ColorType.Grayscale,
		TrueColor = ColorType.TrueColor
		}

	public enum GravityType
		{
		Center = Gravity.Center
		}

	public class Geometry
		{
		internal MagickGeometry value;

		// ImageMagick 几何串，如 "600x800"、"600x800!"、"600x800^"
		public Geometry(string geometry)
			{
			value = new MagickGeometry(geometry);
			}

		public Geometry(uint width, uint height, uint xOff, uint yOff, bool xNegative, bool yNegative)
			{
			value = new MagickGeometry(xNegative ? -(int)xOff : (int)xOff, yNegative ? -(int)yOff : (int)yOff, width, height);
			}
		}

	public class Image
		{
		private MagickImage img;

		// 文件名，或 "xc:white"、"pattern:gray50" 之类
		public Image(string spec)
			{
			img = new MagickImage(spec);
			}

		public Image(Image other)
			{
			img = new MagickImage(other.img);
			}

		public uint Columns()
			{
			return img.Width;
			}

		public uint Rows()
			{
			return img.Height;
			}

		// 灰度像素，逐行，0..255
		public byte[] GetGrayPixels()
			{
			using(MagickImage gray = new MagickImage(img))
				{
				gray.Grayscale();
				return gray.GetPixels().ToByteArray("R");
				}
			}

		public void Crop(Geometry geometry)
			{
			img.Crop(geometry.value);
			img.ResetPage();
			}

		public void Resize(Geometry geometry)
			{
			img.Resize(geometry.value);
			}

		public void Rotate(double degrees)
			{
			img.Rotate(degrees);
			}

		public void Type(ImageType type)
			{
			img.ColorType = (ColorType)type;
			}

		public void Normalize()
			{
			img.Normalize();
			}

		public void Gamma(double gamma)
			{
			img.GammaCorrect(gamma);
			}

		// 黑点、白点为全范围的比例
		public void Level(double blackPoint, double whitePoint, double midGamma)
			{
			img.Level(new Percentage(blackPoint * 100), new Percentage(whitePoint * 100), midGamma);
			}

		public void UnsharpMask(double radius, double sigma, double amount, double threshold)
			{
			img.UnsharpMask(radius, sigma, amount, threshold);
			}

		public void Quantize(int colors, bool dither)
			{
			QuantizeSettings qs = new QuantizeSettings();
			qs.Colors = (uint)colors;
			qs.ColorSpace = ColorSpace.Gray;
			qs.DitherMethod = dither ? DitherMethod.FloydSteinberg : DitherMethod.No;
			img.Quantize(qs);
			}

		// 阈值为全范围的比例
		public void Deskew(double threshold)
			{
			img.Deskew(new Percentage(threshold * 100));
			}

		public void Despeckle()
			{
			img.Despeckle();
			}

		// 新增区域为白色
		public void Extent(Geometry geometry)
			{
			img.Extent(geometry.value, MagickColors.White);
			}

		public void Texture(Image texture)
			{
			img.Texture(texture.img);
			}

		public void Annotate(string text, GravityType gravity)
			{
			img.Annotate(text, (Gravity)gravity);
			}

		// 格式取自扩展名
		public void Write(string fn)
			{
			img.Write(fn);
			}
		}
	}
