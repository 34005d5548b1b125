// Runs each job of the built program against the stand-ins in stubs/: the test switches as the program
// runs them, and the support dialog through its own code, each message box closed as it opens.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Runs each scenario against the built program and prints ok or FALHOU per test. The process exit
/// code is the number of failures.
/// </summary>
static class Testes
{
    /// <summary>
    /// The executable sits beside the test assembly. `pasta` is the working directory for every
    /// child run and for the server, so PNGs, saved transcripts and the message log all land there.
    /// </summary>
    static string exe = AppDomain.CurrentDomain.BaseDirectory + "TranscreverYouTube.exe", pasta = Path.GetFullPath("tests/bin/"), painel = "http://127.0.0.1:8799/api/suporte_relatar.php";
    static string transcricao = "[00:00] Olá, bem-vindos à aula\r\n[00:04] Português & Matemática\r\n[00:09] Vamos lá: não é difícil\r\n[01:02] D'Ávila explica a equação\r\n";
    /// <summary>
    /// Loading the program's assembly lets the dialog tests create its forms in this process and
    /// reach their private fields.
    /// </summary>
    static Assembly programa = Assembly.LoadFrom(exe);
    /// <summary>
    /// Records each modal dialog that the timer closes. `Clicar` clears it, so it holds only the
    /// dialogs opened by the latest click.
    /// </summary>
    static List<string> abertos = new List<string>();
    static int passou, falhou;

    /// <summary>
    /// An exception counts as a failure, and the exception is printed before the result line.
    /// </summary>
    static void Teste(string nome, Func<bool> teste)
    {
        bool ok = false;
        try { ok = teste(); } catch (Exception ex) { Console.WriteLine(ex); }
        Console.WriteLine((ok ? "ok " : "FALHOU ") + nome);
        if (ok) passou++; else falhou++;
    }

    /// <summary>Runs the program with a test switch: its exit code, a colon, what it printed.</summary>
    static string Rodar(string args)
    {
        // Only standard output is redirected, so anything the program writes to stderr is not part
        // of the compared string.
        ProcessStartInfo i = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = pasta };
        // Reading all output before `WaitForExit` keeps a full pipe from blocking the child. The
        // result looks like `1:Este vídeo não tem legendas.\n`.
        using (Process p = Process.Start(i)) { string saida = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode + ":" + saida; }
    }

    static bool Desenhada(string opcao)
    {
        HashSet<Color> cores = new HashSet<Color>();
        // A test mode that prints anything or exits nonzero fails before the image is opened.
        if (Rodar("--" + opcao + " " + opcao + ".png") != "0:") return false;
        using (Bitmap b = new Bitmap(pasta + opcao + ".png")) for (int x = 0; x < b.Width; x += 2) for (int y = 0; y < b.Height; y += 2) cores.Add(b.GetPixel(x, y));
        // Sampling every second pixel and requiring more than 20 distinct colors separates a real
        // drawing of text and controls from a blank or flat image.
        return cores.Count > 20;
    }

    /// <summary>
    /// Reads a private instance field by name; a wrong name throws, which `Teste` reports as a
    /// failure.
    /// </summary>
    static T Campo<T>(object o, string nome) { return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
    /// <summary>
    /// Every control whose text matches is cast to `Button` and clicked. A click that opens a modal
    /// dialog returns only after the timer closes it.
    /// </summary>
    static void Clicar(Form f, string texto) { abertos.Clear(); foreach (Control c in f.Controls) if (c.Text == texto) ((Button)c).PerformClick(); }

    static Form Dialogo(string url, string titulo, string descricao)
    {
        // The variable is set before the dialog is constructed, so each test gets its own target
        // address.
        Environment.SetEnvironmentVariable("SUPORTE_URL", url);
        Form f = (Form)Activator.CreateInstance(programa.GetType("VALNORO.SupportForm"), "1.2.0", "Programa: teste\r\nÚltimo erro: nenhum");
        f.Opacity = 0; f.Show();
        Campo<TextBox>(f, "txtTit").Text = titulo; Campo<TextBox>(f, "txtDesc").Text = descricao; Campo<TextBox>(f, "txtContato").Text = "ana@exemplo.com";
        return f;
    }

    /// <summary>
    /// WinForms forms and the `Clipboard` calls below need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Process stub = Process.Start(new ProcessStartInfo("python3", "../../stubs/servidor.py 8799") { UseShellExecute = false, WorkingDirectory = pasta, RedirectStandardError = true });
        // Gives the Python server a second to start listening before the first request.
        Thread.Sleep(1000);
        // Child processes started afterwards inherit this variable, so the program's fetches go to
        // the local server.
        Environment.SetEnvironmentVariable("YOUTUBE_URL", "http://127.0.0.1:8799");
        System.Windows.Forms.Timer fechar = new System.Windows.Forms.Timer { Interval = 100 };
        // A Forms timer ticks on the UI thread even inside the nested loop of `ShowDialog` or
        // `MessageBox`, so each modal dialog is recorded and closed. `SupportForm` is recorded as
        // `versao|tecnico`, any other dialog by its caption, and only one is closed per tick.
        fechar.Tick += delegate { foreach (Form f in Application.OpenForms) if (f.Modal) { abertos.Add(f.GetType().Name == "SupportForm" ? Campo<string>(f, "versao") + "|" + Campo<string>(f, "tecnico") : f.Text); f.Close(); return; } };
        fechar.Start();

        // Expected lines end in `\n` because `Console.WriteLine` uses the child platform's
        // newline.
        Teste("--testebusca", delegate { return Rodar("--testebusca https://www.youtube.com/watch?v=VALNORO0001") == "0:Aula 1: Português & Matemática\n4 trechos\n"; });
        // The `?t=3` tail must be accepted, and the expected text shows the Portuguese track, the
        // truncated times and the decoded `&` and apostrophe.
        Teste("--teste: faixa em português, tempos e entidades", delegate { return Rodar("--teste https://youtu.be/VALNORO0001?t=3") == "0:" + transcricao; });
        Teste("--arquivo", delegate
        {
            // Stdout must hold the transcript and then the saved file's full path; the file must
            // hold the title, the link as typed, a blank line and the same transcript.
            return Rodar("--arquivo https://www.youtube.com/shorts/VALNORO0001") == "0:" + transcricao + pasta + "Aula 1: Português & Matemática.txt\n"
                && File.ReadAllText(pasta + "Aula 1: Português & Matemática.txt") == "Aula 1: Português & Matemática\r\nhttps://www.youtube.com/shorts/VALNORO0001\r\n\r\n" + transcricao;
        });
        Teste("--janela", delegate { return Desenhada("janela"); });
        Teste("--suporte", delegate { return Desenhada("suporte"); });
        Teste("erros: link inválido, vídeo sem legendas, vídeo inexistente", delegate
        {
            // Covers all three error paths, each with exit code 1 and only the message on stdout.
            return Rodar("--teste https://example.com/watch?v=VALNORO0001") == "1:Este não é um link de vídeo do YouTube.\n"
                && Rodar("--teste VALNORO0002") == "1:Este vídeo não tem legendas.\n" && Rodar("--testebusca VALNORO0009") == "1:Vídeo não encontrado: Video unavailable\n";
        });

        Teste("suporte: envia cada campo como digitado", delegate
        {
            // The `&` and `=` in the fields must reach the server unchanged. The server appends
            // each message as a JSON line, and the last line is compared.
            Form f = Dialogo(painel, "Ação & reação = física", "Descrição com ç, & e =");
            // Selecting `rbS` must send type "sugestao", and unticking `chkTec` must send an empty
            // technical field.
            Campo<RadioButton>(f, "rbS").Checked = true; Campo<CheckBox>(f, "chkTec").Checked = false;
            Clicar(f, "Enviar");
            string[] linhas = File.ReadAllLines(pasta + "suporte_mensagens.jsonl");
            Dictionary<string, string> m = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(linhas[linhas.Length - 1]);
            return f.DialogResult == DialogResult.OK && !f.Visible && m["titulo"] == "Ação & reação = física" && m["descricao"] == "Descrição com ç, & e ="
                && m["contato"] == "ana@exemplo.com" && m["tipo"] == "sugestao" && m["tecnico"] == "" && m["versao"] == "1.2.0";
        });
        Teste("suporte: sem servidor nada conta como enviado", delegate
        {
            // With nothing listening on port 9, exactly one message box is expected, and the
            // dialog must stay open with no result.
            Form f = Dialogo("http://127.0.0.1:9/api/suporte_relatar.php", "Título", "");
            Clicar(f, "Enviar");
            return abertos.Count == 1 && f.Visible && f.DialogResult == DialogResult.None;
        });
        Teste("suporte: título e descrição só com espaços não são enviados", delegate
        {
            // Fields holding only whitespace must be rejected with one message box before anything
            // is sent.
            Form f = Dialogo(painel, "   ", "  \r\n ");
            Clicar(f, "Enviar");
            return abertos.Count == 1 && f.Visible;
        });
        Teste("suporte: copiar relatório, com e sem dados técnicos", delegate
        {
            Form f = Dialogo(painel, " Título ", "Descrição");
            Clicar(f, "Copiar relatório");
            string com = Clipboard.GetText();
            Campo<CheckBox>(f, "chkTec").Checked = false; Clicar(f, "Copiar relatório");
            // The report copied with technical data must equal the one copied without it plus that
            // data. The title's surrounding spaces must be trimmed, and the report starts with
            // `[PROBLEMA]`.
            return com == Clipboard.GetText() + "\r\n\r\nPrograma: teste\r\nÚltimo erro: nenhum" && com.StartsWith("[PROBLEMA] Título\r\n\r\nDescrição\r\n\r\nContato: ana@exemplo.com\r\n");
        });
        Teste("janela: Sugestão ou problema leva a versão e o último erro", delegate
        {
            Form j = (Form)Activator.CreateInstance(programa.GetType("VALNORO.MainForm"));
            j.Opacity = 0; j.Show();
            // The invalid link makes the handler store an error and show a message box, which the
            // timer closes before the next click.
            Campo<TextBox>(j, "txtLink").Text = "https://example.com/x"; Clicar(j, "Transcrever");
            Clicar(j, "Sugestão ou problema");
            // `abertos[0]` is the support dialog closed by the timer, and its technical text must
            // end with the error from the previous click.
            return abertos[0].StartsWith("1.2.0|Programa: ") && abertos[0].EndsWith("\r\nÚltimo erro: Este não é um link de vídeo do YouTube.");
        });

        stub.Kill();
        Console.WriteLine(passou + " passed, " + falhou + " failed");
        // The exit code equals the number of failed tests, so zero means all passed.
        Environment.Exit(falhou);
    }
}
