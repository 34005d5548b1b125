/*
 * Fetches a YouTube video's captions and shows them in a window as timestamped lines that can be
 * saved to a text file, with a few command-line modes that run the same work without user
 * interaction. `Buscar` turns a link into a video id, posts it to the `/youtubei/v1/player`
 * endpoint, picks a caption track and parses its XML into `Seg` items. `Transcrever` formats those
 * items into the text box and records the title and link. `Salvar` and `NomeArquivo` later read
 * that recorded state, so saving reflects the last successful transcription. Errors from the
 * button are kept in `ultimoErro` and passed to the support dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace VALNORO
{
    /// <summary>
    /// One caption line: `T` is its start time in seconds, parsed from the `start` attribute, and
    /// `Text` is its decoded text.
    /// </summary>
    internal class Seg { public double T; public string Text; }
    /// <summary>
    /// Main window; all test modes in `Program` drive this same form, so the formatting and saving
    /// code under test is the one the button uses.
    /// </summary>
    class MainForm : Form
    {
        TextBox txtLink, txtTexto;
        Label lblStatus;
        /// <summary>
        /// `titulo` and `link` are written only after a transcription succeeds. `ultimoErro` keeps
        /// the latest button error for the support report, starting from a fixed "none this
        /// session" text.
        /// </summary>
        string titulo = "", link = "", ultimoErro = "nenhum nesta sessão";

        public MainForm()
        {
            Text = "Transcrever YouTube VALNORO";
            ClientSize = new Size(760, 600);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;

            Label lt = new Label { Text = "Transcrever vídeo do YouTube", Font = new Font("Segoe UI", 16F, FontStyle.Bold), Location = new Point(24, 14), AutoSize = true };
            Label ll = new Label { Text = "Link do vídeo", Location = new Point(26, 60), AutoSize = true, ForeColor = Color.FromArgb(70, 80, 90) };
            txtLink = new TextBox { Location = new Point(26, 86), Size = new Size(580, 28) };
            Button bTrans = new Button { Text = "Transcrever", Location = new Point(616, 80), Size = new Size(118, 36), BackColor = Color.FromArgb(255, 107, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            bTrans.FlatAppearance.BorderSize = 0;
            // With mnemonics off, an `&` in a video title is shown as itself rather than
            // underlining the next letter.
            lblStatus = new Label { UseMnemonic = false, Location = new Point(26, 124), Size = new Size(708, 22), ForeColor = Color.FromArgb(90, 100, 110) };
            txtTexto = new TextBox { Location = new Point(26, 150), Size = new Size(708, 370), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(248, 249, 250) };
            Button bSalvar = new Button { Text = "Salvar .txt", Location = new Point(26, 538), Size = new Size(130, 40), FlatStyle = FlatStyle.System };
            Button bSup = new Button { Text = "Sugestão ou problema", Location = new Point(534, 538), Size = new Size(200, 40), FlatStyle = FlatStyle.System };

            Controls.AddRange(new Control[] { lt, ll, txtLink, bTrans, lblStatus, txtTexto, bSalvar, bSup });
            // Pressing Enter in the link box runs the same handler as clicking Transcrever.
            AcceptButton = bTrans;
            bTrans.Click += delegate
            {
                // The message of any failure is stored before it is shown, so a later Sugestão ou
                // problema report carries it.
                try { Transcrever(); }
                catch (Exception ex) { ultimoErro = ex.Message; MessageBox.Show(ex.Message, "VALNORO Informática"); }
            };
            bSalvar.Click += delegate
            {
                SaveFileDialog d = new SaveFileDialog { FileName = NomeArquivo(), Filter = "Texto (*.txt)|*.txt" };
                if (d.ShowDialog(this) == DialogResult.OK) Salvar(d.FileName);
            };
            bSup.Click += delegate
            {
                // The technical text is rebuilt on each click, so it holds the OS version and
                // whatever error happened most recently.
                new SupportForm("1.2.0", "Programa: Transcrever YouTube VALNORO 1.2.0\r\nWindows: " + Environment.OSVersion.VersionString + "\r\nÚltimo erro: " + ultimoErro).ShowDialog(this);
            };
        }

        /// <summary>
        /// Walks nested JSON dictionaries one key at a time and yields null as soon as a key is
        /// missing or a value is not a dictionary. For example, `Campo(r, "a", "b")` with no "a"
        /// gives null, because null stays null through the remaining keys.
        /// </summary>
        static object Campo(object o, params string[] chaves)
        {
            foreach (string k in chaves) { Dictionary<string, object> d = o as Dictionary<string, object>; o = d != null && d.ContainsKey(k) ? d[k] : null; }
            return o;
        }

        /// <summary>Fetches the video's title and its captions, Portuguese when there are any.</summary>
        static List<Seg> Buscar(string link, out string titulo)
        {
            // The id of a watch?v=, youtu.be/ or shorts/ link, or a bare id.
            Match id = Regex.Match(link.Trim(), @"^(?:(?:https?://)?(?:www\.|m\.)?(?:youtube\.com/(?:watch\?(?:.*&)?v=|shorts/)|youtu\.be/))?([\w-]{11})(?:[?&#].*)?$");
            if (!id.Success) throw new Exception("Este não é um link de vídeo do YouTube.");
            // The `YOUTUBE_URL` environment variable replaces the service address; the tests point
            // it at a local server.
            string baseUrl = Environment.GetEnvironmentVariable("YOUTUBE_URL") ?? "https://www.youtube.com";
            JavaScriptSerializer js = new JavaScriptSerializer();
            List<Seg> segs = new List<Seg>();
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                object r = js.DeserializeObject(wc.UploadString(baseUrl + "/youtubei/v1/player", js.Serialize(new { videoId = id.Groups[1].Value, context = new { client = new { clientName = "ANDROID", clientVersion = "19.09.37" } } })));
                // Any status other than OK stops here, and the service's reason text is appended
                // to the message.
                if ((string)Campo(r, "playabilityStatus", "status") != "OK") throw new Exception("Vídeo não encontrado: " + Campo(r, "playabilityStatus", "reason"));
                titulo = (string)Campo(r, "videoDetails", "title");
                IList faixas = Campo(r, "captions", "playerCaptionsTracklistRenderer", "captionTracks") as IList;
                if (faixas == null || faixas.Count == 0) throw new Exception("Este vídeo não tem legendas.");
                object faixa = faixas[0];
                // The first track whose language code starts with "pt" wins; otherwise the first
                // track in the list is kept.
                foreach (object f in faixas) if (((string)Campo(f, "languageCode")).StartsWith("pt")) { faixa = f; break; }
                XmlDocument x = new XmlDocument();
                x.LoadXml(wc.DownloadString((string)Campo(faixa, "baseUrl")));
                // The invariant culture makes a start like "62.5" parse the same under a
                // comma-decimal locale. `InnerText` undoes XML escaping once, and `HtmlDecode`
                // undoes a second layer of entities.
                foreach (XmlElement e in x.GetElementsByTagName("text"))
                    segs.Add(new Seg { T = double.Parse(e.GetAttribute("start"), CultureInfo.InvariantCulture), Text = WebUtility.HtmlDecode(e.InnerText) });
            }
            return segs;
        }

        void Transcrever()
        {
            string t;
            List<Seg> segs = Buscar(txtLink.Text, out t);
            StringBuilder sb = new StringBuilder();
            // The seconds are truncated to an integer before dividing, so 62.5 becomes `[01:02]`.
            // Minutes are not wrapped into hours.
            foreach (Seg s in segs) sb.AppendFormat("[{0:00}:{1:00}] {2}\r\n", (int)s.T / 60, (int)s.T % 60, s.Text);
            // State is assigned only after `Buscar` returned, so a failed attempt leaves the
            // previous title, link and text in place.
            titulo = t; link = txtLink.Text.Trim(); txtTexto.Text = sb.ToString();
            lblStatus.Text = titulo + " — " + segs.Count + " trechos";
        }

        /// <summary>
        /// Every invalid file-name character is replaced by an underscore. That set depends on the
        /// platform, and the test expects the colon in the title to survive.
        /// </summary>
        string NomeArquivo() { return string.Join("_", titulo.Split(Path.GetInvalidFileNameChars())) + ".txt"; }
        /// <summary>
        /// The file holds the title, the link, a blank line and then the displayed transcript,
        /// written as UTF-8.
        /// </summary>
        void Salvar(string arquivo) { File.WriteAllText(arquivo, titulo + "\r\n" + link + "\r\n\r\n" + txtTexto.Text, Encoding.UTF8); }

        /// <summary>Test modes print to standard output; an error prints its message and exits with code 1.</summary>
        static void Testar(MethodInvoker teste)
        {
            // The process exits with code 1 right after printing the message, so a caller reads
            // the exit code and the error text from standard output.
            try { teste(); }
            catch (Exception ex) { Console.WriteLine(ex.Message); Environment.Exit(1); }
        }

        public void TesteBusca(string link)
        {
            Testar(delegate { string t; List<Seg> segs = Buscar(link, out t); Console.WriteLine(t); Console.WriteLine(segs.Count + " trechos"); });
        }

        public void SelfTest(string link, bool salvar)
        {
            Testar(delegate
            {
                // Calling `Transcrever` directly bypasses the button's MessageBox, so errors reach
                // `Testar` instead. `Write` adds nothing after the transcript's own CRLF endings.
                txtLink.Text = link; Transcrever(); Console.Write(txtTexto.Text);
                // The saved file goes to the working directory under the title-derived name, and
                // its full path is printed after the transcript.
                if (salvar) { string arquivo = Path.GetFullPath(NomeArquivo()); Salvar(arquivo); Console.WriteLine(arquivo); }
            });
        }

        public void Snap(string png)
        {
            // Lets the hidden form lay out and paint before capture.
            Application.DoEvents();
            Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height); DrawToBitmap(bmp, new Rectangle(Point.Empty, ClientSize));
            // Each child is drawn again onto the same bitmap at its own bounds, so the image holds
            // the controls as well as the form surface.
            foreach (Control c in Controls) c.DrawToBitmap(bmp, c.Bounds);
            bmp.Save(png);
        }
    }
    /// <summary>
    /// Entry point: with two arguments and a known switch it runs one test job and returns without
    /// a message loop; otherwise it opens the main window.
    /// </summary>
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
                foreach (Control c in f.Controls) c.DrawToBitmap(bmp, c.Bounds);
                bmp.Save(args[1]); return;
            }
            // Prints the title and the segment count without touching the form's text boxes.
            if (args.Length == 2 && args[0] == "--testebusca") { MainForm tb = new MainForm(); tb.TesteBusca(args[1]); return; }
            if (args.Length == 2 && args[0] == "--janela")
            {
                // Shows the main window transparently and writes its image to the given path.
                MainForm tf = new MainForm(); tf.Opacity = 0; tf.Show(); tf.Snap(args[1]); return;
            }
            // `--arquivo` is `--teste` plus saving the file.
            if (args.Length == 2 && (args[0] == "--teste" || args[0] == "--arquivo")) { MainForm tf = new MainForm(); tf.SelfTest(args[1], args[0]=="--arquivo"); return; }
            Application.Run(new MainForm());
        }
    }
}
