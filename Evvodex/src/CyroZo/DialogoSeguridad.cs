/*
 * Shows a modal authorisation form and reports whether someone authorised the action. Pedir builds
 * the form, logs the request and the outcome, and returns Autorizado. The form accepts three kinds
 * of proof: an email and password checked by ClienteLicencia, a card string of 32 or more hex
 * characters with a PIN checked by ClienteQR, or a fingerprint matched against templates from
 * ClienteLogin. Every server call runs on a background thread while the UI thread pumps messages
 * until a deadline, and every success path sets Autorizado and Token and ends in
 * CerrarConElLector. SesionCorreo keeps the last successful email in a file so the next dialog
 * starts with it filled in, and ClienteEmpresa and DedoCliente are small records whose ToString
 * gives display text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Evvodex.CyroZo {
    // --------------------------------------------------------------------
    // Pide correo y clave (o tarjeta y PIN, o la huella) antes de hacer
    // algo protegido. Pedir devuelve true si quedo autorizado; si devuelve
    // false, no se hace nada mas.
    // --------------------------------------------------------------------
    internal class DialogoSeguridad : Form
    {
        private readonly string _titulo;
        private readonly string _motivo;
        /// <summary>
        /// Names the protected action in every log line the dialog writes; an empty or null tag
        /// falls back to a fixed one in the constructor.
        /// </summary>
        private readonly string _tag;
        private readonly string _token;
        /// <summary>
        /// Sent as a bare number in the password check; the card and fingerprint paths don't pass
        /// it.
        /// </summary>
        private readonly int    _empresa;

        private TextBox _txtEmail;
        private TextBox _txtClave;
        private Label   _lblError;
        private Label   _lblHuella;
        private Button  _btnOk;
        private LectorHuella _lector;

        /// <summary>
        /// Logging errors are swallowed so a broken log never blocks the prompt. The result is
        /// Autorizado, not the DialogResult, so Cancelar, Esc or the close box all count as a
        /// refusal. The dialog is disposed here, so this returns only the flag and never the token.
        /// </summary>
        public static bool Pedir(IWin32Window padre, string titulo, string motivo, string tag, string token, int empresa)
        {
            using (DialogoSeguridad d = new DialogoSeguridad(titulo, motivo, tag, token, empresa)) {
                try { Bitacora.Anotar("seguridad: pidiendo " + tag + " para " + titulo); } catch {
                }
                d.ShowDialog(padre);
                try { Bitacora.Anotar("seguridad: " + tag + " -> " + (d.Autorizado ? "SI" : "NO")); } catch {
                }
                return d.Autorizado;
            }
        }

        /// <summary>
        /// _ultimoCambio and _rapidos time successive TextChanged events in the email box; MinValue
        /// means there was no previous change, and _rapidos counts consecutive changes under 40 ms.
        /// </summary>
        private DateTime _ultimoCambio = DateTime.MinValue;
        private int      _rapidos      = 0;

        /// <summary>
        /// Only the success paths in Verificar, EntrarConTarjeta and HuellaLeida set this to true.
        /// </summary>
        public bool   Autorizado = false;   // alguien pudo, y tiene token
        public string Token      = "";      // token de quien autorizo

        /// <summary>
        /// Null title, reason and token become defaults so later string work never meets null; the
        /// fields are set before Armar because Armar reads _titulo and _motivo.
        /// </summary>
        public DialogoSeguridad(string titulo, string motivo, string tag, string token, int empresa)
        {
            _titulo  = titulo  ?? "Autorizar";
            _motivo  = motivo  ?? "";
            _tag     = string.IsNullOrEmpty(tag) ? "ACCESO_CAMBIO_LICENCIA" : tag;
            _token   = token   ?? "";
            _empresa = empresa;
            Armar();
        }

        /// <summary>
        /// Lays out a coloured left band and a 356-pixel-wide form column at fixed positions in a
        /// 640x400 client area, then wires the handlers; the reader search waits for Shown.
        /// </summary>
        private void Armar()
        {
            Text            = _titulo;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox      = true;
            StartPosition   = FormStartPosition.CenterParent;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ShowInTaskbar   = false;
            BackColor       = Color.FromArgb(250, 249, 246);
            Font            = new Font("Segoe UI", 9f);
            ClientSize      = new Size(640, 400);

            // Panel izquierdo
            Panel lp = new Panel();
            lp.Location  = new Point(0, 0);
            lp.Size      = new Size(230, 400);
            lp.BackColor = Paleta.Acento;
            Controls.Add(lp);

            Panel ico = new Panel();
            ico.Location  = new Point(24, 24);
            ico.Size      = new Size(44, 44);
            ico.BackColor = Color.Transparent;
            lp.Controls.Add(ico);

            Label lblEmp = new Label();
            lblEmp.Text      = "EVVODEX Software";
            lblEmp.Font      = new Font("Segoe UI", 11, FontStyle.Bold);
            lblEmp.ForeColor = Color.White;
            lblEmp.AutoSize  = true;
            lblEmp.BackColor = Color.Transparent;
            lblEmp.Location  = new Point(76, 28);
            lp.Controls.Add(lblEmp);

            Label lblProd = new Label();
            lblProd.Text      = "ALTIROPOS";
            lblProd.Font      = new Font("Segoe UI", 7f);
            lblProd.ForeColor = Color.FromArgb(220, 240, 232);
            lblProd.AutoSize  = true;
            lblProd.BackColor = Color.Transparent;
            lblProd.Location  = new Point(78, 48);
            lp.Controls.Add(lblProd);

            Label lblCfg = new Label();
            lblCfg.Text      = "SEGURIDAD";
            lblCfg.Font      = new Font("Segoe UI", 7f, FontStyle.Bold);
            lblCfg.ForeColor = Color.FromArgb(200, 235, 220);
            lblCfg.AutoSize  = true;
            lblCfg.BackColor = Color.Transparent;
            lblCfg.Location  = new Point(26, 130);
            lp.Controls.Add(lblCfg);

            Label lblCfgT = new Label();
            lblCfgT.Text      = _titulo;
            lblCfgT.Font      = new Font("Segoe UI", 13, FontStyle.Bold);
            lblCfgT.ForeColor = Color.White;
            lblCfgT.AutoSize  = false;
            lblCfgT.BackColor = Color.Transparent;
            lblCfgT.Size      = new Size(190, 60);
            lblCfgT.Location  = new Point(26, 152);
            lp.Controls.Add(lblCfgT);

            Label lblCfgSub = new Label();
            lblCfgSub.Text      = "EVVODEX Software  |  www.evvodex.com";
            lblCfgSub.Font      = new Font("Segoe UI", 7);
            lblCfgSub.ForeColor = Color.FromArgb(200, 235, 220);
            lblCfgSub.AutoSize  = false;
            lblCfgSub.BackColor = Color.Transparent;
            lblCfgSub.Size      = new Size(200, 16);
            lblCfgSub.Location  = new Point(26, 372);
            lp.Controls.Add(lblCfgSub);

            // Panel derecho + formulario
            int px = 256;

            Label lblMotivo = new Label();
            lblMotivo.Text      = _motivo;
            lblMotivo.AutoSize  = false;
            lblMotivo.Size      = new Size(356, 54);
            lblMotivo.Location  = new Point(px, 24);
            lblMotivo.ForeColor = Color.FromArgb(70, 62, 50);
            Controls.Add(lblMotivo);

            Label lblUser = new Label();
            lblUser.Text      = "Correo o tarjeta";
            lblUser.AutoSize  = false;
            lblUser.Size      = new Size(356, 18);
            lblUser.Location  = new Point(px, 88);
            Controls.Add(lblUser);

            _txtEmail = new TextBox();
            _txtEmail.Location = new Point(px, 108);
            _txtEmail.Size     = new Size(356, 28);
            _txtEmail.Font     = new Font("Segoe UI", 10);
            Controls.Add(_txtEmail);

            Label lblPass = new Label();
            lblPass.Text      = "Clave o PIN";
            lblPass.AutoSize  = false;
            lblPass.Size      = new Size(356, 18);
            lblPass.Location  = new Point(px, 148);
            Controls.Add(lblPass);

            _txtClave = new TextBox();
            _txtClave.Location             = new Point(px, 168);
            _txtClave.Size                 = new Size(356, 28);
            _txtClave.Font                 = new Font("Segoe UI", 10);
            _txtClave.UseSystemPasswordChar = true;
            Controls.Add(_txtClave);

            _lblHuella = new Label();
            _lblHuella.Text      = "Huella: buscando el lector...";
            _lblHuella.Font      = new Font("Segoe UI", 8.5f);
            _lblHuella.ForeColor = Color.FromArgb(140, 132, 120);
            _lblHuella.AutoSize  = false;
            _lblHuella.Size      = new Size(356, 20);
            _lblHuella.Location  = new Point(px, 206);
            Controls.Add(_lblHuella);

            _lblError = new Label();
            _lblError.Text      = "";
            _lblError.AutoSize  = false;
            _lblError.Size      = new Size(356, 60);
            _lblError.Location  = new Point(px, 230);
            _lblError.ForeColor = Color.FromArgb(180, 70, 55);
            _lblError.Font      = new Font("Segoe UI", 8.5f);
            Controls.Add(_lblError);

            Button btnCancel = new Button();
            btnCancel.Text            = "Cancelar";
            // Both buttons align to the right edge of the column at px + 356: Autorizar starts at
            // 256 + 356 - 120 = 492, Cancelar at 382, so Cancelar ends 10 px before Autorizar.
            btnCancel.Location        = new Point(px + 356 - 230, 340);
            btnCancel.Size            = new Size(100, 36);
            btnCancel.DialogResult    = DialogResult.Cancel;
            // Autorizado stays false on this path, so Pedir reports a refusal.
            btnCancel.Click           += (s, e) => {
                DialogResult = DialogResult.Cancel;
                try { Close(); } catch { }
            };
            Controls.Add(btnCancel);

            _btnOk = new Button();
            _btnOk.Text               = "Autorizar";
            _btnOk.BackColor          = Paleta.Acento;
            _btnOk.ForeColor          = Color.White;
            _btnOk.FlatStyle          = FlatStyle.Flat;
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.Font               = new Font("Segoe UI", 10, FontStyle.Bold);
            _btnOk.Size               = new Size(120, 36);
            _btnOk.Location           = new Point(px + 356 - 120, 340);
            _btnOk.Cursor             = Cursors.Hand;
            _btnOk.Click              += (s, e) => Verificar();
            Controls.Add(_btnOk);

            // Enter that nothing else consumes clicks Autorizar and so runs Verificar; Esc maps to
            // Cancelar.
            AcceptButton = _btnOk;
            ControlBox   = true;
            CancelButton = btnCancel;

            // Handlers run in subscription order, so this one moves focus to the password before
            // the card handler below checks the text.
            _txtEmail.KeyDown += (s, e) => {
                // Enter en el correo pasa a la clave.
                if (e.KeyCode == Keys.Return) {
                    e.SuppressKeyPress = true;
                    _txtClave.Focus();
                    _txtClave.SelectAll();
                }
            };
            _txtClave.KeyDown += (s, e) => {
                // Enter in the password box submits straight away instead of going through the
                // accept button.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Verificar(); }
            };
            // Al cerrar se cancela el lector de huella.
            FormClosing += (s, e) => {
                try { if (_lector != null) _lector.Cancelar(); } catch { }
                // Makes the close go ahead even if an earlier handler asked to cancel it.
                e.Cancel = false;
            };
            // ------------------------------------------------------------------
            // Si lo escrito es solo hexadecimal y de 32 o mas caracteres, o
            // llega tan rapido como lo escribe un lector de tarjetas, se oculta
            // como una clave.
            // ------------------------------------------------------------------
            _txtEmail.TextChanged += (s, e) => {
                try {
                    string actual = _txtEmail.Text ?? "";
                    // An empty box resets the mask and the timer, so the next input starts
                    // unmasked with a fresh run count.
                    if (actual.Length == 0) {
                        _txtEmail.UseSystemPasswordChar = false;
                        _rapidos     = 0;
                        _ultimoCambio = DateTime.MinValue;
                        return;
                    }
                    // entre is the gap since the previous change in milliseconds; the first change
                    // after a reset gets 9999, so it never counts as fast.
                    DateTime ahora = DateTime.Now;
                    double entre = _ultimoCambio == DateTime.MinValue ? 9999
                                   : (ahora - _ultimoCambio).TotalMilliseconds;
                    _ultimoCambio = ahora;

                    // Any slow change breaks the run. A reader sending keys 10 ms apart reaches
                    // _rapidos = 16 on its 17th character, while a person typing every 150 ms
                    // stays at 0.
                    if (entre < 40) _rapidos++; else _rapidos = 0;

                    // hex keeps only the hex digits of the lowercased text; if it is as long as
                    // the original, every character was hex. For example, 32 hex digits qualify,
                    // but any text containing '@' never does.
                    string hex = "";
                    foreach (char c in actual.ToLowerInvariant()) {
                        if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                            hex += c;
                    }
                    bool tarjeta = (hex.Length >= 32 && hex.Length == actual.Length)
                                   || (_rapidos >= 16);

                    // The mask flips only when the verdict changes, and the caret goes back to the
                    // end of the text so typing continues there.
                    if (tarjeta != _txtEmail.UseSystemPasswordChar) {
                        _txtEmail.UseSystemPasswordChar = tarjeta;
                        _txtEmail.SelectionStart        = _txtEmail.Text.Length;
                    }
                } catch { }
            };
            // On Enter with trimmed text made only of 32 or more hex digits, the box is replaced
            // by the lowercase hex, kept masked, and focus moves to the PIN; any other text is
            // left alone.
            _txtEmail.KeyDown += (s, e) => {
                if (e.KeyCode != Keys.Return) return;
                string txt = _txtEmail.Text.Trim();

                string hex = "";
                foreach (char c in txt.ToLowerInvariant())
                    if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) hex += c;
                if (hex.Length < 32 || hex.Length != txt.Length) return;

                e.SuppressKeyPress = true;
                _txtEmail.Text                 = hex;
                _txtEmail.UseSystemPasswordChar = true;
                _txtClave.Focus();
                _txtClave.SelectAll();
                _lblError.Text      = "Tarjeta leida. Escriba el PIN.";
                _lblError.ForeColor = Color.FromArgb(45, 122, 88);
            };

            // Esc cierra el dialogo.
            KeyPreview = true;
            // KeyPreview lets the form see Esc before the focused box, so Esc closes from any
            // field without authorising.
            this.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) {
                    e.SuppressKeyPress = true;
                    try { Close(); } catch { Close(); }
                }
            };

            // Runs once the form is on screen, so the prefill and the reader search happen only
            // after the dialog is visible.
            Shown += (s, e) => {
                try {
                    // Resets the masking state before prefilling, so the programmatic text change
                    // starts a fresh timing run.
                    _txtEmail.UseSystemPasswordChar = false;
                    _rapidos      = 0;
                    _ultimoCambio = DateTime.MinValue;
                    // Si ya entro antes, dejamos su correo listo y a escribir
                    // la clave.
                    string recordado = SesionCorreo.Leer();
                    if (recordado != "") _txtEmail.Text = recordado;
                } catch { }
                if (_txtEmail.Text != "") _txtClave.Focus(); else _txtEmail.Focus();
                // When a reader is found, BuscarLector moves focus back to the email box even if
                // the password box had it.
                BuscarLector();
            };
        }

        /// <summary>
        /// Runs before the focused control and the accept button see the key. For card text it
        /// converts the box and moves to the PIN, and returning true stops the Enter there; any
        /// other Enter goes to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter dentro del correo: si lo escrito es una tarjeta, se deja
            // oculta y se pasa al PIN.
            if (keyData == Keys.Return && _txtEmail != null && _txtEmail.Focused) {
                // Applies the same trim and all-hex, 32-or-more rule as the KeyDown handler and
                // Verificar, so every path accepts the same card strings.
                string txt = (_txtEmail.Text ?? "").Trim();

                string hex = "";
                foreach (char c in txt.ToLowerInvariant())
                    if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) hex += c;

                if (hex.Length >= 32 && hex.Length == txt.Length) {
                    _txtEmail.Text                   = hex;
                    _txtEmail.UseSystemPasswordChar  = true;
                    _txtClave.Focus();
                    _txtClave.SelectAll();
                    _lblError.Text      = "Tarjeta leida. Escriba el PIN.";
                    _lblError.ForeColor = Color.FromArgb(45, 122, 88);
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Creates the reader wrapper each time the form is shown. Without a device it only updates
        /// the label and never starts listening, so only password or card entry remain.
        /// </summary>
        private void BuscarLector()
        {
            _lector = new LectorHuella();
            if (!_lector.Disponible()) {
                _lblHuella.Text      = "Huella: sin lector en este equipo";
                _lblHuella.ForeColor = Color.FromArgb(150, 142, 130);
                return;
            }
            _lblHuella.Text      = "Huella activa  -  apoye el dedo";
            _lblHuella.ForeColor = Color.FromArgb(45, 122, 88);
            Activate();
            _txtEmail.Focus();
            Escuchar();
        }

        /// <summary>
        /// Posts the capture to the UI thread's queue, so it runs after the current handler
        /// returns. A null sample or a thrown capture ends listening, and only HuellaLeida's
        /// failure path posts the next capture.
        /// </summary>
        private void Escuchar()
        {
            // Repetitivo: cada apoyo del dedo cuenta.
            if (_lector == null) return;
            BeginInvoke((Action)(() => {
                byte[] muestra = null;
                try { muestra = _lector.Capturar(0); } catch { }
                if (muestra == null) return;
                HuellaLeida(muestra);
            }));
        }

        /// <summary>
        /// Matches a sample away from the UI thread. It then either authorises through a stored
        /// pass for the matched email or asks once for the password; an unmatched print restarts
        /// listening.
        /// </summary>
        private void HuellaLeida(byte[] muestra)
        {
            _lblHuella.Text      = "Leyendo la huella...";
            _lblHuella.ForeColor = Color.FromArgb(120, 108, 88);

            List<HuellaGuardada> guardadas = null;
            MatchHuella          match      = null;

            // The worker writes the captured locals guardadas and match. If the 25 s deadline
            // passes first, match is still null and the print is reported as not recognised.
            Thread t = new Thread(delegate() {
                string error = "";
                guardadas = ClienteLogin.Templates(out error);
                // An empty template list gives a not-found result whose Motivo carries the server
                // error or a default, and that text ends up in the error label.
                if (guardadas.Count == 0) { match = new MatchHuella(); match.Motivo = error != "" ? error : "No hay huellas registradas"; }
                else match = VerificadorHuella.Buscar(muestra, guardadas);
            });
            t.IsBackground = true; t.Start();

            DateTime limite = DateTime.Now.AddSeconds(25);
            // Pumping messages every 50 ms keeps the window painting and responsive while it
            // waits.
            while (t.IsAlive && DateTime.Now < limite) {
                Application.DoEvents();
                Thread.Sleep(50);
            }

            if (match != null && match.Encontrada) {
                _lblHuella.Text      = "Huella reconocida: " + match.Email;
                _lblHuella.ForeColor = Color.FromArgb(45, 122, 88);
                _txtEmail.Text       = match.Email;

                // Si hay un pase guardado para ese correo, se entra sin la
                // clave. Si el pase ya no sirve, se borra y se pide la clave.
                string pase = AlmacenPase.Leer(match.Email);
                // An empty string means no pass is stored for this email.
                if (pase != "") {
                    SesionPase sp = null;
                    // Redemption gets 15 s; a timeout leaves sp null and is handled like a
                    // rejected pass.
                    Thread p = new Thread(delegate() { sp = ClientePase.Canjear(pase); });
                    p.IsBackground = true; p.Start();
                    DateTime lim = DateTime.Now.AddSeconds(15);
                    _lblError.Text      = "Entrando con la huella...";
                    _lblError.ForeColor = Color.FromArgb(45, 122, 88);
                    while (p.IsAlive && DateTime.Now < lim) { Application.DoEvents(); Thread.Sleep(50); }

                    if (sp != null && sp.Ok) {
                        Autorizado = true;
                        Token      = sp.Token;
                        // El pase era de un uso: se guarda otro para la proxima huella.
                        string errPase;
                        string nuevo = ClientePase.Pedir(sp.Token, out errPase);
                        if (nuevo != "") AlmacenPase.Guardar(match.Email, nuevo);
                        Bitacora.Anotar("seguridad: " + _tag + " autorizado por huella  " + match.Email);
                        CerrarConElLector();
                        return;
                    }
                    // The pass is deleted after any failure, so the next fingerprint for this
                    // email goes straight to the password prompt.
                    AlmacenPase.Borrar(match.Email);
                }

                // The matched email is already in the box, so typing the password and pressing
                // Enter checks it through Verificar.
                _lblError.Text      = "Huella reconocida. Escriba su clave una vez.";
                _lblError.ForeColor = Color.FromArgb(45, 122, 88);
                _txtClave.Focus();
                return;
            }

            _lblHuella.Text      = "No reconozco esa huella  -  use su clave";
            _lblHuella.ForeColor = Color.FromArgb(180, 90, 75);
            // Shows the match's reason when it has one, then listens again for another try.
            _lblError.Text       = match != null && match.Motivo != "" ? match.Motivo : "No reconozco esa huella";
            Escuchar();
        }

        /// <summary>
        /// Runs from Autorizar, from Enter in the password box and through the accept button. Both
        /// fields must be filled, including the PIN for a card.
        /// </summary>
        private void Verificar()
        {
            string email = _txtEmail.Text.Trim();
            string clave = _txtClave.Text;

            if (email == "" || clave == "") {
                _lblError.Text = "Escriba el correo y la clave, o use la huella.";
                return;
            }

            // Tarjeta magnetica: no es un correo, se entra con tarjeta y PIN.
            string hex = "";
            foreach (char c in email.ToLowerInvariant())
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) hex += c;
            // Same card rule as the masking code; the lowercase hex, not the typed text, goes to
            // EntrarConTarjeta.
            if (hex.Length >= 32 && hex.Length == email.Length) {
                EntrarConTarjeta(hex, clave);
                return;
            }

            // Disabling the button keeps it from starting a second check while the loop below
            // pumps messages.
            _btnOk.Enabled   = false;
            _btnOk.Text      = "Verificando...";
            _lblError.Text    = "";
            string error     = "";
            string token     = "";
            string nombre    = "";
            string porque    = "";
            bool   ok        = false;
            // token, nombre, porque and error are locals captured by the lambda and filled through
            // the out parameters on the worker thread.
            Thread hilo      = new Thread(() => {
                ok = ClienteLicencia.Verificar(email, clave, _empresa, out token, out nombre, out porque, out error);
            });
            hilo.IsBackground = true;
            hilo.Start();
            // The 20 s wait is longer than the request's 18 s timeouts, so the call normally ends
            // with a result or an error first. A thread still running after the wait is left
            // behind, and as a background thread it doesn't keep the process alive.
            DateTime limite = DateTime.Now.AddSeconds(20);
            while (hilo.IsAlive && DateTime.Now < limite) {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
            _btnOk.Enabled = true;
            _btnOk.Text    = "Autorizar";
            if (hilo.IsAlive) { _lblError.Text = "El servidor no respondio."; return; }
            if (!ok) {
                // Only the password is cleared, so the email stays for another try.
                _lblError.Text = error != "" ? error : "No autorizado.";
                _txtClave.Text = "";
                _txtClave.Focus();
                return;
            }
            Autorizado = true;
            Token      = token;
            // The email is remembered only after a successful check, and errors while saving it
            // are ignored.
            try { SesionCorreo.Guardar(email); } catch { }
            Bitacora.Anotar("seguridad: " + _tag + " autorizado por " + email + "  porque=" + porque);
            CerrarConElLector();
        }

        /// <summary>
        /// qr is the lowercase hex from the box. On success the server's email is remembered, so
        /// the next dialog shows that email rather than the card string.
        /// </summary>
        private void EntrarConTarjeta(string qr, string pin)
        {
            _btnOk.Enabled   = false;
            _btnOk.Text      = "Verificando...";
            _lblError.Text    = "";
            string error = "", token = "", nombre = "", correo = "";
            List<Empresa> lista = new List<Empresa>();
            bool ok = false;
            Thread hilo = new Thread(delegate() {
                ok = ClienteQR.Entrar(qr, pin, out token, out nombre, out correo, out lista, out error);
            });
            hilo.IsBackground = true;
            hilo.Start();
            DateTime limite = DateTime.Now.AddSeconds(20);
            while (hilo.IsAlive && DateTime.Now < limite) {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
            _btnOk.Enabled = true;
            _btnOk.Text    = "Autorizar";
            if (hilo.IsAlive) { _lblError.Text = "El servidor no respondio."; return; }
            if (!ok) {
                _lblError.Text = error != "" ? error : "La tarjeta o el PIN no son correctos.";
                _txtClave.Text = "";
                _txtClave.Focus();
                return;
            }
            Autorizado = true;
            Token      = token;
            try { SesionCorreo.Guardar(correo); } catch { }
            Bitacora.Anotar("seguridad: " + _tag + " autorizado por tarjeta  " + correo);
            CerrarConElLector();
        }

        /// <summary>
        /// Setting DialogResult ends the modal loop. The reader is cancelled here after Close as
        /// well as in FormClosing, and errors from either call are ignored.
        /// </summary>
        private void CerrarConElLector()
        {
            DialogResult = DialogResult.OK;
            try { Close(); } catch {
            }
            try { if (_lector != null) _lector.Cancelar(); } catch {
            }
        }
    }

    // Verifica correo y clave contra el servidor de licencias.
    internal static class ClienteLicencia
    {
        public const string URL = "https://api.caja.example/caja/api/licencia.php";

        /// <summary>
        /// Every out parameter starts empty and stays empty unless filled. Success needs a response
        /// body that contains the ok marker; every failure returns false with a message in error
        /// instead of throwing.
        /// </summary>
        public static bool Verificar(string email, string clave, int empresa,
                                     out string token, out string nombre,
                                     out string porque, out string error)
        {
            token = ""; nombre = ""; porque = ""; error = "";

            try {
                // ServicePointManager is process-wide, so this TLS 1.2 setting also applies to
                // every other HttpWebRequest the program makes later.
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                // The JSON is built by hand: text values go through ClienteLogin.Json and sit in
                // quotes, while empresa and the module key are written bare, with 0 when the key
                // is null.
                string body = "{\"accion\":\"verificar\",\"email\":\"" + ClienteLogin.Json(email)
                            + "\",\"clave\":\""    + ClienteLogin.Json(clave)
                            + "\",\"empresa\":"    + empresa
                            + ",\"pcname\":\""     + ClienteLogin.Json(System.Environment.MachineName)
                            + "\",\"usuario\":\""  + ClienteLogin.Json(System.Environment.UserName)
                            + "\",\"modulo\":"     + (Modulo.Actual.Clave ?? "0") + "}";

                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                req.Method = "POST";
                req.ContentType = "application/json";
                // 18 s for connecting and for reading, kept under the dialog's 20 s wait.
                req.Timeout = 18000;
                req.ReadWriteTimeout = 18000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";

                byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                // The length is the UTF-8 byte count, not the character count; for example, "ñ"
                // counts as 2.
                req.ContentLength = data.Length;
                using (System.IO.Stream rs = req.GetRequestStream()) {
                    rs.Write(data, 0, data.Length);
                }

                string resp = "";
                using (System.Net.HttpWebResponse res = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8)) {
                    resp = sr.ReadToEnd();
                }

                // Success needs the exact text "ok":true with no space after the colon; otherwise
                // the error field, or a default, becomes the message.
                if (resp.IndexOf("\"ok\":true") < 0) {
                    string m = ClienteLogin.Texto(resp, "error");
                    error = m != "" ? m : "No autorizado";
                    return false;
                }
                token  = ClienteLogin.Texto(resp, "token");
                nombre = ClienteLogin.Texto(resp, "nombre");
                porque = ClienteLogin.Texto(resp, "porque");
                return true;
            } catch (System.Net.WebException wex) {
                try {
                    if (wex.Response != null) {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(wex.Response.GetResponseStream(), System.Text.Encoding.UTF8)) {
                            string b = sr.ReadToEnd();
                            string m = ClienteLogin.Texto(b, "error");
                            error = m != "" ? m : "No autorizado";
                            return false;
                        }
                    }
                } catch { }
                error = "No se pudo hablar con el servidor";
                return false;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }
    }

    // ------------------------------------------------------------------
    // El correo de la ultima entrada exitosa, para dejarlo prellenado la
    // siguiente vez que el dialogo aparece. No guarda la clave.
    // ------------------------------------------------------------------
    internal static class SesionCorreo
    {
        /// <summary>
        /// A per-user file in the roaming application data folder.
        /// </summary>
        private static string Ruta()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EVVODEX", "cyrozo-correo.txt");
        }

        /// <summary>
        /// A missing file or a read error both give "". The text is trimmed so a trailing newline
        /// never reaches the box, and Shown treats "" as nothing remembered.
        /// </summary>
        public static string Leer()
        {
            try {
                string f = Ruta();
                if (!System.IO.File.Exists(f)) return "";
                return System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8).Trim();
            } catch { return ""; }
        }

        /// <summary>
        /// Creates the folder on the first save and overwrites the file as UTF-8 without a byte
        /// order mark. A null email is stored as empty, which Leer returns as nothing remembered.
        /// </summary>
        public static void Guardar(string email)
        {
            try {
                string f = Ruta();
                string d = System.IO.Path.GetDirectoryName(f);
                if (!System.IO.Directory.Exists(d)) System.IO.Directory.CreateDirectory(d);
                System.IO.File.WriteAllText(f, email ?? "", new System.Text.UTF8Encoding(false));
            } catch { }
        }

    }

    internal class ClienteEmpresa
    {
        public int    Codigo;
        public int    Rut;      // numerico sin DV
        public string RutDv = "";
        public string Nombre = "";
        public string Tipo   = "";
        public bool   TieneHuella;

        /// <summary>
        /// Groups the digits in threes from the right with dots, then adds the check digit after a
        /// dash when there is one. For example, Rut 12345678 gives "678", then "345.678", then
        /// "12.345.678", and with RutDv "5" the result is "12.345.678-5".
        /// </summary>
        public string RutBonito()
        {
            string n = Rut.ToString();
            string s = "";
            for (int i = n.Length; i > 0; i -= 3)
                s = (s == "" ? n.Substring(Math.Max(0, i - 3), Math.Min(3, i)) : n.Substring(Math.Max(0, i - 3), Math.Min(3, i)) + "." + s);
            return s + (RutDv != "" ? "-" + RutDv : "");
        }
        /// <summary>
        /// List and combo boxes display the company name.
        /// </summary>
        public override string ToString() { return Nombre; }
    }

    internal class DedoCliente
    {
        public int    Dedo;
        public bool   Listo;           // tiene huella
        public bool   EnFicha;
        public string Md5 = "";
        public string Lector = "";

        /// <summary>
        /// Builds the display text for one finger; for example, Dedo 3 with Listo set and no Lector
        /// gives "Dedo 3   registrada", and with Listo clear gives "Dedo 3   sin registrar".
        /// </summary>
        public override string ToString()
        {
            string s = "Dedo " + Dedo;
            if (Listo) {
                s += "   " + (Lector != "" ? Lector : "registrada");
            } else {
                s += "   sin registrar";
            }
            if (EnFicha) s += "   (VB6)";
            return s;
        }
    }
}
