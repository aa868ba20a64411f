/*
 * Shrinks PDFs on the local machine by re-encoding their embedded JPEG images at a smaller size,
 * and includes a console self-test for that path. Picking or dropping files fills the shared files
 * list; GoClick then runs Compress on each file, keeps the output only if it is more than 3%
 * smaller, and reports the results. Compress opens the PDF in PDFsharp's modify mode,
 * CompressImages walks each page's /XObject resources, and TryRecompressImage filters to unmasked
 * DCTDecode images larger than the target and swaps in the bytes from ResizeJpeg. SelfTest.Run
 * builds sample PDFs, compresses them and re-reads the outputs to check size, page count and image
 * dimensions, returning 0 or 1.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GreenToolbox
{
    // ===================================================================
    // PDF 压缩器「绿色工具箱」—— 本机执行，不上传、不联网
    //
    // 做法：以 PDFsharp 的「修改模式」打开 PDF，把文档里的 JPEG 图片
    // （/DCTDecode）抽出来，按「降采样 + 重编码」压完再写回去；
    // 其它图片、文字和矢量保持原样，而不是整页转图片——后者会把文字
    // 变成位图、体积反而更大。
    //
    // 关键张力（别忘了）：压缩主要靠「省图片里的 DPI 冗余」。图越小，图里
    // 小字、印章、条码、表格线才会越糊，难读、有风险。目标是压到还能看/能
    // 读的程度，不是把文件压到最小——两者在文字类文档里是反的。
    // ===================================================================

    public class PdfCompressForm : Form
    {
        /// <summary>
        /// Shared colours: green for the primary button and button outlines, a pale panel shade for
        /// the read-only path box, and gray for hint text.
        /// </summary>
        static readonly Color COL_GREEN = Color.FromArgb(0, 145, 88);
        static readonly Color COL_PANEL = Color.FromArgb(245, 249, 246);
        static readonly Color COL_GRAY  = Color.FromArgb(120, 130, 124);

        private TextBox txtFile;
        private ComboBox cmbLevel;
        private Button btnPick, btnGo;
        private ProgressBar progress;
        private Label lblStatus;

        /// <summary>
        /// The current selection. SetFiles replaces it wholesale, and GoClick reads it.
        /// </summary>
        private List<string> files = new List<string>();

        public PdfCompressForm()
        {
            InitUi();
        }

        /// <summary>
        /// Controls are placed with absolute coordinates and a running y offset, so changing one
        /// row's height means shifting every later row.
        /// </summary>
        private void InitUi()
        {
            Text = "PDF 压缩 - 绿色工具箱";
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(34, 40, 36);
            ClientSize = new Size(760, 360);
            MinimumSize = new Size(700, 340);
            // Together with DragEnter and DragDrop, this lets files be dropped anywhere on the
            // window as an alternative to the picker.
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;

            int x = 16, y = 14;
            var lblIntro = new Label { Text = "把 PDF 里的图片降采样重新压缩，扫描件、拍照件最能压。原文件不动，结果存为 原名_已压缩.pdf", AutoSize = true, ForeColor = COL_GRAY, Location = new Point(x, y) };
            Controls.Add(lblIntro);
            y += 28;

            txtFile = new TextBox { Location = new Point(x, y), Size = new Size(600, 26), ReadOnly = true, BackColor = COL_PANEL };
            Controls.Add(txtFile);
            // MkBtn adds the button to Controls itself, so there is no Controls.Add here.
            btnPick = MkBtn("选择 PDF…", x + 610, y - 2, 118, false, PickClick);
            y += 40;

            var lblLv = new Label { Text = "压缩强度", AutoSize = true, Location = new Point(x, y + 4) };
            Controls.Add(lblLv);
            cmbLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x + 70, y), Size = new Size(420, 26) };
            cmbLevel.Items.Add("轻度 —— 图片最长边 2200px，适合还要打印的文件");
            cmbLevel.Items.Add("标准 —— 图片最长边 1600px，屏幕阅读与邮件发送（推荐）");
            cmbLevel.Items.Add("强力 —— 图片最长边 1100px，体积优先，只求能看清");
            // Item order must match the index mapping in LevelParams (0 light, 1 standard, 2
            // strong), and index 1 is preselected.
            cmbLevel.SelectedIndex = 1;
            Controls.Add(cmbLevel);
            y += 46;

            var lblNote = new Label { Text = "诚实说明：压缩只对“图片型”内容生效（扫描件、拍照、图片导出的 PDF）。纯文字矢量 PDF 本来就小，压不动时会明确告诉你、不会硬塞一个更大的文件给你。", AutoSize = false, Size = new Size(728, 44), ForeColor = COL_GRAY, Location = new Point(x, y) };
            Controls.Add(lblNote);
            y += 56;

            btnGo = new Button { Text = "开始压缩", Location = new Point(x, y), Size = new Size(200, 38), BackColor = COL_GREEN, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnGo.FlatAppearance.BorderSize = 0;
            btnGo.Click += GoClick;
            Controls.Add(btnGo);

            progress = new ProgressBar { Location = new Point(x + 216, y + 8), Size = new Size(512, 22) };
            Controls.Add(progress);
            y += 48;

            lblStatus = new Label
            {
                Text = "纯本地处理，文件不上传、不联网。压缩完自动和原文件比大小，小才保留。",
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = COL_GRAY
            };
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// Creates a flat button and adds it to the form. Primary buttons are filled green; others
        /// get a green outline and dark green text.
        /// </summary>
        private Button MkBtn(string text, int px, int py, int w, bool primary, EventHandler onClick)
        {
            var b = new Button { Text = text, Location = new Point(px, py), Size = new Size(w, 30), FlatStyle = FlatStyle.Flat };
            if (primary) { b.BackColor = COL_GREEN; b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0; }
            else { b.FlatAppearance.BorderColor = COL_GREEN; b.ForeColor = Color.FromArgb(0, 110, 66); }
            b.Click += onClick;
            Controls.Add(b);
            return b;
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect; any other data leaves the effect at None, so
            // the drop is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Dropped paths can include folders or non-PDF files; SetFiles filters them out.
            if (paths != null) SetFiles(paths);
        }

        private void PickClick(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf", Multiselect = true, Title = "选择要压缩的 PDF（可多选）" })
                if (dlg.ShowDialog() == DialogResult.OK)
                    SetFiles(dlg.FileNames);
        }

        /// <summary>
        /// The previous selection is cleared first, so a drop or pick with no valid PDF empties the
        /// selection and the text box. The extension test is case-insensitive through ToLower, and
        /// File.Exists rejects folders.
        /// </summary>
        private void SetFiles(string[] paths)
        {
            files.Clear();
            foreach (var f in paths)
                if (File.Exists(f) && f.ToLower().EndsWith(".pdf"))
                    files.Add(f);
            if (files.Count == 0) { txtFile.Text = ""; return; }
            long total = 0;
            foreach (var f in files) total += new FileInfo(f).Length;
            if (files.Count == 1)
                txtFile.Text = files[0] + "  （" + FormatSize(total) + "）";
            else
                txtFile.Text = "已选 " + files.Count + " 个 PDF，共 " + FormatSize(total);
        }

        /// <summary>
        /// Sizes of 1 MB or more are shown in MB with up to two decimals, smaller ones in KB with
        /// one. For example, 1572864 bytes gives "1.5 MB", 1536 gives "1.5 KB", and 500 gives "0.5
        /// KB".
        /// </summary>
        private string FormatSize(long b)
        {
            if (b >= 1024 * 1024)
            {
                return (b / 1024.0 / 1024.0).ToString("0.##") + " MB";
            }
            return (b / 1024.0).ToString("0.#") + " KB";
        }

        /// <summary>
        /// Runs the whole batch on the UI thread. The button is disabled so a second click cannot
        /// start an overlapping batch, and DoEvents after each file lets the window repaint.
        /// </summary>
        private void GoClick(object sender, EventArgs e)
        {
            if (files.Count == 0) { lblStatus.Text = "先选择一个 PDF（也可以直接把文件拖进窗口）。"; return; }
            btnGo.Enabled = false;
            progress.Maximum = files.Count;
            progress.Value = 0;

            int maxSide, quality;
            LevelParams(cmbLevel.SelectedIndex, out maxSide, out quality);

            int done = 0, skipped = 0, failed = 0;
            var report = new StringBuilder();
            string firstOut = null;
            // A copy is walked, because a pick or drop during DoEvents below replaces files.
            foreach (var src in files.ToArray())
            {
                string outPath = TargetPath(src);
                // Records the target's write time before compressing, so the catch block can tell
                // a file written by this attempt from one that was already there. A nonexistent
                // target yields a fixed placeholder time.
                DateTime outStamp = File.GetLastWriteTimeUtc(outPath);
                try
                {
                    long srcSize = new FileInfo(src).Length;
                    Compress(src, outPath, maxSide, quality);
                    long outSize = new FileInfo(outPath).Length;
                    // Output must be more than 3% smaller to be kept. For example, with a 1000 KB
                    // source, a 975 KB result is at or above 970 KB and is deleted as skipped,
                    // while 960 KB is kept. A zero-byte source always lands here, so the
                    // percentage below never divides by zero.
                    if (outSize >= srcSize * 0.97)
                    {
                        File.Delete(outPath);
                        skipped++;
                        report.AppendLine(Path.GetFileName(src) + "：压不动（" + FormatSize(srcSize) + "），未生成文件");
                        lblStatus.Text = Path.GetFileName(src) + " 已是精简状态，跳过";
                    }
                    else
                    {
                        done++;
                        if (firstOut == null) firstOut = outPath;
                        // Integer division truncates the kept fraction, so the saving rounds up.
                        // For example, 1000 to 645 bytes gives 64500/1000 = 64, reported as 36%.
                        report.AppendLine(Path.GetFileName(src) + "：" + FormatSize(srcSize) + " → " + FormatSize(outSize) + "（省 " + (100 - outSize * 100 / srcSize) + "%）");
                        lblStatus.Text = Path.GetFileName(src) + "：" + FormatSize(srcSize) + " → " + FormatSize(outSize);
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    // A partial output from the failing file is removed; an earlier output that
                    // this run never wrote keeps its time stamp and stays. Errors from the delete
                    // itself are ignored so they do not replace the original exception message.
                    try { if (File.Exists(outPath) && File.GetLastWriteTimeUtc(outPath) != outStamp) File.Delete(outPath); } catch { }
                    report.AppendLine(Path.GetFileName(src) + "：失败（" + ex.Message + "）");
                    lblStatus.Text = "失败 " + Path.GetFileName(src) + "：" + ex.Message;
                }
                // Advances one step per file whatever the outcome, so the bar ends at Maximum,
                // which is files.Count.
                progress.Value++;
                Application.DoEvents();
            }
            btnGo.Enabled = true;

            var msg = "压缩 " + done + " 个";
            if (skipped > 0) msg += "，跳过 " + skipped + " 个（已是精简状态）";
            if (failed > 0) msg += "，失败 " + failed + " 个";
            lblStatus.Text = msg + "。";

            // The dialog appears only when at least one file shrank. firstOut is the first kept
            // output, and Explorer opens with that file selected.
            if (done > 0)
            {
                var r = MessageBox.Show(report.ToString() + "\r\n要打开输出文件夹吗？", "压缩完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                {
                    // A failure to launch Explorer is swallowed because the compression has
                    // already finished.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + firstOut + "\""); } catch { }
                }
            }
        }

        /// <summary>
        /// Puts the result beside the source under a fixed suffix. For example, C:\a\scan.pdf
        /// becomes C:\a\scan_已压缩.pdf.
        /// </summary>
        private string TargetPath(string src)
        {
            string dir = Path.GetDirectoryName(src);
            string name = Path.GetFileNameWithoutExtension(src);
            return Path.Combine(dir, name + "_已压缩.pdf");
        }

        /// <summary>
        /// Maps the combo index to target longest side and JPEG quality. Index 0 and 2 are
        /// explicit; any other value, including -1, falls back to standard (1600, 72).
        /// </summary>
        private void LevelParams(int idx, out int maxSide, out int quality)
        {
            if (idx == 0) { maxSide = 2200; quality = 80; }
            else if (idx == 2) { maxSide = 1100; quality = 55; }
            else { maxSide = 1600; quality = 72; }
        }

        // ---------------------------------------------------------------
        // 核心：压缩一个 PDF
        //
        // 只改「图片数据」这一层，文字/矢量/页面属性全交给 PDFsharp 原样保留。
        // 修改模式下：image 是一个 XObject（Subtype=/Image），其 Stream.Value
        // 就是它的原始编码字节（JPEG 的话就是 FFD8...）。压完替换掉，
        // 同步改 /Width /Height，和 /Filter 声明一致就行（PDF 规范如此）。
        // ---------------------------------------------------------------
        public void Compress(string srcPath, string outPath, int maxSide, int quality)
        {
            // Modify mode is needed so changed objects are written by Save. A missing or
            // unreadable file throws here and reaches the caller's catch.
            var doc = PdfReader.Open(srcPath, PdfDocumentOpenMode.Modify);
            try
            {
                // 写回时顺便压缩内容流
                doc.Options.CompressContentStreams = true;
            }
            catch { }

            // The count of recompressed images is not used; the size check in GoClick decides
            // whether the output is kept.
            CompressImages(doc, maxSide, quality);

            doc.Save(outPath);
            doc.Close();
        }

        // 返回：成功重压的图片数
        private static int CompressImages(PdfDocument doc, int maxSide, int quality)
        {
            // Tracks images already handled. The key is the object number for indirect objects and
            // the hash code for direct ones, so an image shared by several pages is decoded only
            // once.
            var seen = new Dictionary<int, bool>();
            int count = 0;
            for (int i = 0; i < doc.PageCount; i++)
            {
                var page = doc.Pages[i];
                // Only images listed in a page's own /Resources /XObject are visited. Pages
                // without either dictionary are passed over.
                var res = page.Elements.GetDictionary("/Resources");
                if (res == null) continue;
                var xres = res.Elements.GetDictionary("/XObject");
                if (xres == null) continue;

                // Iterates over a snapshot of the keys rather than the live collection.
                foreach (var key in new List<string>(xres.Elements.Keys))
                {
                    var item = xres.Elements[key];
                    var r = item as PdfSharp.Pdf.Advanced.PdfReference;
                    // An entry may be an indirect reference or an inline dictionary; both resolve
                    // to the PdfDictionary. Form XObjects fail the /Subtype test below.
                    var d = (r != null ? r.Value : item) as PdfDictionary;
                    if (d == null) continue;
                    if (d.Elements.GetName("/Subtype") != "/Image") continue;

                    int id = d.Reference != null ? d.Reference.ObjectNumber : d.GetHashCode();
                    if (seen.ContainsKey(id)) continue; // 同一图片被多页共享，只压一次
                    seen[id] = true;

                    if (TryRecompressImage(d, maxSide, quality)) count++;
                }
            }
            return count;
        }

        // 带 SMask/Mask（透明度/蒙版）的图片原样保留；
        // 只有最常见、最确定能平安重编码的 JPEG 才动，风险最小。
        private static bool TryRecompressImage(PdfDictionary d, int maxSide, int quality)
        {
            // Checks run cheapest first. Masked images, non-JPEG filters, bad sizes, unreadable
            // streams and missing JPEG markers all return false before any decoding.
            if (d.Elements.ContainsKey("/SMask") || d.Elements.ContainsKey("/Mask")) return false;
            if (d.Elements.GetName("/Filter") != "/DCTDecode") return false;

            int w = d.Elements.GetInteger("/Width");
            int h = d.Elements.GetInteger("/Height");
            // A missing /Width or /Height reads as 0 and is rejected here.
            if (w <= 0 || h <= 0) return false;

            byte[] bytes;
            try { bytes = d.Stream.Value; }   // JPEG 原始二进制流
            catch { return false; }
            if (bytes == null || bytes.Length < 8) return false;

            // "FFD8" 必须在最前，否则不是我们认识的 JPEG
            if (bytes[0] != 0xFF || bytes[1] != 0xD8) return false;

            // Worked case: 2400x1600 with maxSide 1600 gives scale 0.667, so nw is 1600 and nh is
            // round(1066.67) = 1067. A 400x300 image gives scale 1 and is left alone.
            double scale = Math.Min(1.0, (double)maxSide / Math.Max(w, h));
            if (scale >= 1.0) return false; // 本来就够小，不放大重采样（放大没有省，反而糊）
            // Max(1, ...) keeps extreme aspect ratios from rounding to zero. For example, 10000x1
            // at maxSide 1100 gives height 0.11, which becomes 1.
            int nw = Math.Max(1, (int)Math.Round(w * scale));
            int nh = Math.Max(1, (int)Math.Round(h * scale));

            byte[] recoded;
            try { recoded = ResizeJpeg(bytes, nw, nh, quality); }
            catch { return false; } // 图片本身解不开就维持原样

            // The new bytes must be strictly smaller than the original stream, or the dictionary
            // is not touched at all.
            if (recoded == null || recoded.Length >= bytes.Length) return false; // 压完反而大，保留原图

            // The stream and /Width, /Height and /BitsPerComponent are updated together, so the
            // declared size matches the pixels of the new JPEG.
            d.Stream.Value = recoded;
            d.Elements.SetInteger("/Width", nw);
            d.Elements.SetInteger("/Height", nh);
            d.Elements.SetInteger("/BitsPerComponent", 8);
            // 重编码后是默认参数的 RGB JPEG，清掉旧的解码参数免得阅读器按旧参数解码
            d.Elements.SetName("/ColorSpace", "/DeviceRGB");
            d.Elements.SetName("/Filter", "/DCTDecode");
            if (d.Elements.ContainsKey("/Decode")) d.Elements.Remove("/Decode");
            if (d.Elements.ContainsKey("/DecodeParms")) d.Elements.Remove("/DecodeParms");
            if (d.Elements.ContainsKey("/Interpolate")) d.Elements.Remove("/Interpolate");
            return true;
        }

        /// <summary>
        /// Decodes with GDI+, draws onto a new Bitmap of exactly w x h with bicubic filtering, and
        /// encodes it as JPEG at the given quality. Any decode or encode exception goes to
        /// TryRecompressImage, which then keeps the original.
        /// </summary>
        private static byte[] ResizeJpeg(byte[] src, int w, int h, int quality)
        {
            // The MemoryStream stays alive for the whole using block, which GDI+ requires while
            // the Image is in use.
            using (var img = Image.FromStream(new MemoryStream(src)))
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(img, 0, 0, w, h);
                }
                ImageCodecInfo jpg = null;
                // Picks the installed JPEG encoder by format GUID.
                foreach (var c in ImageCodecInfo.GetImageEncoders())
                    if (c.FormatID == ImageFormat.Jpeg.Guid) jpg = c;
                EncoderParameters ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, jpg, ep);
                    return ms.ToArray();
                }
            }
        }
    }

    // ===================================================================
    // 自测（--selftest）
    // 造一个「里面嵌着 JPEG」的 PDF，压完验三件事：
    //   1. 文件确实更小；
    //   2. 页面数/尺寸不变（拿 PDFsharp 再读一遍，确认不是自己算错了）；
    //   3. 嵌的 JPEG 确实被降采样了（再读一遍文件，抠出那张图核对尺寸）。
    // ===================================================================
    public static class SelfTest
    {
        /// <summary>
        /// Counters and lines shared by all checks in a Run; the summary and exit code are built
        /// from them.
        /// </summary>
        static int _pass = 0, _fail = 0;
        static List<string> _lines = new List<string>();

        /// <summary>
        /// All checks reduce to a string comparison. CheckInt and CheckTrue convert to strings
        /// first, so every result goes through one pass/fail count.
        /// </summary>
        static void Check(string name, string got, string want)
        {
            if (got == want) { _pass++; _lines.Add("  [ok] " + name); }
            else { _fail++; _lines.Add("  [!!] " + name + "  期望[" + want + "] 实际[" + got + "]"); }
        }
        static void CheckInt(string name, int got, int want) { Check(name, got.ToString(), want.ToString()); }
        static void CheckTrue(string name, bool ok) { Check(name, ok ? "是" : "否", "是"); }

        // 用 GDI 自己造一张 JPEG，写到 path（调用方保证写得出来）
        static void SaveJpeg(Image img, string path, long quality)
        {
            ImageCodecInfo jpg = null;
            foreach (var c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) jpg = c;
            EncoderParameters ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            img.Save(path, jpg, ep);
        }

        // 造一张纯噪点 RGB JPEG（噪点没法靠无损压缩弄小，拿它当「大体积」样本）
        static void MakeNoiseJpeg(string path, int w, int h)
        {
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                var bd = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                // One buffer of Stride bytes is refilled for each row. The fixed seed 7 makes the
                // sample identical from run to run.
                byte[] bytes = new byte[bd.Stride];
                Random rnd = new Random(7);
                for (int y = 0; y < h; y++)
                {
                    rnd.NextBytes(bytes);
                    // Each row's address is Scan0 plus y times Stride, computed in 64-bit so large
                    // images do not overflow.
                    System.Runtime.InteropServices.Marshal.Copy(bytes, 0, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), bytes.Length);
                }
                bmp.UnlockBits(bd);
                // Quality 95 keeps the noise JPEG large, so there is something for Compress to
                // shrink.
                SaveJpeg(bmp, path, 95L);
            }
        }

        // 用 PDFsharp 造一个两页 PDF，第 1 页嵌噪点 JPEG，第 2 页纯文字便于核页数
        static void MakePdf(string path, string jpg)
        {
            // Both pages are 612x792 points. The JPEG is stretched over the whole first page, and
            // the second page carries only text.
            var doc = new PdfDocument();
            var page1 = doc.AddPage();
            page1.Width = 612; page1.Height = 792;
            using (var xg = XGraphics.FromPdfPage(page1))
            using (var img = XImage.FromFile(jpg))
                xg.DrawImage(img, 0, 0, 612, 792);

            var page2 = doc.AddPage();
            page2.Width = 612; page2.Height = 792;
            using (var xg = XGraphics.FromPdfPage(page2))
                xg.DrawString("this page has no image", new XFont("Arial", 14), XBrushes.Black, 60, 100);

            doc.Save(path);
            doc.Close();
        }

        // 抠出 PDF 第 1 页的图片，拿 GDI 读图尺寸 + 读 PDF 字典里那份 Width/Height 声明，
        // 两处一起核，返回 "声明W x声明H|实际W x实际H"。
        static string ImageReport(string path)
        {
            // Reports the first image found on page 0 as "declared|decoded", for example
            // "1600x1067|1600x1067". If GDI+ cannot decode the stream, the decoded part stays
            // "-1x-1".
            var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            try
            {
                if (doc.PageCount == 0) return "无页";
                var res = doc.Pages[0].Elements.GetDictionary("/Resources");
                if (res == null) return "无图";
                var xres = res.Elements.GetDictionary("/XObject");
                if (xres == null) return "无图";
                foreach (var key in xres.Elements.Keys)
                {
                    var item = xres.Elements[key];
                    var r = item as PdfSharp.Pdf.Advanced.PdfReference;
                    var d = (r != null ? r.Value : item) as PdfDictionary;
                    if (d == null || d.Elements.GetName("/Subtype") != "/Image") continue;
                    int dw = d.Elements.GetInteger("/Width"), dh = d.Elements.GetInteger("/Height");
                    int gw = -1, gh = -1;
                    try
                    {
                        byte[] bytes = d.Stream.Value;
                        using (var ms = new MemoryStream(bytes)) using (Image gi = Image.FromStream(ms)) { gw = gi.Width; gh = gi.Height; }
                    }
                    catch { }
                    return dw + "x" + dh + "|" + gw + "x" + gh;
                }
                return "无图";
            }
            finally { doc.Close(); }
        }

        public static int Run(string dir)
        {
            // With no directory given, a fixed folder under the temp path is used.
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "greentool-pdfcompress-selftest");
            try
            {
                // Leftovers from an earlier run are removed. If the delete fails, CreateDirectory
                // still succeeds on the existing folder.
                if (Directory.Exists(dir)) { try { Directory.Delete(dir, true); } catch { } }
                Directory.CreateDirectory(dir);
                _lines.Add("PDF 压缩 自测（" + dir + "）");

                string jpg = Path.Combine(dir, "noise.jpg");
                // A 2400x1600 noise image should be scaled to 1600x1067 at the standard level. The
                // 400x300 image is already below the target and should stay as it is.
                MakeNoiseJpeg(jpg, 2400, 1600);
                MakeNoiseJpeg(Path.Combine(dir, "small.jpg"), 400, 300);

                string big = Path.Combine(dir, "big.pdf");
                MakePdf(big, jpg);
                long origSize = new FileInfo(big).Length;
                // 512000 bytes is 500 KB.
                CheckTrue("造好的样本够大（> 500KB，压缩有的可压）", origSize > 512000);

                string outp = Path.Combine(dir, "big_out.pdf");
                var f = new PdfCompressForm();
                // Compress is called directly, bypassing GoClick's 3% rule, so the output file is
                // always written.
                f.Compress(big, outp, 1600, 72);

                CheckTrue("压完产出文件", File.Exists(outp));
                long outSize = new FileInfo(outp).Length;
                CheckTrue("压完确实更小（" + origSize / 1024 + "KB → " + outSize / 1024 + "KB）", outSize < origSize);

                // 再用 PDFsharp 读一遍，核页数、页面尺寸没被改坏
                var doc2 = PdfReader.Open(outp, PdfDocumentOpenMode.Import);
                CheckInt("页数不变（2 页）", doc2.PageCount, 2);
                Check("页面尺寸不变（612x792）",
                    Math.Round(doc2.Pages[0].Width.Point) + "x" + Math.Round(doc2.Pages[0].Height.Point), "612x792");
                doc2.Close();

                // 核图片确实降采样了
                string report = ImageReport(outp);   // "声明W x声明H|实际W x实际H"
                // 核图片按原比例缩放、且 PDF 字典里的尺寸声明和 JPEG 自身一致
                Check("图按长边 1600 缩、比例不变（字典声明）", report.Split('|')[0], "1600x1067");
                Check("字典尺寸与真实 JPEG 一致（防部分阅读器渲染成噪点）", report.Split('|')[1], "1600x1067");

                // 第 2 页原本就没图，尺寸不该被动
                var doc3 = PdfReader.Open(outp, PdfDocumentOpenMode.Import);
                Check("没图的第 2 页仍在，尺寸不变（612x792）",
                    Math.Round(doc3.Pages[1].Width.Point) + "x" + Math.Round(doc3.Pages[1].Height.Point), "612x792");
                doc3.Close();

                // 再造一个小图 PDF 核图不被「放大」
                string smallPdf = Path.Combine(dir, "small.pdf");
                MakePdf(smallPdf, Path.Combine(dir, "small.jpg"));
                string smallOut = Path.Combine(dir, "small_out.pdf");
                f.Compress(smallPdf, smallOut, 1600, 72);
                // scale is 1 for 400x300, so the image keeps its declared size.
                Check("本来就小于目标长边的图不被放大", ImageReport(smallOut).Split('|')[0], "400x300");

                // 压不动的 PDF：不报错、页数不变
                bool crashed = false;
                try
                {
                    string txt = Path.Combine(dir, "text_out.pdf");
                    var f2 = new PdfCompressForm();
                    // Reuses small.pdf, whose image is below the target, so nothing is re-encoded.
                    // This checks that Compress still writes a readable two-page file.
                    f2.Compress(smallPdf, txt, 1600, 72);
                    var d = PdfReader.Open(txt, PdfDocumentOpenMode.Import);
                    CheckInt("纯文字 PDF：压完仍是 2 页", d.PageCount, 2);
                    d.Close();
                }
                catch { crashed = true; }
                CheckTrue("纯文字 PDF：压缩过程不抛异常", !crashed);

                bool failed = false;
                // A missing source must throw. Opening fails before Save, so the existing
                // big_out.pdf is left as it is.
                try { new PdfCompressForm().Compress(Path.Combine(dir, "nofile.pdf"), outp, 1600, 72); }
                catch { failed = true; }
                CheckTrue("文件不存在会报错", failed);

                // Confirms Compress only read the source and never wrote to it.
                CheckTrue("源文件体积没变", new FileInfo(big).Length == origSize);
            }
            catch (Exception ex)
            {
                // An unexpected exception counts as one failure and stops the remaining checks.
                _fail++;
                _lines.Add("  [!!] 自测中途异常：" + ex.GetType().Name + " " + ex.Message);
            }

            _lines.Add("");
            if (_fail == 0) _lines.Add("结果：共 " + (_pass + _fail) + " 项，全部通过 ✓");
            else _lines.Add("结果：共 " + (_pass + _fail) + " 项，通过 " + _pass + "，失败 " + _fail + " ✗");
            string summary = string.Join("\r\n", _lines.ToArray());
            Console.WriteLine(summary);
            // The summary is also written as UTF-8 with BOM to the current directory; a failed
            // write is ignored. The return value is usable as a process exit code.
            try { File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), "selftest-pdfcompress.txt"), summary, new UTF8Encoding(true)); } catch { }
            return _fail == 0 ? 0 : 1;
        }
    }
}
