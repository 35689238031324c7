/*
 * Collects a new PIN twice in a modal form, checks its length and that both entries match, then
 * runs ClientePin.Cambiar on a background thread. Meanwhile the UI thread polls for up to 20
 * seconds and pumps messages so the window stays responsive. ClientePin builds a JSON body by
 * hand, POSTs it over TLS 1.2, and judges the reply by searching for literal key/value text rather
 * than parsing it. Failures come back as an out string shown in the error label. On success the
 * form logs the returned flags, confirms to the user and closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Holds the token and company id only to pass them to ClientePin.Cambiar; the company name is
    /// shown only in the header.
    /// </summary>
    internal class DialogoPin : Form
    {
        private readonly string _token;
        private readonly int _empresa;
        private readonly string _empresaNombre;

        private TextBox _txt1;
        private TextBox _txt2;
        private Label _lblError;
        private Button _btnGuardar;

        /// <summary>
        /// Null token or name become empty strings, so neither the JSON building nor the header
        /// label ever receives null. Armar must run here because Guardar uses the text boxes, error
        /// label and button it creates.
        /// </summary>
        public DialogoPin(string token, int empresa, string empresaNombre)
        {
            _token = token ?? "";
            _empresa = empresa;
            _empresaNombre = empresaNombre ?? "";
            Armar();
        }

        private void Armar()
        {
            Text = "Cambiar mi PIN";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = true;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(250, 249, 246);
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(400, 310);

            Panel cab = new Panel();
            cab.Location = new Point(0, 0);
            cab.Size = new Size(400, 56);
            cab.BackColor = Paleta.Acento;
            Controls.Add(cab);

            Label lt = new Label();
            lt.Text = "Cambiar mi PIN";
            lt.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lt.ForeColor = Color.White;
            lt.AutoSize = false;
            lt.Location = new Point(18, 10);
            lt.Size = new Size(360, 22);
            cab.Controls.Add(lt);

            Label ls = new Label();
            ls.Text = _empresaNombre;
            ls.Font = new Font("Segoe UI", 8.5f);
            ls.ForeColor = Color.FromArgb(245, 252, 248);
            ls.AutoSize = false;
            ls.Location = new Point(18, 32);
            ls.Size = new Size(360, 18);
            cab.Controls.Add(ls);

            Label lInfo = new Label();
            lInfo.Text = "El PIN acompana a su tarjeta QR.\nEntre 4 y 50 caracteres.";
            lInfo.AutoSize = false;
            lInfo.Location = new Point(18, 68);
            lInfo.Size = new Size(364, 36);
            lInfo.ForeColor = Color.FromArgb(90, 84, 74);
            Controls.Add(lInfo);

            // Rows step down 42 px: first field at 116, second at 158, and the error label at 200.
            // The label is 40 px tall, so it ends at 240, above the buttons at 262.
            int yy = 116;
            Label l1 = new Label();
            l1.Text = "PIN nuevo";
            l1.AutoSize = false;
            l1.Location = new Point(18, yy);
            l1.Size = new Size(100, 20);
            Controls.Add(l1);

            _txt1 = new TextBox();
            _txt1.Location = new Point(126, yy - 3);
            _txt1.Size = new Size(250, 26);
            _txt1.Font = new Font("Segoe UI", 10f);
            _txt1.UseSystemPasswordChar = true;
            Controls.Add(_txt1);

            yy += 42;
            Label l2 = new Label();
            l2.Text = "Repitalo";
            l2.AutoSize = false;
            l2.Location = new Point(18, yy);
            l2.Size = new Size(100, 20);
            Controls.Add(l2);

            _txt2 = new TextBox();
            _txt2.Location = new Point(126, yy - 3);
            _txt2.Size = new Size(250, 26);
            _txt2.Font = new Font("Segoe UI", 10f);
            _txt2.UseSystemPasswordChar = true;
            Controls.Add(_txt2);

            yy += 42;
            _lblError = new Label();
            _lblError.Text = "";
            _lblError.AutoSize = false;
            _lblError.Location = new Point(18, yy);
            _lblError.Size = new Size(364, 40);
            _lblError.ForeColor = Color.FromArgb(180, 70, 55);
            _lblError.Font = new Font("Segoe UI", 8.5f);
            Controls.Add(_lblError);

            _btnGuardar = new Button();
            _btnGuardar.Text = "Guardar";
            _btnGuardar.BackColor = Paleta.Acento;
            _btnGuardar.ForeColor = Color.White;
            _btnGuardar.FlatStyle = FlatStyle.Flat;
            _btnGuardar.FlatAppearance.BorderSize = 0;
            _btnGuardar.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _btnGuardar.Location = new Point(174, 262);
            _btnGuardar.Size = new Size(100, 32);
            // AcceptButton below also routes Enter to this button, so pressing Enter in either box
            // runs the same validation and save.
            _btnGuardar.Click += delegate { Guardar(); };
            Controls.Add(_btnGuardar);

            Button btnC = new Button();
            btnC.Text = "Cancelar";
            btnC.Location = new Point(282, 262);
            btnC.Size = new Size(100, 32);
            btnC.DialogResult = DialogResult.Cancel;
            // The button's own DialogResult already closes a modal form; this handler sets the
            // result explicitly and closes it as well.
            btnC.Click += delegate { DialogResult = DialogResult.Cancel; try { Close(); } catch { } };
            Controls.Add(btnC);

            AcceptButton = _btnGuardar;
            CancelButton = btnC;

            // KeyPreview lets the form see Escape before the focused text box consumes it.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    try { Close(); } catch { Close(); }
                }
            };

            // Focus is set on Shown because the control must be visible before it can take focus.
            Shown += delegate { _txt1.Focus(); };
        }

        private void Guardar()
        {
            string pin1 = _txt1.Text ?? "";
            string pin2 = _txt2.Text ?? "";

            // The bounds are inclusive and match the hint text: "123" is rejected and "1234"
            // passes. Length counts UTF-16 characters, not bytes.
            if (pin1.Length < 4 || pin1.Length > 50)
            {
                _lblError.Text = "El PIN debe tener entre 4 y 50 caracteres.";
                _txt1.Focus();
                return;
            }
            if (pin1 != pin2)
            {
                _lblError.Text = "Los dos PIN no son iguales.";
                // Only the confirmation box is cleared, so the user retypes just that entry.
                _txt2.Text = "";
                _txt2.Focus();
                return;
            }

            // The button is disabled because the DoEvents loop below keeps processing clicks, and
            // a second click would otherwise start another save.
            _btnGuardar.Enabled = false;
            _btnGuardar.Text = "Guardando...";
            _lblError.Text = "";

            // These locals are captured by the worker delegate and written there; the UI thread
            // reads them only after the wait loop ends.
            string error = "";
            bool global = false;
            bool empresaOk = false;
            bool ok = false;
            Thread t = new Thread(delegate()
            {
                ok = ClientePin.Cambiar(_token, pin1, _empresa, out global, out empresaOk, out error);
            });
            t.IsBackground = true;
            t.Start();

            // The deadline is 20 s, slightly above the 18 s HTTP timeouts, so the request normally
            // fails on its own first. Polling every 50 ms gives at most about 400 passes.
            DateTime limite = DateTime.Now.AddSeconds(20);
            while (t.IsAlive && DateTime.Now < limite)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            _btnGuardar.Enabled = true;
            _btnGuardar.Text = "Guardar";

            // A live thread here means the deadline passed. The method returns without reading the
            // thread's results, and IsBackground keeps that thread from holding the process open.
            if (t.IsAlive) { _lblError.Text = "El servidor no respondio."; return; }
            // A message from the server or the exception is preferred; otherwise a generic text is
            // shown.
            if (!ok) { _lblError.Text = error != "" ? error : "No se pudo guardar el PIN."; return; }

            // Both flags are logged, but the confirmation shown to the user is the same whatever
            // their values.
            Bitacora.Anotar("PIN cambiado: global=" + global + " empresa=" + _empresa + "=" + empresaOk);
            MessageBox.Show(this,
                "El PIN quedo cambiado." + Environment.NewLine + Environment.NewLine +
                "Ya sirve para pasar su tarjeta en cualquier empresa.",
                "Cambiar mi PIN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    internal static class ClientePin
    {
        public const string URL = "https://servidor.example/caja/api/pin.php";

        private static System.Net.Security.RemoteCertificateValidationCallback _viejo;

        public static bool Cambiar(string token, string pin, int empresa, out bool global, out bool empresaOk, out string error)
        {
            // Every out value is cleared first so each return path leaves them defined.
            global = false; empresaOk = false; error = "";
            try
            {
                // ServicePointManager is process-wide, so this protocol choice also applies to any
                // later request in the process.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // Each string value passes through ClienteLogin.Json before being placed between
                // quotes; empresa goes in as a bare number. The machine name and the Windows user
                // name are sent along with the PIN.
                string json = "{\"accion\":\"cambiar\",\"token\":\"" + ClienteLogin.Json(token)
                    + "\",\"pin\":\"" + ClienteLogin.Json(pin) + "\",\"empresa\":" + empresa
                    + ",\"pcname\":\"" + ClienteLogin.Json(Environment.MachineName)
                    + "\",\"usuario\":\"" + ClienteLogin.Json(Environment.UserName) + "\"}";

                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Timeout covers obtaining the request stream and the response; ReadWriteTimeout
                // covers the reads and writes on those streams.
                req.Timeout = 18000;
                req.ReadWriteTimeout = 18000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] cuerpo = System.Text.Encoding.UTF8.GetBytes(json);
                // ContentLength comes from the encoded byte count, not the string length, because
                // UTF-8 can use several bytes per character ("ñ" takes two).
                req.ContentLength = cuerpo.Length;
                using (System.IO.Stream s = req.GetRequestStream())
                    s.Write(cuerpo, 0, cuerpo.Length);

                string respuesta;
                using (System.Net.HttpWebResponse r = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(r.GetResponseStream(), System.Text.Encoding.UTF8))
                    respuesta = sr.ReadToEnd();

                // Success requires the exact text "ok":true with no whitespace around the colon;
                // any other reply counts as failure.
                if (respuesta.IndexOf("\"ok\":true") < 0)
                {
                    // ClienteLogin.Texto extracts the "error" field; an empty result falls back to
                    // the generic message.
                    string e = ClienteLogin.Texto(respuesta, "error");
                    error = e != "" ? e : "No se pudo guardar el PIN";
                    return false;
                }
                // Both flags are found by the same literal search, so a missing key or any other
                // spelling leaves them false.
                global = respuesta.IndexOf("\"global\":true") >= 0;
                empresaOk = respuesta.IndexOf("\"empresa\":true") >= 0;
                return true;
            }
            catch (System.Net.WebException we)
            {
                // HttpWebRequest throws WebException for error statuses too; when a response body
                // exists, its "error" field is reported. If reading that body fails, or there is
                // no response at all (for example a timeout), control falls through to the
                // connection message.
                try
                {
                    if (we.Response != null)
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(we.Response.GetResponseStream(), System.Text.Encoding.UTF8))
                        {
                            string e = ClienteLogin.Texto(sr.ReadToEnd(), "error");
                            error = e != "" ? e : "No se pudo guardar el PIN";
                            return false;
                        }
                    }
                }
                catch { }
                error = "No se pudo hablar con el servidor";
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, such as building the request, reports the exception's own
                // message.
                error = ex.Message;
                return false;
            }
        }
    }
}
