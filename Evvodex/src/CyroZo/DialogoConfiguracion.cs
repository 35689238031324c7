/*
 * Builds a settings window for the current module from its list of option definitions. It loads
 * each option's current value for this terminal from ent_esttrabajo_tags and writes the values
 * back as upserted tag rows when Guardar is pressed. The controls of every group are created at
 * once and kept hidden, and only one group is shown at a time. The search box rebuilds the group
 * menu with match counts, and picking a menu entry swaps the visible group. Document and
 * payment-method options get their own panels, which keep edits in memory and leave a callback
 * that Guardar runs after the ordinary tags are written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Management;
using System.Windows.Forms;
using Evvodex.Comun;

namespace Evvodex.CyroZo
{
    // Configuracion de un modulo.
    //
    // Lee el mapa de configuracion-modulos.json, arma los controles y, al guardar, escribe
    // en ent_esttrabajo_tags, que es la tabla donde el sistema ya guarda cosas como el ticket
    // fijo o el nombre de la maquina. Donde quede un tag, el sistema lo ve sin cambiar nada.
    //
    // Documentos y Formas de pago traen una tabla propia y se arman con su propio panel.
    internal class DialogoConfiguracion : Form
    {
        /// <summary>
        /// Company number passed to every EsclavaLocal query and execute call made by this window.
        /// </summary>
        private readonly int _empresa;
        /// <summary>
        /// Terminal code. It is written as codigo in ent_esttrabajo_tags and as codterminal in
        /// pos_impresion, and it is shown in the header.
        /// </summary>
        private readonly int _terminal;
        /// <summary>
        /// Option definitions for the current module. Their order decides the order of groups, of
        /// sections and of fields on screen.
        /// </summary>
        private readonly List<OpcionConfig> _opciones;

        /// <summary>
        /// Editing control for each option key, filled by DibujarTodo and read by Guardar and
        /// Filtrar. If two options share a key, only the last control created is kept.
        /// </summary>
        private readonly Dictionary<string, Control> _controles =
            new Dictionary<string, Control>();

        // lo que habia en la tabla al abrir.
        private readonly Dictionary<string, string> _valores =
            new Dictionary<string, string>();
        // Por que no se pudo leer la tabla al abrir ("" si se leyo): sin esos valores los campos
        // muestran los por defecto, y Guardar no los escribe encima de lo que hay.
        private string _errorLectura = "";

        // controles de cada grupo, para mostrar uno solo a la vez.
        private readonly Dictionary<string, List<Control>> _porGrupo =
            new Dictionary<string, List<Control>>();
        // Los que el filtro de la busqueda oculta: MostrarGrupo los deja ocultos.
        private readonly HashSet<Control> _filtrados = new HashSet<Control>();

        /// <summary>
        /// Stays null when the module has no options, which is why Filtrar and CambiarGrupo check
        /// it before use.
        /// </summary>
        private ListBox _grupos;
        /// <summary>
        /// Scrolling body that holds the controls of every group at once; MostrarGrupo decides
        /// which of them are visible.
        /// </summary>
        private Panel _cuerpo;
        private TextBox _buscar;
        private Label _estado;
        /// <summary>
        /// Shows the total number of options, or "matches de total" while a search is active.
        /// </summary>
        private Label _cuenta;
        private string _grupoActual = "";

        // lo sirven Documentos y Formas de pago para cerrar su parte al guardar.
        private Action _guardarDocumentos;
        /// <summary>
        /// Stays null when no option of type "pagos" exists, and Guardar then skips it;
        /// _guardarDocumentos behaves the same way for "documentos".
        /// </summary>
        private Action _guardarPagos;

        public DialogoConfiguracion(int empresa, int terminal, string titulo)
        {
            _empresa = empresa;
            _terminal = terminal;
            // The options must be loaded before Armar runs, because Armar uses their count to
            // choose between the empty-map message and the full layout.
            _opciones = ConfiguracionModulos.De(Modulo.Actual.Clave);
            Armar(titulo, Modulo.Actual.Nombre);
        }

        // ------------------------------------------------------------------ armado

        private void Armar(string titulo, string modulo)
        {
            // A null or empty title falls back to "Configuracion".
            this.Text = (string.IsNullOrEmpty(titulo) ? "Configuracion" : titulo);
            // se abre a pantalla completa pero se le puede volver a achicar.
            WindowState = FormWindowState.Maximized;
            ClientSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Paleta.Hueso;
            Font = new Font("Segoe UI", 9.75F);
            // If the executable's icon cannot be read, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            // encabezado
            Panel cab = new Panel();
            cab.Dock = DockStyle.Top; cab.Height = 60; cab.BackColor = Paleta.Acento;
            Controls.Add(cab);

            Label titLbl = new Label();
            titLbl.Text = "Configuracion";
            titLbl.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            titLbl.ForeColor = Color.White;
            titLbl.AutoSize = true; titLbl.Location = new Point(18, 8);
            cab.Controls.Add(titLbl);

            Label modLbl = new Label();
            // Reads, for example, as the module name followed by "  -  terminal 3".
            modLbl.Text = modulo + "  -  terminal " + _terminal;
            modLbl.Font = new Font("Segoe UI", 9F);
            modLbl.ForeColor = Color.FromArgb(238, 238, 238);
            modLbl.AutoSize = true; modLbl.Location = new Point(20, 34);
            cab.Controls.Add(modLbl);

            // pie
            Panel pie = new Panel();
            pie.Dock = DockStyle.Bottom; pie.Height = 56; pie.BackColor = Color.White;
            Controls.Add(pie);

            // Status line in the footer, written by Guardar with the save result and by
            // CambiarGrupo with the size of the group.
            _estado = new Label();
            _estado.AutoSize = false; _estado.Location = new Point(16, 18);
            _estado.Size = new Size(400, 22); _estado.ForeColor = Paleta.Tenue;
            pie.Controls.Add(_estado);

            Button cerrar = new Button();
            cerrar.Text = "Cerrar";
            cerrar.Size = new Size(100, 32);
            cerrar.FlatStyle = FlatStyle.Flat;
            cerrar.FlatAppearance.BorderColor = Paleta.Borde;
            cerrar.BackColor = Color.White;
            // Together with CancelButton, Esc or this button closes the window without saving when
            // it is shown modally.
            cerrar.DialogResult = DialogResult.Cancel;
            pie.Controls.Add(cerrar);

            Button guardar = new Button();
            guardar.Text = "Guardar";
            guardar.Size = new Size(110, 32);
            guardar.FlatStyle = FlatStyle.Flat;
            guardar.FlatAppearance.BorderSize = 0;
            guardar.BackColor = Paleta.Acento; guardar.ForeColor = Color.White;
            guardar.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            // Guardar sets no DialogResult, so the window stays open and the outcome appears in
            // _estado.
            guardar.Click += delegate { Guardar(); };
            pie.Controls.Add(guardar);

            AcceptButton = guardar; CancelButton = cerrar;

            // se acomodan a la derecha al cambiar de ancho.
            pie.Resize += delegate
            {
                // The 126 equals a 16-pixel margin, the 100-pixel Cerrar button and a 10-pixel
                // gap. With a footer 1000 wide, Cerrar sits at 884 and Guardar at 764.
                cerrar.Left = pie.Width - cerrar.Width - 16;
                guardar.Left = pie.Width - guardar.Width - 126;
            };

            // la barra del buscador se agrega antes que el cuerpo: el cuerpo ocupa
            // lo que sobra (Dock = Fill) y lo que se arma primero queda a los lados.
            Panel barra = new Panel();
            barra.Dock = DockStyle.Top; barra.Height = 42; barra.BackColor = Color.White;
            Controls.Add(barra);

            Label lblBuscar = new Label();
            lblBuscar.Text = "Buscar:";
            lblBuscar.AutoSize = true; lblBuscar.ForeColor = Paleta.Tenue;
            lblBuscar.Location = new Point(16, 12);
            barra.Controls.Add(lblBuscar);

            _buscar = new TextBox();
            _buscar.Location = new Point(72, 9);
            _buscar.Width = 320; _buscar.Font = new Font("Segoe UI", 10F);
            // Every keystroke rebuilds the group menu and the visibility of fields through
            // Filtrar.
            _buscar.TextChanged += delegate { Filtrar(_buscar.Text); };
            barra.Controls.Add(_buscar);

            _cuenta = new Label();
            _cuenta.AutoSize = true; _cuenta.ForeColor = Paleta.Tenue;
            _cuenta.Location = new Point(404, 12);
            barra.Controls.Add(_cuenta);

            // On this path _grupos and _cuerpo stay null, so searching does nothing and only the
            // message is shown.
            if (_opciones.Count == 0)
            {
                // Los modulos que todavia no tienen mapa se avisan, no se dejan en
                // blanco: una ventana vacia parece un error del programa.
                Label sinMapa = new Label();
                sinMapa.Text = "Este modulo todavia no tiene opciones en el mapa.\r\n\r\n"
                             + "Agreguelas en configuracion-modulos.json.";
                sinMapa.AutoSize = false; sinMapa.Size = new Size(600, 90);
                sinMapa.Dock = DockStyle.Fill;
                sinMapa.TextAlign = ContentAlignment.MiddleCenter;
                sinMapa.ForeColor = Paleta.Tenue;
                // BringToFront makes the Fill label take only the space left by the header, footer
                // and search bar.
                Controls.Add(sinMapa); sinMapa.BringToFront();
            }
            else
            {
                // el menu de grupos, a la izquierda.
                Panel izq = new Panel();
                izq.Dock = DockStyle.Left; izq.Width = 210; izq.BackColor = Color.White;
                izq.Padding = new Padding(0, 6, 0, 6);
                Controls.Add(izq);

                _grupos = new ListBox();
                _grupos.Dock = DockStyle.Fill;
                _grupos.BorderStyle = BorderStyle.None;
                _grupos.Font = new Font("Segoe UI", 9.75F);
                _grupos.ItemHeight = 24;
                _grupos.IntegralHeight = false;
                // Fires both on a user click and when Filtrar selects index 0, so the visible
                // group always follows the menu.
                _grupos.SelectedIndexChanged += delegate { CambiarGrupo(); };
                izq.Controls.Add(_grupos);

                _cuerpo = new Panel();
                _cuerpo.Dock = DockStyle.Fill;
                _cuerpo.AutoScroll = true;
                _cuerpo.AutoScrollMinSize = new Size(600, 400);
                _cuerpo.BackColor = Paleta.Hueso;
                _cuerpo.Padding = new Padding(14, 10, 14, 10);
                _cuerpo.HorizontalScroll.Enabled = false;
                _cuerpo.HorizontalScroll.Visible = false;
                Controls.Add(_cuerpo);
                // BringToFront puts the body first in z-order, so it is docked last and fills
                // whatever the header, footer, search bar and left menu leave.
                _cuerpo.BringToFront();

                // Los grupos se arman TODOS y se muestran de a uno: asi el buscador
                // encuentra opciones que pertenecen a otra opcion del menu sin que el
                // usuario tenga que andar de pestana en pestana buscando la que es.
                LeerValores();
                // LeerValores must run first: each field gets its starting value from _valores
                // while DibujarTodo builds it.
                DibujarTodo();

                // Fills the menu and the count, and the selection it sets shows the first group.
                Filtrar("");
            }
        }

        // Arma los controles de todos los grupos de una vez, ocultos, y deja a la vista el primero.
        private void DibujarTodo()
        {
            // Distinct group names, in the order in which they first appear among the options.
            List<string> grupos = new List<string>();
            foreach (OpcionConfig o in _opciones)
                if (!grupos.Contains(o.Grupo)) grupos.Add(o.Grupo);

            // Every header, title and field starts 640 wide; fields and separators anchored left
            // and right then stretch with the body.
            int ancho = 640;
            foreach (string grupo in grupos)
            {
                List<Control> del = new List<Control>();
                // Name of the last section heading drawn in this group; it starts empty for each
                // new group.
                string seccion = "";

                Panel cabGrupo = new Panel();
                cabGrupo.Location = new Point(0, 0);
                cabGrupo.Size = new Size(ancho, 30);
                cabGrupo.BackColor = Paleta.Hueso;
                cabGrupo.Tag = grupo;

                Label titGrupo = new Label();
                titGrupo.Text = grupo.ToUpperInvariant();
                titGrupo.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
                titGrupo.ForeColor = Paleta.Acento;
                titGrupo.AutoSize = true; titGrupo.Location = new Point(2, 4);
                cabGrupo.Controls.Add(titGrupo);
                del.Add(cabGrupo);

                // Layout starts below the 30-pixel group header. The first option's title goes at
                // 34 and its field at 54; for a 22-high checkbox the next option starts at 34 + 20
                // + 22 + 10 = 86.
                int y = 34;
                foreach (OpcionConfig o in _opciones)
                {
                    if (o.Grupo != grupo) continue;

                    string sec = string.IsNullOrEmpty(o.Seccion) ? "" : o.Seccion;
                    // A heading is drawn only when a non-empty section differs from the previous
                    // one. Options with no section stay under the last heading. A section name
                    // that returns after a different one gets a second heading.
                    if (sec != "" && sec != seccion)
                    {
                        seccion = sec;
                        // una linea separa las secciones, salvo la primera.
                        if (y > 40)
                        {
                            Panel linea = new Panel();
                            linea.Location = new Point(2, y);
                            linea.Size = new Size(ancho - 30, 1);
                            linea.BackColor = Paleta.Borde;
                            linea.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                            del.Add(linea);
                            y += 8;
                        }
                        Label lblSec = new Label();
                        lblSec.Text = sec.ToUpperInvariant();
                        lblSec.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
                        lblSec.ForeColor = Paleta.Tenue;
                        lblSec.AutoSize = true; lblSec.Location = new Point(4, y);
                        del.Add(lblSec);
                        y += 20;
                    }

                    string valor;
                    // A stored empty string counts as no value, so the option's Defecto is used
                    // instead.
                    if (!_valores.TryGetValue(o.Clave, out valor) || valor == "") valor = o.Defecto;

                    Label titulo = new Label();
                    titulo.Text = o.Titulo;
                    titulo.AutoSize = false;
                    titulo.Size = new Size(ancho - 60, 19);
                    titulo.Location = new Point(4, y);
                    titulo.ForeColor = Paleta.Texto;
                    titulo.AutoEllipsis = true;
                    del.Add(titulo);

                    // The marker is added between the title and the field in the group's list, and
                    // MostrarCampo depends on that position.
                    if (o.Critica)
                    {
                        Label critica = new Label();
                        critica.Text = "critica";
                        critica.AutoSize = true;
                        critica.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold);
                        critica.ForeColor = Paleta.Rojo;
                        critica.Location = new Point(ancho - 54, y + 1);
                        del.Add(critica);
                    }

                    // For the documentos and pagos types, Campo also registers the save callback
                    // of that panel.
                    Control campo = Campo(o, valor);
                    campo.Location = new Point(6, y + 20);
                    campo.Width = ancho - 40;
                    campo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    campo.Tag = o.Clave + "|campo";
                    del.Add(campo);
                    _controles[o.Clave] = campo;
                    // Advances past the 20-pixel title row, the field's own height and a 10-pixel
                    // gap.
                    y += 20 + campo.Height + 10;
                }

                // The list order is: group header, then for each option an optional separator and
                // section label, the title, an optional critica marker, and the field.
                _porGrupo[grupo] = del;
                foreach (Control c in del)
                {
                    // Every control starts hidden; MostrarGrupo reveals the group that is chosen.
                    c.Visible = false;
                    _cuerpo.Controls.Add(c);
                }
            }

            // The first group in map order is shown first.
            if (grupos.Count > 0)
            {
                _grupoActual = grupos[0];
                MostrarGrupo(_grupoActual);
            }
        }

        // El control que edita una opcion, segun su tipo en el mapa.
        private Control Campo(OpcionConfig o, string valor)
        {
            // Any type not listed below gets a single-line TextBox holding the raw value.
            switch (o.Tipo)
            {
                case "check":
                    CheckBox chk = new CheckBox();
                    chk.Text = "";
                    chk.Height = 22;
                    // Only "1" or "true", in any case, tick the box; "0", an empty string or any
                    // other text leaves it unticked.
                    chk.Checked = valor == "1" || valor.Equals("true", StringComparison.OrdinalIgnoreCase);
                    return chk;
                case "numero":
                    NumericUpDown num = new NumericUpDown();
                    num.Height = 26;
                    // int.MinValue and int.MaxValue mean no limit was given, so 0 and 999999 are
                    // used instead. A stored "150" with Max 100 shows as 100; a value that cannot
                    // be parsed leaves the control at its starting value.
                    num.Minimum = (o.Min != int.MinValue) ? o.Min : 0;
                    num.Maximum = (o.Max != int.MaxValue) ? o.Max : 999999;
                    decimal n;
                    if (decimal.TryParse(valor, out n))
                    {
                        if (n < num.Minimum) n = num.Minimum;
                        if (n > num.Maximum) n = num.Maximum;
                        num.Value = n;
                    }
                    return num;
                case "largo":
                    TextBox largo = new TextBox();
                    // Multi-line text, 64 pixels high, with a vertical scroll bar.
                    largo.Multiline = true;
                    largo.Height = 64;
                    largo.ScrollBars = ScrollBars.Vertical;
                    largo.Text = valor;
                    return largo;
                case "combo":
                    ComboBox combo = new ComboBox();
                    combo.DropDownStyle = ComboBoxStyle.DropDownList;
                    combo.Height = 26;
                    // sin opciones en el mapa, salen de la tabla que indique.
                    if (o.Opciones.Count > 0)
                    {
                        foreach (ParOpcion p in o.Opciones)
                            combo.Items.Add(new ItemCombo(p.Valor, p.Texto));
                    }
                    else
                    {
                        // LeerTabla returns an empty list if its query fails, which leaves the
                        // combo with no items.
                        foreach (ParOpcion p in LeerTabla(o))
                            combo.Items.Add(new ItemCombo(p.Valor, p.Texto));
                    }
                    // Selects the stored value, or the first item when the value is not among the
                    // items.
                    Elegir(combo, valor);
                    return combo;
                case "impresoras":
                    ComboBox imp = new ComboBox();
                    imp.DropDownStyle = ComboBoxStyle.DropDownList;
                    imp.Height = 26;
                    foreach (string nom in ImpresorasDelSistema())
                        imp.Items.Add(new ItemCombo(nom, nom));
                    // A saved printer that is not installed here is appended with a note, so its
                    // value is kept and written back on save.
                    if (valor != "" && !Contiene(imp, valor))
                        imp.Items.Add(new ItemCombo(valor, valor + "  (no esta en este equipo)"));
                    Elegir(imp, valor);
                    return imp;
                case "documentos":
                    // The returned panel's height (200, or 250 for payments) decides how much
                    // vertical space DibujarTodo gives it.
                    return PanelDocumentos(o);
                case "pagos":
                    return PanelPagos(o);
                default:
                    TextBox texto = new TextBox();
                    texto.Height = 26;
                    texto.Text = valor;
                    return texto;
            }
        }

        // ------------------------------------------------------------------ lectura

        // Los valores actuales salen de la propia tabla: se lee el tipo y el valor de
        // cada tag del terminal.
        private void LeerValores()
        {
            try
            {
                // The result is read as one row per line, with tab-separated columns: the tag name
                // first, then its value.
                string sql = "select tipo, valor from ent_esttrabajo_tags "
                           + "where codigo = " + _terminal;
                string salida = EsclavaLocal.Consultar(_empresa, sql, out _errorLectura);
                foreach (string fila in salida.Split('\n'))
                {
                    string linea = fila.Trim();
                    if (linea == "") continue;
                    string[] c = linea.Split('\t');
                    if (c.Length < 2) continue;
                    // If a tag name appears twice, the later row wins.
                    _valores[c[0].Trim()] = c[1].Trim();
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ escritura

        // Se arma un insert por cada opcion, con "on duplicate key" para pisar el valor
        // que ya estuviera, y van todos juntos en un solo llamado separados por punto y coma.
        private void Guardar()
        {
            // Collects one upsert per ordinary option so that all of them go to the database in a
            // single call.
            List<string> sentencias = new List<string>();
            int cambiados = 0;
            if (_errorLectura != "")
            {
                _estado.ForeColor = Paleta.Rojo;
                _estado.Text = "No se pudo guardar: no se leyeron los valores actuales (" + _errorLectura + ")";
                return;
            }
            try
            {
                foreach (OpcionConfig o in _opciones)
                {
                    Control campo;
                    // Options without a control are skipped.
                    if (!_controles.TryGetValue(o.Clave, out campo)) continue;
                    // Documentos y pagos guardan en su propia tabla, mas abajo.
                    if (o.Tipo == "documentos" || o.Tipo == "pagos")
                        continue;
                    string valor = ValorDe(o, campo);

                    // El valor viene del usuario y se va entre comillas simples:
                    // una comilla suelta en la ruta o en un pie cortaria la orden.
                    sentencias.Add(
                        "insert into ent_esttrabajo_tags (codigo, fecha, tipo, valor, valorlong) "
                      + "values (" + _terminal + ", " + DateTime.Now.ToString("yyyyMMdd") + ", "
                      + Comillas(o.Clave) + ", " + Comillas(valor) + ", '') "
                      + "on duplicate key update valor = values(valor)");
                    // Counts every option sent, whether or not its value differed. On a duplicate
                    // key only valor is updated; fecha and valorlong are set only on new rows.
                    cambiados++;
                }

                if (sentencias.Count > 0)
                {
                    // A non-empty return string is taken as the error text. Returning here also
                    // means the document and payment callbacks never run.
                    string error = EsclavaLocal.Ejecutar(_empresa, string.Join(";\n", sentencias.ToArray()));
                    if (error != "")
                    {
                        _estado.ForeColor = Paleta.Rojo;
                        _estado.Text = "No se pudo guardar: " + error;
                        return;
                    }
                }

                // Cada grupo especial guarda en la tabla que le toca; si no puede, el error
                // sale en rojo por el catch de abajo.
                if (_guardarDocumentos != null) _guardarDocumentos();
                if (_guardarPagos != null) _guardarPagos();
                // The count logged and shown covers only the tag rows; document and payment rows
                // written by the callbacks are not included.
                Bitacora.Anotar("configuracion: " + cambiados + " opciones de " + Modulo.Actual.Nombre);
                _estado.ForeColor = Paleta.AvisoBien;
                _estado.Text = "Guardado: " + cambiados + " opciones.";
            }
            catch (Exception ex)
            {
                // Any exception while building or sending the statements is reported in red, and
                // the window stays open.
                _estado.ForeColor = Paleta.Rojo;
                _estado.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Reverse of Campo. A checkbox gives "1" or "0". A number uses invariant culture, so 3
        /// gives "3" whatever the regional settings. A combo with no selection gives "". Text types
        /// give their text.
        /// </summary>
        private static string ValorDe(OpcionConfig o, Control c)
        {
            switch (o.Tipo)
            {
                case "check": return ((CheckBox)c).Checked ? "1" : "0";
                case "numero":
                    return ((NumericUpDown)c).Value.ToString(CultureInfo.InvariantCulture);
                case "combo":
                case "impresoras":
                    ItemCombo it = ((ComboBox)c).SelectedItem as ItemCombo;
                    return it == null ? "" : it.Valor;
                default: return c.Text ?? "";
            }
        }

        // Los pares codigo/nombre de una tabla del sistema, para los combos que no
        // traen sus opciones en el mapa.
        private List<ParOpcion> LeerTabla(OpcionConfig o)
        {
            List<ParOpcion> datos = new List<ParOpcion>();
            try
            {
                // Empty Valor or Texto in the map falls back to the columns codigo and nombre.
                // Rows are sorted by the display column; the first column becomes the saved value
                // and the second the text shown.
                string val = (o.Valor == "")  ? "codigo" : o.Valor;
                string tex = (o.Texto == "")  ? "nombre" : o.Texto;
                string sql = "select " + val + ", " + tex
                           + " from " + o.Tabla + " order by " + tex;
                string salida = EsclavaLocal.Consultar(_empresa, sql);
                foreach (string fila in salida.Split('\n'))
                {
                    string linea = fila.TrimEnd('\r');   // un nombre vacio deja un tabulador al final
                    if (linea == "") continue;
                    string[] c = linea.Split('\t');
                    if (c.Length < 2) continue;
                    ParOpcion p = new ParOpcion();
                    p.Valor = c[0].Trim();
                    p.Texto = c[1].Trim();
                    datos.Add(p);
                }
            }
            catch { }
            return datos;
        }

        /// <summary>
        /// Asks WMI for the names in Win32_Printer. A printer whose name cannot be read is skipped,
        /// and a failed query gives an empty list. It is called once per printer field and once per
        /// document panel.
        /// </summary>
        private List<string> ImpresorasDelSistema()
        {
            List<string> nombres = new List<string>();
            try
            {
                using (ManagementObjectSearcher busca =
                    new ManagementObjectSearcher("SELECT Name FROM Win32_Printer"))
                using (ManagementObjectCollection lista = busca.Get())
                foreach (ManagementObject imp in lista)
                {
                    try
                    {
                        string n = Convert.ToString(imp["Name"]);
                        if (!string.IsNullOrEmpty(n)) nombres.Add(n);
                    }
                    catch { }
                    imp.Dispose();
                }
            }
            catch { }
            // Sorted without regard to case, so the order stays the same across machines that
            // report printers in a different order.
            nombres.Sort(StringComparer.OrdinalIgnoreCase);
            return nombres;
        }

        // ------------------------------------------------------------------ menu y grupos

        // El buscador deja en el menu solo los grupos que tienen alguna opcion cuyo
        // titulo o cuya clave lo contiene. Un grupo sin coincidencias se deja fuera del
        // menu: mientras no escriba nada, todo queda a la vista.
        private void Filtrar(string texto)
        {
            if (_grupos == null) return;
            // The search text is trimmed, lowercased and stripped of accents; the same is done to
            // each title and key it is compared with.
            string buscado = SinAcentos((texto ?? "").Trim().ToLowerInvariant());

            // que hay en cada grupo y cuantas coinciden.
            List<string> grupos = new List<string>();
            foreach (OpcionConfig o in _opciones)
                if (!grupos.Contains(o.Grupo)) grupos.Add(o.Grupo);

            // Clearing drops the selection, so setting index 0 further down always raises
            // SelectedIndexChanged.
            _grupos.Items.Clear();
            int total = 0;
            string primero = "";
            foreach (string g in grupos)
            {
                int coinciden = 0;
                foreach (OpcionConfig o in _opciones)
                {
                    if (o.Grupo != g) continue;
                    // An empty search matches everything. Because both sides are folded, a title
                    // "Impresión" is found by typing "impresion".
                    bool si = (buscado == "")
                           || SinAcentos(o.Titulo.ToLowerInvariant()).Contains(buscado)
                           || SinAcentos(o.Clave.ToLowerInvariant()).Contains(buscado);
                    Control campo;
                    if (_controles.TryGetValue(o.Clave, out campo))
                        MostrarCampo(campo, o, g, si);
                    if (si) coinciden++;
                }
                total += coinciden;
                // A group with no matches leaves the menu only while something has been typed.
                if (coinciden == 0 && buscado != "") continue;

                // al buscar se anota en la pestaña cuantas encontro.
                _grupos.Items.Add(new ItemGrupo(g, buscado == "" ? g
                    : g + "  (" + coinciden + ")"));
                if (primero == "") primero = g;
            }

            // For example, 5 matches out of 40 options shows "5 de 40".
            if (_cuenta != null)
                _cuenta.Text = string.IsNullOrEmpty(buscado)
                    ? _opciones.Count + " opciones"
                    : (total + " de " + _opciones.Count);

            // Selecting the first entry goes through CambiarGrupo, which shows that group.
            if (_grupos.Items.Count > 0)
                _grupos.SelectedIndex = 0;
            else if (primero != "")
                MostrarGrupo(primero);
        }

        // junto con el campo se muestran u ocultan los rotulos que tiene justo antes.
        private void MostrarCampo(Control campo, OpcionConfig o, string grupo, bool visible)
        {
            List<Control> del;
            if (!_porGrupo.TryGetValue(grupo, out del)) return;
            // IndexOf returns -1 for a control that is not in the group; then only the field
            // itself changes visibility.
            int i = del.IndexOf(campo);
            Action<Control> poner = c => { c.Visible = visible; if (visible) _filtrados.Remove(c); else _filtrados.Add(c); };
            poner(campo);
            // For an option marked critica, the entry just before the field is the critica marker
            // and the title is one further back.
            if (i > 0) poner(del[i - 1]);   // el titulo de la opcion
            // Only Label entries are changed at two back: the title of a critical option, or a
            // section heading directly above the title.
            if (i > 1 && del[i - 2] is Label) poner(del[i - 2]);
        }

        // Sacar los acentos para buscar: "oceano" tiene que encontrar "océano".
        private static string SinAcentos(string s)
        {
            // Only lowercase á, é, í, ó, ú and ñ are replaced, so callers lowercase the text
            // first.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('\u00e1', 'a').Replace('\u00e9', 'e')
                    .Replace('\u00ed', 'i').Replace('\u00f3', 'o')
                    .Replace('\u00fa', 'u').Replace('\u00f1', 'n');
        }

        private void CambiarGrupo()
        {
            if (_grupos == null || _grupos.SelectedItem == null) return;
            ItemGrupo item = _grupos.SelectedItem as ItemGrupo;
            if (item == null) return;
            MostrarGrupo(item.Grupo);
            if (_estado != null)
            {
                // Counts every option in the group, whatever the current search.
                int n = 0;
                foreach (OpcionConfig o in _opciones)
                    if (o.Grupo == item.Grupo) n++;
                _estado.ForeColor = Paleta.Tenue;
                _estado.Text = n + " opciones en " + item.Grupo;
            }
        }

        // ------------------------------------------------------------------ documentos y pagos

        // Los documentos salen de sys_formularios, no de una lista cerrada: la empresa
        // arma los suyos y figuran aca en cuanto estan activos para el modulo.
        private List<ParOpcion> LeerDocumentos()
        {
            List<ParOpcion> docs = new List<ParOpcion>();
            try
            {
                int modulo;
                if (!int.TryParse(Modulo.Actual.Clave, out modulo)) modulo = 200000;
                // Only documents active for this module are listed, in code order; the code is
                // what gets saved and the name is what appears in the list.
                string sql = "select codigo, nombre from sys_formularios where codmodulo = "
                             + modulo + " and docactivo = 1 order by codigo";
                string salida = EsclavaLocal.Consultar(_empresa, sql);
                foreach (string fila in salida.Split('\n'))
                {
                    string linea = fila.TrimEnd('\r');   // un nombre vacio deja un tabulador al final
                    if (linea == "") continue;
                    string[] c = linea.Split('\t');
                    if (c.Length < 2) continue;
                    ParOpcion d = new ParOpcion();
                    d.Valor = c[0].Trim(); d.Texto = c[1].Trim();
                    docs.Add(d);
                }
            }
            catch { }
            return docs;
        }

        private string[] FilaDocumento(string documento)
        {
            try
            {
                // Column order here sets the array positions used by PanelDocumentos: 0 printer, 1
                // copies, 2 logo, 3 stamp, 4 drawer, 5 footer text.
                string sql = "select impresora, copias, mostrar_logo, mostrar_timbre, "
                           + "abrir_gaveta, pie from pos_impresion where codterminal = "
                           + _terminal + " and documento = " + Comillas(documento) + " limit 1";
                // Solo se quita el fin de linea: un tabulador al comienzo es una impresora vacia.
                string salida = EsclavaLocal.Consultar(_empresa, sql).TrimEnd('\r', '\n');
                // With no row, or on failure, an empty array is returned and the panel falls back
                // to its defaults.
                if (salida == "") return new string[0];
                return salida.Split('\t');
            }
            catch { return new string[0]; }
        }

        // un documento: si no tiene fila en pos_impresion se inserta, y si ya la
        // tiene se actualiza.
        private void GrabarDocumento(string documento, string impresora,
                                     int copias, bool logo, bool timbre, bool gaveta,
                                     string pie)
        {
            string error = "";
            try
            {
                // A count of "0" leads to an insert; any other answer leads to an update of the
                // existing row. The insert also fills nombre with the document code. A write that
                // answers an error is thrown after the catch, and Guardar shows it.
                string fnd = EsclavaLocal.Consultar(_empresa,
                    "select count(*) from pos_impresion where codterminal = " + _terminal
                  + " and documento = " + Comillas(documento)).Trim();
                string sql;
                if (fnd == "0")
                    sql = "insert into pos_impresion (codterminal, documento, nombre, "
                        + "impresora, copias, mostrar_logo, mostrar_timbre, abrir_gaveta, pie) "
                        + "values (" + _terminal + ", " + Comillas(documento) + ", "
                        + Comillas(documento) + ", " + Comillas(impresora) + ", "
                        + copias + ", " + (logo ? 1 : 0) + ", " + (timbre ? 1 : 0) + ", "
                        + (gaveta ? 1 : 0) + ", " + Comillas(pie) + ")";
                else
                    sql = "update pos_impresion set impresora = " + Comillas(impresora)
                        + ", copias = " + copias + ", mostrar_logo = " + (logo ? 1 : 0)
                        + ", mostrar_timbre = " + (timbre ? 1 : 0)
                        + ", abrir_gaveta = " + (gaveta ? 1 : 0)
                        + ", pie = " + Comillas(pie)
                        + " where codterminal = " + _terminal + " and documento = " + Comillas(documento);
                error = EsclavaLocal.Ejecutar(_empresa, sql);
            }
            catch { }
            if (error != "") throw new Exception(error);
        }

        private void GrabarTag(string clave, string valor)
        {
            string error = "";
            try
            {
                // The same upsert as in Guardar, sent as a single statement on each call; an error
                // it answers is thrown after the catch, and Guardar shows it.
                error = EsclavaLocal.Ejecutar(_empresa,
                    "insert into ent_esttrabajo_tags (codigo, fecha, tipo, valor, valorlong) "
                  + "values (" + _terminal + ", " + System.DateTime.Now.ToString("yyyyMMdd") + ", "
                  + Comillas(clave) + ", " + Comillas(valor) + ", '') "
                  + "on duplicate key update valor = values(valor)");
            }
            catch { }
            if (error != "") throw new Exception(error);
        }

        // Las formas de pago activas de doctos_tipospagos.
        private System.Collections.Generic.List<ParOpcion> LeerPagos()
        {
            List<ParOpcion> pagos = new List<ParOpcion>();
            try
            {
                // Only active payment methods are listed, in code order; the code becomes the
                // suffix of that method's tag names.
                string sql = "select codigo, nombre from doctos_tipospagos "
                           + "where activo = 1 order by codigo";
                string salida = EsclavaLocal.Consultar(_empresa, sql);
                foreach (string fila in salida.Split('\n'))
                {
                    string linea = fila.TrimEnd('\r');   // un nombre vacio deja un tabulador al final
                    if (linea == "") continue;
                    string[] c = linea.Split('\t');
                    if (c.Length < 2) continue;
                    ParOpcion p = new ParOpcion();
                    p.Valor = c[0].Trim(); p.Texto = c[1].Trim();
                    if (p.Texto == "") p.Texto = "Pago " + p.Valor;       // no hay nombre aun
                    pagos.Add(p);
                }
            }
            catch { }
            return pagos;
        }

        // Entre comillas simples para la orden, con las barras y las comillas escapadas.
        private static string Comillas(string s)
        {
            // Null becomes ''. Backslashes are doubled before quotes, so it's becomes 'it''s' and
            // C:\tmp becomes 'C:\\tmp'.
            if (s == null) s = "";
            return "'" + s.Replace(@"\", @"\\").Replace("'", "''") + "'";
        }

        // ------------------------------------------------------------------ utiles

        private string ValorDeTag(string clave, string porDefecto)
        {
            // An empty stored value counts as missing, just as in DibujarTodo.
            string v;
            if (_valores.TryGetValue(clave, out v) && v != "") return v;
            return porDefecto;
        }

        private System.Windows.Forms.Control PanelDocumentos(OpcionConfig mapa)
        {
            Panel panel = new Panel();
            panel.Height = 200; panel.BackColor = Color.Transparent;

            ListBox lista = new ListBox();
            lista.Location = new Point(0, 0);
            lista.Size = new Size(220, 175);
            lista.IntegralHeight = false;
            panel.Controls.Add(lista);

            Label lblImp = new Label();
            lblImp.Text = "Impresora de ese documento:";
            lblImp.AutoSize = true; lblImp.ForeColor = Paleta.Tenue;
            lblImp.Location = new Point(232, 0);
            panel.Controls.Add(lblImp);

            ComboBox impresora = new ComboBox();
            impresora.DropDownStyle = ComboBoxStyle.DropDownList;
            impresora.Location = new Point(232, 20); impresora.Size = new Size(300, 26);
            impresora.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            foreach (string nom in ImpresorasDelSistema())
                impresora.Items.Add(new ItemCombo(nom, nom));
            panel.Controls.Add(impresora);

            Label lblCop = new Label();
            lblCop.Text = "Copias:";
            lblCop.AutoSize = true; lblCop.ForeColor = Paleta.Tenue;
            lblCop.Location = new Point(232, 54);
            panel.Controls.Add(lblCop);

            NumericUpDown copias = new NumericUpDown();
            // Copies range from 1 to 9 and start at 1.
            copias.Minimum = 1; copias.Maximum = 9; copias.Value = 1;
            copias.Location = new Point(232, 74); copias.Size = new Size(56, 26);
            panel.Controls.Add(copias);

            CheckBox conLogo   = new CheckBox(); conLogo.Text = "Con logo";
            conLogo.AutoSize = true; conLogo.Location = new Point(300, 76);
            panel.Controls.Add(conLogo);

            CheckBox conTimbre = new CheckBox(); conTimbre.Text = "Con timbre";
            conTimbre.AutoSize = true; conTimbre.Location = new Point(400, 76);
            panel.Controls.Add(conTimbre);

            CheckBox abrirGav  = new CheckBox(); abrirGav.Text = "Abrir gaveta";
            abrirGav.AutoSize = true; abrirGav.Location = new Point(232, 106);
            panel.Controls.Add(abrirGav);

            Label lblPie = new Label();
            lblPie.Text = "Texto al pie:";
            lblPie.AutoSize = true; lblPie.ForeColor = Paleta.Tenue;
            lblPie.Location = new Point(232, 132);
            panel.Controls.Add(lblPie);

            TextBox pie = new TextBox();
            pie.Location = new Point(232, 152); pie.Size = new Size(300, 26);
            pie.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(pie);

            // Read once when the panel is built; list positions map to positions in docs because
            // the items are added in the same order.
            List<ParOpcion> docs = LeerDocumentos();
            // Six strings per document code, in FilaDocumento order. An entry is filled when the
            // document is first selected and replaced by the screen values when the user leaves
            // it.
            Dictionary<string, string[]> pendientes = new Dictionary<string, string[]>();
            // Stays empty until the first selection, so the first call of guardarEnMemoria does
            // nothing.
            string docActual = "";
            // Guarda lo que esta en pantalla antes de irse a otro, para que las
            // copias y el resto no se pierdan sin avisar.
            Action guardarEnMemoria = delegate
            {
                if (docActual == "") return;
                ItemCombo i = impresora.SelectedItem as ItemCombo;
                // With no printer selected, the printer is stored as "".
                pendientes[docActual] = new string[] {
                    i == null ? "" : i.Valor,
                    ((int)copias.Value).ToString(),
                    conLogo.Checked   ? "1" : "0", conTimbre.Checked ? "1" : "0",
                    abrirGav.Checked  ? "1" : "0",
                    pie.Text == null ? "" : pie.Text
                };
            };

            foreach (ParOpcion d in docs) lista.Items.Add(d.Texto);
            lista.SelectedIndexChanged += delegate
            {
                if (lista.SelectedIndex < 0 || lista.SelectedIndex >= docs.Count) return;
                // Must run before docActual changes, so the values on screen are stored under the
                // document being left.
                guardarEnMemoria();
                string cod = docs[lista.SelectedIndex].Valor;
                docActual = cod;
                string[] fila;
                // The first visit loads from pos_impresion; later visits reuse the values edited
                // in memory.
                if (!pendientes.TryGetValue(cod, out fila))
                {
                    fila = FilaDocumento(cod);
                    pendientes[cod] = fila;
                }
                string imp = fila.Length > 0 ? fila[0] : "";
                // Si el equipo no tiene instalada la impresora que eligieron antes,
                // se la devuelve sola a la lista en vez de mostrar el cuadro vacio.
                if (imp != "" && !Contiene(impresora, imp))
                    impresora.Items.Add(new ItemCombo(imp, imp + "  (no esta en este equipo)"));
                Elegir(impresora, imp);
                // A stored copy count that cannot be parsed, or is zero or less, shows as 1; one
                // above 9 shows as 9.
                int c; copias.Value = (fila.Length > 1 && int.TryParse(fila[1], out c) && c > 0) ? Math.Min(c, (int)copias.Maximum) : 1;
                conLogo.Checked   = fila.Length > 2 && fila[2] == "1";
                conTimbre.Checked = fila.Length > 3 && fila[3] == "1";
                abrirGav.Checked  = fila.Length > 4 && fila[4] == "1";
                pie.Text          = fila.Length > 5 ? fila[5] : "";
            };
            // Selecting the first document raises the handler, which loads that document onto the
            // screen.
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;

            // Los documentos no tienen un tag siempre vivo en la tabla (son filas de
            // pos_impresion y puede que no exista ninguna para ese documento), asi
            // que se guardan aparte al guardar la ventana.
            _guardarDocumentos = delegate
            {
                // Captures the document on screen before writing, because it has not been stored
                // by a list change.
                guardarEnMemoria();
                foreach (KeyValuePair<string, string[]> p in pendientes)
                {
                    string[] f = p.Value;
                    // A document that had no row and was never captured from the screen holds an
                    // empty array and is skipped.
                    if (f == null || f.Length < 6) continue;
                    // Si no cargo nada (documento sin abrir), no se deja una fila
                    // vacia: seria asumir que alguien quiso guardar esos valores.
                    if (f[0] == "" && f[5] == "" && f[1] == "1" && f[2] == "0"
                        && f[3] == "0" && f[4] == "0") continue;
                    int cop = 1;
                    // Copies that cannot be parsed, or are below 1, are saved as 1.
                    if (!int.TryParse(f[1], out cop) || cop < 1) cop = 1;
                    GrabarDocumento(p.Key, f[0], cop,
                        f[2] == "1", f[3] == "1", f[4] == "1", f[5]);
                }
            };
            return panel;
        }

        private System.Windows.Forms.Control PanelPagos(OpcionConfig mapa)
        {
            Panel panel = new Panel();
            panel.Height = 250; panel.BackColor = Color.Transparent;

            ListBox lista = new ListBox();
            lista.Location = new Point(0, 0);
            lista.Size = new Size(220, 220);
            lista.IntegralHeight = false;
            panel.Controls.Add(lista);

            CheckBox visible = new CheckBox();
            visible.Text = "Mostrar este medio de pago";
            visible.AutoSize = true; visible.Location = new Point(232, 4);
            panel.Controls.Add(visible);

            CheckBox boleta = new CheckBox();
            boleta.Text = "Como boleta manual";
            boleta.AutoSize = true; boleta.Location = new Point(232, 30);
            panel.Controls.Add(boleta);

            CheckBox automatico = new CheckBox();
            automatico.Text = "Pago automatico";
            automatico.AutoSize = true; automatico.Location = new Point(232, 56);
            panel.Controls.Add(automatico);

            CheckBox vuelto = new CheckBox();
            vuelto.Text = "Permite vuelto";
            vuelto.AutoSize = true; vuelto.Location = new Point(232, 82);
            panel.Controls.Add(vuelto);

            CheckBox trb = new CheckBox();
            trb.Text = "POS Pago integrado";
            trb.AutoSize = true; trb.Location = new Point(232, 108);
            panel.Controls.Add(trb);

            Label lblRec = new Label();
            lblRec.Text = "Recargo %:";
            lblRec.AutoSize = true; lblRec.ForeColor = Paleta.Tenue;
            lblRec.Location = new Point(232, 140);
            panel.Controls.Add(lblRec);

            NumericUpDown recargo = new NumericUpDown();
            recargo.Minimum = 0; recargo.Maximum = 100;
            recargo.Location = new Point(232, 160); recargo.Size = new Size(64, 26);
            panel.Controls.Add(recargo);

            List<ParOpcion> pagos = LeerPagos();
            // Six strings per payment code: visible, manual receipt, automatic, change allowed,
            // integrated terminal, surcharge.
            Dictionary<string, string[]> pendientes = new Dictionary<string, string[]>();
            string pagoActual = "";
            Action guardarEnMemoria = delegate
            {
                // Nothing is stored until a payment method has been selected.
                if (pagoActual == "") return;
                pendientes[pagoActual] = new string[] {
                    visible.Checked ? "1" : "0", boleta.Checked ? "1" : "0",
                    automatico.Checked ? "1" : "0", vuelto.Checked ? "1" : "0",
                    trb.Checked ? "1" : "0", ((int)recargo.Value).ToString()
                };
            };
            foreach (ParOpcion p in pagos) lista.Items.Add(p.Texto);
            lista.SelectedIndexChanged += delegate
            {
                if (lista.SelectedIndex < 0 || lista.SelectedIndex >= pagos.Count) return;
                guardarEnMemoria();
                string cod = pagos[lista.SelectedIndex].Valor;
                pagoActual = cod;
                string[] vals;
                if (!pendientes.TryGetValue(cod, out vals))
                {
                    // The first visit reads the values from the tags loaded at startup, named
                    // prefix plus code (for code 3, TIPO_PAGO_VISIBLE_3). Missing tags give "1"
                    // for visible and "0" for the rest.
                    vals = new string[] {
                        ValorDeTag("TIPO_PAGO_VISIBLE_" + cod, "1"),
                        ValorDeTag("TIPO_PAGO_BOLETA_" + cod, "0"),
                        ValorDeTag("DOCTOSPAGOAUTOMATICO_" + cod, "0"),
                        ValorDeTag("TIPO_PAGO_PERMITEVUELTO_" + cod, "0"),
                        ValorDeTag("TIPO_PAGO_TRANSBANK_" + cod, "0"),
                        ValorDeTag("TIPO_PAGO_RECARGO_" + cod, "0")
                    };
                    pendientes[cod] = vals;
                }
                visible.Checked    = vals[0] == "1";
                boleta.Checked     = vals[1] == "1";
                automatico.Checked = vals[2] == "1";
                vuelto.Checked     = vals[3] == "1";
                trb.Checked        = vals[4] == "1";
                // The surcharge is clamped to 0–100 to fit the control: "150" shows as 100, and
                // text that cannot be parsed shows as 0.
                int rc; if (!int.TryParse(vals[5], out rc)) rc = 0;
                if (rc < 0) rc = 0; if (rc > 100) rc = 100;
                recargo.Value = rc;
            };
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;

            // Writes all six tags for every payment method that was opened, even if unchanged;
            // methods never selected keep their stored tags.
            _guardarPagos = delegate
            {
                guardarEnMemoria();
                foreach (KeyValuePair<string, string[]> p in pendientes)
                {
                    string cod = p.Key; string[] v = p.Value;
                    GrabarTag("TIPO_PAGO_VISIBLE_" + cod, v[0]);
                    GrabarTag("TIPO_PAGO_BOLETA_" + cod, v[1]);
                    GrabarTag("DOCTOSPAGOAUTOMATICO_" + cod, v[2]);
                    GrabarTag("TIPO_PAGO_PERMITEVUELTO_" + cod, v[3]);
                    GrabarTag("TIPO_PAGO_TRANSBANK_" + cod, v[4]);
                    GrabarTag("TIPO_PAGO_RECARGO_" + cod, v[5]);
                }
            };
            return panel;
        }

        /// <summary>
        /// The ComboBox shows ToString, that is Texto, while Valor is what ValorDe and the document
        /// panel save. A null value becomes "", and an empty text shows the value.
        /// </summary>
        private class ItemCombo
        {
            public readonly string Valor;
            public readonly string Texto;
            public ItemCombo(string valor, string texto)
            {
                Valor = (valor == null) ? "" : valor;
                Texto = string.IsNullOrEmpty(texto) ? Valor : texto;
            }
            public override string ToString() { return Texto; }
        }

        /// <summary>
        /// Keeps the real group name apart from the menu text, which carries the match count while
        /// searching.
        /// </summary>
        private class ItemGrupo
        {
            public readonly string Grupo;
            public readonly string Texto;
            public ItemGrupo(string grupo, string texto)
            {
                Grupo = (grupo == null) ? "" : grupo;
                Texto = string.IsNullOrEmpty(texto) ? Grupo : texto;
            }
            public override string ToString() { return Texto; }
        }

        /// <summary>
        /// Matches on Valor exactly, comparing case as well, so a stored printer name must be
        /// identical to be found.
        /// </summary>
        private static bool Contiene(ComboBox c, string valor)
        {
            foreach (object o in c.Items)
            {
                ItemCombo i = o as ItemCombo;
                if (i != null && i.Valor == valor) return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the first item whose Valor matches, or else the first item. An empty combo keeps
        /// no selection, and ValorDe then returns "".
        /// </summary>
        private static void Elegir(ComboBox c, string valor)
        {
            for (int n = 0; n < c.Items.Count; n++)
            {
                ItemCombo i = c.Items[n] as ItemCombo;
                if (i != null && i.Valor == valor) { c.SelectedIndex = n; return; }
            }
            if (c.Items.Count > 0) c.SelectedIndex = 0;
        }

        private void MostrarGrupo(string grupo)
        {
            List<Control> del;
            // An unknown group name is ignored and the current view stays as it is.
            if (!_porGrupo.TryGetValue(grupo, out del)) return;
            // se ocultan los demas grupos en la misma pasada en que se muestra este; del grupo
            // quedan ocultos los campos que el filtro de la busqueda escondio.
            foreach (KeyValuePair<string, List<Control>> p in _porGrupo)
                foreach (Control c in p.Value)
                    c.Visible = p.Key == grupo && !_filtrados.Contains(c);
            _grupoActual = grupo;

            // Cada grupo parte desde arriba: sin esto se queda el desplazamiento
            // del grupo anterior y parece que el nuevo viene vacio o cortado.
            _cuerpo.AutoScrollPosition = new Point(0, 0);
        }
    }
}
