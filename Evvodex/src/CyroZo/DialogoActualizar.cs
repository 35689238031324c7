/*
 * Builds a fixed-size dialog where the user ticks catalogs, prices and images, then runs the
 * bundled node.exe on the update script and streams its output into a log box. Comenzar packs the
 * choice into Elegido and the command line, passes the database connection through environment
 * variables and starts the process. Anotar and Terminado are raised on other threads and are
 * marshalled back to the window. _corriendo blocks a second start and makes closing ask first. A
 * successful run writes a marker file holding the database name, which BaseEstaVacia compares on
 * the next run to decide whether to force a full load.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    // La ventana que baja la base. Se elige que se quiere bajar y se ve el
    // avance. Los datos los trae el programa "src/actualizacion-completa.js".
    internal class DialogoActualizar : Form
    {
        private readonly string _empresa;
        /// <summary>
        /// _node and _script are absolute paths under the program folder, fixed in the constructor;
        /// Armar disables the start button when either file is missing.
        /// </summary>
        private readonly string _node;
        private readonly string _script;
        /// <summary>
        /// _baseDatos, _puerto, _usuario and _clave are only forwarded to the child process as
        /// environment variables; _baseDatos is also the text written to and compared against the
        /// marker file.
        /// </summary>
        private readonly string _baseDatos;
        private readonly string _puerto;
        private readonly string _usuario;
        private readonly string _clave;
        private readonly string _apikey;
        /// <summary>
        /// _tokenSesion and _empresaCodigo are only handed to the security prompt that guards the
        /// prices box.
        /// </summary>
        private string _tokenSesion = "";
        private CheckBox _chkCatalogos;
        private CheckBox _chkPrecios;
        private CheckBox _chkImagenes;
        private ProgressBar _barra;
        private Label _lblEstado;
        private TextBox _txtDetalle;
        private Button _btnComenzar;
        private Button _btnCerrar;

        /// <summary>
        /// Shorter form with no company code and an empty session token; those two values only
        /// reach the prices authorization prompt.
        /// </summary>
        public DialogoActualizar(string empresa, string baseDatos, string puerto, string usuario, string clave, string apikey)
            : this(empresa, 0, "", baseDatos, puerto, usuario, clave, apikey) { }

        public DialogoActualizar(string empresa, int empresaCodigo, string token,
            string baseDatos, string puerto, string usuario, string clave, string apikey)
        {
            // Nulls become empty strings, so later concatenations and checks such as _apikey != ""
            // treat a missing value like an empty one.
            _empresa = empresa ?? "";
            _empresaCodigo = empresaCodigo;
            _tokenSesion = token ?? "";
            _baseDatos = baseDatos ?? "";
            _puerto = puerto ?? "";
            _usuario = usuario ?? "";
            _clave = clave ?? "";
            _apikey = apikey ?? "";
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            _node = System.IO.Path.Combine(raiz, "node", "node.exe");
            _script = System.IO.Path.Combine(raiz, "src", "actualizacion-completa.js");
            // Armar runs last because the title label reads _empresa and the file checks read
            // _node and _script, all set above.
            Armar();
            // El ultimo proceso se suelta con la ventana.
            Disposed += delegate { if (_proceso != null) _proceso.Dispose(); };
        }

        /// <summary>
        /// The running child process, kept so Terminado can read its exit code and Cancelar can
        /// kill it.
        /// </summary>
        private Process _proceso;
        /// <summary>
        /// True from a start attempt in Comenzar until Terminado runs; it makes Comenzar return
        /// early, turns the Cerrar button into a cancel button and makes OnFormClosing ask before
        /// closing.
        /// </summary>
        private bool _corriendo = false;
        /// <summary>
        /// Whether the last run ended with exit code 0; reset at each start.
        /// </summary>
        private bool _ok = false;

        // Lo que se va a bajar. Lo completa Comenzar y lo lee quien abrio la ventana.
        public QueActualizar Elegido = new QueActualizar();

        private int _empresaCodigo = 0;

        /// <summary>
        /// Lays out the controls top to bottom with a running y offset, each block adding its
        /// height plus a gap. A checkbox row takes 62 pixels: 22 for the box and a 30-pixel
        /// description starting 24 below it. Tracing the offsets gives checkboxes at 98, 160 and
        /// 222, the bar at 298, the status at 326 and the log from 352 to 462, just above the
        /// buttons at the fixed y of 470.
        /// </summary>
        private void Armar()
        {
            Text = "Actualizar la base";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Paleta.Blanco;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(560, 520);

            int y = 22;
            var lblTitulo = new Label();
            lblTitulo.Text = "Actualizar la base de " + _empresa;
            lblTitulo.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblTitulo.ForeColor = Paleta.Acento;
            lblTitulo.AutoSize = false;
            lblTitulo.Size = new Size(510, 28);
            lblTitulo.Location = new Point(24, y);
            Controls.Add(lblTitulo);
            y += 32;

            var lblAyuda = new Label();
            lblAyuda.Text = "Se baja desde el servidor central lo que elija. " +
                "Si la caja esta vendiendo, conviene hacerlo fuera de horario.";
            lblAyuda.ForeColor = Color.FromArgb(110, 110, 110);
            lblAyuda.AutoSize = false;
            lblAyuda.Size = new Size(510, 34);
            lblAyuda.Location = new Point(24, y);
            Controls.Add(lblAyuda);
            y += 44;

            // Only catalogs start ticked; prices and images must be chosen on purpose.
            _chkCatalogos = Casilla("Catalogos y mantenciones",
                "Productos, entidades, listas de precio y configuracion.", y, true);
            y += 62;
            _chkPrecios = Casilla("Precios",
                "Solo prod_precios. Es lo que cambia el valor de venta.", y, false);
            // Los precios cambian lo que pagan los clientes: se pide la clave.
            // Si se cancela se desmarca y se sigue sin ellos.
            _chkPrecios.CheckedChanged += delegate
            {
                // Unticking never asks. When the handler itself sets Checked to false below, it
                // re-enters and leaves here.
                if (!_chkPrecios.Checked) return;
                // A change made while the box is disabled, as during a run, skips the prompt; only
                // a tick on an enabled box asks.
                if (!_chkPrecios.Enabled) return;
                if (!DialogoSeguridad.Pedir(this, "Bajar los precios",
                    "Bajar los precios cambia el valor de venta de todo el catalogo. " +
                    "Hay que identificarse para hacerlo.", "ACTUALIZARPRECIOS",
                    _tokenSesion, _empresaCodigo))
                {
                    // A refused or cancelled authorization removes the tick, so Comenzar never
                    // sees prices chosen without it.
                    _chkPrecios.Checked = false;
                }
            };
            y += 62;
            _chkImagenes = Casilla("Imagenes",
                "Las fotos de los productos. Pesan mucho: pueden ser varios MB.", y, false);
            y += 76;

            _barra = new ProgressBar();
            _barra.Location = new Point(24, y);
            _barra.Size = new Size(510, 22);
            _barra.Minimum = 0;
            _barra.Maximum = 100;
            _barra.Value = 0;
            Controls.Add(_barra);
            y += 28;

            _lblEstado = new Label();
            _lblEstado.Text = "Listo para comenzar.";
            _lblEstado.ForeColor = Color.FromArgb(90, 90, 90);
            _lblEstado.AutoSize = false;
            _lblEstado.Size = new Size(510, 20);
            _lblEstado.Location = new Point(24, y);
            Controls.Add(_lblEstado);
            y += 26;

            _txtDetalle = new TextBox();
            _txtDetalle.Multiline = true;
            _txtDetalle.ReadOnly = true;
            _txtDetalle.ScrollBars = ScrollBars.Vertical;
            _txtDetalle.BackColor = Color.FromArgb(248, 248, 248);
            _txtDetalle.ForeColor = Color.FromArgb(70, 70, 70);
            _txtDetalle.Font = new Font("Consolas", 8.5f);
            _txtDetalle.BorderStyle = BorderStyle.FixedSingle;
            _txtDetalle.Size = new Size(510, 110);
            _txtDetalle.Location = new Point(24, y);
            Controls.Add(_txtDetalle);

            _btnCerrar = new Button();
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Size = new Size(110, 34);
            // Bottom right. Comenzar sits at x 286 with width 130 and ends at 416, leaving 8
            // pixels before this button.
            _btnCerrar.Location = new Point(424, 470);
            _btnCerrar.FlatStyle = FlatStyle.Flat;
            _btnCerrar.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            _btnCerrar.BackColor = Paleta.Hueso;
            _btnCerrar.Click += delegate
            {
                // While a run is going, the button cancels the child instead of closing; Comenzar
                // relabels it to match and Terminado puts the label back.
                if (_corriendo) Cancelar(); else Close();
            };
            Controls.Add(_btnCerrar);

            _btnComenzar = new Button();
            _btnComenzar.Text = "Comenzar";
            _btnComenzar.Size = new Size(130, 34);
            _btnComenzar.Location = new Point(286, 470);
            _btnComenzar.FlatStyle = FlatStyle.Flat;
            _btnComenzar.FlatAppearance.BorderSize = 0;
            _btnComenzar.BackColor = Paleta.Acento;
            _btnComenzar.ForeColor = Color.White;
            _btnComenzar.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _btnComenzar.Click += delegate { Comenzar(); };
            Controls.Add(_btnComenzar);

            AcceptButton = _btnComenzar;

            // Sin node o sin el programa no hay nada que hacer.
            if (!System.IO.File.Exists(_node) || !System.IO.File.Exists(_script))
            {
                _btnComenzar.Enabled = false;
                _lblEstado.Text = "Falta el programa para bajar la base.";
                _lblEstado.ForeColor = Color.FromArgb(176, 62, 40);
                // The detail box lists only the missing path or paths, one per line.
                _txtDetalle.Text =
                    (System.IO.File.Exists(_node) ? "" : "Falta: " + _node + Environment.NewLine) +
                    (System.IO.File.Exists(_script) ? "" : "Falta: " + _script);
            }
        }

        /// <summary>
        /// Adds a bold checkbox and a grey description label 24 pixels below it, indented to x 42.
        /// Only the checkbox is returned; the label is not kept.
        /// </summary>
        private CheckBox Casilla(string titulo, string detalle, int y, bool marcada)
        {
            var chk = new CheckBox();
            chk.Text = titulo;
            chk.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            chk.ForeColor = Color.FromArgb(60, 60, 60);
            chk.AutoSize = false;
            chk.Size = new Size(510, 22);
            chk.Location = new Point(24, y);
            chk.Checked = marcada;
            chk.Cursor = Cursors.Hand;
            Controls.Add(chk);

            var lbl = new Label();
            lbl.Text = detalle;
            lbl.ForeColor = Color.FromArgb(130, 130, 130);
            lbl.AutoSize = false;
            lbl.Size = new Size(486, 30);
            lbl.Location = new Point(42, y + 24);
            Controls.Add(lbl);
            return chk;
        }

        private void Comenzar()
        {
            // Keeps a second start from launching another process while one is running, for
            // example when Enter is pressed again.
            if (_corriendo) return;

            var eleccion = new QueActualizar();
            eleccion.Catalogos = _chkCatalogos.Checked;
            eleccion.Precios = _chkPrecios.Checked;
            eleccion.Imagenes = _chkImagenes.Checked;
            // With nothing ticked the user gets a notice and nothing changes, not even Elegido.
            if (!eleccion.Algo())
            {
                Aviso.Mostrar(this, "Nada marcado", "Elija al menos una cosa para bajar.", TipoAviso.Info);
                return;
            }
            // Si la base esta vacia hay que forzar: si no, sin maestros no baja ni los precios.
            eleccion.ForzarLocal = BaseEstaVacia();
            // Elegido is set before the start is attempted, so it holds this choice even when the
            // process fails to start.
            Elegido = eleccion;

            _corriendo = true;
            _ok = false;
            // The boxes are disabled for the run so the choice cannot change under a running
            // process; Terminado, or a failed start, enables them again.
            _btnComenzar.Enabled = false;
            _chkCatalogos.Enabled = false;
            _chkPrecios.Enabled = false;
            _chkImagenes.Enabled = false;
            _btnCerrar.Text = "Cancelar";
            _txtDetalle.Clear();
            // Marquee because the script reports no percentage; Terminado switches back to a full
            // continuous bar.
            _barra.Style = ProgressBarStyle.Marquee;
            _lblEstado.Text = "Comenzando...";
            _lblEstado.ForeColor = Color.FromArgb(46, 125, 50);

            // No console window, output and error read as UTF-8. The script path is quoted so a
            // program folder with spaces stays a single argument.
            var info = new ProcessStartInfo
            {
                FileName = _node,
                Arguments = "\"" + _script + "\" " + eleccion.Argumentos(),
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            // The connection reaches the child through environment variables, not the command
            // line: always the local host, with the port, name, user and password from the
            // constructor.
            info.EnvironmentVariables["POS_DB_HOST"] = "127.0.0.1";
            info.EnvironmentVariables["POS_DB_PORT"] = _puerto;
            info.EnvironmentVariables["POS_DB_NAME"] = _baseDatos;
            info.EnvironmentVariables["POS_DB_USER"] = _usuario;
            info.EnvironmentVariables["POS_DB_PASS"] = _clave;
            // Added only when a key was given; otherwise the child sees whatever this process
            // inherited for that variable.
            if (_apikey != "") info.EnvironmentVariables["POS_CENTRAL_APIKEY"] = _apikey;

            try
            {
                // El de la corrida anterior ya termino: se suelta antes de crear el nuevo.
                if (_proceso != null) _proceso.Dispose();
                _proceso = new Process();
                _proceso.StartInfo = info;
                // Without this, Exited is never raised and Terminado would not run.
                _proceso.EnableRaisingEvents = true;
                // Output and error go to the same log; both handlers run on background threads,
                // which Anotar deals with.
                _proceso.OutputDataReceived += (s, e) => Anotar(e.Data);
                _proceso.ErrorDataReceived += (s, e) => Anotar(e.Data);
                _proceso.Exited += delegate { Terminado(); };
                // The asynchronous reads can only begin after Start.
                _proceso.Start();
                _proceso.BeginOutputReadLine();
                _proceso.BeginErrorReadLine();
                _lblEstado.Text = "Bajando " + eleccion.Resumen() + "...";
            }
            catch (Exception ex)
            {
                // A failed start restores the idle button and box state, stops the marquee and
                // writes the exception message to the log.
                _corriendo = false;
                _btnComenzar.Enabled = true;
                _chkCatalogos.Enabled = true;
                _chkPrecios.Enabled = true;
                _chkImagenes.Enabled = true;
                _btnCerrar.Text = "Cerrar";
                _barra.Style = ProgressBarStyle.Continuous;
                _lblEstado.Text = "No se pudo comenzar.";
                _lblEstado.ForeColor = Color.FromArgb(176, 62, 40);
                _txtDetalle.AppendText("ERROR: " + ex.Message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Returns false only when the marker file exists and its trimmed contents equal
        /// _baseDatos. A missing marker, a marker for another base or any read error gives true.
        /// For example, after a load of base A, opening the dialog for base B forces a full load.
        /// </summary>
        private bool BaseEstaVacia()
        {
            try
            {
                string marca = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "src", ".base-cargada");
                if (System.IO.File.Exists(marca))
                {
                    string aquien = System.IO.File.ReadAllText(marca).Trim();
                    // La marca solo vale si es de esta misma base.
                    if (aquien == _baseDatos) return false;
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// A null arrives at end of stream and is ignored. Off the UI thread, the method re-posts
        /// itself with BeginInvoke and returns, so controls are only touched on the window's
        /// thread. The catch swallows any failure, such as the window already being gone, so the
        /// reader thread never throws.
        /// </summary>
        private void Anotar(string linea)
        {
            if (linea == null) return;
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action<string>(Anotar), linea);
                    return;
                }
                // Appends the text and moves the caret to the end so the newest output stays in
                // view.
                _txtDetalle.AppendText(linea + Environment.NewLine);
                _txtDetalle.SelectionStart = _txtDetalle.TextLength;
                _txtDetalle.ScrollToCaret();

                // Las lineas que marcan en que tramo va.
                string t = linea.Trim().ToLowerInvariant();
                if (t.Contains("catalogos") || t.Contains("maestro"))
                    _lblEstado.Text = "Bajando catalogos y mantenciones...";
                else if (t.Contains("precios"))
                    _lblEstado.Text = "Bajando precios...";
                else if (t.Contains("imagenes"))
                    _lblEstado.Text = "Bajando imagenes...";
                else if (t.Contains("error") || t.Contains("fallo"))
                    _lblEstado.ForeColor = Color.FromArgb(176, 62, 40);
            }
            catch { }
        }

        /// <summary>
        /// Runs when the child exits, whether it finished, failed or was killed by Cancelar; like
        /// Anotar, it re-posts itself to the window's thread.
        /// </summary>
        private void Terminado()
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(Terminado));
                    return;
                }
                // Cleared before DialogResult is set below, so the close that follows does not ask
                // whether to cut the update.
                _corriendo = false;
                int codigo = 0;
                try { codigo = _proceso.ExitCode; } catch { }
                _ok = codigo == 0;

                _barra.Style = ProgressBarStyle.Continuous;
                _barra.Value = 100;
                _btnComenzar.Enabled = true;
                _chkCatalogos.Enabled = true;
                _chkPrecios.Enabled = true;
                _chkImagenes.Enabled = true;
                _btnCerrar.Text = "Cerrar";
                if (_ok)
                {
                    _lblEstado.Text = "Listo. La base quedo al dia.";
                    _lblEstado.ForeColor = Color.FromArgb(46, 125, 50);
                    // Queda marcada para no volver a bajar todo la proxima vez.
                    try
                    {
                        // Writes the database name for BaseEstaVacia to compare next time. A
                        // failed write is ignored and only means the next run forces a full load
                        // again.
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "src", ".base-cargada"),
                            _baseDatos);
                    }
                    catch { }
                    // On a form shown with ShowDialog, setting DialogResult closes it and returns
                    // OK, after which the caller can read Elegido.
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    // On failure the window stays open so the log can be read, and DialogResult is
                    // left unchanged.
                    _lblEstado.Text = "Termino con problemas. Mire el detalle.";
                    _lblEstado.ForeColor = Color.FromArgb(176, 62, 40);
                }
            }
            catch { }
        }

        /// <summary>
        /// Kills the child only if it is still running; Exited still fires and Terminado restores
        /// the controls. Errors, such as the process ending just before Kill, are swallowed.
        /// </summary>
        private void Cancelar()
        {
            try
            {
                if (_proceso != null && !_proceso.HasExited)
                {
                    _proceso.Kill();
                    _lblEstado.Text = "Cancelado.";
                    _lblEstado.ForeColor = Color.FromArgb(176, 62, 40);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closing during a run, for example from the title bar, asks first. Declining keeps the
        /// window open; accepting kills the child before the base closing runs.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_corriendo)
            {
                if (!Aviso.Preguntar(this, "Cortar la actualizacion",
                    "Se esta bajando la base. Si corta ahora puede quedar a medias." +
                    Environment.NewLine + Environment.NewLine + "Cortar de todas formas?", "Cortar"))
                {
                    e.Cancel = true;
                    return;
                }
                Cancelar();
            }
            base.OnFormClosing(e);
        }
    }
}
