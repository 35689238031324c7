/*
 * Shows, for one company, whether a database service is installed on this machine and whether the
 * configured host and port accept a TCP connection. It then lets the user either install the
 * company's local database here or save a server on another machine. The constructor builds the
 * controls, loads the company's stored settings through Terminal, and probes the engine; the two
 * radio buttons switch the form between local and remote mode. Installing runs the modal
 * DialogoInstalacion and reports the ResultadoEsclava it returns, while saving writes the chosen
 * connection settings. HuboCambio tells the caller whether anything changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Base local de una empresa: mira el motor en este equipo,
    /// instala la base local o la apunta a otro servidor.
    /// </summary>
    class DialogoBaseLocal : Form
    {
        /// <summary>
        /// Company id. A value of zero or less skips loading settings and keeps both install and
        /// save disabled or returning early.
        /// </summary>
        readonly int _empresa;
        readonly string _empresaNombre;
        /// <summary>
        /// Used only when installing, handed to DialogoSeguridad.Pedir for the identity check.
        /// </summary>
        readonly string _token;
        /// <summary>
        /// Forwarded unchanged to the installer; null becomes an empty string.
        /// </summary>
        readonly string _rut;

        /// <summary>
        /// The two status lines filled by RevisarMotor: service state and connection result.
        /// </summary>
        Label _motorServicio;
        Label _motorConexion;

        RadioButton _esEsteEquipo;
        RadioButton _esOtroEquipo;
        TextBox _host;
        TextBox _puerto;
        TextBox _usuario;
        TextBox _clave;
        Label _etiquetaHost;
        Label _etiquetaPuerto;
        Label _etiquetaUsuario;
        Label _etiquetaClave;

        /// <summary>
        /// Hidden until an install or save finishes; then it shows the outcome in green or red.
        /// </summary>
        Label _resultado;
        Button _instalar;
        Button _guardar;
        Button _cerrar;

        /// <summary>
        /// Set to true only after a successful install or a saved server, so the caller can
        /// read it once the dialog closes to know the settings changed.
        /// </summary>
        public bool HuboCambio = false;

        public DialogoBaseLocal(int empresa, string empresaNombre, string token,
                                string rut)
        {
            _empresa = empresa;
            _empresaNombre = empresaNombre ?? "";
            _token = token;
            _rut = rut ?? "";
            // The order matters. Cargar sets the radio buttons, whose handlers touch controls that
            // Armar creates. RevisarMotor reads the host and port that Cargar just filled in.
            // Swapping these calls would probe with empty fields or reach controls that do not
            // exist yet.
            Armar();
            Cargar();
            RevisarMotor();
        }

        /// <summary>
        /// Lays out every control at fixed pixel positions on a 560 by 600 client area. Most rows
        /// use a 36 px left margin and a 488 px width, so they line up with the section headers.
        /// </summary>
        void Armar()
        {
            Text = "Base local";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Paleta.Blanco;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(560, 600);

            var barra = new Panel { Location = new Point(0, 0), Size = new Size(560, 5),
                                    BackColor = Paleta.Acento };
            Controls.Add(barra);

            var titulo = new Label {
                Text = "Base local de esta empresa",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Paleta.Texto,
                AutoSize = false, Size = new Size(488, 30), Location = new Point(36, 24),
            };
            Controls.Add(titulo);

            var sub = new Label {
                Text = _empresaNombre,
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = System.Drawing.Color.FromArgb(120,120,120),
                AutoSize = false, Size = new Size(488, 22), Location = new Point(36, 54),
            };
            Controls.Add(sub);

            // ---------------- Motor ----------------
            int y = 86;
            Controls.Add(Separador(560, y, "Motor de base de datos"));
            y += 22;

            _motorServicio = Etiqueta(36, y, 488);
            Controls.Add(_motorServicio);
            y += 22;

            _motorConexion = Etiqueta(36, y, 488);
            Controls.Add(_motorConexion);

            // Placed at y - 22 so it sits on the service status row, to the right of the first
            // label.
            var revisar = new Button {
                Text = "Revisar de nuevo",
                Size = new Size(130, 26),
                Location = new Point(394, y - 22),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Paleta.Borde },
                BackColor = Paleta.Blanco,
                Cursor = Cursors.Hand,
            };
            revisar.Click += delegate { RevisarMotor(); };
            Controls.Add(revisar);

            // ---------------- Servidor ----------------
            y = 168;
            Controls.Add(Separador(560, y, "Servidor"));
            y += 20;

            // Checked in the initializer, before its handler is attached, so CambiarServidor is
            // not called before the buttons exist.
            _esEsteEquipo = new RadioButton {
                Text = "En este equipo",
                Location = new Point(36, y), Size = new Size(180, 22),
                Checked = true,
            };
            _esEsteEquipo.CheckedChanged += delegate { CambiarServidor(); };
            Controls.Add(_esEsteEquipo);

            _esOtroEquipo = new RadioButton {
                Text = "En otro equipo o servidor (por ejemplo Linux)",
                Location = new Point(220, y), Size = new Size(320, 22),
            };
            _esOtroEquipo.CheckedChanged += delegate { CambiarServidor(); };
            Controls.Add(_esOtroEquipo);
            y += 28;

            // Each caption is moved 2 px down to line up with the text box beside it.
            _etiquetaHost = Etiqueta(36, y + 2, 60); _etiquetaHost.Text = "Host:";
            Controls.Add(_etiquetaHost);
            _host = Caja(96, y, 240);
            Controls.Add(_host);

            _etiquetaPuerto = Etiqueta(350, y + 2, 60); _etiquetaPuerto.Text = "Puerto:";
            Controls.Add(_etiquetaPuerto);
            _puerto = Caja(414, y, 80);
            Controls.Add(_puerto);
            y += 30;

            _etiquetaUsuario = Etiqueta(36, y + 2, 60); _etiquetaUsuario.Text = "Usuario:";
            Controls.Add(_etiquetaUsuario);
            _usuario = Caja(96, y, 200);
            Controls.Add(_usuario);

            _etiquetaClave = Etiqueta(310, y + 2, 60); _etiquetaClave.Text = "Clave:";
            Controls.Add(_etiquetaClave);
            _clave = Caja(374, y, 150);
            // Masks the password as it is typed.
            _clave.UseSystemPasswordChar = true;
            Controls.Add(_clave);

            // ---------------- Botones ----------------
            int by = 484;
            _instalar = new Button {
                Text = "Instalar la base local aqui",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Size = new Size(230, 40),
                Location = new Point(36, by),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Paleta.Acento,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
            };
            _instalar.Click += delegate { Instalar(); };
            Controls.Add(_instalar);

            _guardar = new Button {
                Text = "Guardar",
                Font = new Font("Segoe UI", 9.5f),
                Size = new Size(120, 40),
                Location = new Point(272, by),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Paleta.Borde },
                BackColor = Paleta.Blanco,
                Cursor = Cursors.Hand,
            };
            _guardar.Click += delegate { Guardar(); };
            Controls.Add(_guardar);

            _cerrar = new Button {
                Text = "Cerrar",
                Font = new Font("Segoe UI", 9.5f),
                Size = new Size(120, 40),
                Location = new Point(404, by),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Paleta.Borde },
                BackColor = Paleta.Blanco,
                Cursor = Cursors.Hand,
            };
            _cerrar.Click += delegate { Close(); };
            Controls.Add(_cerrar);
            // Pressing Escape closes the dialog through the Cerrar button.
            this.CancelButton = _cerrar;

            _resultado = Etiqueta(36, 536, 488);
            _resultado.Font = new Font("Segoe UI", 9f);
            _resultado.Visible = false;
            Controls.Add(_resultado);

            // Draws a one-pixel frame around the form. Width and height minus one keep the right
            // and bottom edges inside the client area.
            Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Paleta.Borde, 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            };
        }

        Label Etiqueta(int x, int y, int ancho)
        {
            return new Label {
                AutoSize = false,
                Location = new Point(x, y),
                Size = new Size(ancho, 20),
                ForeColor = Paleta.Texto,
            };
        }

        TextBox Caja(int x, int y, int ancho)
        {
            return new TextBox {
                Location = new Point(x, y),
                Size = new Size(ancho, 22),
                BorderStyle = BorderStyle.FixedSingle,
            };
        }

        /// <summary>
        /// Section header panel. The width minus 72 leaves the 36 px margin on both sides, so a
        /// width of 560 gives 488.
        /// </summary>
        Panel Separador(int ancho, int y, string texto)
        {
            var p = new Panel { Location = new Point(36, y), Size = new Size(ancho - 72, 20) };
            var l = new Label {
                Text = texto,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(130,130,130),
                AutoSize = false, Size = new Size(ancho - 72, 18), Location = new Point(0, 0),
            };
            p.Controls.Add(l);
            return p;
        }

        void Cargar()
        {
            if (_empresa <= 0) return;
            string host = Terminal.LeerTexto(_empresa, "DbHost");
            string puerto = Terminal.LeerTexto(_empresa, "DbPuerto");
            string usuario = Terminal.LeerTexto(_empresa, "DbUsuario");
            string clave = Terminal.LeerTexto(_empresa, "DbClave");

            bool otro = host != "" && host != "127.0.0.1"
                        && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

            // Changing the radios fires CambiarServidor through their handlers. It is also called
            // at the end, in case neither value changed.
            _esOtroEquipo.Checked = otro;
            _esEsteEquipo.Checked = !otro;
            _host.Text = host;
            // An unset port shows 3306.
            _puerto.Text = puerto == "" ? "3306" : puerto;
            // Stored user and password are shown only in remote mode. In local mode fixed values
            // are filled in, and those fields stay hidden.
            if (otro)
            {
                _usuario.Text = usuario;
                _clave.Text = clave;
            }
            else
            {
                _usuario.Text = "root";
                _clave.Text = EsclavaLocal.CLAVE_ROOT_POR_DEFECTO;
            }
            CambiarServidor();
        }

        /// <summary>
        /// Syncs the form with the chosen mode. Both radios call this on every toggle, so it runs
        /// twice per switch; each run only recomputes state from the controls. Host and port are
        /// editable only for a remote server, and install only for a local one. Both actions need a
        /// company id above zero.
        /// </summary>
        void CambiarServidor()
        {
            bool otro = _esOtroEquipo.Checked;
            _host.Enabled = otro;
            _puerto.Enabled = otro;
            _etiquetaUsuario.Visible = otro;
            _usuario.Visible = otro;
            _etiquetaClave.Visible = otro;
            _clave.Visible = otro;
            _instalar.Enabled = !otro && _empresa > 0;
            _guardar.Enabled = _empresa > 0;

            if (otro)
            {
                _instalar.Text = "Instalar la base local aqui";
                _guardar.Text = "Usar este servidor";
            }
            else
            {
                _guardar.Text = "Guardar";
            }
        }

        /// <summary>
        /// Refreshes the two status lines. The service lookup tries a fixed list of names in order
        /// and stops at the first whose Status can be read. Reading Status for a service that does
        /// not exist throws, and the empty catch moves on to the next name.
        /// </summary>
        void RevisarMotor()
        {
            // Servicio de MariaDB en esta caja.
            string servicioEncontrado = "";
            string estado = "";
            foreach (string candidato in new string[]{"MariaDB64","MariaDBTECSF","MariaDB","MySQL","MySQL80"})
            {
                try
                {
                    using (var sc = new System.ServiceProcess.ServiceController(candidato))
                    {
                        estado = sc.Status.ToString();
                        servicioEncontrado = candidato;
                        break;
                    }
                }
                catch { }
            }

            if (servicioEncontrado == "")
            {
                _motorServicio.Text = "Servicio de MariaDB: no esta instalado en este equipo.";
                _motorServicio.ForeColor = System.Drawing.Color.FromArgb(150,90,80);
            }
            else
            {
                // A running service shows in green. Any other state is shown by name in amber.
                // When no service is found, the line is shown in red.
                bool corriendo = estado == "Running";
                _motorServicio.Text = "Servicio de MariaDB: " + servicioEncontrado
                                      + (corriendo ? " (en ejecucion)" : " (" + estado + ")");
                _motorServicio.ForeColor = corriendo
                    ? System.Drawing.Color.FromArgb(60,130,80)
                    : System.Drawing.Color.FromArgb(180,130,40);
            }

            // Conexion con el host y puerto de la empresa.
            int puerto = 3306;
            // Port text that does not parse, such as "abc", keeps 3306.
            try { puerto = Convert.ToInt32(_puerto.Text.Trim()); } catch {}
            // Local mode, or remote mode with a blank host, probes 127.0.0.1.
            string host = (_esOtroEquipo.Checked && _host.Text.Trim() != "") ? _host.Text.Trim() : "127.0.0.1";

            if (Responde(host, puerto))
            {
                _motorConexion.Text = "Conexion: el motor responde en " + host + ":" + puerto + ".";
                _motorConexion.ForeColor = System.Drawing.Color.FromArgb(60,130,80);
            }
            else
            {
                _motorConexion.Text = "Conexion: no se pudo conectar a " + host + ":" + puerto + ".";
                _motorConexion.ForeColor = System.Drawing.Color.FromArgb(150,90,80);
            }
        }

        /// <summary>
        /// Returns true only if a TCP connection opens within 1200 ms. On a timeout it returns
        /// false, and disposing the client abandons the attempt. A refused or failed connect throws
        /// from BeginConnect or EndConnect, and the catch also returns false.
        /// </summary>
        static bool Responde(string host, int puerto)
        {
            try
            {
                using (var cli = new System.Net.Sockets.TcpClient())
                {
                    var r = cli.BeginConnect(host, puerto, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(1200)) return false;
                    cli.EndConnect(r);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the local install in four steps: identity check, confirmation, the modal progress
        /// dialog, then the result message. Any step answered negatively stops it without a
        /// message. It does nothing without a valid company or in remote mode.
        /// </summary>
        void Instalar()
        {
            if (_empresa <= 0) return;
            if (_esOtroEquipo.Checked) return;

            bool ok = DialogoSeguridad.Pedir(this,
                "Instalar la base local",
                "Preparar la base local de esta empresa requiere identificarse.",
                "ACCESO_BASE_LOCAL", _token, _empresa);
            if (!ok) return;

            var confirma = Aviso.Preguntar(this,
                "Instalar la base local",
                "Se va a preparar la base local de " + _empresaNombre + "." + Environment.NewLine
                + Environment.NewLine
                + "Si este equipo no tiene motor de base de datos, se baja y se instala uno. "
                + "Son unos 52 MB y puede demorar varios minutos." + Environment.NewLine
                + Environment.NewLine
                + "Conviene hacerlo fuera del horario de venta.",
                "Comenzar");
            if (!confirma) return;

            // The button is disabled while the modal dialog runs, to block a second click.
            _resultado.Visible = false;
            _instalar.Enabled = false;
            _instalar.Text = "Instalando...";
            Cursor = Cursors.WaitCursor;
            ResultadoEsclava r = null;
            // Blocks until the progress dialog closes. An exception becomes a failed result, so
            // the message below is still shown.
            try { r = DialogoInstalacion.Ejecutar(this, _empresa, _empresaNombre, _rut); }
            catch (Exception ex) { r = new ResultadoEsclava { Error = ex.Message }; }
            finally
            {
                // The finally block restores the button and re-reads state even on failure. Cargar
                // then calls CambiarServidor, which recomputes whether install is enabled and can
                // override the Enabled = true set here.
                Cursor = Cursors.Default;
                _instalar.Enabled = true;
                _instalar.Text = "Instalar la base local aqui";
                RevisarMotor();
                Cargar();
            }

            // Makes sure r is non-null for the checks below.
            if (r == null) r = new ResultadoEsclava { Error = "Se cerro sin terminar" };

            if (r.Ok)
            {
                HuboCambio = true;
                // InstaloMotor picks which success text is shown.
                _resultado.Text = r.InstaloMotor
                    ? "Listo. Se instalo el motor y la base de la empresa quedo preparada."
                    : "Listo. La base de la empresa quedo preparada en este equipo.";
                _resultado.ForeColor = System.Drawing.Color.FromArgb(60,130,80);
                Bitacora.Anotar("base local OK: empresa=" + _empresa + "(" + _empresaNombre + ")"
                                + "  motor=" + r.Motor + "  puerto=" + r.Puerto);
            }
            else
            {
                // An empty error text is shown as "sin detalle".
                _resultado.Text = "No se pudo: " + (string.IsNullOrEmpty(r.Error) ? "sin detalle" : r.Error);
                _resultado.ForeColor = System.Drawing.Color.FromArgb(170,60,50);
                Bitacora.Anotar("base local FALLO: empresa=" + _empresa + "(" + _empresaNombre + ")  " + r.Error);
            }
            _resultado.Visible = true;
        }

        /// <summary>
        /// Saves a remote server. In remote mode a blank host stops with a red message. A port that
        /// does not parse, or is zero or negative such as "-5", is saved as 3306. Then the four
        /// connection values and EsclavaLocal = "0" are written, and the engine status is probed
        /// again against the new host. In local mode the connection is set back to this machine,
        /// with EsclavaLocal = "1" when the company already has its local base.
        /// </summary>
        void Guardar()
        {
            if (_empresa <= 0) return;

            if (_esOtroEquipo.Checked)
            {
                string host = _host.Text.Trim();
                int puerto = 0;
                if (host == "")
                {
                    _resultado.Text = "Falta el host del servidor.";
                    _resultado.ForeColor = System.Drawing.Color.FromArgb(170,60,50);
                    _resultado.Visible = true;
                    return;
                }
                if (!int.TryParse(_puerto.Text.Trim(), out puerto) || puerto <= 0) puerto = 3306;

                Terminal.EscribirTexto(_empresa, "DbHost", host);
                Terminal.EscribirTexto(_empresa, "DbPuerto", puerto.ToString());
                Terminal.EscribirTexto(_empresa, "DbUsuario", _usuario.Text.Trim());
                // The password is written as typed, while the other fields are trimmed.
                Terminal.EscribirTexto(_empresa, "DbClave", _clave.Text);
                Terminal.EscribirTexto(_empresa, "EsclavaLocal", "0");
                HuboCambio = true;
                Bitacora.Anotar("servidor: empresa=" + _empresa + " host=" + host
                                + " puerto=" + puerto + " (base en otro equipo)");
                _resultado.Text = "Guardado. Esta empresa va a trabajar contra " + host + ".";
                _resultado.ForeColor = System.Drawing.Color.FromArgb(60,130,80);
                _resultado.Visible = true;
                RevisarMotor();
            }
            else
            {
                // En este equipo: la conexion vuelve a 127.0.0.1, en el puerto del motor de este
                // equipo (como al instalar; sin motor, 3306), con el usuario y la clave locales, y la
                // base local vuelve a usarse si esta empresa ya tiene una.
                int puerto = 0;
                string como;
                if (!EsclavaLocal.HayServidor(out puerto, out como)) puerto = 3306;
                _puerto.Text = puerto.ToString();
                Terminal.EscribirTexto(_empresa, "DbHost", "127.0.0.1");
                Terminal.EscribirTexto(_empresa, "DbPuerto", puerto.ToString());
                Terminal.EscribirTexto(_empresa, "DbUsuario", "root");
                Terminal.EscribirTexto(_empresa, "DbClave", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
                Terminal.EscribirTexto(_empresa, "EsclavaLocal", Terminal.LeerTexto(_empresa, "DbBase") != "" ? "1" : "0");
                HuboCambio = true;
                Bitacora.Anotar("servidor: empresa=" + _empresa + " puerto=" + puerto + " (base en este equipo)");
                _resultado.Text = "Guardado.";
                _resultado.ForeColor = System.Drawing.Color.FromArgb(60,130,80);
                _resultado.Visible = true;
                RevisarMotor();
            }
        }
    }
}
