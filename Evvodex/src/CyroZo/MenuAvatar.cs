/*
 * Builds two company pickers for the signed-in user: a borderless pop-up menu with an account
 * header, every company marked as open or active, and three action rows; and a dialog whose list
 * can be searched. Neither form acts on the choice itself. Each records the choice in public
 * fields, and the dialog also in DialogResult, then closes, so the caller reads those fields after
 * the form is gone. In the menu at most one of Elegida, Salir, CambiarTerminal or BaseLocal is set
 * per showing. The dialog rebuilds its list on every keystroke in the search box and returns only
 * a selected company.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    // ===================================================================
    // Ventanita del avatar (estilo Google): cuenta arriba y las EMPRESAS
    // ENCIMA DE TODO con scroll, para no tener que mover la cabeza
    // buscando la tuya.
    // Las acciones estan abajo, apagadas. Esc la cierra.
    // ===================================================================
    internal class MenuAvatar : Form
    {
        /// <summary>
        /// Height of the action rows and of the company rows.
        /// </summary>
        private const int ALTO_ITEM = 32;       // fila chica, para que entren muchas
        private const int ANCHO     = 340;
        private const int ALTO_MAX_LISTA = 700; // techo arbitrario; en la practica el
                                                // limite real lo pone el monitor

        public Empresa Elegida = null;
        /// <summary>
        /// Result flags: each action row sets exactly one of these, or Elegida, and closes the
        /// form; they start unset, so closing with Esc means no action was chosen.
        /// </summary>
        public bool Salir = false;
        public bool CambiarTerminal = false;  // pediste cambiar el terminal
        public bool BaseLocal       = false;  // clic en el item de base local

        // abiertas: pestanas que ya tenes cargadas (para marcarlas). Puede ser null.
        // activa: la que esta viendo ahora (la marcamos distinto).
        public MenuAvatar(List<Empresa> todas, List<Pestana> abiertas, Pestana activa,
            string nombre, string email)
        {
            Armar(todas, abiertas, activa, nombre, email);
        }

        /// <summary>
        /// Lays out the whole menu top to bottom with fixed offsets: account header from 0 to 62,
        /// the EMPRESAS caption from 62 to 88, the scrolling list from 88, a 1px separator, then
        /// three action rows and 8px of padding; ClientSize is set last from those same numbers.
        /// </summary>
        private void Armar(List<Empresa> todas, List<Pestana> abiertas, Pestana activa,
            string nombre, string email)
        {
            FormBorderStyle = FormBorderStyle.None;
            // With a manual start position the form appears wherever the caller puts Location
            // before showing it.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Paleta.Blanco;
            Font = new Font("Segoe UI", 9f);

            // --- Cabecera: la cuenta ---
            Panel cuenta = new Panel();
            cuenta.Location = new Point(0, 0);
            cuenta.Size = new Size(ANCHO, 62);
            cuenta.BackColor = Paleta.Hueso;
            Controls.Add(cuenta);

            Panel avatar = new Panel();
            avatar.Location = new Point(14, 13);
            avatar.Size = new Size(36, 36);
            avatar.BackColor = Paleta.Hueso;
            // The initial is the first letter or digit of nombre, upper-cased, so " ana" gives
            // "A"; a null name or one with only symbols shows "?".
            avatar.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush pincel = new SolidBrush(Paleta.Acento))
                    e.Graphics.FillEllipse(pincel, 0, 0, 34, 34);
                string iniciales = "?";
                foreach (char c in nombre ?? "")
                {
                    if (char.IsLetterOrDigit(c)) { iniciales = char.ToUpperInvariant(c).ToString(); break; }
                }
                using (Font fuente = new Font("Segoe UI", 14f, FontStyle.Bold))
                using (SolidBrush letra = new SolidBrush(Paleta.Blanco))
                using (StringFormat formato = new StringFormat())
                {
                    formato.Alignment = StringAlignment.Center;
                    formato.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString(iniciales, fuente, letra,
                        new RectangleF(0, 0, 36, 36), formato);
                }
            };
            cuenta.Controls.Add(avatar);

            Label nombreLbl = new Label();
            // An empty or null name shows the placeholder text instead.
            nombreLbl.Text = !string.IsNullOrEmpty(nombre) ? nombre : "Sin sesion";
            nombreLbl.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            nombreLbl.ForeColor = Paleta.Texto;
            nombreLbl.AutoSize = false;
            nombreLbl.Size = new Size(250, 20);
            nombreLbl.Location = new Point(60, 13);
            cuenta.Controls.Add(nombreLbl);

            Label mailLbl = new Label();
            mailLbl.Text = email;
            mailLbl.Font = new Font("Segoe UI", 8.5f);
            mailLbl.ForeColor = Paleta.Tenue;
            mailLbl.AutoSize = false;
            mailLbl.Size = new Size(250, 18);
            mailLbl.Location = new Point(60, 32);
            cuenta.Controls.Add(mailLbl);

            // --- Rotulo de empresas ---
            Panel etiqueta = new Panel();
            etiqueta.Location = new Point(0, 62);
            etiqueta.Size = new Size(ANCHO, 26);
            etiqueta.BackColor = Paleta.Blanco;
            Controls.Add(etiqueta);

            Label etiquetaTxt = new Label();
            etiquetaTxt.Text = "EMPRESAS";
            etiquetaTxt.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            etiquetaTxt.ForeColor = Paleta.Tenue;
            etiquetaTxt.AutoSize = true;
            etiquetaTxt.Location = new Point(16, 8);
            etiqueta.Controls.Add(etiquetaTxt);

            // Cantidad disponible, visible siempre
            Label cuantas = new Label();
            // A null company list counts as zero here and in the sizing below, so the menu still
            // opens with just the action rows.
            cuantas.Text = (todas != null ? todas.Count : 0).ToString();
            cuantas.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            cuantas.ForeColor = Paleta.Acento;
            cuantas.AutoSize = false;
            cuantas.Size = new Size(60, 16);
            cuantas.TextAlign = ContentAlignment.TopRight;
            cuantas.Location = new Point(ANCHO - 76, 8);
            etiqueta.Controls.Add(cuantas);

            // --- Lista de empresas con scroll, recortada por el alto del monitor ---
            Panel lista = new Panel();
            lista.Location = new Point(0, 88);
            lista.BackColor = Paleta.Blanco;
            lista.AutoScroll = true;
            Controls.Add(lista);

            // Espacio que queda libre: se le quita todo lo de abajo (sep + items +
            // relleno) y lo que sobre es de la lista con scroll
            int cuantosEmp = todas != null ? todas.Count : 0;
            // Height is measured on the monitor under the mouse pointer, not on the primary
            // screen.
            Screen monitor = Screen.FromPoint(Cursor.Position);
            int altoMonitor = monitor.WorkingArea.Height;
            // Reserves 253 pixels: header 62, caption 26, separator 1, the three ALTO_ITEM action
            // rows, 8 of padding and a 60px margin; a 1040px working area leaves 787.
            int altoLibre = altoMonitor - 62 - 26 - 1 - ALTO_ITEM * 3 - 8 - 60;
            // Free space is floored at 120, then capped by what the companies need (32 each plus
            // 2): with 787 free, 10 companies take 322 with no scrollbar, 40 would need 1282 and
            // are cut to 787 with AutoScroll, and no companies gives just 2.
            int altoLista = Math.Min(Math.Max(120, altoLibre), cuantosEmp * ALTO_ITEM + 2);
            lista.Size = new Size(ANCHO, altoLista);

            int y = 0;
            if (todas != null)
            {
                foreach (Empresa e in todas)
                {
                    Pestana coincide = null;
                    if (abiertas != null)
                    {
                        foreach (Pestana p in abiertas)
                        {
                            // A company counts as open only if some tab holds the same positive
                            // Id; the first matching tab is kept, and companies with Id 0 or below
                            // are never marked open.
                            if (p.Empresa.Id == e.Id && e.Id > 0) { coincide = p; break; }
                        }
                    }
                    // Active means the matching tab is the very tab object passed as activa, not
                    // just any tab for the same company.
                    bool esActiva = coincide != null && ReferenceEquals(coincide, activa);
                    // Rows show the short name when it is not empty, otherwise the Rsocial text.
                    string titulo = e.Nombre != "" ? e.Nombre : e.Rsocial;
                    Item(lista, titulo, e.Rut, y, coincide != null, esActiva, e);
                    y += ALTO_ITEM;
                }
            }

            // --- Debajo, apagadas: las acciones reales ---
            int baseY = 88 + altoLista;

            // Everything from here down is placed from the computed list height, so the separator
            // and actions move up when the list is short.
            Panel linea = new Panel();
            linea.Location = new Point(12, baseY);
            linea.Size = new Size(ANCHO - 24, 1);
            linea.BackColor = Paleta.Borde;
            Controls.Add(linea);

            // Call order fixes the action rows: local database, then change terminal, then sign
            // out, each ALTO_ITEM lower; the extra 1 skips the separator.
            ItemBaseLocal(baseY + 1, activa);
            ItemCambiarTerminal(baseY + 1 + ALTO_ITEM);
            ItemCerrar(baseY + 1 + ALTO_ITEM * 2);

            // With a 322px list, baseY is 410 and the client area is 410 + 1 + 96 + 8 = 515 pixels
            // tall.
            int total = baseY + 1 + ALTO_ITEM * 3 + 8;
            ClientSize = new Size(ANCHO, total);

            // The form has no system border, so a 1px outline is painted along its edge instead.
            Paint += (s, e) =>
            {
                using (Pen lapiz = new Pen(Paleta.Borde, 1f))
                    e.Graphics.DrawRectangle(lapiz, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            };
            // KeyPreview lets the form see Esc even while a child control has focus; closing this
            // way sets no result flag.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        // ------------------- iconitos del menu -------------------

        /// Iconos de las filas (estilo de sistema, gris discreto, sin emojis)
        private static void DibujarIconoFila(object remitente, PaintEventArgs e, string cual)
        {
            // Draws one of three grey line icons inside the 24x24 box: "disco" and "pantalla" pick
            // their shapes, and any other key, such as "puerta", falls through to the door with an
            // outward arrow.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color linea = Color.FromArgb(110, 110, 110);
            using (Pen l = new Pen(linea, 1.3f))
            using (SolidBrush relleno = new SolidBrush(Color.FromArgb(238, 238, 238)))
            {
                l.StartCap = LineCap.Round;
                l.EndCap = LineCap.Round;
                if (cual == "disco")
                {
                    // Disco/memoria: cuerpo con una esquina y dos detalles
                    Rectangle c = new Rectangle(5, 6, 14, 10);
                    g.FillRectangle(relleno, c);
                    g.DrawRectangle(l, c);
                    g.DrawLine(l, 8, 9, 14, 9);
                    using (SolidBrush punto = new SolidBrush(linea))
                        g.FillEllipse(punto, 8, 12, 2, 2);
                    g.DrawLine(l, 7, 18, 17, 18);
                }
                else if (cual == "pantalla")
                {
                    // Pantalla de terminal: monitor con su base
                    Rectangle m = new Rectangle(4, 6, 16, 11);
                    g.FillRectangle(relleno, m);
                    g.DrawRectangle(l, m);
                    g.DrawLine(l, 9, 17, 9, 19);
                    g.DrawLine(l, 15, 17, 15, 19);
                    g.DrawLine(l, 7, 19, 17, 19);
                    g.DrawLine(l, 7, 11, 15, 11);
                }
                else
                {
                    // Salir: puerta con flecha hacia fuera
                    Rectangle puerta = new Rectangle(5, 5, 9, 14);
                    g.DrawRectangle(l, puerta);
                    using (SolidBrush punto = new SolidBrush(linea))
                        g.FillEllipse(punto, 11, 11, 2, 2);
                    g.DrawLine(l, 16, 12, 21, 12);
                    g.DrawLine(l, 19, 9, 21, 12);
                    g.DrawLine(l, 19, 15, 21, 12);
                }
            }
        }

        // Fila con icono en el lugar del cuadrado, para las acciones
        private Label FilaConIcono(Panel fila, string texto, string icono)
        {
            // Adds the icon box and the text label to a row the caller created, and returns the
            // label so the caller can recolor it and hook its hover and click handlers.
            Panel cuadro = new Panel();
            cuadro.Size = new Size(24, 24);
            cuadro.Location = new Point(14, 4);
            cuadro.BackColor = Color.Transparent;
            cuadro.Cursor = Cursors.Hand;
            cuadro.Paint += (s, e) => DibujarIconoFila(s, e, icono);
            fila.Controls.Add(cuadro);

            Label t = new Label();
            t.Text = texto;
            t.Font = new Font("Segoe UI", 9f);
            t.ForeColor = Paleta.Texto;
            t.AutoSize = false;
            t.Size = new Size(280, ALTO_ITEM);
            t.Location = new Point(44, 0);
            t.TextAlign = ContentAlignment.MiddleLeft;
            t.Cursor = Cursors.Hand;
            fila.Controls.Add(t);
            // Clicking the icon only moves focus to the row; the action itself runs from clicks on
            // the row or the label, which the callers wire up.
            cuadro.Click += (s, e) => fila.Focus();
            return t;
        }

        // -------------------------------------------------------

        private void ItemCambiarTerminal(int y)
        {
            // Change-terminal row: clicking it only sets CambiarTerminal and closes, leaving the
            // work to whoever opened the menu.
            Panel fila = new Panel();
            fila.Location = new Point(0, y);
            fila.Size = new Size(ANCHO, ALTO_ITEM);
            fila.BackColor = Paleta.Blanco;
            fila.Cursor = Cursors.Hand;

            Label t = FilaConIcono(fila, "Cambiar el terminal de esta empresa", "pantalla");

            Action tocar = () => { CambiarTerminal = true; Close(); };
            // Hover goes on both the row and its label, because the label covers most of the row
            // and takes the mouse events while the pointer is over it.
            fila.MouseEnter += (s, e) => fila.BackColor = Paleta.Hueso;
            fila.MouseLeave += (s, e) => fila.BackColor = Paleta.Blanco;
            t.MouseEnter += (s, e) => fila.BackColor = Paleta.Hueso;
            t.MouseLeave += (s, e) => fila.BackColor = Paleta.Blanco;
            fila.Click += (s, e) => tocar();
            t.Click += (s, e) => tocar();
            Controls.Add(fila);
        }

        private void ItemBaseLocal(int y, Pestana activa)
        {
            // The local-database state is checked for the active tab's company; with no active tab
            // or a non-positive Id the check is skipped and the install wording is shown.
            int empId = (activa != null && activa.Empresa != null) ? activa.Empresa.Id : 0;
            bool listo = empId > 0 && EsclavaLocal.TieneConexion(empId);
            Panel fila = new Panel();
            fila.Location = new Point(0, y);
            fila.Size = new Size(ANCHO, ALTO_ITEM);
            fila.BackColor = Paleta.Blanco;
            fila.Cursor = Cursors.Hand;

            Label t = FilaConIcono(fila,
                listo ? "Base local: ya preparada (revisar)"
                      : "Instalar la base local de esta empresa",
                "disco");
            if (listo) t.ForeColor = Paleta.Acento;

            // Either wording leads to the same result: the click only sets BaseLocal and closes.
            Action tocar = () => { BaseLocal = true; Close(); };
            fila.MouseEnter += (s, e) => fila.BackColor = Paleta.Hueso;
            fila.MouseLeave += (s, e) => fila.BackColor = Paleta.Blanco;
            t.MouseEnter += (s, e) => fila.BackColor = Paleta.Hueso;
            t.MouseLeave += (s, e) => fila.BackColor = Paleta.Blanco;
            fila.Click += (s, e) => tocar();
            t.Click += (s, e) => tocar();
            Controls.Add(fila);
        }

        /// <summary>
        /// Adds one company row at y inside the scrolling panel: name on top, RUT below, and at the
        /// right a check for open companies or a plus for the rest.
        /// </summary>
        private void Item(Panel padre, string texto, string rut, int y, bool abierta, bool esActiva, Empresa emp)
        {
            Panel fila = new Panel();
            fila.Location = new Point(0, y);
            fila.Size = new Size(ANCHO - 2, ALTO_ITEM);
            fila.BackColor = esActiva ? Paleta.Hueso : Paleta.Blanco;
            fila.Cursor = Cursors.Hand;

            Label t = new Label();
            t.Text = texto;
            t.Font = new Font("Segoe UI", 9f, esActiva ? FontStyle.Bold : FontStyle.Regular);
            t.ForeColor = esActiva ? Paleta.Acento : Paleta.Texto;
            t.AutoSize = false;
            t.Size = new Size(220, 17);
            t.Location = new Point(16, 2);
            t.TextAlign = ContentAlignment.MiddleLeft;
            // Long names are cut with an ellipsis so they stay clear of the mark column.
            t.AutoEllipsis = true;
            t.Cursor = Cursors.Hand;
            fila.Controls.Add(t);

            Label r = new Label();
            r.Text = rut;
            r.Font = new Font("Segoe UI", 7.5f);
            r.ForeColor = Paleta.Tenue;
            r.AutoSize = false;
            r.Size = new Size(220, 13);
            r.Location = new Point(16, 18);
            r.Cursor = Cursors.Hand;
            fila.Controls.Add(r);

            // Las abiertas llevan una tilde; las demas un +
            Label marca = new Label();
            marca.Text = abierta ? "✓" : "+";
            marca.Font = new Font("Segoe UI", abierta ? 10f : 12f, FontStyle.Bold);
            marca.ForeColor = abierta ? Paleta.Acento : Color.FromArgb(185, 195, 205);
            marca.AutoSize = false;
            marca.Size = new Size(26, ALTO_ITEM);
            marca.Location = new Point(ANCHO - 40, 0);
            marca.TextAlign = ContentAlignment.MiddleCenter;
            marca.Cursor = Cursors.Hand;
            fila.Controls.Add(marca);

            // The active row stays highlighted whether or not the pointer is over it; other rows
            // are highlighted only while hovered.
            Action entrar = () => { if (!esActiva) fila.BackColor = Paleta.Hueso; };
            Action salir = () => fila.BackColor = esActiva ? Paleta.Hueso : Paleta.Blanco;
            // Every child gets the same handlers, because moving from the row panel onto one of
            // its labels fires the panel's MouseLeave, and the label's MouseEnter restores the
            // highlight.
            fila.MouseEnter += (s, e) => entrar();
            fila.MouseLeave += (s, e) => salir();
            t.MouseEnter += (s, e) => entrar();
            t.MouseLeave += (s, e) => salir();
            r.MouseEnter += (s, e) => entrar();
            r.MouseLeave += (s, e) => salir();
            marca.MouseEnter += (s, e) => entrar();
            marca.MouseLeave += (s, e) => salir();

            // Tocar cualquier parte (la marca, el nombre, el rut o el fondo)
            Action tocar = () => { Elegida = emp; Close(); };
            // Clicking a company that is already open or active still just stores it in Elegida;
            // nothing here treats it differently from a new one.
            fila.Click += (s, e) => tocar();
            t.Click += (s, e) => tocar();
            r.Click += (s, e) => tocar();
            marca.Click += (s, e) => tocar();
            padre.Controls.Add(fila);
        }

        private void ItemCerrar(int y)
        {
            Panel fila = new Panel();
            fila.Location = new Point(0, y);
            fila.Size = new Size(ANCHO, ALTO_ITEM);
            fila.BackColor = Paleta.Blanco;
            fila.Cursor = Cursors.Hand;

            Label t = FilaConIcono(fila, "Cerrar sesion", "puerta");
            t.ForeColor = Color.FromArgb(150, 90, 80);

            // Sign-out row, set apart by its reddish label; clicking it only sets Salir and
            // closes.
            Action tocar = () => { Salir = true; Close(); };
            fila.MouseEnter += (s, e) => fila.BackColor = Paleta.Hueso;
            fila.MouseLeave += (s, e) => fila.BackColor = Paleta.Blanco;
            t.MouseEnter += (s, e) => fila.BackColor = Paleta.Hueso;
            t.MouseLeave += (s, e) => fila.BackColor = Paleta.Blanco;
            fila.Click += (s, e) => tocar();
            t.Click += (s, e) => tocar();
            Controls.Add(fila);
        }
    }

    /// Lista grande y buscable con las empresas del usuario (escribiendo se
    /// encuentra la que sea).
    internal class DialogoEmpresas : Form
    {
        /// <summary>
        /// _todas must not be null: the header count and every filter pass read it directly.
        /// </summary>
        private List<Empresa> _todas;
        private List<Pestana> _abiertas;
        private TextBox _buscar;
        private ListBox _lista;
        public Empresa Elegida = null;

        /// <summary>
        /// Fields are stored before Armar because the header reads _todas.Count, and Llenar runs
        /// after Armar because it fills the ListBox that Armar creates; the empty filter shows
        /// every company with the first one selected.
        /// </summary>
        public DialogoEmpresas(List<Empresa> todas, List<Pestana> abiertas)
        {
            _todas = todas;
            _abiertas = abiertas;
            Armar();
            Llenar("");
        }

        private void Armar()
        {
            Text = "Elegir empresa";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(560, 560);
            BackColor = Paleta.Blanco;
            Font = new Font("Segoe UI", 9f);

            Panel cabecera = new Panel();
            cabecera.Dock = DockStyle.Top;
            cabecera.Height = 70;
            cabecera.BackColor = Paleta.Acento;
            Controls.Add(cabecera);

            Label titulo = new Label();
            titulo.Text = "Elegir empresa";
            titulo.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            titulo.ForeColor = Paleta.Blanco;
            titulo.AutoSize = true;
            titulo.Location = new Point(22, 12);
            cabecera.Controls.Add(titulo);

            Label cuantas = new Label();
            cuantas.Text = _todas.Count + " disponibles";
            cuantas.Font = new Font("Segoe UI", 8.5f);
            cuantas.ForeColor = Color.FromArgb(200, 220, 245);
            cuantas.AutoSize = true;
            cuantas.Location = new Point(24, 42);
            cabecera.Controls.Add(cuantas);

            _buscar = new TextBox();
            _buscar.Location = new Point(22, 84);
            _buscar.Size = new Size(500, 26);
            _buscar.Font = new Font("Segoe UI", 10f);
            // Filtering runs again on each keystroke, rebuilding the list from _todas.
            _buscar.TextChanged += (s, e) => Llenar(_buscar.Text);
            Controls.Add(_buscar);

            Label buscarTxt = new Label();
            buscarTxt.Text = "Buscar";
            buscarTxt.ForeColor = Paleta.Tenue;
            buscarTxt.AutoSize = true;
            buscarTxt.Location = new Point(22, 64);
            Controls.Add(buscarTxt);

            _lista = new ListBox();
            _lista.Location = new Point(22, 120);
            _lista.Size = new Size(500, 320);
            _lista.Font = new Font("Segoe UI", 10f);
            _lista.BorderStyle = BorderStyle.FixedSingle;
            // Double-click and the OK button both go through Elegir, which ignores an empty
            // selection.
            _lista.DoubleClick += (s, e) => Elegir();
            Controls.Add(_lista);

            Button ok = new Button();
            ok.Text = "Abrir en pestana nueva";
            ok.BackColor = Paleta.Acento;
            ok.ForeColor = Paleta.Blanco;
            ok.FlatStyle = FlatStyle.Flat;
            ok.FlatAppearance.BorderSize = 0;
            ok.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            ok.Size = new Size(230, 40);
            ok.Location = new Point(22, 456);
            ok.Cursor = Cursors.Hand;
            ok.Click += (s, e) => Elegir();
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = "Cerrar";
            cancel.BackColor = Paleta.Hueso;
            cancel.ForeColor = Paleta.Texto;
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderColor = Paleta.Borde;
            cancel.Size = new Size(110, 40);
            cancel.Location = new Point(262, 456);
            cancel.Cursor = Cursors.Hand;
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            // AcceptButton makes Enter in the search box act like OK, picking whichever match is
            // highlighted, the first one unless the user moved the selection.
            AcceptButton = ok;
        }

        /// <summary>
        /// Case-insensitive substring filter: the text is trimmed and lower-cased, so "  ACME "
        /// matches any company whose Base or Titulo contains "acme"; blank text keeps them all.
        /// </summary>
        private void Llenar(string filtro)
        {
            string f = (filtro ?? "").Trim().ToLowerInvariant();
            // BeginUpdate and EndUpdate hold repainting until the whole list is rebuilt, instead
            // of redrawing after each item.
            _lista.BeginUpdate();
            _lista.Items.Clear();
            foreach (Empresa e in _todas)
            {
                if (f != "")
                {
                    // busca por base o por el titulo visible
                    if (e.Base.ToLowerInvariant().IndexOf(f) < 0 &&
                        e.Titulo.ToLowerInvariant().IndexOf(f) < 0) continue;
                }
                _lista.Items.Add(e);
            }
            _lista.EndUpdate();
            // Selecting the first match keeps Enter and OK usable right after typing; with no
            // matches nothing is selected, and Elegir then does nothing.
            if (_lista.Items.Count > 0) _lista.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the highlighted company through Elegida with DialogResult OK; with nothing
        /// selected the dialog stays open.
        /// </summary>
        private void Elegir()
        {
            Empresa e = _lista.SelectedItem as Empresa;
            if (e == null) return;
            Elegida = e;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
