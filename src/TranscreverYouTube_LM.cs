using System;
using System.Drawing;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VALNORO
{
    internal class Seg { public double T; public string Text; }
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // This must run before any form is created, so it comes ahead of every test mode.
            Application.SetCompatibleTextRenderingDefault(false);
            // Test modes need exactly two arguments; anything else opens the normal window.
            if (args.Length == 2 && args[0] == "--suporte")
            {
                SupportForm f = new SupportForm("1.2.0", "Programa: teste\r\nWindows: teste\r\nÚltimo erro: nenhum nesta sessão");
                // Zero opacity keeps the dialog invisible while shown, and DoEvents lets it lay
                // out and paint before capture.
                f.Opacity = 0; f.Show(); Application.DoEvents();
                Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height); f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.ClientSize));
                bmp.Save(args[1]); return;
            }
            if (args.Length == 2 && args[0] == "--testebusca") { MainForm tb = new MainForm(); tb.TesteBusca(args[1]); return; }
            if (args.Length == 2 && args[0] == "--janela")
            {
                MainForm tf = new MainForm(); tf.Opacity = 0; tf.Show(); tf.Snap(args[1]); return;
            }
            if (args.Length == 2 && (args[0] == "--teste" || args[0] == "--arquivo")) { MainForm tf = new MainForm(); tf.SelfTest(args[1], args[0]=="--arquivo"); return; }
            Application.Run(new MainForm());
        }
    }
}
