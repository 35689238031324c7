/*
 * Opens the serial port chosen in the window, shows each received chunk with control bytes spelled
 * out, and pulls a weight out of the accumulated text with the editable regex. The port's
 * DataReceived handler runs off the UI thread. It only reads the chunk and hands it to Procesar
 * through BeginInvoke, so the buffer and counters are touched on the UI thread alone. Procesar
 * updates the last weight and the steady flag, and a 250 ms timer repaints the big label from
 * those fields, so the display lags the data by at most one tick. Toggling the port, the Cerrar
 * button and closing the window all release the port through Parar.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Evvodex.Servicios
{
    // Ventanita para ver qué manda la balanza, en vivo.
    //
    // Abre el puerto, muestra lo que llega tal cual y lo traduce con el patron
    // configurado, para verificar de paso que la regex le achunta al formato.

    internal class VisorBalanza : Form
    {
        // las balanzas varían: esta captura números decimales sueltos.
        const string PATRON = @"([-+]?[0-9]+[.,][0-9]+)";

        ComboBox _cmbPuerto, _cmbBaudios;
        Button _btnAbrir, _btnLimpiar;
        TextBox _txtCrudo, _txtPatron;
        Label _lblPeso, _lblEstado, _lblBytes;
        SerialPort _puerto;
        /// <summary>
        /// Reset on each open and by Limpiar; Procesar keeps it at 4000 characters or fewer by
        /// dropping the oldest 2000.
        /// </summary>
        StringBuilder _acumulado;
        /// <summary>
        /// Counts characters of the received chunks; reset on each open and by Limpiar.
        /// </summary>
        int _bytes;
        decimal _ultimoPeso;
        /// <summary>
        /// Consecutive readings equal to the previous one, so 2 means three equal readings in a
        /// row.
        /// </summary>
        int _repetido;
        bool _estable;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread like Procesar and the shared fields
        /// need no locking.
        /// </summary>
        Timer _reloj;

        public VisorBalanza()
        {
            Text = "Balanza - ver lo que manda";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(620, 560);
            BackColor = Color.FromArgb(250, 248, 244);
            Font = new Font("Segoe UI", 9f);
            _acumulado = new StringBuilder();

            int y = 16;
            var titulo = new Label { Text = "Balanza", Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(183, 121, 31), AutoSize = false, Size = new Size(580, 26), Location = new Point(20, y) };
            Controls.Add(titulo);
            y += 30;
            var sub = new Label { Text = "Abre el puerto y muestra lo que llega. Sirve para saber si la balanza habla y si el patron le achunta al formato.", ForeColor = Color.FromArgb(120, 120, 120), AutoSize = false, Size = new Size(580, 32), Location = new Point(20, y) };
            Controls.Add(sub);
            y += 44;

            _cmbPuerto = new ComboBox();
            _cmbPuerto.DropDownStyle = ComboBoxStyle.DropDown;
            _cmbPuerto.Size = new Size(140, 24);
            _cmbPuerto.Location = new Point(20, y);
            _cmbPuerto.Items.Add("(ninguno)");
            // Any failure while listing ports is ignored; the box is DropDown, so a port name can
            // still be typed.
            try { foreach (string p in SerialPort.GetPortNames()) _cmbPuerto.Items.Add(p); } catch { }
            _cmbPuerto.Text = Servicios.LeerTexto("Balanza_Puerto", "");
            // An empty stored value shows the placeholder, which Alternar rejects as no port
            // chosen.
            if (_cmbPuerto.Text == "") _cmbPuerto.Text = "(ninguno)";
            Controls.Add(_cmbPuerto);

            _cmbBaudios = new ComboBox();
            _cmbBaudios.DropDownStyle = ComboBoxStyle.DropDown;
            _cmbBaudios.Size = new Size(90, 24);
            _cmbBaudios.Location = new Point(168, y);
            foreach (int b in new int[] { 9600, 4800, 19200, 38400, 115200 }) _cmbBaudios.Items.Add(b.ToString());
            // The stored rate may be one not in the list; it is shown as is and only parsed when
            // the port opens.
            _cmbBaudios.Text = Servicios.LeerNumero("Balanza_Baudios", 9600).ToString();
            Controls.Add(_cmbBaudios);

            _btnAbrir = new Button { Text = "Abrir", Size = new Size(100, 26), Location = new Point(266, y - 1), FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            _btnAbrir.FlatAppearance.BorderColor = Color.FromArgb(190, 190, 190);
            _btnAbrir.Click += (sender, args) => Alternar();
            Controls.Add(_btnAbrir);

            _btnLimpiar = new Button { Text = "Limpiar", Size = new Size(90, 26), Location = new Point(374, y - 1), FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            _btnLimpiar.FlatAppearance.BorderColor = Color.FromArgb(190, 190, 190);
            _btnLimpiar.Click += (sender, args) => Limpiar();
            Controls.Add(_btnLimpiar);

            y += 36;
            // el peso en grande, como se ve en la balanza
            var panel = new Panel { Size = new Size(580, 86), Location = new Point(20, y), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(panel);
            _lblPeso = new Label { Text = "---", Font = new Font("Consolas", 34f, FontStyle.Bold), ForeColor = Color.FromArgb(70, 70, 70), AutoSize = false, Size = new Size(300, 60), Location = new Point(14, 10), TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(_lblPeso);
            _lblEstado = new Label { Text = "cerrado", Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(150, 150, 150), AutoSize = false, Size = new Size(240, 24), Location = new Point(320, 16), TextAlign = ContentAlignment.MiddleRight };
            panel.Controls.Add(_lblEstado);
            _lblBytes = new Label { Text = "0 bytes", Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(160, 160, 160), AutoSize = false, Size = new Size(240, 20), Location = new Point(320, 44), TextAlign = ContentAlignment.MiddleRight };
            panel.Controls.Add(_lblBytes);
            y += 98;

            var lblPatron = new Label { Text = "Patron (la regex que saca el peso):", AutoSize = false, Size = new Size(580, 20), Location = new Point(20, y), ForeColor = Color.FromArgb(90, 90, 90) };
            Controls.Add(lblPatron);
            y += 22;
            _txtPatron = new TextBox { Text = Servicios.LeerTexto("Balanza_Patron", PATRON), Font = new Font("Consolas", 9f), Size = new Size(580, 24), Location = new Point(20, y) };
            Controls.Add(_txtPatron);
            y += 34;

            var lblCrudo = new Label { Text = "Lo que llega, tal cual:", AutoSize = false, Size = new Size(580, 20), Location = new Point(20, y), ForeColor = Color.FromArgb(90, 90, 90) };
            Controls.Add(lblCrudo);
            y += 22;
            _txtCrudo = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f), BackColor = Color.FromArgb(248, 248, 248), Size = new Size(580, 150), Location = new Point(20, y) };
            Controls.Add(_txtCrudo);
            y += 162;

            var btnCerrar = new Button { Text = "Cerrar", Size = new Size(110, 34), Location = new Point(490, y), FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            btnCerrar.FlatAppearance.BorderColor = Color.FromArgb(190, 190, 190);
            // FormClosing calls Parar again; by then _puerto is null, so the second call only
            // resets the labels.
            btnCerrar.Click += (sender, args) => { Parar(); Close(); };
            Controls.Add(btnCerrar);
            CancelButton = btnCerrar;

            _reloj = new Timer { Interval = 250 };
            _reloj.Tick += (sender, args) => Pintar();
            // Mono no levanta DataReceived fuera de Windows: ahí el mismo reloj recoge lo que llegó.
            _reloj.Tick += (sender, args) => { if (Environment.OSVersion.Platform == PlatformID.Unix && _puerto != null && _puerto.IsOpen && _puerto.BytesToRead > 0) AlRecibir(_puerto, null); };
            // The timer runs from construction even with the port closed, repainting from whatever
            // values are stored, until the window closes.
            _reloj.Start();
            // Also covers closes that skip the Cerrar button, such as the title bar's close box,
            // so every close path releases the port.
            FormClosing += (sender, args) => Parar();
            // Once closed, the timer stops and is released with the window.
            FormClosed += (sender, args) => _reloj.Dispose();
        }

        /// <summary>
        /// Toggles the port: an open port is closed, otherwise the typed name and rate build a new
        /// 8-N-1 port and open it.
        /// </summary>
        void Alternar()
        {
            if (_puerto != null && _puerto.IsOpen) { Parar(); return; }

            string nombre = _cmbPuerto.Text;
            if (nombre == "" || nombre == "(ninguno)") { _lblEstado.Text = "elija un puerto"; _lblEstado.ForeColor = Color.FromArgb(176, 62, 40); return; }

            try
            {
                _puerto = new SerialPort();
                _puerto.PortName = nombre;
                // int.Parse throws on a non-numeric rate, and the catch below reports that like
                // any other open failure.
                _puerto.BaudRate = int.Parse(_cmbBaudios.Text);
                _puerto.DataBits = 8;
                _puerto.Parity = Parity.None;
                _puerto.StopBits = StopBits.One;
                _puerto.ReadTimeout = 500;
                _puerto.DataReceived += new SerialDataReceivedEventHandler(AlRecibir);
                _puerto.Open();
                // Counters and buffer restart with each opening, but the last weight and steady
                // flag survive until Limpiar.
                _bytes = 0;
                _acumulado.Clear();
                _btnAbrir.Text = "Cerrar puerto";
                _btnAbrir.BackColor = Color.FromArgb(255, 235, 235);
                _lblEstado.Text = "abierto";
                _lblEstado.ForeColor = Color.FromArgb(46, 125, 50);
                Anotar("balanza: puerto " + nombre + " abierto a " + _cmbBaudios.Text);
            }
            catch (Exception ex)
            {
                _lblEstado.Text = "no se pudo abrir";
                _lblEstado.ForeColor = Color.FromArgb(176, 62, 40);
                _txtCrudo.AppendText("ERROR: " + ex.Message + Environment.NewLine);
                // A port that failed to open is disposed and dropped, so the next click starts
                // from scratch.
                try { if (_puerto != null) _puerto.Dispose(); } catch { }
                _puerto = null;
            }
        }

        void Parar()
        {
            // Errors while closing are swallowed, so the button and labels are reset regardless.
            try { if (_puerto != null) { if (_puerto.IsOpen) _puerto.Close(); _puerto.Dispose(); } } catch { }
            _puerto = null;
            _btnAbrir.Text = "Abrir";
            _btnAbrir.BackColor = Color.White;
            _lblEstado.Text = "cerrado";
            _lblEstado.ForeColor = Color.FromArgb(150, 150, 150);
        }

        // Este evento salta en otro hilo: solo guardamos el trozo y dejamos que la
        // ventanita lo procese, sin tocar la interfaz desde acá.
        void AlRecibir(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns whatever is buffered, which may be part of one reading or
                // several readings.
                string trozo = _puerto.ReadExisting();
                if (trozo == "") return;
                // BeginInvoke queues Procesar on the UI thread without waiting, so the handler
                // does not block on the window and chunks are processed in the order they were
                // queued.
                this.BeginInvoke(new Action<string>(Procesar), trozo);
            }
            catch { }
        }

        void Procesar(string trozo)
        {
            _bytes += trozo.Length;

            // lo que llego, en bruto: lo que no anda se mira de aca, no se adivina
            var crudo = new StringBuilder();
            foreach (char c in trozo)
            {
                int codigo = (int)c;
                // Control and non-ASCII characters are shown as hex in angle brackets, e.g.
                // "1.250\r\n" displays as "1.250<0D><0A>", so line endings and framing bytes stay
                // visible.
                if (codigo < 32 || codigo > 126) crudo.Append("<" + codigo.ToString("X2") + ">"); else crudo.Append(c);
            }
            _txtCrudo.AppendText(crudo.ToString());
            // Past 20000 characters only the last 12000 are kept, leaving room for many more
            // chunks before the next cut.
            if (_txtCrudo.TextLength > 20000) _txtCrudo.Text = _txtCrudo.Text.Substring(_txtCrudo.TextLength - 12000);
            _txtCrudo.SelectionStart = _txtCrudo.TextLength;
            _txtCrudo.ScrollToCaret();

            // el patron trabaja sobre lo acumulado desde que se abrio, no solo sobre
            // el trozo actual: algunas balanzas mandan el peso partido entre dos mensajes
            _acumulado.Append(trozo);
            // The cut may split an old number at the front, but only the newest match at the end
            // is used.
            if (_acumulado.Length > 4000) _acumulado.Remove(0, 2000);

            string patron = _txtPatron.Text;
            // An empty box falls back to PATRON; an invalid regex throws on every chunk and is
            // reported in the catch below.
            if (patron == "") patron = PATRON;
            try
            {
                MatchCollection todos = Regex.Matches(_acumulado.ToString(), patron);
                // The last match is the most recent reading in the buffer.
                Match m = todos.Count > 0 ? todos[todos.Count - 1] : Match.Empty;
                // A chunk that adds nothing to that match, such as its line ending alone, brings
                // no new reading.
                if (m.Success && m.Index + m.Length > _acumulado.Length - trozo.Length)
                {
                    // The pattern needs a group 1; without one Value is empty, parsing fails and
                    // the chunk changes nothing. A decimal comma becomes a dot, so "0,750" parses
                    // as 0.750 under the invariant culture.
                    string bruto = m.Groups[1].Value.Replace(',', '.');
                    decimal peso;
                    if (decimal.TryParse(bruto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out peso))
                    {
                        // Only positive equal readings count, so an empty scale is never steady.
                        // Example: readings 1.250, 1.250, 1.250 after a different one leave
                        // _repetido at 0, 1, 2, and the third sets _estable. A chunk with no new
                        // number is not counted, as said above.
                        if (peso == _ultimoPeso && peso > 0) _repetido++; else _repetido = 0;
                        _ultimoPeso = peso;
                        // estable = el mismo peso tres veces seguidas
                        _estable = _repetido >= 2;
                    }
                }
            }
            catch (Exception ex) { _txtCrudo.AppendText(Environment.NewLine + "PATRON MALO: " + ex.Message + Environment.NewLine); }
        }

        /// <summary>
        /// Only positive weights update the big label (green when steady, orange otherwise), so
        /// zero or negative readings leave the previous text; "moviendo" appears only for a
        /// positive weight that is not steady.
        /// </summary>
        void Pintar()
        {
            if (_ultimoPeso > 0)
            {
                _lblPeso.Text = _ultimoPeso.ToString("0.000") + " kg";
                _lblPeso.ForeColor = _estable ? Color.FromArgb(46, 125, 50) : Color.FromArgb(230, 145, 30);
            }
            _lblBytes.Text = _bytes + " bytes" + (_estable ? "   estable" : (_ultimoPeso > 0 ? "   moviendo" : ""));
        }

        /// <summary>
        /// Resets the display and all reading state without touching the port, so an open port
        /// keeps feeding the emptied buffer.
        /// </summary>
        void Limpiar()
        {
            _txtCrudo.Clear();
            _acumulado.Clear();
            _bytes = 0;
            _ultimoPeso = 0;
            _repetido = 0;
            _estable = false;
            _lblPeso.Text = "---";
            _lblPeso.ForeColor = Color.FromArgb(70, 70, 70);
            _lblBytes.Text = "0 bytes";
        }

        /// <summary>
        /// Appends a timestamped line to servicios.log in a EVVODEX\logs folder under the common
        /// application data folder, as UTF-8 without a byte-order mark; any failure is ignored so
        /// logging cannot interrupt the window.
        /// </summary>
        static void Anotar(string que)
        {
            try
            {
                string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVVODEX", "logs");
                Directory.CreateDirectory(carpeta);
                File.AppendAllText(Path.Combine(carpeta, "servicios.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + que + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
