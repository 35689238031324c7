/*
 * The Configurador's one window, opened by Programa once Seguridad lets the user in. It offers
 * what ApiCliente already does, in plain controls with the look of the Seguridad dialog: the
 * terminal dropdown with its values and catalogues (saved to the base, the central and the local
 * service), this PC's terminal, the option tree, the "ajustes" tags, the logo, "Activar aquí"
 * and an evvodex.ini loaded by hand. Each outcome shows in the line at the bottom and goes to
 * tec_config-registro.log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Evvodex.Configurador
{
    /// <summary>
    /// Load calls CargarTerminales, and selecting a terminal runs CargarTerminal, which fills every
    /// tab. Each save button reads the controls back, calls ApiCliente, and reports through
    /// Mostrar. Codigo, the selected terminal, is the key for every call, and each action refuses
    /// to run while it is 0.
    /// </summary>
    internal class VentanaConfigurador : Form
    {
        /// <summary>
        /// Lista makes a DropDownList, so the user can only pick items that were loaded, never type
        /// a code.
        /// </summary>
        internal readonly ComboBox cbTerminal = Lista();
        internal readonly Label lEquipo = new Label();
        internal readonly TextBox tNombre = new TextBox();
        /// <summary>
        /// Filled by Llenar from the catalogues and read back by Elegido when saving.
        /// </summary>
        internal readonly ComboBox cbSucursal = Lista(), cbLista = Lista(), cbBodega = Lista(), cbDocto = Lista();
        internal readonly TreeView arbol = new TreeView();
        internal readonly Panel panelOpciones = new Panel();
        internal readonly DataGridView grilla = new DataGridView();
        internal readonly PictureBox logo = new PictureBox();
        internal readonly TextBox tSerie = new TextBox();
        internal readonly Label estado = new Label();
        internal readonly TabControl tabs = new TabControl();
        /// <summary>
        /// Assigned in the constructor body, which readonly fields allow.
        /// </summary>
        internal readonly Button bAsignar, bIni, bGuardar, bOpciones, bTags, bLogo, bQuitarLogo, bActivar;

        // Values of the chosen terminal as read (kept when a dropdown has no matching item), its
        // tags, and each option control: key, value when shown, and how to read it now.
        Dictionary<string, int> valores = new Dictionary<string, int>();
        /// <summary>
        /// Replaced only by CargarTags, so GuardarTerminal hands BajarALocal the tags as last read,
        /// not unsaved edits in the grid.
        /// </summary>
        Dictionary<string, string> tags = new Dictionary<string, string>();
        /// <summary>
        /// CargarOpciones clears and rebuilds this list for each terminal; GuardarOpciones compares
        /// each reader's current result with the value stored at display time.
        /// </summary>
        readonly List<Tuple<string, string, Func<string>>> opciones = new List<Tuple<string, string, Func<string>>>();

        /// <summary>
        /// Builds every control and wires every handler, but reads nothing from the API; data
        /// arrives in Load.
        /// </summary>
        public VentanaConfigurador()
        {
            Text = "EVVODEX - Configurador de la caja";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 580);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(244, 247, 252);
            Font = new Font("Segoe UI", 9f);

            Panel cab = new Panel();
            cab.Dock = DockStyle.Top; cab.Height = 56;
            cab.BackColor = Color.FromArgb(30, 77, 140);
            Controls.Add(cab);
            Label ct = new Label();
            ct.Text = "Configurador"; ct.ForeColor = Color.White;
            ct.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            ct.AutoSize = true; ct.Location = new Point(16, 8);
            cab.Controls.Add(ct);
            lEquipo.ForeColor = Color.FromArgb(200, 220, 245);
            lEquipo.AutoSize = true; lEquipo.Location = new Point(18, 32);
            cab.Controls.Add(lEquipo);

            Controls.Add(Etiqueta("Terminal", 20, 74));
            cbTerminal.SetBounds(90, 70, 290, 24);
            // Also fires when CargarTerminales sets the selection in code, which is how the first
            // terminal gets loaded.
            cbTerminal.SelectedIndexChanged += delegate { CargarTerminal(); };
            Controls.Add(cbTerminal);
            bAsignar = Boton("Asignar a este equipo", false, 390, 68, 170);
            bAsignar.Click += delegate { Asignar(); };
            bIni = Boton("Cargar evvodex.ini...", false, 570, 68, 170);
            // A cancelled file dialog leaves everything unchanged.
            bIni.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Title = "Elegir el evvodex.ini"; d.Filter = "evvodex.ini|*.ini|Todos|*.*";
                    if (d.ShowDialog(this) == DialogResult.OK) CargarIni(d.FileName);
                }
            };
            Controls.AddRange(new Control[] { bAsignar, bIni });

            tabs.SetBounds(20, 108, 720, 414);
            Controls.Add(tabs);

            // Terminal: name, branch, price list, warehouse and document.
            TabPage pt = Pagina(tabs, "Terminal");
            string[] nombres = { "Nombre", "Sucursal", "Lista de precios", "Bodega", "Documento" };
            Control[] campos = { tNombre, cbSucursal, cbLista, cbBodega, cbDocto };
            // Rows are 38 pixels apart, with each label 4 pixels below its field to line up the
            // text: for i = 2 ("Lista de precios") the label sits at y 100 and the combo at y 96.
            for (int i = 0; i < campos.Length; i++)
            {
                pt.Controls.Add(Etiqueta(nombres[i], 20, 24 + i * 38));
                campos[i].SetBounds(160, 20 + i * 38, 320, 24);
                pt.Controls.Add(campos[i]);
            }
            tNombre.BorderStyle = BorderStyle.FixedSingle;
            bGuardar = Boton("Guardar", true, 160, 214, 120);
            bGuardar.Click += delegate { GuardarTerminal(); };
            pt.Controls.Add(bGuardar);

            // Opciones: the groups in a tree, the chosen group's options beside it.
            TabPage po = Pagina(tabs, "Opciones");
            arbol.SetBounds(10, 10, 200, 330); arbol.HideSelection = false;
            // Each tree node's Tag is its group's panel, so selecting a node shows that panel and
            // hides every other.
            arbol.AfterSelect += delegate (object s, TreeViewEventArgs e)
            {
                foreach (Control c in panelOpciones.Controls) c.Visible = c == e.Node.Tag;
            };
            panelOpciones.SetBounds(220, 10, 480, 330);
            bOpciones = Boton("Guardar opciones", true, 220, 346, 150);
            bOpciones.Click += delegate { GuardarOpciones(); };
            po.Controls.AddRange(new Control[] { arbol, panelOpciones, bOpciones });

            // Ajustes: the terminal's tags, one row each.
            TabPage pa = Pagina(tabs, "Ajustes");
            grilla.SetBounds(10, 10, 690, 330);
            // GuardarTags reads these two columns by position (cells 0 and 1), so their order
            // matters.
            grilla.Columns.Add("clave", "Ajuste"); grilla.Columns.Add("valor", "Valor");
            grilla.Columns[0].Width = 300; grilla.Columns[1].Width = 340;
            grilla.RowHeadersVisible = false; grilla.BackgroundColor = Color.White;
            bTags = Boton("Guardar ajustes", true, 10, 346, 150);
            bTags.Click += delegate { GuardarTags(); };
            pa.Controls.AddRange(new Control[] { grilla, bTags });

            // Logo: shown, replaced from an image file, removed.
            TabPage pl = Pagina(tabs, "Logo");
            // Zoom fits the image inside the box while keeping its aspect ratio.
            logo.SetBounds(10, 10, 320, 220); logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BorderStyle = BorderStyle.FixedSingle; logo.BackColor = Color.White;
            bLogo = Boton("Cambiar logo...", true, 350, 10, 150);
            bLogo.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Title = "Elegir el logo"; d.Filter = "Imagenes|*.png;*.jpg;*.jpeg;*.gif;*.bmp";
                    if (d.ShowDialog(this) == DialogResult.OK) GuardarLogoDe(d.FileName);
                }
            };
            bQuitarLogo = Boton("Quitar logo", false, 350, 52, 150);
            bQuitarLogo.Click += delegate { QuitarLogo(); };
            pl.Controls.AddRange(new Control[] { logo, bLogo, bQuitarLogo });

            // Licencia: the serie kept for the base and "Activar aquí".
            TabPage pc = Pagina(tabs, "Licencia");
            pc.Controls.Add(Etiqueta("Serie de la licencia", 20, 20));
            tSerie.SetBounds(20, 42, 320, 24); tSerie.BorderStyle = BorderStyle.FixedSingle;
            bActivar = Boton("Activar aquí", true, 20, 80, 130);
            bActivar.Click += delegate { Activar(); };
            pc.Controls.AddRange(new Control[] { tSerie, bActivar });

            // The status line that Mostrar writes, two lines high, so longer messages wrap.
            estado.AutoSize = false; estado.SetBounds(20, 528, 720, 44);
            estado.ForeColor = Color.FromArgb(107, 114, 128);
            Controls.Add(estado);

            // Loading waits for Load, so every control already exists when the first terminal
            // fills the tabs.
            Load += delegate
            {
                Conexion.Registrar("ventana abierta");
                CargarTerminales();
            };
        }

        /// <summary>Lists the terminals and picks this PC's one, else the first.</summary>
        internal void CargarTerminales()
        {
            // A value of 0 or less is shown as "sin terminal".
            int actual = ApiCliente.TerminalDeConfig();
            string empresa = ApiCliente.EmpresaDeIni();
            // With no company and terminal 3, this reads "Este equipo: terminal 3".
            lEquipo.Text = (empresa == "" ? "" : empresa + "  ·  ") + "Este equipo: " + (actual > 0 ? "terminal " + actual : "sin terminal");
            string error;
            List<TerminalDto> lista = ApiCliente.ListarTerminales(out error);
            cbTerminal.Items.Clear();
            foreach (TerminalDto t in lista) cbTerminal.Items.Add(t);
            // Shows the error if there is one, else the count, for example "4 terminales".
            Mostrar(error != "" ? error : lista.Count + " terminales", error != "");
            // Prefers this PC's terminal. If none matches, for example when actual is 0, the first
            // one is chosen. With an empty list nothing is selected, CargarTerminal returns at its
            // null check, and the tabs keep their previous contents.
            foreach (TerminalDto t in lista)
                if (t.Codigo == actual) { cbTerminal.SelectedItem = t; return; }
            if (lista.Count > 0) cbTerminal.SelectedIndex = 0;
        }

        /// <summary>
        /// 0 when nothing is selected; every save action refuses a code of 0 or less.
        /// </summary>
        internal int Codigo { get { TerminalDto t = cbTerminal.SelectedItem as TerminalDto; return t == null ? 0 : t.Codigo; } }

        /// <summary>
        /// valores must be read before the Llenar calls, because Llenar preselects from it and
        /// Elegido falls back to it.
        /// </summary>
        void CargarTerminal()
        {
            TerminalDto t = cbTerminal.SelectedItem as TerminalDto;
            if (t == null) return;
            string error, error2;
            tNombre.Text = t.Nombre;
            // Replaced as a whole, so values of the previous terminal never carry over.
            valores = ApiCliente.ValoresTerminal(t.Codigo, out error);
            Dictionary<string, ItemDto[]> catalogos = ApiCliente.LeerCatalogos(t.Codigo, out error2);
            Llenar(cbSucursal, catalogos, "sucursales", "codsucursal");
            Llenar(cbLista, catalogos, "listas", "codlista");
            Llenar(cbBodega, catalogos, "bodegas", "codbodegaVta");
            Llenar(cbDocto, catalogos, "documentos", "doctoVenta");
            // Each loader returns "" on success, else its error text.
            string error3 = CargarOpciones(t.Codigo), error4 = CargarTags(t.Codigo), error5 = CargarLogo(t.Codigo);
            // Read by ApiCliente.BaseDeIni(), not by terminal code, so the box shows the same
            // serie whichever terminal is chosen.
            tSerie.Text = ApiCliente.LeerSerieDelRegistro(ApiCliente.BaseDeIni());
            // Only the first non-empty error, in this order, is shown: with error2 and error4 both
            // set, the line shows error2.
            string malo = error != "" ? error : error2 != "" ? error2 : error3 != "" ? error3 : error4 != "" ? error4 : error5;
            Mostrar(malo != "" ? malo : "Terminal " + t.Codigo + " leido", malo != "");
        }

        /// <summary>
        /// A missing section leaves the combo empty. When the key is missing from valores, v stays
        /// 0, so an item with Codigo 0 would be preselected.
        /// </summary>
        void Llenar(ComboBox cb, Dictionary<string, ItemDto[]> catalogos, string seccion, string clave)
        {
            cb.Items.Clear();
            ItemDto[] items;
            if (!catalogos.TryGetValue(seccion, out items)) return;
            int v; valores.TryGetValue(clave, out v);
            foreach (ItemDto it in items)
            {
                cb.Items.Add(it);
                if (it.Codigo == v) cb.SelectedItem = it;
            }
        }

        /// <summary>
        /// Returns the selected item's code, or else the stored value, so saving does not overwrite
        /// an unmatched value. For example, stored codlista 9 with no 9 in the catalogue saves 9
        /// again; a key absent from valores gives 0.
        /// </summary>
        int Elegido(ComboBox cb, string clave)
        {
            ItemDto it = cb.SelectedItem as ItemDto;
            int v; valores.TryGetValue(clave, out v);
            return it == null ? v : it.Codigo;
        }

        /// <summary>
        /// Guardar: the base and the central (GuardarTerminal), then the local service (BajarALocal,
        /// which writes straight into the base when the service does not answer). The window offers
        /// the sale values only: purchases and adjustments take the same warehouse and no document.
        /// </summary>
        internal void GuardarTerminal()
        {
            int cod = Codigo;
            if (cod <= 0) { Mostrar("Elija un terminal", true); return; }
            string nombre = tNombre.Text.Trim();
            int suc = Elegido(cbSucursal, "codsucursal"), lista = Elegido(cbLista, "codlista");
            int bodega = Elegido(cbBodega, "codbodegaVta"), docto = Elegido(cbDocto, "doctoVenta");
            string mensaje;
            bool ok = ApiCliente.GuardarTerminal(cod, nombre, suc, lista, bodega, docto, bodega, bodega, 0, 0, out mensaje);
            // The local step runs only after the central accepts. If the local step fails, the
            // central change stays and the local message is shown as an error.
            if (!ok) { Mostrar(mensaje, true); return; }
            // BajarALocal returns "" on success, otherwise a message that is appended to the
            // status.
            string local = ApiCliente.BajarALocal(cod, nombre, suc, lista, bodega, docto, tags);
            // For mensaje "Guardado" with local "", the status reads "Guardado. Equipo local al
            // dia." and is not marked as an error.
            Mostrar(mensaje + (local == "" ? ". Equipo local al dia." : ". Equipo local: " + local), local != "");
        }

        /// <summary>Assigns this PC to the chosen terminal: registry, config.json and pos.ini.</summary>
        internal void Asignar()
        {
            int cod = Codigo;
            if (cod <= 0) { Mostrar("Elija un terminal", true); return; }
            // The three writes are independent: one failing does not stop the others, and each is
            // reported as si or no.
            bool registro = ApiCliente.EscribirTerminalEnRegistro(ApiCliente.BaseDeIni(), cod);
            bool config = ApiCliente.EscribirTerminalEnConfig(cod);
            bool posIni = ApiCliente.EscribirTerminalEnPosIni(cod);
            // The terminal is read back from the configuration to show what actually took effect;
            // the status is an error when it differs from the chosen one, for example chosen 5
            // while the configuration still says 3.
            int actual = ApiCliente.TerminalDeConfig();
            string empresa = ApiCliente.EmpresaDeIni();
            lEquipo.Text = (empresa == "" ? "" : empresa + "  ·  ") + "Este equipo: terminal " + actual;
            Mostrar("Este equipo queda como terminal " + actual + " (registro: " + (registro ? "si" : "no")
                + ", config.json: " + (config ? "si" : "no") + ", pos.ini: " + (posIni ? "si" : "no") + ")", actual != cod);
        }

        /// <summary>One panel of controls per group, one control per option type.</summary>
        string CargarOpciones(int cod)
        {
            string error;
            List<GrupoDto> grupos = ApiCliente.LeerOpciones(cod, out error);
            // Clears everything before checking the result, so a failed read leaves an empty tab
            // and no readers left from the previous terminal.
            arbol.Nodes.Clear(); panelOpciones.Controls.Clear(); opciones.Clear();
            if (grupos == null) return error;
            foreach (GrupoDto g in grupos)
            {
                Panel p = new Panel();
                // Every panel fills the area and starts hidden; selecting a tree node reveals one
                // of them.
                p.Dock = DockStyle.Fill; p.AutoScroll = true; p.Visible = false;
                // Running top position: a checkbox row advances 26 pixels, and a labelled row
                // advances 32 (6 + 26).
                int y = 4;
                foreach (OpcionDto o in g.Opciones)
                {
                    Control c; Func<string> leer;
                    if (o.Tipo == "bool")
                    {
                        CheckBox ch = new CheckBox();
                        // Only "1" shows as checked; any other value shows unchecked and is read
                        // back as "0".
                        ch.Text = o.Etiqueta; ch.Checked = o.Valor == "1"; ch.SetBounds(4, y, 440, 22);
                        c = ch; leer = delegate { return ch.Checked ? "1" : "0"; };
                    }
                    else
                    {
                        Label l = Etiqueta(o.Etiqueta, 4, y + 3, false);
                        l.AutoSize = false; l.AutoEllipsis = true; l.Size = new Size(290, 20);
                        p.Controls.Add(l);
                        if (o.Tipo == "num")
                        {
                            NumericUpDown n = new NumericUpDown();
                            n.Minimum = -1000000000; n.Maximum = 1000000000;
                            // When Valor is empty or cannot be parsed, d stays 0, so the control
                            // shows 0.
                            decimal d; decimal.TryParse(o.Valor, out d); n.Value = d;
                            c = n; leer = delegate { return n.Value.ToString("0"); };
                        }
                        else if (o.Tipo == "lista")
                        {
                            // This combo keeps the default editable style, unlike those made by
                            // Lista, so a value outside the list can still be shown and typed.
                            ComboBox cb = new ComboBox();
                            foreach (ValorDto v in o.Valores)
                            {
                                cb.Items.Add(v);
                                if (v.Valor == o.Valor) cb.SelectedItem = v;
                            }
                            // A stored value with no matching entry is kept as text instead of
                            // being lost.
                            if (cb.SelectedItem == null) cb.Text = o.Valor;
                            // Reads the selected entry's Valor, or else whatever text is in the
                            // box.
                            c = cb; leer = delegate { ValorDto v = cb.SelectedItem as ValorDto; return v != null ? v.Valor : cb.Text; };
                        }
                        else
                        {
                            TextBox t = new TextBox();
                            t.Text = o.Valor; t.BorderStyle = BorderStyle.FixedSingle;
                            c = t; leer = delegate { return t.Text; };
                        }
                        // Value controls sit at x 300, to the right of the 290-pixel label.
                        c.SetBounds(300, y, 150, 24);
                        y += 6;
                    }
                    c.Name = o.Clave;
                    p.Controls.Add(c);
                    // The baseline is the control's own read-back, not o.Valor, so formatting
                    // differences are not counted as changes: for a stored "2.5", the num control
                    // reads "3" both at load and when saving, so nothing is sent unless the user
                    // edits it.
                    opciones.Add(Tuple.Create(o.Clave, leer(), leer));
                    y += 26;
                }
                panelOpciones.Controls.Add(p);
                TreeNode nodo = arbol.Nodes.Add(g.Grupo);
                nodo.Tag = p;
            }
            // Selecting the first node fires AfterSelect, which makes its panel visible.
            if (arbol.Nodes.Count > 0) arbol.SelectedNode = arbol.Nodes[0];
            return "";
        }

        /// <summary>Saves the options changed since they were shown (GuardarOpciones).</summary>
        internal void GuardarOpciones()
        {
            int cod = Codigo;
            if (cod <= 0) { Mostrar("Elija un terminal", true); return; }
            Dictionary<string, string> cambios = new Dictionary<string, string>();
            foreach (Tuple<string, string, Func<string>> o in opciones)
            {
                // Only options whose current reading differs from the baseline are collected and
                // sent.
                string ahora = o.Item3();
                if (ahora != o.Item2) cambios[o.Item1] = ahora;
            }
            // With no changes, nothing is sent.
            if (cambios.Count == 0) { Mostrar("No hay cambios en las opciones", false); return; }
            string mensaje;
            bool ok = ApiCliente.GuardarOpciones(cod, cambios, out mensaje);
            Mostrar(cambios.Count + " opciones: " + mensaje, !ok);
            // Reloading rebuilds the readers, so the saved values become the new baseline; the
            // tags are read again too.
            if (ok) { CargarOpciones(cod); CargarTags(cod); }
        }

        string CargarTags(int cod)
        {
            string error;
            // Replaces the dictionary that GuardarTerminal later sends to BajarALocal.
            tags = ApiCliente.LeerTags(cod, out error);
            grilla.Rows.Clear();
            foreach (KeyValuePair<string, string> kv in tags) grilla.Rows.Add(kv.Key, kv.Value);
            return error;
        }

        internal void GuardarTags()
        {
            int cod = Codigo;
            if (cod <= 0) { Mostrar("Elija un terminal", true); return; }
            // Commits the cell still being edited; without this, the last typed value would be
            // missing from the rows.
            grilla.EndEdit();
            Dictionary<string, string> nuevos = new Dictionary<string, string>();
            foreach (DataGridViewRow fila in grilla.Rows)
            {
                // Convert.ToString turns an empty cell's null into "". Keys are trimmed but values
                // are not, and the new-row placeholder and rows with a blank key are skipped. With
                // a repeated key, the later row's value wins.
                string clave = Convert.ToString(fila.Cells[0].Value).Trim();
                if (!fila.IsNewRow && clave != "") nuevos[clave] = Convert.ToString(fila.Cells[1].Value);
            }
            string mensaje;
            bool ok = ApiCliente.GuardarTags(cod, nuevos, out mensaje);
            Mostrar(mensaje, !ok);
            if (ok) CargarTags(cod);
        }

        string CargarLogo(int cod)
        {
            string error;
            string uri = ApiCliente.LeerLogo(cod, out error);
            // The old image is detached before it is disposed, so the PictureBox never holds a
            // disposed image.
            Image viejo = logo.Image;
            logo.Image = null;
            if (viejo != null) viejo.Dispose();
            // Expects a data URI such as "data:image/png;base64,...". Without ";base64," the logo
            // stays blank and the read error, possibly "", is returned.
            int coma = uri.IndexOf(";base64,");
            if (coma < 0) return error;
            try
            {
                // Decoding starts 8 characters after the marker, which is the length of
                // ";base64,".
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(uri.Substring(coma + 8))))
                using (Image img = Image.FromStream(ms))
                    logo.Image = new Bitmap(img);
                return "";
            }
            catch (Exception e) { return "El logo no se pudo mostrar: " + e.Message; }
        }

        /// <summary>Replaces the logo with an image file, sent as a data URI (GuardarLogo).</summary>
        internal void GuardarLogoDe(string ruta)
        {
            int cod = Codigo;
            if (cod <= 0) { Mostrar("Elija un terminal", true); return; }
            string ext = Path.GetExtension(ruta).ToLowerInvariant();
            // The MIME type comes from the extension only: .jpg/.jpeg, .gif and .bmp are mapped,
            // and anything else, .png included, is sent as image/png.
            string mime = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".gif" ? "image/gif" : ext == ".bmp" ? "image/bmp" : "image/png";
            string mensaje;
            bool ok = ApiCliente.GuardarLogo(cod, "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(ruta)), out mensaje);
            // On success the logo is read back from the server, so the picture shown is what the
            // server stored.
            string error = ok ? CargarLogo(cod) : mensaje;
            Mostrar(error != "" ? error : "Logo guardado", error != "");
        }

        internal void QuitarLogo()
        {
            int cod = Codigo;
            if (cod <= 0) { Mostrar("Elija un terminal", true); return; }
            string mensaje;
            bool ok = ApiCliente.BorrarLogo(cod, out mensaje);
            // The reload's own error is not shown here; the status reports only the removal.
            if (ok) CargarLogo(cod);
            Mostrar(ok ? "Logo quitado" : mensaje, !ok);
        }

        /// <summary>"Activar aquí": the licence server's answer is shown as it comes.</summary>
        internal void Activar()
        {
            int cod = Codigo;
            if (cod <= 0) { Mostrar("Elija un terminal", true); return; }
            string serieFinal, mensaje;
            // The serie returned by the server can differ from the one typed; it is written to the
            // registry and to the box only on success.
            bool ok = ApiCliente.ActivarAqui(cod, tSerie.Text.Trim(), out serieFinal, out mensaje);
            if (ok)
            {
                ApiCliente.EscribirSerieEnRegistro(ApiCliente.BaseDeIni(), serieFinal);
                tSerie.Text = serieFinal;
            }
            Mostrar((ok ? "Licencia activada. " : "No se activo la licencia: ") + mensaje, !ok);
        }

        /// <summary>
        /// Takes an evvodex.ini chosen by hand: when its [1] has a DATABASE, copied beside the
        /// program (where ApiCliente reads it), its [1] connection forced and saved to the registry.
        /// </summary>
        internal void CargarIni(string ruta)
        {
            try
            {
                Conexion c = new Conexion();
                c.Servidor = ApiCliente.ValorDeIni(ruta, "1", "SERVER");
                // A blank SERVER defaults to the local machine.
                if (c.Servidor == "") c.Servidor = "127.0.0.1";
                c.Base = ApiCliente.ValorDeIni(ruta, "1", "DATABASE");
                c.Usuario = ApiCliente.ValorDeIni(ruta, "1", "USER");
                c.Clave = ApiCliente.ValorDeIni(ruta, "1", "PASSWORD");
                // Puerto keeps the default from Conexion when the value is missing, not a number,
                // or not positive.
                int p; int.TryParse(ApiCliente.ValorDeIni(ruta, "1", "PUERTO"), out p);
                if (p > 0) c.Puerto = p;
                c.Ok = c.Base != "";
                // Without DATABASE nothing is copied and no connection changes.
                if (!c.Ok) { Mostrar("El evvodex.ini no tiene DATABASE en [1]", true); return; }
                // Full paths are compared so that choosing the file already in place skips the
                // copy, which would otherwise try to copy a file onto itself.
                if (Path.GetFullPath(ruta) != Path.GetFullPath(ApiCliente.RutaIni)) File.Copy(ruta, ApiCliente.RutaIni, true);
                // Read after the copy, so the company name comes from the newly loaded file.
                c.NombreEmpresa = ApiCliente.EmpresaDeIni();
                // Set before the registry write and the terminal reload that follow.
                Conexion.Forzada = c;
                bool registro = Conexion.EscribirConexionEnRegistro();
                // The terminals are listed again, so the dropdown reflects the new connection.
                CargarTerminales();
                Mostrar("Conexion " + c.Base + " en " + c.Servidor + (registro ? " guardada en el registro" : ": no se pudo guardar en el registro"), !registro);
            }
            catch (Exception e) { Mostrar("No se pudo cargar el evvodex.ini: " + e.Message, true); }
        }

        /// <summary>
        /// Every status message is also logged; the error flag chooses red or gray text.
        /// </summary>
        internal void Mostrar(string texto, bool error)
        {
            estado.ForeColor = error ? Color.FromArgb(220, 38, 38) : Color.FromArgb(107, 114, 128);
            estado.Text = texto;
            Conexion.Registrar("ventana: " + texto);
        }

        static ComboBox Lista()
        {
            ComboBox c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            return c;
        }

        static TabPage Pagina(TabControl tabs, string texto)
        {
            TabPage p = new TabPage(texto);
            p.BackColor = Color.FromArgb(244, 247, 252);
            tabs.TabPages.Add(p);
            return p;
        }

        /// <summary>
        /// Bold by default; option labels pass false to use normal weight.
        /// </summary>
        static Label Etiqueta(string texto, int x, int y, bool negrita = true)
        {
            Label l = new Label();
            l.Text = texto; l.ForeColor = Color.FromArgb(31, 41, 55);
            if (negrita) l.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            l.AutoSize = true; l.Location = new Point(x, y);
            return l;
        }

        /// <summary>
        /// A main button is filled blue with no border; the other kind is white with a gray border.
        /// Every button is 32 pixels high.
        /// </summary>
        static Button Boton(string texto, bool principal, int x, int y, int ancho)
        {
            Button b = new Button();
            b.Text = texto; b.SetBounds(x, y, ancho, 32);
            b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand;
            if (principal)
            {
                b.BackColor = Color.FromArgb(37, 99, 235); b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            }
            else
            {
                b.BackColor = Color.White; b.ForeColor = Color.FromArgb(31, 41, 55);
                b.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            }
            return b;
        }
    }
}
