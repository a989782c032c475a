// 替身：iTextSharp 中本程序调用的 PDF 成员，读写 PDF 交给 PdfPig，解码页面图片交给 Magick.NET
namespace iTextSharp.text
{
	using System.IO;
	using ImageMagick;
	using UglyToad.PdfPig.Core;
	using UglyToad.PdfPig.Writer;

	public class Rectangle
		{
		internal float width;
		internal float height;

		public Rectangle(float width, float height)
			{
			this.width = width;
			this.height = height;
			}
		}

	public class Image
		{
		internal byte[] data;
		internal bool isJpeg;
		internal float x;
		internal float y;

		public float Width { get; private set; }
		public float Height { get; private set; }

		public static Image GetInstance(string path)
			{
			Image img = new Image();
			img.data = File.ReadAllBytes(path);
			MagickImageInfo info = new MagickImageInfo(img.data);
			img.isJpeg = info.Format == MagickFormat.Jpeg;
			img.Width = info.Width;
			img.Height = info.Height;
			return img;
			}

		public void SetAbsolutePosition(float x, float y)
			{
			this.x = x;
			this.y = y;
			}
		}

	public class Document
		{
		private Rectangle size;
		private PdfDocumentBuilder builder = new PdfDocumentBuilder();
		private PdfPageBuilder page;
		internal Stream output;

		public Document(Rectangle size)
			{
			this.size = size;
			}

		/// <summary>
		/// Open does nothing in this stub. In iTextSharp, Open must come before content is added,
		/// and adding an image to an unopened document throws.
		/// </summary>
		public void Open()
			{
			}

		// 下一页起用此尺寸
		public bool SetPageSize(Rectangle size)
			{
			this.size = size;
			return true;
			}

		// 页面在加入内容时才建立，故最后的NewPage不留空白页
		public bool Add(Image img)
			{
			if(page == null)
				page = builder.AddPage(size.width, size.height);
			PdfRectangle rect = new PdfRectangle(img.x, img.y, img.x + img.Width, img.y + img.Height);
			if(img.isJpeg)
				page.AddJpeg(img.data, rect);
			else
				using(MagickImage mi = new MagickImage(img.data))
					page.AddPng(mi.ToByteArray(MagickFormat.Png24), rect);
			return true;
			}

		public bool NewPage()
			{
			page = null;
			return true;
			}

		public void Close()
			{
			byte[] pdf = builder.Build();
			output.Write(pdf, 0, pdf.Length);
			output.Close();
			}
		}
	}

namespace iTextSharp.text.pdf
{
	using System.IO;
	using UglyToad.PdfPig;

	public class PdfWriter
		{
		public static PdfWriter GetInstance(Document document, Stream os)
			{
			document.output = os;
			return new PdfWriter();
			}
		}

	public class PdfReader
		{
		internal PdfDocument document;

		// 读入内存，不占用文件
		public PdfReader(string filename)
			{
			document = PdfDocument.Open(File.ReadAllBytes(filename));
			}

		public int NumberOfPages
			{
			get { return document.NumberOfPages; }
			}

		public void Close()
			{
			document.Dispose();
			}
		}
	}

namespace iTextSharp.text.pdf.parser
{
	using System;
	using UglyToad.PdfPig.Content;
	using UglyToad.PdfPig.Tokens;

	public interface IRenderListener
		{
		void BeginTextBlock();
		void EndTextBlock();
		void RenderImage(ImageRenderInfo renderInfo);
		void RenderText(TextRenderInfo renderInfo);
		}

	public class TextRenderInfo
		{
		}

	public class ImageRenderInfo
		{
		private IPdfImage image;

		internal ImageRenderInfo(IPdfImage image)
			{
			this.image = image;
			}

		public PdfImageObject GetImage()
			{
			return new PdfImageObject(image);
			}
		}

	public class PdfReaderContentParser
		{
		private PdfReader reader;

		public PdfReaderContentParser(PdfReader reader)
			{
			this.reader = reader;
			}

		// 按页面内容中的顺序交出每张图片
		public void ProcessContent(int pageNumber, IRenderListener listener)
			{
			// Only RenderImage is called here. iTextSharp's parser also calls BeginTextBlock,
			// EndTextBlock and RenderText for page text, so listeners see no text with this stub.
			foreach(IPdfImage img in reader.document.GetPage(pageNumber).GetImages())
				listener.RenderImage(new ImageRenderInfo(img));
			}
		}

	public class PdfImageObject
		{
		private IPdfImage image;
		private string fileType = "png";

		internal PdfImageObject(IPdfImage image)
			{
			this.image = image;
			IToken filter;
			image.ImageDictionary.TryGet(NameToken.Filter, out filter);
			ArrayToken filters = filter as ArrayToken;
			if(filters != null && filters.Length == 1)
				filter = filters[0];
			// 原样保存的JPEG与JPEG2000
			if(NameToken.DctDecode.Equals(filter))
				fileType = "jpg";
			else if(NameToken.JpxDecode.Equals(filter))
				fileType = "jp2";
			}

		public string GetFileType()
			{
			return fileType;
			}

		public byte[] GetImageAsBytes()
			{
			if(fileType != "png")
				return image.RawBytes.ToArray();
			byte[] png;
			if(!image.TryGetPng(out png))
				throw new NotSupportedException("无法解码的PDF图片");
			return png;
			}
		}
	}
