/*
 * Exercises the PDF compressor three ways: through the program's start-up entry, through its
 * Compress method, and through its window. Helper methods build fixtures on disk: noise images
 * that resist compression, PDFs with one page per image, a lookup of a page's image dictionary,
 * and a read of a JPEG stream's pixel size. One test checks that a shared JPEG is downsampled
 * once, without its stale decode keys, while a PNG image keeps its exact bytes. Another test
 * drives the window with simulated drops and clicks and reads back its status summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using GreenToolbox;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

// The window and the self-test share one X display and process-wide state (current folder,
// font settings), so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PdfCompressTests
{
    static string NewDir()
    {
        // Each call gets a fresh, uniquely named folder under the temp path, so tests never see
        // each other's files.
        string dir = Path.Combine(Path.GetTempPath(), "pdfcompress-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Random noise does not compress, so a noise image saved at high quality is a large file.
    static string MakeImage(string path, int w, int h, ImageFormat format)
    {
        using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
        {
            // The fixed seed makes every run draw the same pixels, so file sizes and results
            // repeat.
            var rnd = new Random(3);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    bmp.SetPixel(x, y, Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)));
            if (format != ImageFormat.Jpeg) { bmp.Save(path, format); return path; }
            ImageCodecInfo jpg = null;
            // The loop keeps the last encoder whose format matches JPEG.
            foreach (var c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) jpg = c;
            var ep = new EncoderParameters(1);
            // Quality 95 keeps the source JPEG large, which leaves the compressor room to shrink
            // it.
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
            bmp.Save(path, jpg, ep);
            return path;
        }
    }

    // One page for each image named; the same file named twice is one shared image.
    static string MakePdf(string path, params string[] images)
    {
        var doc = new PdfDocument();
        var loaded = new Dictionary<string, XImage>();
        foreach (var file in images)
        {
            // Caching the XImage by path hands PDFsharp the same object twice, which is how the
            // repeat becomes one shared image.
            if (!loaded.ContainsKey(file)) loaded[file] = XImage.FromFile(file);
            using (var xg = XGraphics.FromPdfPage(doc.AddPage()))
                xg.DrawImage(loaded[file], 0, 0, 400, 300);
        }
        doc.Save(path);
        // The images are disposed only after Save, because the document still reads from them
        // while writing.
        foreach (var img in loaded.Values) img.Dispose();
        return path;
    }

    /// <summary>
    /// Returns the first /XObject entry whose /Subtype is /Image, resolving indirect references
    /// first, or null when the page has none.
    /// </summary>
    static PdfDictionary PageImage(PdfDocument doc, int page)
    {
        var xres = doc.Pages[page].Elements.GetDictionary("/Resources").Elements.GetDictionary("/XObject");
        foreach (var key in xres.Elements.Keys)
        {
            var item = xres.Elements[key];
            var r = item as PdfSharp.Pdf.Advanced.PdfReference;
            var d = (r != null ? r.Value : item) as PdfDictionary;
            if (d != null && d.Elements.GetName("/Subtype") == "/Image") return d;
        }
        return null;
    }

    static Size JpegSize(PdfDictionary d)
    {
        // The raw stream bytes are decoded as an image file, which holds for /DCTDecode streams
        // because they store a whole JPEG.
        using (var ms = new MemoryStream(d.Stream.Value))
        using (var img = Image.FromStream(ms))
            return img.Size;
    }

    [Fact]
    public void SelfTestThroughTheStartPasses()
    {
        string dir = NewDir();
        // The self-test report is read back from this current folder.
        Directory.SetCurrentDirectory(dir);
        // With --selftest, Main returns SelfTest.Run's code, so 0 means the self-test passed, and
        // the window never opens.
        int rc = Program.Main(new[] { "--selftest", Path.Combine(dir, "selftest") });
        Assert.Equal(0, rc);
        Assert.Contains("全部通过", File.ReadAllText(Path.Combine(dir, "selftest-pdfcompress.txt")));
    }

    [Fact]
    public void CompressDownsamplesSharedJpegAndLeavesOtherFiltersAlone()
    {
        string dir = NewDir();
        string jpg = MakeImage(Path.Combine(dir, "wide.jpg"), 1800, 900, ImageFormat.Jpeg);
        string png = MakeImage(Path.Combine(dir, "wide.png"), 1500, 100, ImageFormat.Png);
        // Pages 0 and 1 share one JPEG and page 2 carries the PNG, so a single re-encode must
        // serve both pages.
        string src = MakePdf(Path.Combine(dir, "in.pdf"), jpg, jpg, png);
        string outPath = Path.Combine(dir, "out.pdf");

        // Old decode entries on the JPEG must not survive its re-encoding.
        var before = PdfReader.Open(src, PdfDocumentOpenMode.Modify);
        var jpgBefore = PageImage(before, 0);
        jpgBefore.Elements["/Decode"] = new PdfArray(before, new PdfInteger(0), new PdfInteger(1), new PdfInteger(0), new PdfInteger(1), new PdfInteger(0), new PdfInteger(1));
        jpgBefore.Elements["/Interpolate"] = new PdfBoolean(true);
        // The PNG's filter and bytes are captured before compressing, so they can be compared
        // afterwards.
        var pngBefore = PageImage(before, 2);
        string pngFilter = pngBefore.Elements.GetName("/Filter");
        byte[] pngBytes = pngBefore.Stream.Value;
        before.Save(src);

        // With a long-side limit of 1000, the 1800×900 image scales by 1000/1800 to 1000×500,
        // keeping its 2:1 aspect.
        new PdfCompressForm().Compress(src, outPath, 1000, 72);

        var doc = PdfReader.Open(outPath, PdfDocumentOpenMode.Import);
        // Both pages are checked to show that the shared image was replaced for each page that
        // uses it.
        for (int page = 0; page < 2; page++)
        {
            var d = PageImage(doc, page);
            Assert.Equal("/DCTDecode", d.Elements.GetName("/Filter"));
            Assert.Equal("/DeviceRGB", d.Elements.GetName("/ColorSpace"));
            Assert.Equal(8, d.Elements.GetInteger("/BitsPerComponent"));
            Assert.Equal(1000, d.Elements.GetInteger("/Width"));
            Assert.Equal(500, d.Elements.GetInteger("/Height"));
            Assert.Equal(new Size(1000, 500), JpegSize(d));
            Assert.False(d.Elements.ContainsKey("/Decode") || d.Elements.ContainsKey("/Interpolate"));
        }
        var other = PageImage(doc, 2);
        // This guards against a PNG stored as DCT, which would make the unchanged-filter check
        // prove nothing.
        Assert.NotEqual("/DCTDecode", pngFilter);
        Assert.Equal(pngFilter, other.Elements.GetName("/Filter"));
        Assert.Equal(1500, other.Elements.GetInteger("/Width"));
        // Identical bytes show that the non-JPEG image was copied through untouched.
        Assert.Equal(pngBytes, other.Stream.Value);
        doc.Close();
    }

    class DropForm : PdfCompressForm
    {
        public void Drop(params string[] paths)
        {
            // This calls the protected drop handler directly with a file-drop payload, skipping a
            // real drag.
            OnDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        public T Find<T>(Func<T, bool> match) where T : Control
        {
            T found = null;
            // Only direct child controls are scanned, and a later match overwrites an earlier one.
            foreach (Control c in Controls)
                if (c is T && match((T)c)) found = (T)c;
            return found;
        }
    }

    [Fact]
    public void WindowCompressesDroppedFilesAndSumsUp()
    {
        string dir = NewDir();
        string big = MakePdf(Path.Combine(dir, "big.pdf"), MakeImage(Path.Combine(dir, "big.jpg"), 2000, 1500, ImageFormat.Jpeg));
        string small = MakePdf(Path.Combine(dir, "small.pdf"), MakeImage(Path.Combine(dir, "small.jpg"), 600, 400, ImageFormat.Jpeg));
        string broken = Path.Combine(dir, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");
        string notes = Path.Combine(dir, "notes.txt");
        File.WriteAllText(notes, "hello");

        using (var form = new DropForm())
        {
            form.Show();
            var go = form.Find<Button>(b => b.Text == "开始压缩");
            var status = form.Find<Label>(l => true); // the status line is the last label added

            // Clicking before any file is chosen must leave only the prompt in the status line.
            go.PerformClick();
            Assert.Equal("先选择一个 PDF（也可以直接把文件拖进窗口）。", status.Text);

            // The summary expected below counts three files, so the .txt file is not among them.
            form.Drop(big, small, broken, notes);
            form.Find<ComboBox>(c => true).SelectedIndex = 2;

            // The summary box is modal; a timer closes it from inside its message loop.
            var timer = new Timer { Interval = 300 };
            // Closing every open form except the main one ends the modal box's loop, which lets
            // PerformClick return.
            timer.Tick += (s, e) =>
            {
                var open = new List<Form>();
                foreach (Form f in Application.OpenForms) open.Add(f);
                foreach (var f in open)
                    if (f != form) f.Close();
            };
            timer.Start();
            // A drop while the batch runs (at its first DoEvents) replaces the selection, not the batch.
            form.BeginInvoke(new Action(() => form.Drop(small)));
            go.PerformClick();
            timer.Stop();

            // big.pdf is compressed, small.pdf is skipped as already lean, and broken.pdf fails to
            // open.
            Assert.Equal("压缩 1 个，跳过 1 个（已是精简状态），失败 1 个。", status.Text);
        }

        string bigOut = Path.Combine(dir, "big_已压缩.pdf");
        Assert.True(File.Exists(bigOut));
        Assert.False(File.Exists(Path.Combine(dir, "small_已压缩.pdf")));
        Assert.False(File.Exists(Path.Combine(dir, "broken_已压缩.pdf")));
        Assert.False(File.Exists(Path.Combine(dir, "notes_已压缩.pdf")));
        // The output must actually be smaller than the source for the compression to count as
        // done.
        Assert.True(new FileInfo(bigOut).Length < new FileInfo(big).Length);
        var doc = PdfReader.Open(bigOut, PdfDocumentOpenMode.Import);
        // The 2000×1500 image is expected at a long side of 1100, so the scale is 0.55, giving
        // 1100×825.
        Assert.Equal(new Size(1100, 825), JpegSize(PageImage(doc, 0)));
        doc.Close();
    }
}
