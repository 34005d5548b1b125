/*
 * A modal dialog that collects a support message (problem, suggestion or question) with a title, a
 * description, an optional contact and an optional block of technical data, then posts it as a
 * URL-encoded form to a support endpoint. The constructor builds a fixed layout and wires three
 * handlers: the checkbox greys or enables the technical box, the copy button puts the Relatorio
 * text on the clipboard, and the send button runs Enviar. Tipo and Relatorio read the controls
 * when called, so the copied report and the posted fields both match what is on screen. The dialog
 * closes with OK only after the server answers with a status=ok line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace VALNORO {
    /// <summary>
    /// Falar com o suporte direto do programa — a mensagem vai para o painel
    /// de atendimento.
    /// </summary>
    class SupportForm : Form {
        /// <summary>
        /// Both values come from the caller and the user never edits them; tecnico is shown in
        /// txtTec and is sent or copied only while chkTec is checked.
        /// </summary>
        string versao, tecnico;
        RadioButton rbP, rbS, rbD;
        TextBox txtTit, txtDesc, txtContato, txtTec;
        CheckBox chkTec;
        Button btnEnviar;

        public SupportForm(string versao, string tecnico) {
            this.versao = versao; this.tecnico = tecnico;
            Text = "Falar com o suporte - Transcrever YouTube VALNORO";
            ClientSize = new Size(620, 700);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;

            Label lt = new Label { Text = "Sugestão ou problema", Font = new Font("Segoe UI", 16F, FontStyle.Bold), Location = new Point(24, 14), AutoSize = true };
            Label ls = new Label { Text = "Fale com a VALNORO Informática direto do programa: a mensagem chega no nosso painel de atendimento, sem precisar abrir o WhatsApp.", Location = new Point(26, 52), Size = new Size(570, 44), ForeColor = Color.FromArgb(90, 100, 110) };
            Label lq = new Label { Text = "O que você quer enviar?", Location = new Point(26, 100), AutoSize = true };
            rbP = new RadioButton { Text = "Problema", Checked = true, Location = new Point(28, 126), AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            rbS = new RadioButton { Text = "Sugestão", Location = new Point(200, 126), AutoSize = true };
            rbD = new RadioButton { Text = "Dúvida", Location = new Point(360, 126), AutoSize = true };
            Label lti = new Label { Text = "Título (resuma em uma frase)", Location = new Point(26, 162), AutoSize = true, ForeColor = Color.FromArgb(70, 80, 90) };
            txtTit = new TextBox { Location = new Point(26, 186), Size = new Size(568, 28), MaxLength = 160 };
            Label ld = new Label { Text = "Descrição", Location = new Point(26, 226), AutoSize = true, ForeColor = Color.FromArgb(70, 80, 90) };
            txtDesc = new TextBox { Location = new Point(26, 250), Size = new Size(568, 140), Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 4000 };
            Label lc = new Label { Text = "Contato para resposta (opcional)", Location = new Point(26, 402), AutoSize = true, ForeColor = Color.FromArgb(70, 80, 90) };
            txtContato = new TextBox { Location = new Point(26, 426), Size = new Size(568, 28), MaxLength = 120 };
            Label lcs = new Label { Text = "Sem contato não conseguimos responder. Nunca pedimos senha nem dados pessoais.", Location = new Point(26, 458), Size = new Size(568, 22), ForeColor=Color.FromArgb(90,100,110), Font=new Font("Segoe UI",9F) };
            chkTec = new CheckBox { Text = "Incluir dados técnicos (ajuda a resolver mais rápido)", Checked = true, Location = new Point(26, 486), AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            txtTec = new TextBox { Location = new Point(26, 514), Size = new Size(568, 100), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F), Text = tecnico, BackColor = Color.FromArgb(248, 249, 250) };
            Button bCopiar = new Button { Text = "Copiar relatório", Location = new Point(26, 636), Size = new Size(170, 40), FlatStyle = FlatStyle.System };
            Button bCancel = new Button { Text = "Cancelar", Location = new Point(366, 636), Size = new Size(110, 40), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
            btnEnviar = new Button { Text = "Enviar", Location = new Point(486, 636), Size = new Size(108, 40), BackColor = Color.FromArgb(255, 107, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            btnEnviar.FlatAppearance.BorderSize = 0;

            Controls.AddRange(new Control[] { lt, ls, lq, rbP, rbS, rbD, lti, txtTit, ld, txtDesc, lc, txtContato, lcs, chkTec, txtTec, bCopiar, bCancel, btnEnviar });
            CancelButton = bCancel;
            // Unchecking only greys the box and leaves its text in place, so Relatorio and Enviar
            // test chkTec.Checked themselves to decide whether tecnico is included.
            chkTec.CheckedChanged += delegate { txtTec.Enabled = chkTec.Checked; };
            bCopiar.Click += delegate { Clipboard.SetText(Relatorio()); MessageBox.Show("Relatório copiado. Você pode colar no WhatsApp ou e-mail.", "VALNORO Informática"); };
            btnEnviar.Click += delegate { Enviar(); };
        }

        /// <summary>
        /// rbP starts checked and is also the fallback, so any state where neither rbS nor rbD is
        /// checked yields "problema".
        /// </summary>
        string Tipo() { return rbS.Checked ? "sugestao" : (rbD.Checked ? "duvida" : "problema"); }
        string Relatorio() {
            // For example, Dúvida with title "Erro", an empty description and an empty contact
            // gives "[DUVIDA] Erro", a blank line, an empty description line, a blank line, then
            // "Contato: " with nothing after it.
            return "[" + Tipo().ToUpper() + "] " + txtTit.Text.Trim() + "\r\n\r\n" + txtDesc.Text.Trim() +
                   "\r\n\r\nContato: " + txtContato.Text.Trim() + (chkTec.Checked ? "\r\n\r\n" + tecnico : "");
        }

        void Enviar() {
            // Either a title or a description is enough, and whitespace-only text counts as empty;
            // the contact is never required.
            if (txtTit.Text.Trim().Length == 0 && txtDesc.Text.Trim().Length == 0) { MessageBox.Show("Escreva um título ou uma descrição.", "VALNORO Informática"); return; }
            // UploadString below is synchronous and runs on the UI thread, so the button is
            // disabled against a second submit and the wait cursor is shown; the finally block
            // restores both on every path.
            btnEnviar.Enabled = false; Cursor = Cursors.WaitCursor;
            try {
                string os = Environment.OSVersion.VersionString;
                Dictionary<string,string> p = new Dictionary<string,string>();
                p["produto"] = "transcritor"; p["tipo"] = Tipo(); p["titulo"] = txtTit.Text.Trim(); p["descricao"] = txtDesc.Text.Trim();
                p["contato"] = txtContato.Text.Trim(); p["tecnico"] = chkTec.Checked ? tecnico : ""; p["versao"] = versao;
                // The OS description is capped at 60 characters, so a 75-character string sends
                // only its first 60.
                p["windows"] = os.Length > 60 ? os.Substring(0,60) : os; p["etapa"] = "programa";
                StringBuilder data = new StringBuilder();
                // Each key and value is percent-encoded with EscapeDataString before the pairs are
                // joined with '&', so a title such as "a&b" travels as titulo=a%26b and cannot
                // split into extra fields.
                foreach (KeyValuePair<string,string> kv in p) { if (data.Length > 0) data.Append('&'); data.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value)); }
                string resp;
                using (WebClient wc = new WebClient()) {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.Encoding = Encoding.UTF8;
                    // The SUPORTE_URL environment variable, when set, replaces the built-in
                    // endpoint; a non-success HTTP status makes WebClient throw, which lands in
                    // the catch block.
                    resp = wc.UploadString(Environment.GetEnvironmentVariable("SUPORTE_URL") ?? "https://support.example/api/suporte_relatar.php", data.ToString());
                }
                string prot = "", ok = "";
                // The reply is read as key=value lines: a status=ok line anywhere marks success,
                // and the text after the 10-character "protocolo=" prefix becomes the protocol,
                // with the last such line winning; Trim drops the '\r' left by CRLF line endings.
                foreach (string line in resp.Split('\n')) {
                    string l = line.Trim();
                    if (l == "status=ok") ok = "ok";
                    if (l.StartsWith("protocolo=")) prot = l.Substring(10);
                }
                if (ok == "ok") {
                    MessageBox.Show("Mensagem enviada! Obrigado.\nProtocolo: " + prot, "VALNORO Informática");
                    DialogResult = DialogResult.OK; Close();
                } else {
                    // A reply without status=ok leaves the form open and shows the server's raw
                    // text so the user can see why.
                    MessageBox.Show("Não foi possível enviar agora. Use \"Copiar relatório\" e mande pelo WhatsApp (00) 90000-0000.\n\n" + resp.Trim(), "VALNORO Informática");
                }
            } catch (Exception ex) {
                // Any exception, whether from the network, an HTTP error or a bad URL, keeps the
                // form open with its contents intact, so the user can retry or copy the report
                // instead.
                MessageBox.Show("Sem conexão com o servidor. Use \"Copiar relatório\" e mande pelo WhatsApp (00) 90000-0000.\n\n" + ex.Message, "VALNORO Informática");
            } finally { Cursor = Cursors.Default; btnEnviar.Enabled = true; }
        }
    }
}
