/*
 * The main window of Altiro Caja. It carries the module's name and colours (Modulo.Actual,
 * Paleta), shows a sign-in view while Sesion.Leer gives no session (email and password through
 * ClienteLogin.Entrar, or a finger through ClienteLogin.PorHuella and the kept one-use pass), and
 * then a row of company tab buttons, a body panel for the tabs' browsers (Pestana) and the avatar
 * button with its menu (MenuAvatar): switch company, change the terminal, the local base, sign out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Runs the cash module's main window: the constructor builds every control hidden, and once
    /// the form is shown Arrancar either resumes a saved session or shows the sign-in panel, which
    /// listens for a fingerprint in the background. Every sign-in path (password, fingerprint pass,
    /// saved session) ends in Abrir, which stores the account in the session fields, shows the bar
    /// buttons and opens one company tab. Tabs live in _pestanas; _activa is the one in front, and
    /// its browser appears only after the tab has reported ready through _listas. The menus and
    /// dialogs act on _activa and _token, and most of them do nothing while no tab is active. The
    /// static BusquedaPedida hook and PuertoDelPosLocal let tab code call back into the window and
    /// reserve local ports.
    /// </summary>
    internal class VentanaCyroZo : Form
    {
        // El POS de la pestana pide buscar un "cliente" o un "funcionario".
        public static Action<string> BusquedaPedida;

        // Puertos ya entregados a un POS local: no se repiten.
        static readonly HashSet<int> _puertos = new HashSet<int>();

        /// <summary>
        /// Account fields filled by Abrir and used by every server call and dialog; Salir resets
        /// them.
        /// </summary>
        string _token = "";
        string _email = "";
        string _nombre = "";
        int _rut = 0;
        /// <summary>
        /// Replaced as a whole by Abrir and Salir, never edited in place; the company dialog and
        /// avatar menu read it.
        /// </summary>
        List<Empresa> _empresas = new List<Empresa>();
        /// <summary>
        /// Kept in the same order as the tab buttons in _fila, since both are appended together in
        /// AbrirPestana.
        /// </summary>
        readonly List<Pestana> _pestanas = new List<Pestana>();
        /// <summary>
        /// Activar shows a tab's browser only when the tab is in this list, so a tab that is still
        /// loading stays hidden even while it is active.
        /// </summary>
        readonly List<Pestana> _listas = new List<Pestana>();   // ya avisaron AlEstarListo
        /// <summary>
        /// Null before the first tab opens and after the active tab is closed; every menu action
        /// checks it first.
        /// </summary>
        Pestana _activa;
        /// <summary>
        /// Non-null only while the sign-in view listens for a finger. Escuchar compares it with its
        /// own captured copy to tell whether listening was stopped during the capture.
        /// </summary>
        LectorHuella _lector;
        /// <summary>
        /// _esperando is true only while Capturar runs inside the posted callback; FormClosing sets
        /// _cerrarTrasEspera so the callback calls Close again once the capture returns.
        /// </summary>
        bool _esperando, _cerrarTrasEspera;   // la huella se espera dentro de un DoEvents

        Panel _barra;
        FlowLayoutPanel _fila;
        Button _mas;
        Button _avatar;
        Button _menu;
        ContextMenuStrip _acciones;
        Panel _cuerpo;
        Panel _entrada;
        TextBox _correo;
        TextBox _clave;
        Button _entrar;
        Label _huella;
        Label _error;

        public VentanaCyroZo()
        {
            // Applied before Armar because the controls built there read their colours from
            // Paleta.
            Paleta.AplicarModulo(Modulo.Actual);
            Text = Modulo.Actual.Nombre;
            Font = new Font("Segoe UI", 9f);
            BackColor = Paleta.Hueso;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1100, 720);
            Armar();
            BusquedaPedida = Buscar;
            // Start-up runs on Shown so the window is already visible when the network calls
            // happen; any exception is logged and shown instead of ending the program.
            Shown += (s, e) =>
            {
                try { Arrancar(); }
                catch (Exception ex)
                {
                    Bitacora.Anotar("inicio: " + ex.Message);
                    Aviso.Mostrar(this, "No se pudo abrir Altiro Caja", ex.Message, TipoAviso.Error);
                }
            };
            FormClosing += (s, e) =>
            {
                // Cerrada dentro de la espera, Mono pierde la salida del bucle principal: se cierra
                // de nuevo cuando la espera termina.
                if (_esperando) { e.Cancel = _cerrarTrasEspera = true; DetenerLector(); return; }
                // The reader is cancelled first, so the sign-in listener cannot act on a window
                // that is closing.
                DetenerLector();
                // ToArray takes a copy because CerrarPestana removes each tab from _pestanas
                // during the loop.
                foreach (Pestana p in _pestanas.ToArray()) CerrarPestana(p);
            };
        }

        // Arriba la barra del modulo (pestanas, +, avatar); abajo el cuerpo o la entrada.
        private void Armar()
        {
            // The two Fill panels are added before the Top bar so the bar docks first and the
            // panels fill the space under it. Only one of them is made visible at a time, by
            // MostrarEntrada or Abrir.
            _cuerpo = new Panel();
            _cuerpo.Dock = DockStyle.Fill;
            _cuerpo.BackColor = Paleta.Hueso;
            _cuerpo.Visible = false;
            Controls.Add(_cuerpo);

            _entrada = new Panel();
            _entrada.Dock = DockStyle.Fill;
            _entrada.BackColor = Paleta.Hueso;
            _entrada.Visible = false;
            Controls.Add(_entrada);

            _barra = new Panel();
            _barra.Dock = DockStyle.Top;
            _barra.Height = 44;
            _barra.BackColor = Paleta.Acento;
            Controls.Add(_barra);

            // Fills the part of the bar that the title and the right-hand buttons leave free. With
            // wrapping off, tab buttons stay on one row however many are open.
            _fila = new FlowLayoutPanel();
            _fila.Dock = DockStyle.Fill;
            _fila.Padding = new Padding(4, 8, 0, 0);
            _fila.WrapContents = false;
            _barra.Controls.Add(_fila);

            Label titulo = new Label();
            titulo.Text = Modulo.Actual.Nombre;
            titulo.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            titulo.ForeColor = Paleta.TextoSobreAcento;
            titulo.Dock = DockStyle.Left;
            titulo.Width = 230;
            titulo.Padding = new Padding(14, 0, 0, 0);
            titulo.TextAlign = ContentAlignment.MiddleLeft;
            _barra.Controls.Add(titulo);

            // Created hidden by BotonDeBarra and shown only after sign-in, so the bar shows just
            // the title while the sign-in view is up.
            _mas = BotonDeBarra("+");
            _mas.Click += (s, e) => ElegirEmpresa();
            _barra.Controls.Add(_mas);

            _avatar = BotonDeBarra("?");
            _avatar.BackColor = Paleta.Oscuro;
            _avatar.Click += (s, e) => AbrirMenu();
            _barra.Controls.Add(_avatar);

            _menu = BotonDeBarra("Acciones");
            _menu.Width = 90;
            _menu.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _acciones = new ContextMenuStrip();
            ArmarAcciones();
            // Opens the actions menu just under the button's bottom-left corner.
            _menu.Click += (s, e) => _acciones.Show(_menu, new Point(0, _menu.Height));
            _barra.Controls.Add(_menu);

            // --- Entrada: correo y clave, o la huella ---
            Panel caja = new Panel();
            caja.Size = new Size(380, 330);
            caja.BackColor = Paleta.Blanco;
            _entrada.Controls.Add(caja);
            // Re-centres the box on every resize and clamps at zero, so a window smaller than 380
            // by 330 pins the box to the top-left corner instead of moving it off screen.
            _entrada.Resize += (s, e) => caja.Location = new Point(
                Math.Max(0, (_entrada.Width - caja.Width) / 2), Math.Max(0, (_entrada.Height - caja.Height) / 2));

            // Etiqueta makes every label 332 wide, which is the box's 380 width less a 24 margin
            // on each side, the same width as the text boxes.
            Label entrarTxt = Etiqueta(caja, Modulo.Actual.Nombre, 24, 20, 28);
            entrarTxt.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            entrarTxt.ForeColor = Paleta.Oscuro;
            Etiqueta(caja, "Correo", 24, 66, 18);
            _correo = new TextBox();
            _correo.Location = new Point(24, 86);
            _correo.Size = new Size(332, 26);
            _correo.Font = new Font("Segoe UI", 10f);
            caja.Controls.Add(_correo);
            Etiqueta(caja, "Clave", 24, 122, 18);
            _clave = new TextBox();
            _clave.Location = new Point(24, 142);
            _clave.Size = new Size(332, 26);
            _clave.Font = new Font("Segoe UI", 10f);
            _clave.UseSystemPasswordChar = true;
            caja.Controls.Add(_clave);
            // Enter en el correo pasa a la clave; en la clave, entra.
            _correo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; _clave.Focus(); } };
            _clave.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Entrar(); } };

            _entrar = new Button();
            _entrar.Text = "Entrar";
            _entrar.Location = new Point(24, 184);
            _entrar.Size = new Size(332, 38);
            _entrar.FlatStyle = FlatStyle.Flat;
            _entrar.FlatAppearance.BorderSize = 0;
            _entrar.BackColor = Paleta.Acento;
            _entrar.ForeColor = Paleta.TextoSobreAcento;
            _entrar.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _entrar.Click += (s, e) => Entrar();
            caja.Controls.Add(_entrar);

            // _huella reports the fingerprint reader's state, and _error reports sign-in failures;
            // both start empty.
            _huella = Etiqueta(caja, "", 24, 232, 20);
            _huella.ForeColor = Paleta.Tenue;
            _error = Etiqueta(caja, "", 24, 256, 60);
            _error.ForeColor = Paleta.AvisoMal;
        }

        /// <summary>
        /// Every bar button is 44 wide, docked right and hidden until Abrir shows it.
        /// </summary>
        private Button BotonDeBarra(string texto)
        {
            Button b = new Button();
            b.Text = texto;
            b.Dock = DockStyle.Right;
            b.Width = 44;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Paleta.Acento;
            b.ForeColor = Paleta.TextoSobreAcento;
            b.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            b.Visible = false;
            return b;
        }

        /// <summary>
        /// Places a fixed-size label at absolute coordinates inside padre and returns it so callers
        /// can restyle it.
        /// </summary>
        private static Label Etiqueta(Control padre, string texto, int x, int y, int alto)
        {
            Label l = new Label();
            l.Text = texto;
            l.AutoSize = false;
            l.Location = new Point(x, y);
            l.Size = new Size(332, alto);
            l.ForeColor = Paleta.Texto;
            padre.Controls.Add(l);
            return l;
        }

        // Con sesion guardada se entra directo; si no, se pide la cuenta.
        private void Arrancar()
        {
            // Module settings refresh on a pool thread and are not waited for; sign-in goes ahead
            // at once.
            System.Threading.ThreadPool.QueueUserWorkItem(x => ConfiguracionModulos.ActualizarDesdeElServidor());
            SesionGuardada g = Sesion.Leer();
            if (g == null) { MostrarEntrada(); return; }
            // Una sesion que el servidor ya no acepta se olvida y se vuelve a la entrada; sin
            // servidor se sigue con la guardada.
            string error;
            // Picks the company for the session check: the last used one if it is still in the
            // saved list, otherwise the first, otherwise 0. With saved ids 5 and 9, a last id of 9
            // gives 9 and a last id of 3 gives 5.
            int empresa = g.Empresas.Exists(x => x.Id == Sesion.LeerUltima()) ? Sesion.LeerUltima() : g.Empresas.Count > 0 ? g.Empresas[0].Id : 0;
            // Only an error whose text starts with "sesion no valida" discards the session. Any
            // other failure, or success, continues with the saved data.
            if (!ClienteHuella.SesionVigente(g.Token, empresa, out error) && error.StartsWith("sesion no valida"))
            {
                Sesion.Borrar();
                MostrarEntrada();
                // The saved email is kept and focus goes to the password, so the user only types
                // the password again.
                _correo.Text = g.Email;
                _error.Text = error;
                _clave.Focus();
                return;
            }
            // nueva is false, so the saved session is not written again and no new fingerprint
            // pass is requested.
            Abrir(g.Token, g.Email, g.Nombre, g.Rut, g.Empresas, false);
        }

        /// <summary>
        /// Returns the window to sign-in. A new reader is created on each call; when no reader is
        /// present, the panel says so and no listening starts.
        /// </summary>
        private void MostrarEntrada()
        {
            _cuerpo.Visible = false;
            _mas.Visible = false;
            _avatar.Visible = false;
            _menu.Visible = false;
            _entrada.Visible = true;
            _clave.Text = "";
            _error.Text = "";
            _correo.Focus();
            _lector = new LectorHuella();
            if (!_lector.Disponible())
            {
                _lector = null;
                _huella.Text = "Huella: sin lector en este equipo";
                return;
            }
            _huella.Text = "Huella: apoye el dedo en el lector";
            Escuchar();
        }

        /// <summary>
        /// The login call runs synchronously on the UI thread, and the button is disabled for its
        /// duration. Both fields must be filled in; the email is trimmed and the password is not.
        /// </summary>
        private void Entrar()
        {
            string email = _correo.Text.Trim();
            if (email == "" || _clave.Text == "") { _error.Text = "Escriba el correo y la clave."; return; }
            _entrar.Enabled = false;
            _error.Text = "";
            string nombre, token;
            List<Empresa> empresas;
            int rut;
            string fallo = ClienteLogin.Entrar(email, _clave.Text, out nombre, out token, out empresas, out rut);
            _entrar.Enabled = true;
            // A successful login with no companies is treated as a failure, because Abrir needs at
            // least one company to open a tab or to offer one.
            if (fallo == "" && empresas.Count == 0) fallo = "La cuenta no tiene empresas.";
            if (fallo != "")
            {
                _error.Text = fallo;
                // The password is cleared after each failure, and the email is kept.
                _clave.Text = "";
                _clave.Focus();
                return;
            }
            Abrir(token, email, nombre, rut, empresas, true);
        }

        // Cada apoyo del dedo cuenta; la captura espera sin bloquear la ventana.
        private void Escuchar()
        {
            // The capture is posted with BeginInvoke, so it starts after the current event handler
            // returns rather than inside it.
            if (_lector == null) return;
            BeginInvoke((Action)(() =>
            {
                // The reader is copied locally so that a DetenerLector during the wait, which
                // nulls _lector, can be detected once Capturar returns.
                LectorHuella lector = _lector;
                if (lector == null) return;
                byte[] muestra = null;
                _esperando = true;
                // A throwing capture counts as no sample. When there is no sample, listening stops
                // here and starts again only through MostrarEntrada or HuellaLeida.
                try { muestra = lector.Capturar(0); } catch { }
                _esperando = false;
                if (_cerrarTrasEspera) { Close(); return; }
                // A sample is dropped when the reader was stopped or replaced during the wait, for
                // example after a password sign-in.
                if (muestra == null || lector != _lector) return;
                HuellaLeida(muestra);
            }));
        }

        // Huella -> correo -> pase guardado -> sesion, y luego un pase nuevo.
        private void HuellaLeida(byte[] muestra)
        {
            _huella.Text = "Leyendo la huella...";
            string motivo;
            string email = ClienteLogin.PorHuella(muestra, out motivo);
            if (email == "")
            {
                _huella.Text = "Huella: " + motivo;
                Escuchar();
                return;
            }
            _correo.Text = email;
            string pase = AlmacenPase.Leer(email);
            SesionPase sp = pase != "" ? ClientePase.Canjear(pase) : null;
            if (sp == null || !sp.Ok)
            {
                if (sp != null) AlmacenPase.Borrar(email);
                _huella.Text = "Huella de " + email + ": escriba su clave una vez.";
                if (sp != null) _error.Text = sp.Error;
                _clave.Focus();
                Escuchar();
                return;
            }
            // The email returned by the server is preferred, and the matched one is the fallback.
            // nueva is true, so a fresh pass replaces the pass just used.
            Abrir(sp.Token, sp.Email != "" ? sp.Email : email, sp.Nombre, sp.Rut, sp.Empresas, true);
        }

        /// <summary>
        /// The field is cleared before Cancelar so that a pending Escuchar callback sees a
        /// different reader and discards its sample.
        /// </summary>
        private void DetenerLector()
        {
            LectorHuella l = _lector;
            _lector = null;
            if (l != null) l.Cancelar();
        }

        // Ya con la cuenta: se guarda la sesion y el pase, y se abre la ultima empresa.
        private void Abrir(string token, string email, string nombre, int rut, List<Empresa> empresas, bool nueva)
        {
            DetenerLector();
            _token = token; _email = email; _nombre = nombre; _rut = rut; _empresas = empresas;
            if (nueva)
            {
                Sesion.Guardar(token, email, nombre, rut, empresas);
                Sesion.GuardarRut(rut);
                string error;
                string pase = ClientePase.Pedir(token, out error);
                if (pase != "") AlmacenPase.Guardar(email, pase);
                else Bitacora.Anotar("sin pase para la huella: " + error);
            }
            _entrada.Visible = false;
            _cuerpo.Visible = true;
            _mas.Visible = true;
            _avatar.Visible = true;
            _menu.Visible = true;
            // The avatar shows the first letter or digit of the name in upper case: "  maria"
            // gives "M", and a name with neither, or a null name, leaves "?".
            _avatar.Text = "?";
            foreach (char c in nombre ?? "")
                if (char.IsLetterOrDigit(c)) { _avatar.Text = char.ToUpperInvariant(c).ToString(); break; }
            int ultima = Sesion.LeerUltima();
            Empresa e = _empresas.Find(x => x.Id == ultima);
            // Reopens the last used company when it belongs to this account, and otherwise asks
            // the user to pick one.
            if (e != null) AbrirPestana(e); else ElegirEmpresa();
        }

        /// <summary>
        /// The open tabs are passed to the dialog along with the companies. A tab opens only on OK
        /// with a company chosen.
        /// </summary>
        private void ElegirEmpresa()
        {
            using (DialogoEmpresas d = new DialogoEmpresas(_empresas, _pestanas))
            {
                if (d.ShowDialog(this) == DialogResult.OK && d.Elegida != null) AbrirPestana(d.Elegida);
            }
        }

        // La pestana de la empresa: la que ya esta abierta, o una nueva.
        private void AbrirPestana(Empresa e)
        {
            Pestana p = _pestanas.Find(x => x.Empresa.Id == e.Id);
            if (p == null)
            {
                p = new Pestana(e, _cuerpo, _token, _rut);
                // The closures below capture esta, which refers to this tab for its whole life.
                Pestana esta = p;
                // On ready, the tab joins _listas, and its browser is shown only if it is still
                // the active tab at that moment; otherwise Activar shows it later.
                p.AlEstarListo = () =>
                {
                    _listas.Add(esta);
                    if (esta == _activa) esta.Navegador.Visible = true;
                };
                p.Boton = new Button();
                // The button falls back to the company's Rsocial when Nombre is empty.
                p.Boton.Text = e.Nombre != "" ? e.Nombre : e.Rsocial;
                p.Boton.AutoSize = true;
                p.Boton.Height = 30;
                p.Boton.Margin = new Padding(2, 0, 2, 0);
                p.Boton.FlatStyle = FlatStyle.Flat;
                p.Boton.FlatAppearance.BorderSize = 0;
                p.Boton.Click += (s, ev) => Activar(esta);
                _fila.Controls.Add(p.Boton);
                _pestanas.Add(p);
            }
            Activar(p);
        }

        /// <summary>
        /// Hides every other browser and shows the chosen one only if it is ready, then recolours
        /// the buttons. Saving the company id makes Abrir reopen this company at the next start.
        /// </summary>
        private void Activar(Pestana p)
        {
            _activa = p;
            foreach (Pestana x in _pestanas)
            {
                bool es = x == p;
                x.Navegador.Visible = es && _listas.Contains(x);
                x.Boton.BackColor = es ? Paleta.Hueso : Paleta.PestanaInactiva;
                x.Boton.ForeColor = es ? Paleta.Oscuro : Paleta.TextoSobreAcento;
            }
            Sesion.GuardarUltima(p.Empresa.Id);
        }

        /// <summary>
        /// Removes the tab from all three places that track it. When it was active, no other tab is
        /// brought forward and _activa stays null until the next Activar.
        /// </summary>
        private void CerrarPestana(Pestana p)
        {
            p.Cerrar();
            _fila.Controls.Remove(p.Boton);
            p.Boton.Dispose();
            _pestanas.Remove(p);
            _listas.Remove(p);
            if (_activa == p) _activa = null;
        }

        // Otra vez desde cero, con el terminal o la base recien cambiados.
        private void Reabrir(Pestana p)
        {
            Empresa e = p.Empresa;
            CerrarPestana(p);
            AbrirPestana(e);
        }

        /// <summary>
        /// The menu's right edge lines up with the avatar's bottom-right corner, clamped to x 0:
        /// with that corner at (1000, 80) and a 240-wide menu, it opens at (760, 80). Only the
        /// first set choice is acted on, in the order tested.
        /// </summary>
        private void AbrirMenu()
        {
            using (MenuAvatar m = new MenuAvatar(_empresas, _pestanas, _activa, _nombre, _email))
            {
                Point abajo = _avatar.PointToScreen(new Point(_avatar.Width, _avatar.Height));
                m.Location = new Point(Math.Max(0, abajo.X - m.Width), abajo.Y);
                m.ShowDialog(this);
                if (m.Elegida != null) AbrirPestana(m.Elegida);
                else if (m.CambiarTerminal) CambiarTerminal();
                else if (m.BaseLocal) BaseLocal();
                else if (m.Salir) Salir();
            }
        }

        /// <summary>
        /// Lists only the active terminals. When none remain, it shows the listing error or a
        /// default text. The assignment is made on the server first; only after it succeeds is the
        /// choice saved locally, logged, and the tab reopened to use it.
        /// </summary>
        private void CambiarTerminal()
        {
            if (_activa == null) return;
            Empresa e = _activa.Empresa;
            string error;
            List<TerminalItem> lista = Terminal.Listar(_token, e.Id, out error);
            lista = lista.FindAll(t => t.Activo);
            if (lista.Count == 0)
            {
                Aviso.Mostrar(this, "Cambiar el terminal", error != "" ? error : "La empresa no tiene terminales activos.", TipoAviso.Alerta);
                return;
            }
            TerminalItem elegido = ElegirTerminal(e, lista);
            if (elegido == null) return;
            if (!Terminal.Asignar(_token, e.Id, elegido.Id, out error))
            {
                Aviso.Mostrar(this, "Cambiar el terminal", error, TipoAviso.Error);
                return;
            }
            Terminal.GuardarRegistro(e.Id, elegido.Id, elegido.Nombre, elegido.SucursalNombre, elegido.Sucursal);
            Bitacora.Anotar("terminal de " + e.Id + ": " + elegido.Id + " " + elegido.Nombre);
            Reabrir(_activa);
        }

        // Lista de los terminales de la empresa, marcado el de este equipo.
        private TerminalItem ElegirTerminal(Empresa e, List<TerminalItem> lista)
        {
            using (Form f = Cuadro("Terminal de " + e.Nombre, 360, 300))
            {
                ListBox l = new ListBox();
                l.Location = new Point(16, 16);
                l.Size = new Size(328, 220);
                l.Font = new Font("Segoe UI", 10f);
                int actual = Terminal.LeerRegistro(e.Id);
                foreach (TerminalItem t in lista)
                {
                    l.Items.Add(t);
                    if (t.Id == actual) l.SelectedItem = t;
                }
                if (l.SelectedIndex < 0) l.SelectedIndex = 0;
                l.DoubleClick += (s, ev) => f.DialogResult = DialogResult.OK;
                f.Controls.Add(l);
                Button ok = Boton(f, "Usar este terminal", 16, 250, 160);
                ok.FlatStyle = FlatStyle.Flat;
                ok.FlatAppearance.BorderSize = 0;
                ok.BackColor = Paleta.Acento;
                ok.ForeColor = Paleta.TextoSobreAcento;
                ok.DialogResult = DialogResult.OK;
                Button no = Boton(f, "Cancelar", 186, 250, 100);
                no.DialogResult = DialogResult.Cancel;
                f.AcceptButton = ok;
                f.CancelButton = no;
                if (f.ShowDialog(this) != DialogResult.OK) return null;
                return l.SelectedItem as TerminalItem;
            }
        }

        /// <summary>
        /// The tab is kept in p so that the same tab is reopened, and only when the dialog reports
        /// a change.
        /// </summary>
        private void BaseLocal()
        {
            if (_activa == null) return;
            Pestana p = _activa;
            using (DialogoBaseLocal d = new DialogoBaseLocal(p.Empresa.Id, p.Empresa.Nombre, _token, p.Empresa.Rut))
            {
                d.ShowDialog(this);
                if (d.HuboCambio) Reabrir(p);
            }
        }

        /// <summary>
        /// Revokes the fingerprint pass on the server, deletes the saved session, closes every tab
        /// and returns to sign-in, which starts listening for a finger again.
        /// </summary>
        private void Salir()
        {
            ClientePase.Revocar(_token);
            Sesion.Borrar();
            foreach (Pestana p in _pestanas.ToArray()) CerrarPestana(p);
            _token = ""; _nombre = ""; _rut = 0;
            _empresas = new List<Empresa>();
            MostrarEntrada();
        }

        // El menu de la ventana junto al avatar: una entrada por pantalla, sobre el usuario
        // de la sesion y la empresa activa.
        private void ArmarAcciones()
        {
            _acciones.Items.Add("Autorizar...", null, (s, e) => Autorizar());
            _acciones.Items.Add("Buscar cliente...", null, (s, e) => Buscar("cliente"));
            _acciones.Items.Add("Buscar funcionario...", null, (s, e) => Buscar("funcionario"));
            _acciones.Items.Add("Cambiar PIN...", null, (s, e) => CambiarPin());
            _acciones.Items.Add("Enrolar mi huella...", null, (s, e) => EnrolarMiHuella());
            _acciones.Items.Add("Enrolar huella de otro...", null, (s, e) => EnrolarOtro());
            ToolStripMenuItem pos = new ToolStripMenuItem("Buscar en el POS");
            // Each item captures its own copy of the type string for its handler.
            foreach (string t in new[] { "cliente", "vendedor", "proveedor" }) { string tipo = t; pos.DropDownItems.Add(t, null, (s, e) => BuscarEnElPos(tipo)); }
            _acciones.Items.Add(pos);
            _acciones.Items.Add("Configuracion del modulo", null, (s, e) => Configurar());
            _acciones.Items.Add("Actualizar la base local", null, (s, e) => ActualizarBase());
        }

        // El buscador del POS local de la pestana activa; el codigo elegido se muestra.
        private void BuscarEnElPos(string tipo)
        {
            if (_activa == null) return;
            if (_activa.UrlPosLocal == "") { Aviso.Mostrar(this, "Buscar en el POS", "Esta empresa no tiene un POS local abierto.", TipoAviso.Alerta); return; }
            long c = BuscadorPos.Buscar(this, tipo, _activa.UrlPosLocal, _token);
            if (c > 0) Aviso.Mostrar(this, "Buscar en el POS", "Elegido: " + tipo + " " + c, TipoAviso.Info);
        }

        private void Configurar()
        {
            if (_activa == null) return;
            Empresa e = _activa.Empresa;
            // Passes the terminal saved locally for the company along with its id.
            using (DialogoConfiguracion d = new DialogoConfiguracion(e.Id, Terminal.LeerRegistro(e.Id), "Configuracion de " + e.Nombre))
                d.ShowDialog(this);
        }

        // Bajar del central a la base local de la empresa activa, con su conexion y su APIKEY.
        private void ActualizarBase()
        {
            if (_activa == null) return;
            Empresa e = _activa.Empresa;
            if (!EsclavaLocal.TieneConexion(e.Id)) { Aviso.Mostrar(this, "Actualizar la base local", "Esta empresa no tiene base local.", TipoAviso.Alerta); return; }
            ConexionEmpresa cn = Pestana.ConexionDeLaEmpresa(e.Id);
            string apikey = EsclavaLocal.Consultar(e.Id, "select valor from sys_predet where llave = 'APIKEY' limit 1").Trim();
            using (DialogoActualizar d = new DialogoActualizar(e.Nombre, e.Id, _token, cn.Base, cn.Puerto.ToString(), cn.Usuario, cn.Clave, apikey))
                d.ShowDialog(this);
        }

        /// <summary>
        /// Requests authorization under the code ACCION_CAJA for the active company; the result is
        /// only shown to the user.
        /// </summary>
        private void Autorizar()
        {
            if (_activa == null) return;
            bool ok = DialogoSeguridad.Pedir(this, "Autorizar", "Autorice la accion.", "ACCION_CAJA", _token, _activa.Empresa.Id);
            Aviso.Mostrar(this, "Autorizar", ok ? "Autorizado." : "No autorizado.", ok ? TipoAviso.Info : TipoAviso.Alerta);
        }

        private void CambiarPin()
        {
            if (_activa == null) return;
            using (DialogoPin d = new DialogoPin(_token, _activa.Empresa.Id, _activa.Empresa.Nombre))
                d.ShowDialog(this);
        }

        // El usuario de la sesion registra un dedo para entrar con el (ClienteLogin.Enrolar).
        private void EnrolarMiHuella()
        {
            LectorHuella lector = new LectorHuella();
            if (!lector.Disponible()) { Aviso.Mostrar(this, "Enrolar mi huella", "No hay lector de huellas en este equipo.", TipoAviso.Alerta); return; }
            using (Form f = Cuadro("Enrolar mi huella", 360, 190))
            {
                Etiqueta(f, "Elija el dedo y apoyelo una vez en el lector.", 16, 14, 20);
                ComboBox dedo = new ComboBox();
                dedo.DropDownStyle = ComboBoxStyle.DropDownList;
                dedo.Location = new Point(16, 40);
                for (int i = 1; i <= 10; i++) dedo.Items.Add("Dedo " + i);
                dedo.SelectedIndex = 1;
                f.Controls.Add(dedo);
                Label estado = Etiqueta(f, "", 16, 76, 40);
                Boton(f, "Leer el dedo", 16, 130, 150).Click += (s, e) =>
                {
                    estado.Text = "Apoye el dedo en el lector...";
                    byte[] muestra = lector.Capturar(30);
                    string aviso;
                    // A null sample means nothing was read. Otherwise the server result or its
                    // message is shown.
                    if (muestra == null) estado.Text = "No se leyo la huella.";
                    else if (ClienteLogin.Enrolar(_token, muestra, dedo.SelectedIndex + 1, out aviso)) estado.Text = "Huella registrada: ya puede entrar con ella.";
                    else estado.Text = aviso;
                };
                Boton(f, "Cerrar", 176, 130, 100).DialogResult = DialogResult.Cancel;
                f.FormClosing += (s, e) => lector.Cancelar();
                f.ShowDialog(this);
            }
        }

        // Una cuenta con permiso registra el dedo de un cliente o funcionario de la empresa activa:
        // se busca la persona, se ven sus dedos y Enrolador arma el template con cuatro lecturas.
        private void EnrolarOtro()
        {
            if (_activa == null) return;
            int emp = _activa.Empresa.Id;
            string error;
            if (!ClienteHuella.PuedeEnrolarAOtros(_token, emp, out error))
            {
                Aviso.Mostrar(this, "Enrolar huella", error != "" ? error : "Su cuenta no puede enrolar huellas de otros.", TipoAviso.Alerta);
                return;
            }
            LectorHuella lector = new LectorHuella();
            using (Form f = Cuadro("Enrolar huella - " + _activa.Empresa.Nombre, 460, 420))
            {
                ComboBox modo = new ComboBox();
                modo.DropDownStyle = ComboBoxStyle.DropDownList;
                modo.Items.AddRange(new object[] { "cliente", "funcionario" });
                modo.SelectedIndex = 0;
                modo.Location = new Point(16, 16);
                modo.Width = 110;
                f.Controls.Add(modo);
                TextBox texto = new TextBox();
                texto.Location = new Point(136, 16);
                texto.Width = 200;
                f.Controls.Add(texto);
                ListBox personas = new ListBox();
                personas.Location = new Point(16, 50);
                personas.Size = new Size(210, 240);
                f.Controls.Add(personas);
                ListBox dedos = new ListBox();
                dedos.Location = new Point(236, 50);
                dedos.Size = new Size(208, 240);
                f.Controls.Add(dedos);
                Label estado = Etiqueta(f, "", 16, 300, 50);
                Button buscar = Boton(f, "Buscar", 346, 14, 98);
                buscar.Click += (s, e) =>
                {
                    personas.Items.Clear(); dedos.Items.Clear();
                    string err;
                    foreach (ClienteEmpresa c in ClienteHuella.Buscar(_token, emp, modo.Text, texto.Text.Trim(), out err)) personas.Items.Add(c);
                    // The status shows, in this order of preference: a prompt when there are
                    // results, the search error, or "not found".
                    estado.Text = personas.Items.Count > 0 ? "Elija la persona y el dedo." : err != "" ? err : "No se encontro nadie.";
                };
                f.AcceptButton = buscar;
                personas.SelectedIndexChanged += (s, e) =>
                {
                    dedos.Items.Clear();
                    ClienteEmpresa c = personas.SelectedItem as ClienteEmpresa;
                    if (c == null) return;
                    string err;
                    foreach (DedoCliente d in ClienteHuella.Dedos(_token, emp, c.Rut, out err)) dedos.Items.Add(d);
                    if (err != "") estado.Text = err;
                };
                Boton(f, "Enrolar (4 lecturas)", 16, 362, 170).Click += (s, e) =>
                {
                    ClienteEmpresa c = personas.SelectedItem as ClienteEmpresa;
                    DedoCliente d = dedos.SelectedItem as DedoCliente;
                    if (c == null || d == null) { estado.Text = "Elija la persona y el dedo."; return; }
                    if (!lector.Disponible()) { estado.Text = "No hay lector de huellas en este equipo."; return; }
                    estado.Text = "Apoye el dedo " + d.Dedo + " de " + c.Nombre + " " + Enrolador.LECTURAS + " veces.";
                    int antes = 0;
                    // Enrolador gets the capture call and a progress callback. When the count
                    // drops to 0 after earlier readings (for example 2 and then 0), the readings
                    // did not match and the status says to start again.
                    ResultadoEnrolado r = Enrolador.Armar(() => lector.Capturar(30), (leidas, faltan) =>
                    {
                        estado.Text = (leidas == 0 && antes > 0 ? "Las lecturas no coinciden: empiece de nuevo. " : "")
                                    + "Lecturas: " + leidas + " de " + Enrolador.LECTURAS;
                        antes = leidas;
                    });
                    string err = "";
                    if (r.Ok && ClienteHuella.Enrolar(_token, emp, c, d.Dedo, r.Template, out err))
                    {
                        estado.Text = "Huella del dedo " + d.Dedo + " de " + c.Nombre + " registrada.";
                        // Clearing the selection and selecting the same person again raises
                        // SelectedIndexChanged, which reloads that person's fingers to include the
                        // new one.
                        personas.SelectedIndex = -1; personas.SelectedItem = c;
                    }
                    else if (!f.IsDisposed) estado.Text = r.Ok ? err : r.Motivo + " (" + r.LecturasBuenas + " de " + Enrolador.LECTURAS + ")";
                };
                Boton(f, "Cancelar lectura", 196, 362, 130).Click += (s, e) => lector.Cancelar();
                Boton(f, "Cerrar", 336, 362, 108).DialogResult = DialogResult.Cancel;
                f.FormClosing += (s, e) => lector.Cancelar();
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds a fixed, centred dialog without a taskbar entry; callers dispose it with using.
        /// </summary>
        private static Form Cuadro(string titulo, int ancho, int alto)
        {
            Form f = new Form();
            f.Text = titulo;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
            f.ClientSize = new Size(ancho, alto);
            f.BackColor = Paleta.Blanco;
            return f;
        }

        /// <summary>
        /// Adds a 32-high button at absolute coordinates to the form and returns it so callers can
        /// set its result or handler.
        /// </summary>
        private static Button Boton(Form f, string texto, int x, int y, int ancho)
        {
            Button b = new Button();
            b.Text = texto;
            b.Location = new Point(x, y);
            b.Size = new Size(ancho, 32);
            f.Controls.Add(b);
            return b;
        }

        // El POS pidio una busqueda: se abre para la empresa activa.
        private void Buscar(string tipo)
        {
            BeginInvoke((Action)(() =>
            {
                if (_activa == null) return;
                using (DialogoBuscar d = new DialogoBuscar(_token, _activa.Empresa.Id, _activa.Empresa.Nombre, tipo))
                    d.ShowDialog(this);
            }));
        }

        // Un puerto libre en 127.0.0.1 para un POS local, entre 3301 y 3399, nunca uno ya
        // entregado; 0 si no queda ninguno.
        public static int PuertoDelPosLocal()
        {
            lock (_puertos)
            {
                for (int p = 3301; p < 3400; p++)
                {
                    if (_puertos.Contains(p)) continue;
                    try
                    {
                        TcpListener l = new TcpListener(IPAddress.Loopback, p);
                        l.Start();
                        l.Stop();
                        _puertos.Add(p);
                        return p;
                    }
                    catch { }
                }
                return 0;
            }
        }
    }
}
