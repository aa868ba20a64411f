/*
 * Starts the app: runs SelfTest when the first argument is "--selftest" and returns its exit code,
 * otherwise shows the PDF compression form.
 */
using System;
using System.Windows.Forms;

namespace GreenToolbox
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // 本机没有系统字体时（如 Linux 上的 Mono）退回 PDFsharp 自带的备用字体
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            // A second argument, if present, is passed to SelfTest.Run; otherwise it gets null.
            if (args.Length > 0 && args[0] == "--selftest")
                return SelfTest.Run(args.Length > 1 ? args[1] : null);
            Application.EnableVisualStyles();
            // Application.Run blocks until the form closes, then 0 is returned.
            Application.Run(new PdfCompressForm());
            return 0;
        }
    }
}
