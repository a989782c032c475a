/*
 * Batch-converts images for fixed-size screens: it collects images from a source folder, unpacks
 * archives and PDFs into a temp folder, then resizes, enhances and saves each image under a
 * mirrored destination folder. Settings flow from the window controls into a Config object, which
 * is saved to config.xml. A BackgroundWorker then runs RunAll, which drives FindImages,
 * UnpackArchive/UnpackPdf, CreateDstName and RunOne. Output files of one destination folder
 * accumulate in dstFiles. When the folder changes, and once more at the end, SaveArchive packs
 * them into a zip or PDF. The counters and stopwatches are shared between the worker and the UI
 * callbacks that report progress and the final summary.
 */
namespace ZENDALIA
{
	using System;
	using System.IO;
	using System.Xml.Serialization;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Xml.Linq;
	using System.Drawing;
	using System.Text.RegularExpressions;

	using SharpCompress.Readers;
	using SharpCompress.Common;

	using ICSharpCode.SharpZipLib.Zip;
	using ICSharpCode.SharpZipLib.Core;

	using iTextSharp.text;
	using iTextSharp.text.pdf;
	using iTextSharp.text.pdf.parser;

	public partial class MainWindow : Window
	{
		/// <summary>
		/// Settings serialized to and from config.xml by XmlSerializer, so every public field is
		/// persisted. Several string fields are semicolon-separated lists that are split at the
		/// point of use.
		/// </summary>
		public class Config
			{
			public string ImageExts = "jpg;jpeg;gif;png;bmp;tif;jp2";
			public string ArchiveExts = "rar;zip;cbr;cbz;7z;tar;gz;bz2";
			public bool IsShowConfig = true;
			public bool IsRemoveTemp = true;
			public bool IsAutoLevels = true;
			public bool IsLoadArchive = true;
			public bool IsLoadPdf = true;
			public bool IsShowMessageBox = true;
			public bool IsDither = true;
			public bool IsRename = true;
			public bool IsSharpen = true;
			public bool IsAutoSplit = true;
			public bool IsAutoTrim = true;
			public bool IsSaveArchive = true;

			public string SharpenParamsL1 = "1.0;0.7;0.5;0.1";
			public string SharpenParamsL2 = "1.0;1.0;1.0;0.2";
			public string SharpenParamsL3 = "2.0;1.5;1.5;0.4";
			public string TrimParams = "0.7;0.003;0.02;0.3;0.2;0.2;0.02;0.02";
			public string LevelParams = "0.01;0.96;1.0";
			public string GammaParams = "0.6";
			/// <summary>
			/// Rules are separated by ';' and each rule is "pattern,replacement". Patterns
			/// therefore cannot contain ';' or ','. Every rule needs a comma, or InitRenamers fails
			/// indexing r[1].
			/// </summary>
			public string RenameRules = "comic,;[\\[\\]]+,.;[\\.]+,.";
			/// <summary>
			/// {input} and {output} are replaced textually with the PDF path and the unpack folder,
			/// and the result is run through "cmd /c".
			/// </summary>
			public string PdfRenderCmd = @"components\pdfdraw.exe -o ""{output}\%04d.png"" -r144 ""{input}""";

			/// <summary>
			/// A page whose width/height ratio exceeds this is treated as a two-page spread and
			/// split in RunOne. With 1.1, a 1600x1000 scan (ratio 1.6) is split.
			/// </summary>
			public double DualPageAspectRatio = 1.1;
			public double ResizeGamma = -1.0;

			public ScreenSpec CustomSS = new ScreenSpec(600, 800, 4);
			public List<ScreenSpec> ScreenPresetList = new List<ScreenSpec>();
			/// <summary>
			/// Index into ScreenPresetList; it must be valid whenever ScreenType is Preset, since
			/// GetScreenSpec indexes the list directly.
			/// </summary>
			public int SelectedScreenPreset = -1;

			public string SrcFolder = @"C:\test\src";
			public string DstFolder = @"C:\test\dst";
			public string ArchiveTempFolder = @"_unpack";
			public string OutputExt = ".png";
			/// <summary>
			/// Split on ';' in RunOne, which reads parts [0] and [1], so at least two suffixes are
			/// required.
			/// </summary>
			public string DualPageSuffix = "_1;_2";

			public ScreenType ScreenType;
			
			public PageOrder PageOrder = PageOrder.R2L; // R2L | L2R | T2B | B2T
			public SharpenLevel SharpenLevel = SharpenLevel.L1;
			public ArchiveFormat ArchiveFormat;
			public PdfEngine PdfEngine;
			public ZoomMode ZoomMode;

			public bool IsOverwrite;
			public bool IsShowDebugInfo;
			public bool IsFlattenArchive;

			public bool IsDespeckle;
			public bool IsDeskew;
			public bool IsRotate180;

			/// <summary>
			/// Returns defaults plus nine built-in presets, with the first selected, when the file
			/// is missing or cannot be deserialized. A parse error also shows a message box.
			/// </summary>
			public static Config Load(string fn)
				{
				Config config = null;
				bool isOk = false;
				XmlSerializer xser = new XmlSerializer(typeof(Config));
				if(File.Exists(fn))
					{
					using(FileStream fs = new FileStream(fn, FileMode.Open))
						{
						try
							{
							config = xser.Deserialize(fs) as Config;
							isOk = true;
							}
						catch(Exception exc)
							{
							MessageBox.Show("配置文件config.xml错误，已载入默认配置。\n" + exc.Message);
							}
						}
					}
				if(!isOk)
					{
					config = new Config();
					config.ScreenPresetList = new List<ScreenSpec>();
					config.ScreenPresetList.Add(new ScreenSpec(600, 800, 4, "Kindle全屏", @"在原生系统每次打开文件要设置Enable Fullscreen"));
					config.ScreenPresetList.Add(new ScreenSpec(800, 560, 4, "Kindle横版", @"针对原生系统，适用于大部分漫画，观看时需设置Kindle为横版模式"));
					config.ScreenPresetList.Add(new ScreenSpec(600, 760, 4, "Kindle竖版", @"针对原生系统，适用于大部分文字书籍"));
					config.ScreenPresetList.Add(new ScreenSpec(560, 735, 4, "KindlePDF", @"针对原生系统，多看系统请使用全屏分辨率。"));
					config.ScreenPresetList.Add(new ScreenSpec(591, 787, 4, "K4多看PDF", ""));
					config.ScreenPresetList.Add(new ScreenSpec(824, 1200, 4, "DX全屏", ""));
					config.ScreenPresetList.Add(new ScreenSpec(584, 754, 4, "T1竖版PDF", ""));
					config.ScreenPresetList.Add(new ScreenSpec(784, 555, 4, "T1横版PDF", ""));
					config.ScreenPresetList.Add(new ScreenSpec(768, 1024, 4, "StoryHD全屏", ""));
					config.SelectedScreenPreset = 0;
					}

				return config;
				}

			/// <summary>
			/// FileMode.Create truncates an existing file, so the whole config is rewritten on each
			/// save.
			/// </summary>
			public void Save(string fn)
				{
				XmlSerializer xser = new XmlSerializer(typeof(Config));
				using(FileStream fs = new FileStream(fn, FileMode.Create))
					{
					xser.Serialize(fs, this);
					}
				}
			}

		private class RenameRule
			{ // 重命名规则
			public Regex ReplaceRegex;
			public string Replacement;

			public RenameRule(Regex replaceRegex, string replacement)
				{
				ReplaceRegex = replaceRegex;
				Replacement = replacement;
				}
			}

		/// <summary>
		/// Receives image render callbacks from the iText content parser and writes each embedded
		/// image as 0001.ext, 0002.ext, and so on in unpackedPath. One instance is shared across
		/// all pages of a PDF, so numbering continues from page to page.
		/// </summary>
		private class MyImageRenderListener : IRenderListener
			{ // 从PDF中提取图片
			private string pdfPath;
			private string unpackedPath;
			private Config cfg;
			private BackgroundWorker worker;
			private int idx;

			public MyImageRenderListener(string pdfPath, string unpackedPath, Config cfg, BackgroundWorker worker)
				{
				this.pdfPath = pdfPath;
				this.unpackedPath = unpackedPath;
				this.cfg = cfg;
				this.worker = worker;
				idx = 1;
				}

			public void BeginTextBlock()
				{
				}

			public void EndTextBlock()
				{
				}

			/// <summary>
			/// Each call handles one image. On cancellation it returns without writing or advancing
			/// idx, so later callbacks for the same PDF also do nothing.
			/// </summary>
			public void RenderImage(ImageRenderInfo renderInfo)
				{
				try
					{
					if(worker.CancellationPending)
						return;

					// The name has no extension yet because the file type is only known after
					// decoding. That is why the existence check matches any extension.
					string fn = Path.Combine(unpackedPath, idx.ToString("D4"));
					if(cfg.IsOverwrite || !FileExist(fn))
						{
						StringBuilder sb = new StringBuilder();
						sb.Append("从 ").Append(pdfPath).Append(" 中提取第 ").Append(idx).Append(" 张图片");
						worker.ReportProgress(0, sb.ToString());
						PdfImageObject pio = renderInfo.GetImage();
						byte[] data = pio.GetImageAsBytes();
						// The extension comes from the decoded image, e.g. "0003" plus "jpg" gives
						// 0003.jpg.
						fn = fn + "." + pio.GetFileType();
						using(FileStream fs = new FileStream(fn, FileMode.Create))
							{
							fs.Write(data, 0, data.Length);
							}
						}
					// Advanced even when the file already existed and was skipped, so numbering
					// stays tied to the image's position in the PDF.
					idx++;
					}
				catch(Exception exc)
					{
					throw exc;
					}
				}

			// 判断同名(不论扩展名)文件是否存在
			private static bool FileExist(string filename)
				{
				// Looks for "name.*" in the same directory only, so 0001.png or 0001.jpg both
				// count as existing for 0001.
				string dir = Path.GetDirectoryName(filename);
				string name = Path.GetFileName(filename);
				return Directory.GetFiles(dir, name + ".*", SearchOption.TopDirectoryOnly).Length > 0;
				}

			public void RenderText(TextRenderInfo renderInfo)
				{
				}
			}

		/// <summary>
		/// The enum order matters because the screen type picks which radio button is set and how
		/// GetScreenSpec builds the spec.
		/// </summary>
		public enum ScreenType
			{
			Preset,
			Custom,
			KeepOriginal
			}

		private enum ExtType
			{
			Image,
			Archive
			}

		public enum ArchiveFormat
			{
			Zip,
			Pdf
			}

		public enum PdfEngine
			{
			Image,
			General
			}

		/// <summary>
		/// PageOrder, ZoomMode, SharpenLevel, PdfEngine and ArchiveFormat are cast to and from
		/// combo box SelectedIndex. Reordering members changes which item maps to which value.
		/// </summary>
		public enum PageOrder
			{
			R2L,
			L2R,
			T2B,
			B2T
			}

		public enum ZoomMode
			{
			Fit,
			Stretch,
			Fill
			}

		public enum SharpenLevel
			{
			L1,
			L2,
			L3
			}

		/// <summary>
		/// Target screen size and bit depth. KeepOriginal is represented by -1 in all three
		/// numbers. The parameterless constructor lets XmlSerializer rebuild list entries.
		/// </summary>
		public class ScreenSpec
			{
			public int Width;
			public int Height;
			/// <summary>
			/// 1-8 selects grayscale in EnhanceInput and values below 8 also trigger quantizing.
			/// Above 8 selects true color. Values of 0 or less skip color conversion, resizing and
			/// quantizing.
			/// </summary>
			public int Bits;
			public string Name;
			public string Comment;
			public ScreenSpec() { }

			public ScreenSpec(int width, int height, int bits)
				{
				Width = width;
				Height = height;
				Bits = bits;
				}

			public ScreenSpec(int width, int height, int bits, string name, string comment)
				{
				Width = width;
				Height = height;
				Bits = bits;
				Name = name;
				Comment = comment;
				}
			}

		private string configFile = "config.xml";

		private string srcPath;
		private string dstPath;
		private string archiveTmpPath;

		/// <summary>
		/// All source images to process, from the source folder and from the unpack temp folder,
		/// kept sorted by full path.
		/// </summary>
		private List<string> imageFiles = new List<string>();
		/// <summary>
		/// Output files written for the current destination folder. They are packed into an archive
		/// and cleared whenever the folder changes and after the last image.
		/// </summary>
		private List<string> dstFiles = new List<string>();
		/// <summary>
		/// Destination folder of the image processed last. An empty string means no folder has
		/// started yet, so there is nothing to archive.
		/// </summary>
		private string workingDstDir = String.Empty;

		private Config config = new Config();
		private List<RenameRule> renamers = new List<RenameRule>();
		private List<string> imageExts = new List<string>();
		private List<string> archiveExts = new List<string>();

		private int progress;
		private int totalCnt;
		private int successCnt;
		private int failCnt;
		private int skipCnt;
		/// <summary>
		/// Sequence number for renamed outputs. It is reset to 1 for each new destination folder.
		/// </summary>
		private int renameIdx = 1;

		/// <summary>
		/// imageWatch and archiveWatch accumulate time only around their own stages for the debug
		/// summary. totalWatch starts at the image stage and feeds the remaining-time estimate.
		/// </summary>
		private Stopwatch totalWatch = new Stopwatch();
		private Stopwatch imageWatch = new Stopwatch();
		private Stopwatch archiveWatch = new Stopwatch();
		private BackgroundWorker workerAll = new BackgroundWorker();

		/// <summary>
		/// Order matters: the config must be loaded before the rename rules and the UI can be built
		/// from it. The extension lists are parsed only once here, so edits to them take effect on
		/// restart.
		/// </summary>
		public MainWindow()
			{
			InitializeComponent();

			InitWorker();

			config = Config.Load(configFile);
			InitRenamers();
			SetConfigToUI(config);
			imageExts.AddRange(config.ImageExts.Split(';'));
			archiveExts.AddRange(config.ArchiveExts.Split(';'));
			}

		/// <summary>
		/// Builds one case-insensitive compiled regex per rule. With the default rules this gives
		/// three: "comic" to empty, runs of brackets to ".", and runs of dots to ".".
		/// </summary>
		private void InitRenamers()
			{
			renamers.Clear();
			foreach(string rs in config.RenameRules.Split(';'))
				{
				string[] r = rs.Split(',');
				renamers.Add(new RenameRule(new Regex(r[0], RegexOptions.IgnoreCase | RegexOptions.Compiled), r[1]));
				}
			}

		private void InitWorker()
			{
			workerAll.DoWork += new DoWorkEventHandler(workerAll_DoWork);
			workerAll.ProgressChanged += new ProgressChangedEventHandler(workerAll_ProgressChanged);
			workerAll.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerAll_RunWorkerCompleted);
			workerAll.WorkerReportsProgress = true;
			workerAll.WorkerSupportsCancellation = true;
			}

		/// <summary>
		/// Preset and Custom return the stored ScreenSpec object itself, not a copy. KeepOriginal
		/// returns a fresh spec with Width, Height and Bits all -1, which later stages treat as
		/// "use the image's own size".
		/// </summary>
		private static ScreenSpec GetScreenSpec(Config cfg)
			{
			ScreenSpec ss = new ScreenSpec();
			switch(cfg.ScreenType)
				{
				case ScreenType.Preset:
					ss = cfg.ScreenPresetList[cfg.SelectedScreenPreset];
					break;
				case ScreenType.Custom:
					ss = cfg.CustomSS;
					break;
				case ScreenType.KeepOriginal:
					ss.Width = ss.Height = ss.Bits = -1;
					break;
				}
			return ss;
			}

		/// <summary>
		/// Copies config values onto the controls. The preset combo is rebuilt from the list as
		/// "Name W*H,Nbit" with the comment as tooltip.
		/// </summary>
		private void SetConfigToUI(Config cfg)
			{
			this.tbSrc.Text = cfg.SrcFolder;
			this.tbDst.Text = cfg.DstFolder;
			switch(cfg.ScreenType)
				{
				case ScreenType.Preset:
					this.rbPresetScreen.IsChecked = true;
					break;
				case ScreenType.Custom:
					this.rbCustom.IsChecked = true;
					break;
				case ScreenType.KeepOriginal:
					this.rbKeepOriginal.IsChecked = true;
					break;
				}
			this.cbScreenPresets.Items.Clear();
			foreach(ScreenSpec ss in cfg.ScreenPresetList)
				{
				ComboBoxItem cbi = new ComboBoxItem();
				StringBuilder sb = new StringBuilder();

				sb.Append(ss.Name).Append(" ");
				sb.Append(ss.Width).Append("*").Append(ss.Height).Append(",").Append(ss.Bits).Append("bit");
				cbi.Content = sb.ToString();
				cbi.ToolTip = ss.Comment;
				this.cbScreenPresets.Items.Add(cbi);
				}
			this.cbScreenPresets.SelectedIndex = cfg.SelectedScreenPreset;

			this.tbWidth.Text = cfg.CustomSS.Width.ToString();
			this.tbHeight.Text = cfg.CustomSS.Height.ToString();
			this.tbBits.Text = cfg.CustomSS.Bits.ToString();

			this.cbAutoSplit.IsChecked = cfg.IsAutoSplit;
			this.cbPageOrder.SelectedIndex = (int)cfg.PageOrder;
			this.cbAutoTrim.IsChecked = cfg.IsAutoTrim;
			this.cbDeskew.IsChecked = cfg.IsDeskew;
			this.cbZoomMode.SelectedIndex = (int)cfg.ZoomMode;
			this.cbRotate180.IsChecked = cfg.IsRotate180;
			this.cbAutoLevels.IsChecked = cfg.IsAutoLevels;
			this.cbSharpen.IsChecked = cfg.IsSharpen;
			this.cbSharpenLevel.SelectedIndex = (int)cfg.SharpenLevel;
			this.cbDespeckle.IsChecked = cfg.IsDespeckle;

			this.cbRename.IsChecked = cfg.IsRename;
			this.cbOverwrite.IsChecked = cfg.IsOverwrite;

			this.cbLoadArchive.IsChecked = cfg.IsLoadArchive;
			this.cbLoadPdf.IsChecked = cfg.IsLoadPdf;
			this.cbPdfEngine.SelectedIndex = (int)cfg.PdfEngine;
			this.cbSaveArchive.IsChecked = cfg.IsSaveArchive;
			this.cbArchiveFormat.SelectedIndex = (int)cfg.ArchiveFormat;
			this.cbRemoveTmp.IsChecked = cfg.IsRemoveTemp;

			this.tbtnShowConfig.IsChecked = cfg.IsShowConfig;
			}

		/// <summary>
		/// Reads every control back into cfg and saves it to config.xml. It then derives the
		/// working paths. Convert.ToInt32 throws on non-numeric custom size text, which stops the
		/// run before anything is saved.
		/// </summary>
		private void LoadConfigFromUI(Config cfg)
			{
			cfg.SrcFolder = this.tbSrc.Text;
			cfg.DstFolder = this.tbDst.Text;
			if(this.rbPresetScreen.IsChecked.Value)
				{
				cfg.ScreenType = ScreenType.Preset;
				cfg.SelectedScreenPreset = this.cbScreenPresets.SelectedIndex;
				}
			else if(this.rbCustom.IsChecked.Value)
				{
				cfg.ScreenType = ScreenType.Custom;
				cfg.CustomSS = new ScreenSpec(
					Convert.ToInt32(this.tbWidth.Text),
					Convert.ToInt32(this.tbHeight.Text),
					Convert.ToInt32(this.tbBits.Text)
					);
				}
			else if(this.rbKeepOriginal.IsChecked.Value)
				{
				cfg.ScreenType = ScreenType.KeepOriginal;
				}

			cfg.IsAutoSplit = this.cbAutoSplit.IsChecked.Value;
			cfg.PageOrder = (PageOrder)this.cbPageOrder.SelectedIndex;
			cfg.IsAutoTrim = this.cbAutoTrim.IsChecked.Value;
			cfg.IsDeskew = this.cbDeskew.IsChecked.Value;
			cfg.IsAutoLevels = this.cbAutoLevels.IsChecked.Value;
			cfg.IsSharpen = this.cbSharpen.IsChecked.Value;
			cfg.SharpenLevel = (SharpenLevel)this.cbSharpenLevel.SelectedIndex;
			cfg.IsDespeckle = this.cbDespeckle.IsChecked.Value;
			cfg.ZoomMode = (ZoomMode)this.cbZoomMode.SelectedIndex;
			cfg.IsRotate180 = this.cbRotate180.IsChecked.Value;

			cfg.IsRename = this.cbRename.IsChecked.Value;
			cfg.IsOverwrite = this.cbOverwrite.IsChecked.Value;

			cfg.IsLoadArchive = this.cbLoadArchive.IsChecked.Value;
			cfg.IsLoadPdf = this.cbLoadPdf.IsChecked.Value;
			cfg.PdfEngine = (PdfEngine)this.cbPdfEngine.SelectedIndex;
			cfg.IsSaveArchive = this.cbSaveArchive.IsChecked.Value;
			cfg.ArchiveFormat = (ArchiveFormat)this.cbArchiveFormat.SelectedIndex;
			cfg.IsRemoveTemp = this.cbRemoveTmp.IsChecked.Value;

			cfg.IsShowConfig = this.tbtnShowConfig.IsChecked.Value;

			cfg.Save(configFile);

			// Example: SrcFolder C:\test\src and DstFolder C:\test\dst give srcPath C:\test\src\,
			// dstPath C:\test\dst\src\ and archiveTmpPath C:\test\dst\src\_unpack\. The source
			// folder's own name is thus nested under the destination.
			srcPath = FixDirString(config.SrcFolder);
			// The trailing separator added by FixDirString is removed first, so GetFileName
			// returns the last folder name rather than an empty string.
			string dir = Path.GetFileName(srcPath.Remove(srcPath.Length - 1));
			dstPath = FixDirString(FixDirString(config.DstFolder) + dir);
			archiveTmpPath = Path.Combine(dstPath, FixDirString(config.ArchiveTempFolder));
			}

		/// <summary>
		/// Runs after RunAll returns, including after a cancel. It restores normal priority,
		/// re-enables the UI and builds the summary. Images neither converted, failed nor skipped
		/// are reported as remaining.
		/// </summary>
		private void workerAll_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
			{
			Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
			totalWatch.Stop();

			gdRoot.IsEnabled = true;
			btnCancel.IsEnabled = false;

			pbMain.Value = progress = 0;
			tbTime.Text = "";

			StringBuilder sb = new StringBuilder();
			sb.Append("成功 ").Append(successCnt).Append(" 图片");
			if(failCnt > 0)
				sb.Append(" / 失败 ").Append(failCnt).Append(" 图片");
			if(skipCnt > 0)
				sb.Append(" / 跳过 ").Append(skipCnt).Append(" 图片");
			int n = imageFiles.Count - successCnt - failCnt - skipCnt;
			if(n > 0)
				sb.Append(" / 剩余 ").Append(n).Append(" 图片未处理");
			if(config.IsShowDebugInfo)
				{
				sb.Append(" / image ").Append(imageWatch.ElapsedMilliseconds).Append("ms");
				sb.Append(" / archive ").Append(archiveWatch.ElapsedMilliseconds).Append("ms");
				}
			tInfo.Text = sb.ToString();
			}

		/// <summary>
		/// Remaining time is the elapsed time scaled by remaining/converted. Example: 60000 ms
		/// elapsed, 100 total, 20 converted, 10 skipped gives 60000*70/20 = 210000 ms, shown as
		/// 00:03:30. It is shown only once something has been converted, which avoids dividing by
		/// zero.
		/// </summary>
		void workerAll_ProgressChanged(object sender, ProgressChangedEventArgs e)
			{
			pbMain.Value = e.ProgressPercentage;
			tInfo.Text = e.UserState as string;
			if(successCnt > 0)
				{
				long ms = totalWatch.ElapsedMilliseconds;
				ms = ms * (totalCnt - successCnt - failCnt - skipCnt) / successCnt;
				TimeSpan ts = new TimeSpan(ms * TimeSpan.TicksPerMillisecond);
				tbTime.Text = ts.ToString(@"hh\:mm\:ss");
				}
			}

		/// <summary>
		/// Runs on the worker thread. The stopwatches are reset here so the totals cover only this
		/// run.
		/// </summary>
		private void workerAll_DoWork(object sender, DoWorkEventArgs e)
			{
			totalWatch.Reset();
			imageWatch.Reset();
			archiveWatch.Reset();
			RunAll();
			}

		/// <summary>
		/// Pipeline: scan images, unpack archives, unpack PDFs (including PDFs that came out of
		/// archives), scan the unpacked images, then convert each image in sorted order. The last
		/// destination folder is archived after the loop. A cancellation returns early, which also
		/// skips that final archive and the temp folder removal.
		/// </summary>
		private void RunAll()
			{
			// Idle priority keeps the long conversion from competing with other programs.
			// RunWorkerCompleted sets it back to Normal.
			Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Idle;

			Config cfg = config;
			workingDstDir = string.Empty;
			imageFiles.Clear();
			dstFiles.Clear();
			successCnt = failCnt = skipCnt = 0;

			// 收图
			workerAll.ReportProgress(0, "扫描图片");
			FindImages(srcPath);

			// 收压缩包
			if(cfg.IsLoadArchive)
				{
				workerAll.ReportProgress(0, "扫描压缩包");
				List<string> archiveFiles = FindArchives(srcPath);
				int cnt = archiveFiles.Count;
				for(int i = 0; i < cnt; i++)
					{
					if(workerAll.CancellationPending)
						return;
					string fn = archiveFiles[i];
					StringBuilder sb = new StringBuilder();
					sb.Append("解压缩包[").Append(i + 1).Append("/").Append(cnt).Append("] ");
					sb.Append(fn);
					workerAll.ReportProgress(0, sb.ToString());
					// Mirrors the archive's relative location under the temp folder and adds a
					// folder named after the archive. Example: C:\test\src\a\b.cbz unpacks into
					// C:\test\dst\src\_unpack\a\b.
					string unpackedPath = fn.Replace(srcPath, archiveTmpPath);
					unpackedPath = Path.Combine(Path.GetDirectoryName(unpackedPath), Path.GetFileNameWithoutExtension(fn));
					try
						{
						UnpackArchive(fn, unpackedPath, cfg);
						}
					catch(Exception exc)
						{
						if(cfg.IsShowMessageBox)
							MessageBox.Show("压缩包错误\n" + fn + "\n\n" + exc.Message);
						}
					}
				}

			// 收PDF
			if(cfg.IsLoadPdf)
				{
				workerAll.ReportProgress(0, "扫描PDF");
				List<string> pdfFiles = FindPdf(srcPath);
				// Scans the temp folder as well, so PDFs found inside archives are converted too.
				pdfFiles.AddRange(FindPdf(archiveTmpPath));
				int cnt = pdfFiles.Count;
				for(int i = 0; i < cnt; i++)
					{
					if(workerAll.CancellationPending)
						return;
					string fn = pdfFiles[i];
					StringBuilder sb = new StringBuilder();
					sb.Append("转换PDF为图片[").Append(i + 1).Append("/").Append(cnt).Append("] ");
					sb.Append(fn);
					workerAll.ReportProgress(0, sb.ToString());
					string unpackedPath = fn.Replace(srcPath, archiveTmpPath);
					unpackedPath = Path.Combine(Path.GetDirectoryName(unpackedPath), Path.GetFileNameWithoutExtension(fn));
					try
						{
						UnpackPdf(fn, unpackedPath, cfg);
						}
					catch(Exception exc)
						{
						if(cfg.IsShowMessageBox)
							MessageBox.Show("读取PDF错误\n" + fn + "\n\n" + exc.Message);
						}
					}
				}

			// 收解包图片
			if(cfg.IsLoadArchive || cfg.IsLoadPdf)
				{
				// Appended to the images already found in the source folder. FindImages re-sorts
				// the whole list, so source and unpacked images end up interleaved by path.
				workerAll.ReportProgress(0, "扫描解包图片");
				FindImages(archiveTmpPath);
				}

			// 处理图片
			totalWatch.Start();
			int cnt1 = imageFiles.Count;
			totalCnt = cnt1;
			for(int i = 0; i < cnt1; i++)
				{
				if(workerAll.CancellationPending)
					return;

				string src = imageFiles[i];
				string dst = CreateDstName(cfg, src);
				// Integer percent before the current image. For 3 images this reports 0, 33 and
				// 66; the bar is reset when the run ends.
				progress = i * 100 / cnt1;
				StringBuilder sb = new StringBuilder();
				sb.Append("图片[").Append(i + 1).Append("/").Append(cnt1).Append("] ");
				sb.Append(src);
				workerAll.ReportProgress(progress, sb.ToString());
				try
					{
					RunOne(src, dst, cfg, dstFiles);
					}
				catch(Exception exc)
					{
					// A failure counts the whole source image once, even if it was a spread meant
					// to produce two pages.
					failCnt++;
					if(cfg.IsShowMessageBox)
						MessageBox.Show("转换图片错误\n" + src + "\n\n" + exc.Message);
					}
				}

			// 存查尾巴
			if(cfg.IsSaveArchive)
				if(dstFiles.Count > 0)
					SaveArchive(workingDstDir, dstFiles, cfg);

			// 清除临时Archive文件夹
			if(cfg.IsRemoveTemp)
				if(Directory.Exists(archiveTmpPath))
					Directory.Delete(archiveTmpPath, true);
			}

		/// <summary>
		/// Returns PDFs from the whole tree, sorted. A missing folder yields an empty list.
		/// </summary>
		private List<string> FindPdf(string src)
			{
			List<string> fns = new List<string>();
			if(Directory.Exists(src))
				{
				fns.AddRange(Directory.GetFiles(src, "*.pdf", SearchOption.AllDirectories));
				}
			fns.Sort();
			return fns;
			}

		private List<string> FindArchives(string src)
			{
			List<string> fns = new List<string>();
			if(Directory.Exists(src))
				{
				foreach(var ext in archiveExts)
					{
					fns.AddRange(Directory.GetFiles(src, "*." + ext, SearchOption.AllDirectories));
					}
				}
			fns.Sort();
			return fns;
			}

		/// <summary>
		/// Appends to imageFiles rather than replacing it, so callers must clear the list before a
		/// new run.
		/// </summary>
		private void FindImages(string src)
			{
			if(Directory.Exists(src))
				{
				foreach(string ext in imageExts)
					{
					imageFiles.AddRange(Directory.GetFiles(src, "*." + ext, SearchOption.AllDirectories));
					}
				}
			imageFiles.Sort();
			}

		/// <summary>
		/// Maps a source or temp path to the destination folder and picks the output base name
		/// without extension. Changing to a new destination folder first archives the previous
		/// folder's outputs. Because of this, images must arrive grouped by folder, which the
		/// sorted list provides.
		/// </summary>
		private string CreateDstName(Config cfg, string src)
			{
			string dst = "";
			// Source paths are checked first. Temp paths map to the same destination tree, e.g.
			// C:\test\dst\src\_unpack\a\b\p1.jpg becomes C:\test\dst\src\a\b\p1.jpg.
			if(src.Contains(srcPath))
				{
				dst = src.Replace(srcPath, dstPath);
				}
			else if(src.Contains(archiveTmpPath))
				{
				dst = src.Replace(archiveTmpPath, dstPath);
				}
			string fn = Path.GetDirectoryName(dst);
			// Example: after ...\a\x.jpg comes ...\b\y.jpg. Folder a is archived, renameIdx goes
			// back to 1 and folder b is created if needed.
			if(fn != workingDstDir)
				{
				if(cfg.IsSaveArchive)
					if(workingDstDir != "") //首次时调用会发生异常
						{
						SaveArchive(workingDstDir, dstFiles, cfg);
						// Runs a full collection, waits for pending finalizers, then collects
						// again so objects finalized in between are reclaimed as well.
						GC.Collect();
						GC.WaitForPendingFinalizers();
						GC.Collect();
						}

				workingDstDir = fn;
				renameIdx = 1;
				if(!Directory.Exists(fn))
					Directory.CreateDirectory(fn);
				}
			else
				{
				renameIdx++;
				}
			string fn2;
			if(cfg.IsRename)
				fn2 = renameIdx.ToString("D4");
			else
				fn2 = Path.GetFileNameWithoutExtension(dst);
			// With renaming, outputs are 0001, 0002, and so on within each folder. Otherwise the
			// source file name is kept.
			dst = Path.Combine(fn, fn2);
			return dst;
			}

		// 解压缩，可能是压缩包
		private void UnpackArchive(string archivePath, string unpackedPath, Config cfg)
			{
			// ExtractFullPath keeps the entry's folder structure under unpackedPath. Overwrite
			// follows the user setting.
			ExtractionOptions eo = new ExtractionOptions();
			eo.ExtractFullPath = true;
			eo.Overwrite = cfg.IsOverwrite;
			if(!Directory.Exists(unpackedPath))
				Directory.CreateDirectory(unpackedPath);

			archiveWatch.Start();
			using(FileStream fs = File.OpenRead(archivePath))
				{
				IReader reader = ReaderFactory.Open(fs, new SharpCompress.Readers.ReaderOptions { LeaveStreamOpen = true });
				while(reader.MoveToNextEntry())
					{
					if(!reader.Entry.IsDirectory)
						{
						// 保留路径，文件存于unpackedPath下
						string name = reader.Entry.Key;
						// Flattening turns "a/b/c.jpg" into "a.b.c.jpg", so all entries land
						// directly in unpackedPath.
						if(cfg.IsFlattenArchive)
							name = name.Replace('/', '.');
						string fn = Path.Combine(unpackedPath, name);
						// Both the original key and the flattened name must resolve inside
						// unpackedPath. Entries such as "../x.jpg" that point elsewhere are
						// skipped without being written.
						if(!IsInsideDirectory(unpackedPath, Path.Combine(unpackedPath, reader.Entry.Key))
							|| !IsInsideDirectory(unpackedPath, fn))
							{
							Debug.Print(reader.Entry.Key + "\n" + "路径超出解压目录，已跳过");
							continue;
							}
						// Existing files are left alone unless overwriting, and they are then also
						// not scanned for nested archives.
						if(cfg.IsOverwrite || !File.Exists(fn))
							{
							try
								{
								// 扁平化时按改后的文件名写出
								if(cfg.IsFlattenArchive)
									reader.WriteEntryToFile(fn, eo);
								else
									reader.WriteEntryToDirectory(unpackedPath, eo);
								}
							catch(IOException exc)
								{
								Debug.Print(fn + "\n" + exc.Message);
								if(cfg.IsShowMessageBox)
									MessageBox.Show("解压文件错误\n" + fn + "\n\n" + exc.Message);
								}
							// The watch is stopped around the recursive call because that call
							// starts and stops the same watch itself.
							archiveWatch.Stop();

							// Nested archives unpack into a sibling folder named after them, e.g.
							// inner.zip goes into a folder called inner beside it.
							if(IsArchive(fn))
								{
								UnpackArchive(fn, Path.Combine(Path.GetDirectoryName(fn), Path.GetFileNameWithoutExtension(fn)), cfg);
								}

							archiveWatch.Start();
							}
						}
					}
				}

			archiveWatch.Stop();
			}

		// 判断路径是否位于目录之内
		private static bool IsInsideDirectory(string dir, string path)
			{
			string fullDir = Path.GetFullPath(dir);
			if(!fullDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				fullDir += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
			}

		/// <summary>
		/// Engine Image extracts the embedded pictures via iText. Engine General renders pages with
		/// the external command in PdfRenderCmd.
		/// </summary>
		private void UnpackPdf(string pdfPath, string unpackedPath, Config cfg)
			{
			if(!Directory.Exists(unpackedPath))
				Directory.CreateDirectory(unpackedPath);
			archiveWatch.Start();

			switch(cfg.PdfEngine)
				{
				case PdfEngine.Image:
					UnpackPdfiText(pdfPath, unpackedPath, cfg);
					break;
				case PdfEngine.General:
					UnpackPdfRasterize(pdfPath, unpackedPath, cfg);
					break;
				}

			archiveWatch.Stop();
			}

		private void UnpackPdfiText(string pdfPath, string unpackedPath, Config cfg)
			{
			PdfReader pdfr = new PdfReader(pdfPath);
			PdfReaderContentParser prcp = new PdfReaderContentParser(pdfr);
			// The worker is passed in so the listener can report progress and notice cancellation.
			MyImageRenderListener mir = new MyImageRenderListener(pdfPath, unpackedPath, cfg, workerAll);
			// iText numbers pages from 1, so the loop is inclusive of NumberOfPages.
			for(int i = 1; i <= pdfr.NumberOfPages; i++)
				prcp.ProcessContent(i, mir);
			pdfr.Close();
			}

		private void UnpackPdfRasterize(string pdfPath, string unpackedPath, Config cfg)
			{
			// Paths are inserted verbatim into the command line. The default template wraps both
			// in quotes so spaces survive. The call blocks until the process exits.
			string arg = "/c " + cfg.PdfRenderCmd;
			arg = arg.Replace("{input}", pdfPath);
			arg = arg.Replace("{output}", unpackedPath);
			ProcessStartInfo psi = new ProcessStartInfo("cmd", arg);
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			Process p = new Process();
			p.StartInfo = psi;
			p.Start();
			p.WaitForExit();
			}

		/// <summary>
		/// Matches the lowercased extension without its dot against the configured list, e.g.
		/// "Book.CBZ" gives "cbz".
		/// </summary>
		private bool IsArchive(string fn)
			{
			string ext = Path.GetExtension(fn).TrimStart('.').ToLower();
			if(archiveExts.Contains(ext))
				return true;
			return false;
			}

		/// <summary>
		/// Packs the given outputs and then clears dstFiles, so callers can reuse the list for the
		/// next folder.
		/// </summary>
		private void SaveArchive(string dstDir, List<string> dstFiles, Config cfg)
			{
			switch(cfg.ArchiveFormat)
				{
				case ArchiveFormat.Zip:
					SaveZip(dstDir, dstFiles, cfg);
					break;
				case ArchiveFormat.Pdf:
					SavePdf(dstDir, dstFiles, cfg);
					break;
				}
			}

		private void SaveZip(string dstDir, List<string> dstFiles, Config cfg)
			{
			// The archive sits beside the folder, e.g. C:\test\dst\src\a gives
			// C:\test\dst\src\a.zip. With renaming, only the file name goes through
			// CreateKindleName.
			string arFn = dstDir + ".zip";
			string arFn2 = cfg.IsRename
				? Path.Combine(Path.GetDirectoryName(arFn), CreateKindleName(Path.GetFileName(arFn)))
				: arFn;

			archiveWatch.Start();
			// An existing archive is kept unless overwriting. Either way the loose outputs are
			// still removed and the list cleared below.
			if(cfg.IsOverwrite || !File.Exists(arFn2))
				{
				workerAll.ReportProgress(this.progress, "存压缩包 " + arFn2);

				using(FileStream fsOut = File.Create(arFn2))
					{
					ZipOutputStream zipOutStream = new ZipOutputStream(fsOut);
					// A 64 KiB copy buffer reused for every entry. Entries are stored flat by file
					// name only.
					byte[] arByte = new byte[0x10000];
					foreach(string fn in dstFiles)
						{
						var fi = new FileInfo(fn);
						string shortFn = System.IO.Path.GetFileName(fn);
						ZipEntry zipEntry = new ZipEntry(shortFn);
						zipEntry.Size = fi.Length;
						zipOutStream.PutNextEntry(zipEntry);
						using(FileStream fs = File.OpenRead(fn))
							StreamUtils.Copy(fs, zipOutStream, arByte);
						zipOutStream.CloseEntry();
						}
					// With IsStreamOwner set, closing the zip stream also closes the underlying
					// file stream.
					zipOutStream.IsStreamOwner = true;
					zipOutStream.Close();
					}
				}
			archiveWatch.Stop();

			// The loose output files are deleted once packed, and the folder too if nothing is
			// left in it.
			if(cfg.IsRemoveTemp)
				RemoveDst(dstDir, dstFiles);
			dstFiles.Clear();
			}

		private void SavePdf(string dstDir, List<string> dstFiles, Config cfg)
			{
			// Each image gets its own page sized to the screen, or to the image when keeping
			// original size.
			string archiveFn = dstDir + ".pdf";
			string archiveFn2 = cfg.IsRename
				? Path.Combine(Path.GetDirectoryName(archiveFn), CreateKindleName(Path.GetFileName(archiveFn)))
				: archiveFn;

			archiveWatch.Start();
			if(cfg.IsOverwrite || !File.Exists(archiveFn2))
				{
				workerAll.ReportProgress(progress, "存PDF " + archiveFn2);
				// Under KeepOriginal this spec is -1 by -1, which is used for the initial document
				// size before the first SetPageSize.
				var ss = GetScreenSpec(cfg);
				iTextSharp.text.Document doc = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(ss.Width, ss.Height));
				using(FileStream fs = new FileStream(archiveFn2, FileMode.Create))
					{
					PdfWriter.GetInstance(doc, fs);
					doc.Open();
					foreach(var fn in dstFiles)
						{
						iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(fn);
						// 保持原尺寸时页面与图同大
						int w = ss.Width == -1 ? (int)img.Width : ss.Width;
						int h = ss.Height == -1 ? (int)img.Height : ss.Height;
						doc.SetPageSize(new iTextSharp.text.Rectangle(w, h));
						doc.NewPage();
						// Centers the image. Example: a 600 wide page with a 500 wide image gives
						// x = 50.
						int x = (w - (int)img.Width) / 2;
						int y = (h - (int)img.Height) / 2;
						img.SetAbsolutePosition(x, y);
						doc.Add(img);
						doc.NewPage();
						}
					doc.Close();
					}
				}
			archiveWatch.Stop();

			if(cfg.IsRemoveTemp)
				RemoveDst(dstDir, dstFiles);
			dstFiles.Clear();
			}

		/// <summary>
		/// Deletes only the listed files. The folder is removed only when no file at all remains
		/// anywhere beneath it.
		/// </summary>
		private static void RemoveDst(string dstDir, List<string> dstFiles)
			{
			foreach(string fn in dstFiles)
				if(File.Exists(fn))
					File.Delete(fn);
			if(Directory.Exists(dstDir))
				if(Directory.GetFiles(dstDir, "*.*", SearchOption.AllDirectories).Length == 0)
					Directory.Delete(dstDir, true);
			}

		/// <summary>
		/// Applies every rule in order, then strips one leading copy of the last rule's
		/// replacement. Example with the default rules: "[abc]comic.zip" becomes "[abc].zip", then
		/// ".abc..zip", then ".abc.zip", and finally "abc.zip".
		/// </summary>
		private string CreateKindleName(string fn)
			{
			foreach(RenameRule r in renamers)
				{
				fn = r.ReplaceRegex.Replace(fn, r.Replacement);
				}
			string last = renamers[renamers.Count - 1].Replacement;
			if(fn.StartsWith(last))
				fn = fn.Substring(last.Length);
			return fn;
			}

		/// <summary>
		/// Converts one source image into one output, or two for a split spread, and adds the
		/// written paths to dstFiles. successCnt counts the source once either way.
		/// </summary>
		private void RunOne(string src, string dst, Config cfg, List<string> dstFiles)
			{
			// Runs a collection before loading each image.
			GC.Collect();

			// Example: dst ...\0001 with ".png" gives 0001.png for a single page, and 0001_1.png
			// and 0001_2.png for a split spread.
			string[] p = cfg.DualPageSuffix.Split(';');
			string ext = GetOutputExt(cfg);
			string dstFullName = dst + ext;
			string dstFullName0 = dst + p[0] + ext;
			string dstFullName1 = dst + p[1] + ext;

			// 如果输出文件存在，并且不覆盖现有文件，则跳过
			if(!cfg.IsOverwrite)
				{
				// An existing single output or an existing pair is reused. It is still listed so
				// that it gets packed into the folder's archive.
				if(File.Exists(dstFullName))
					{
					dstFiles.Add(dstFullName);
					skipCnt++;
					return;
					}
				else if(File.Exists(dstFullName0) && File.Exists(dstFullName1))
					{
					dstFiles.Add(dstFullName0);
					dstFiles.Add(dstFullName1);
					skipCnt++;
					return;
					}
				}

			imageWatch.Start();
			// 处理图片
			var mimg = new MagickNETLib();
			// MagickNETLib and MagickNET are not shown here. Only how their results are used below
			// is described.
			mimg.Open(src);

			bool isSplit = false;
			if(cfg.IsAutoSplit)
				{
				// For vertical page orders the image is turned 90 degrees first, so the same
				// width-based split applies.
				switch(cfg.PageOrder)
					{
					case PageOrder.T2B:
					case PageOrder.B2T:
						mimg.image.Rotate(90.0);
						break;
					case PageOrder.R2L:
						break;
					case PageOrder.L2R:
						break;
					}
				// Example: 1600x1000 gives 1.6, above 1.1, so the image is split. 800x1200 gives
				// about 0.67 and stays whole.
				double ratio = (double)mimg.Width / mimg.Height;
				if(ratio > cfg.DualPageAspectRatio)
					{
					// B2T and L2R take the left half first. R2L and T2B take the right half first.
					bool isLeftFirst = cfg.PageOrder == PageOrder.L2R || cfg.PageOrder == PageOrder.B2T;
					// 横图
					int w1 = (int)((double)mimg.Width / 2 + 0.5);
					// w1 rounds up, so an odd width of 1601 gives w1 = 801 and w2 = 800.
					int w2 = mimg.Width - w1;

					// The first half (suffix 0) uses x offset w2 when right-first and 0 when
					// left-first. The second crop uses the other offset.
					var mimg1 = mimg.Crop(w1, mimg.Height, isLeftFirst ? 0 : w2, 0);
					ProcessSubImage(mimg1, cfg, dstFullName0, dstFiles);
					var mimg2 = mimg.Crop(w1, mimg.Height, isLeftFirst ? w2 : 0, 0);
					ProcessSubImage(mimg2, cfg, dstFullName1, dstFiles);
					isSplit = true;
					}
				}
			if(!isSplit)
				ProcessSubImage(mimg, cfg, dstFullName, dstFiles);

			imageWatch.Stop();
			successCnt++;
			}

		/// <summary>
		/// PDF packing forces ".gif" intermediate files whatever OutputExt says. SavePdf then reads
		/// these back.
		/// </summary>
		private static string GetOutputExt(Config cfg)
			{
			string ext = cfg.OutputExt;
			if(cfg.IsSaveArchive && cfg.ArchiveFormat == ArchiveFormat.Pdf)
				ext = ".gif";
			return ext;
			}

		/// <summary>
		/// Order: color, levels and deskew first, then trim, orientation match, optional 180 degree
		/// turn, resize, final enhancement and save. Trimming before the aspect check lets the
		/// trimmed shape decide the rotation.
		/// </summary>
		private static void ProcessSubImage(MagickNETLib img, Config cfg, string dst, List<string> dstFiles)
			{
			EnhanceInput(img, cfg);
			if(cfg.IsAutoTrim)
				img.Trim(cfg.TrimParams);

			// For KeepOriginal the fresh -1 spec takes the trimmed image's size. Bits stay -1, so
			// no resize happens below.
			ScreenSpec ss = GetScreenSpec(cfg);
			if(ss.Width == -1)
				{
				ss.Width = img.Width;
				ss.Height = img.Height;
				}

			double ratio = (double)img.Width / img.Height;
			bool isLSrc = ratio < 1;
			double ratio2 = (double)ss.Width / ss.Height;
			bool isLDst = ratio2 < 1;
			// Rotates when one of image and screen is narrower than tall and the other is not.
			// Example: a 1200x800 image for a 600x800 screen is turned by 90.
			if(isLSrc != isLDst)
				{
				img.image.Rotate(isLSrc ? -90 : 90);
				ratio = 1 / ratio;
				}

			if(cfg.IsRotate180)
				img.image.Rotate(180);

			if(ss.Bits > 0)
				{
				// Builds an ImageMagick geometry such as "600x800". "!" stretches to exactly that
				// size, "^" fills so both sides reach at least that size, and plain fits inside
				// it.
				string gm = ss.Width.ToString() + "x" + ss.Height.ToString();
				switch(cfg.ZoomMode)
					{
					case ZoomMode.Stretch:
						gm += "!";
						break;
					case ZoomMode.Fill:
						gm += "^";
						break;
					case ZoomMode.Fit:
					default:
						break;
					}
				MagickNET.Geometry geo = new MagickNET.Geometry(gm);
				img.Resize(geo, cfg.ResizeGamma);
				}
			EnhanceOutput(img, cfg);

			img.Save(dst);

			dstFiles.Add(dst);
			}

		/// <summary>
		/// Runs before trimming and resizing. Bits 1-8 convert to grayscale and above 8 to true
		/// color. Auto levels normalizes and then applies GammaParams.
		/// </summary>
		private static void EnhanceInput(MagickNETLib img, Config cfg)
			{
			ScreenSpec ss = GetScreenSpec(cfg);
			if(ss.Bits > 0)
				if(ss.Bits <= 8)
					img.image.Type(MagickNET.ImageType.Grayscale);
				else
					img.image.Type(MagickNET.ImageType.TrueColor);

			if(cfg.IsAutoLevels)
				{
				img.image.Normalize();
				img.Gamma(cfg.GammaParams);
				}
			if(cfg.IsDeskew)
				{
				//deskew会消耗很多内存
				img.image.Deskew(0.5);
				}
			}

		/// <summary>
		/// Runs after resizing: levels, despeckle, sharpen with the parameter set for the chosen
		/// level, and finally reduction to ss.Bits when it is between 1 and 7.
		/// </summary>
		private static void EnhanceOutput(MagickNETLib img, Config cfg)
			{
			ScreenSpec ss = GetScreenSpec(cfg);
			if(cfg.IsAutoLevels)
				img.Levels(cfg.LevelParams);
			if(cfg.IsDespeckle)
				img.image.Despeckle();
			if(cfg.IsSharpen)
				{
				switch(cfg.SharpenLevel)
					{
					case SharpenLevel.L1:
						img.Sharpen(cfg.SharpenParamsL1);
						break;
					case SharpenLevel.L2:
						img.Sharpen(cfg.SharpenParamsL2);
						break;
					case SharpenLevel.L3:
						img.Sharpen(cfg.SharpenParamsL3);
						break;
					}
				}
			if(ss.Bits < 8 && ss.Bits > 0)
				img.Quantize(ss.Bits, cfg.IsDither);
			}

		/// <summary>
		/// Saves the UI settings first, then writes six patterns at the exact screen size into
		/// DstFolder\TEST_WxH\. With packing enabled they go into an archive beside that folder.
		/// </summary>
		private void GenerateTestPatterns()
			{
			LoadConfigFromUI(config);
			Config cfg = config;
			var ss = GetScreenSpec(cfg);
			// KeepOriginal has no target size, so nothing is generated.
			if(ss.Width == -1)
				{
				this.tInfo.Text = "保持原尺寸时没有屏幕尺寸，不能生成点对点测试图";
				return;
				}
			string ext = GetOutputExt(cfg);
			string n = ss.Width.ToString() + "x" + ss.Height.ToString();
			string fdst = FixDirString(cfg.DstFolder) + "TEST_" + n + @"\";
			Directory.CreateDirectory(fdst);
			List<string> dstFiles = new List<string>();
			string fdstName = fdst + "test0" + ext;
			GenerateTestPattern(ss.Width, ss.Height, "gray50", "XY", fdstName);
			dstFiles.Add(fdstName);
			fdstName = fdst + "test1" + ext;
			GenerateTestPattern(ss.Width, ss.Height, "vertical2", "X", fdstName);
			dstFiles.Add(fdstName);
			fdstName = fdst + "test2" + ext;
			GenerateTestPattern(ss.Width, ss.Height, "horizontal2", "Y", fdstName);
			dstFiles.Add(fdstName);
			fdstName = fdst + "test3" + ext;
			GenerateTestPattern(ss.Width, ss.Height, "gray5", " ", fdstName);
			dstFiles.Add(fdstName);
			fdstName = fdst + "test4" + ext;
			GenerateTestPattern(ss.Width, ss.Height, "gray95", " ", fdstName);
			dstFiles.Add(fdstName);
			fdstName = fdst + "test5" + ext;
			GenerateTestPattern(ss.Width, ss.Height, "hs_cross", " ", fdstName);
			dstFiles.Add(fdstName);

			// Result text without packing. With packing, SaveZip or SavePdf may delete the loose
			// files, so the archive path is shown instead.
			string strResult = fdst + "test0" + ext + " - test5" + ext;
			if(cfg.IsSaveArchive)
				{
				string fdst2 = FixDirString(cfg.DstFolder) + "TEST_" + n;
				switch(cfg.ArchiveFormat)
					{
					case ArchiveFormat.Zip:
						SaveZip(fdst2, dstFiles, cfg);
						fdst2 += ".zip";
						break;
					case ArchiveFormat.Pdf:
						SavePdf(fdst2, dstFiles, cfg);
						fdst2 += ".pdf";
						break;
					}
				strResult = fdst2;
				}

			this.tInfo.Text = "点对点测试图已生成,保存为 " + strResult;
			}

		/// <summary>
		/// Starts from a white canvas ("xc:white"), extends it to the target size, tiles the named
		/// ImageMagick pattern over it and writes the label in the center.
		/// </summary>
		public void GenerateTestPattern(int width, int height, string pattern, string annotation, string fn)
			{
			MagickNETLib img = new MagickNETLib();
			img.Open("xc:white");
			img.image.Extent(new MagickNET.Geometry((uint)width, (uint)height, 0u, 0u, true, true));
			img.image.Texture(new MagickNET.Image("pattern:" + pattern));
			img.image.Annotate(annotation, MagickNET.GravityType.Center);
			img.Save(fn);
			}

		/// <summary>
		/// Trims spaces and guarantees a trailing separator. A trailing "/" is kept as is, and
		/// "C:\a" becomes "C:\a\".
		/// </summary>
		private static string FixDirString(string dir)
			{
			dir = dir.Trim();
			if(!dir.EndsWith(@"\") && !dir.EndsWith("/"))
				dir += @"\";

			return dir;
			}

		private void btnBrowseSrc_Click(object sender, RoutedEventArgs e)
			{
			var dlg = new System.Windows.Forms.FolderBrowserDialog();
			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				tbSrc.Text = dlg.SelectedPath;
			}

		private void btnBrowseDst_Click(object sender, RoutedEventArgs e)
			{
			var dlg = new System.Windows.Forms.FolderBrowserDialog();
			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				tbDst.Text = dlg.SelectedPath;
			}

		/// <summary>
		/// Validates paths and then starts the worker. Nested folders are rejected because outputs
		/// and the temp folder would otherwise be rescanned as input. Example: DstFolder
		/// C:\test\src\out gives dstPath C:\test\src\out\src\, which contains srcPath.
		/// </summary>
		private void btnRunAll_Click(object sender, RoutedEventArgs e)
			{
			LoadConfigFromUI(config);

			if(srcPath.Contains(dstPath) || dstPath.Contains(srcPath))
				{
				MessageBox.Show("输入、输出文件夹不可存在包含关系。请重设");
				return;
				}

			tInfo.Text = "开始工作";
			tbTime.Text = "估算中…";
			gdRoot.IsEnabled = false;
			btnCancel.IsEnabled = true;
			// Disabling gdRoot blocks setting changes while the worker reads config.
			// RunWorkerCompleted turns it back on.
			workerAll.RunWorkerAsync();
			}

		/// <summary>
		/// Only requests cancellation. The loops in RunAll and the PDF listener check the flag
		/// between items, so the current image or archive entry still finishes.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
			{
			workerAll.CancelAsync();
			}

		private void tbtnShowConfig_Checked(object sender, RoutedEventArgs e)
			{
			this.gdConfig.Visibility = Visibility.Visible;
			}

		private void tbtnShowConfig_Unchecked(object sender, RoutedEventArgs e)
			{
			this.gdConfig.Visibility = Visibility.Collapsed;
			}

		private void btnTestPattern_Click(object sender, RoutedEventArgs e)
			{
			GenerateTestPatterns();
			}

		}
	}
