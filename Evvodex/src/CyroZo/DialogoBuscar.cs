/*
 * Lets the cashier search for customers or staff and open the chosen person's record. The
 * constructor normalizes its arguments, and Armar builds the title area, search box, criterion
 * labels, status line, result list and an Aceptar/Cancelar footer. Buscar calls
 * ClienteHuella.Buscar with the token, company, mode, trimmed term and criterion, keeps the list in
 * _datos and adds one row per entry in the same order. VerFicha relies on that order to map the
 * selected row back to its record, asks ClienteHuella.UrlFicha for a URL and shows it in a modal
 * DialogoFicha. _criterio holds the criterion chosen by clicking a label or pressing F3, F4, F5 or
 * F7.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Lookup (busqueda) de clientes o funcionarios en un dialogo propio,
    /// nativo, modal (no navegador). Criterios de busqueda con teclas de
    /// funcion; permite abrir la ficha (View/Ficha) de lo elegido.
    /// </summary>
    internal class DialogoBuscar : Form
    {
        private readonly string _token;
        private readonly int _empresa;
        private readonly string _empresaNombre;
        /// <summary>
        /// The constructor forces this to exactly "funcionario" or "cliente"; any other value,
        /// including null, becomes "cliente".
        /// </summary>
        private readonly string _modo;   // "cliente" | "funcionario"

        private TextBox _txt;
        private Button _btnBuscar;
        private ListView _grilla;
        private Label _estado;
        private Button _aceptar;
        private Button _cancelar;

        /// <summary>
        /// Row i of _grilla always corresponds to item i here. Buscar clears both together and
        /// rebuilds the rows from this same list.
        /// </summary>
        private List<ClienteEmpresa> _datos = new List<ClienteEmpresa>();
        /// <summary>
        /// It starts at "nombre", so "F4 Nombre" is drawn highlighted when the dialog opens.
        /// </summary>
        private string _criterio = "nombre";

        public DialogoBuscar(string token, int empresa, string empresaNombre, string modo)
        {
            _token = token ?? "";
            _empresa = empresa;
            _empresaNombre = empresaNombre ?? "";
            _modo = modo == "funcionario" ? "funcionario" : "cliente";
            Armar();
        }

        private void Armar()
        {
            bool esFun = _modo == "funcionario";
            Text = esFun ? "Busqueda de Funcionarios" : "Busqueda de Clientes";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Paleta.Blanco;
            Font = new Font("Segoe UI", 9);
            // With KeyPreview on, the form's KeyDown handler sees F3 to F7 and Escape even while
            // the text box or the grid has focus.
            KeyPreview = true;
            ClientSize = new Size(760, 520);
            MinimumSize = new Size(640, 400);

            // Barra superior de color del formulario
            var barra = new Panel();
            barra.Dock = DockStyle.Top;
            barra.Height = 5;
            // This colour also tints the Buscar button and the active criterion label, so staff
            // and customer searches look different throughout.
            barra.BackColor = esFun ? Color.FromArgb(25, 76, 158) : Color.FromArgb(106, 76, 154);
            Controls.Add(barra);

            var titulo = new Label();
            titulo.Text = Text;
            titulo.Font = new Font("Segoe UI", 13, FontStyle.Bold);
            titulo.ForeColor = Paleta.Texto;
            titulo.Dock = DockStyle.Top;
            titulo.Height = 34;
            titulo.Padding = new Padding(14, 6, 14, 0);
            Controls.Add(titulo);

            var sub = new Label();
            sub.Text = _empresaNombre;
            sub.ForeColor = Color.FromArgb(130, 130, 130);
            sub.Dock = DockStyle.Top;
            sub.Height = 20;
            sub.Padding = new Padding(14, 0, 14, 0);
            Controls.Add(sub);

            // Barra de busqueda: texto + boton Buscar
            var pnlBusca = new Panel();
            pnlBusca.Dock = DockStyle.Top;
            pnlBusca.Height = 44;
            pnlBusca.Padding = new Padding(14, 8, 14, 8);

            _txt = new TextBox();
            _txt.Location = new Point(14, 10);
            _txt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txt.Width = pnlBusca.Width - 140;
            _txt.BorderStyle = BorderStyle.FixedSingle;
            _txt.Font = new Font("Segoe UI", 11);
            _txt.KeyDown += (s, e) =>
            {
                // Enter starts a search and suppresses the key press. Down moves focus into the
                // results and selects the first row, but only when there are results.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Buscar(); }
                else if (e.KeyCode == Keys.Down && _grilla.Items.Count > 0) { _grilla.Focus(); _grilla.Items[0].Selected = true; }
                else if (e.KeyCode == Keys.Escape) Close();
            };

            _btnBuscar = new Button();
            _btnBuscar.Text = "Buscar";
            _btnBuscar.Size = new Size(110, 28);
            _btnBuscar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnBuscar.Location = new Point(pnlBusca.Width - 124, 9);
            _btnBuscar.FlatStyle = FlatStyle.Flat;
            _btnBuscar.FlatAppearance.BorderSize = 0;
            _btnBuscar.BackColor = barra.BackColor;
            _btnBuscar.ForeColor = Color.White;
            _btnBuscar.Cursor = Cursors.Hand;
            _btnBuscar.Click += (s, e) => Buscar();

            pnlBusca.Controls.Add(_txt);
            pnlBusca.Controls.Add(_btnBuscar);
            Controls.Add(pnlBusca);

            // Criterios de busqueda con teclas de funcion
            var criterios = new Panel();
            criterios.Dock = DockStyle.Top;
            criterios.Height = 26;
            criterios.Padding = new Padding(14, 0, 14, 0);
            // etiquetas and claves are parallel arrays matched by index, for example index 2 pairs
            // "F5 Rut" with "rut".
            string[] etiquetas = { "F3 Codigo", "F4 Nombre", "F5 Rut", "F7 Libre" };
            string[] claves = { "codigo", "nombre", "rut", "libre" };
            int cx = 14;
            for (int i = 0; i < etiquetas.Length; i++)
            {
                // Copying the key into a variable declared inside the loop gives each click
                // handler its own value instead of a shared loop counter.
                string clave = claves[i];
                var lbl = new Label();
                lbl.Text = etiquetas[i];
                lbl.AutoSize = true;
                lbl.Location = new Point(cx, 4);
                lbl.ForeColor = clave == _criterio ? barra.BackColor : Color.FromArgb(150, 150, 150);
                lbl.Font = new Font("Segoe UI", 8.5f, clave == _criterio ? FontStyle.Bold : FontStyle.Regular);
                lbl.Cursor = Cursors.Hand;
                lbl.Click += (s, e) =>
                {
                    _criterio = clave;
                    foreach (Control c in criterios.Controls)
                    {
                        var l = c as Label;
                        if (l == null) continue;
                        // The active label is found by its text ending in the capitalized
                        // criterion word. For example, clicking "F5 Rut" sets clave to "rut",
                        // which maps to "Rut", and only "F5 Rut" ends with that.
                        bool act = l.Text.EndsWith(clave == "libre" ? "Libre" : clave == "rut" ? "Rut" : clave == "codigo" ? "Codigo" : "Nombre");
                        l.ForeColor = act ? barra.BackColor : Color.FromArgb(150, 150, 150);
                        l.Font = new Font("Segoe UI", 8.5f, act ? FontStyle.Bold : FontStyle.Regular);
                    }
                    _txt.Focus();
                };
                criterios.Controls.Add(lbl);
                // The next label starts at the current x plus this label's measured text width, in
                // its own possibly bold font, plus a 22-pixel gap.
                cx += TextRenderer.MeasureText(etiquetas[i], lbl.Font).Width + 22;
            }
            Controls.Add(criterios);

            // Estado
            _estado = new Label();
            _estado.Dock = DockStyle.Top;
            _estado.Height = 22;
            _estado.Padding = new Padding(14, 2, 14, 0);
            _estado.ForeColor = Color.FromArgb(120, 120, 120);
            Controls.Add(_estado);

            // Pie con Aceptar / Cancelar
            var pie = new Panel();
            pie.Dock = DockStyle.Bottom;
            pie.Height = 48;
            pie.Padding = new Padding(14, 8, 14, 8);

            _cancelar = new Button();
            _cancelar.Text = "Cancelar";
            _cancelar.Size = new Size(110, 30);
            _cancelar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _cancelar.Location = new Point(pie.Width - 124, 9);
            _cancelar.FlatStyle = FlatStyle.Flat;
            _cancelar.FlatAppearance.BorderColor = Paleta.Borde;
            _cancelar.BackColor = Paleta.Blanco;
            _cancelar.Click += (s, e) => Close();

            _aceptar = new Button();
            _aceptar.Text = "Aceptar";
            _aceptar.Size = new Size(110, 30);
            _aceptar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _aceptar.Location = new Point(pie.Width - 242, 9);
            _aceptar.FlatStyle = FlatStyle.Flat;
            _aceptar.FlatAppearance.BorderColor = Paleta.Borde;
            _aceptar.BackColor = Paleta.Blanco;
            // Aceptar stays disabled until a row is selected. SelectedIndexChanged and Buscar turn
            // it on and off.
            _aceptar.Enabled = false;
            _aceptar.Click += (s, e) => VerFicha();

            pie.Controls.Add(_aceptar);
            pie.Controls.Add(_cancelar);
            Controls.Add(pie);

            // Grilla de resultados (Codigo / Nombre / Rut)
            _grilla = new ListView();
            _grilla.Dock = DockStyle.Fill;
            _grilla.View = View.Details;
            _grilla.FullRowSelect = true;
            _grilla.GridLines = false;
            _grilla.BorderStyle = BorderStyle.None;
            _grilla.Font = new Font("Segoe UI", 9.5f);
            _grilla.HideSelection = false;
            _grilla.Columns.Add("Codigo", 90);
            _grilla.Columns.Add("Nombre", 320);
            _grilla.Columns.Add("Rut", 130);
            _grilla.Columns.Add("Razon Social", 190);
            _grilla.SelectedIndexChanged += (s, e) => _aceptar.Enabled = _grilla.SelectedItems.Count > 0;
            _grilla.DoubleClick += (s, e) => VerFicha();
            _grilla.KeyDown += (s, e) =>
            {
                // Enter on the grid opens the selected record and suppresses the key, just as a
                // double click or Aceptar does.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; VerFicha(); }
                else if (e.KeyCode == Keys.Escape) Close();
            };
            Controls.Add(_grilla);

            // Teclas F3..F7 para criterios
            KeyDown += (s, e) =>
            {
                // Each function key sets _criterio and reports the choice on the status line
                // through Avisar.
                if (e.KeyCode == Keys.F3) { _criterio = "codigo"; Avisar("Codigo"); }
                else if (e.KeyCode == Keys.F4) { _criterio = "nombre"; Avisar("Nombre"); }
                else if (e.KeyCode == Keys.F5) { _criterio = "rut"; Avisar("Rut"); }
                else if (e.KeyCode == Keys.F7) { _criterio = "libre"; Avisar("Libre"); }
                else if (e.KeyCode == Keys.Escape) Close();
            };

            Shown += (s, e) => _txt.Focus();
            // Bringing the fill-docked grid to the front makes it dock last, so it takes only the
            // space left between the top panels and the footer.
            _grilla.BringToFront();
        }

        private void Avisar(string criterio)
        {
            // For example, Avisar("Rut") shows "Buscando por rut." and returns focus to the search
            // box.
            _estado.Text = "Buscando por " + criterio.ToLower() + ".";
            _txt.Focus();
        }

        private void Buscar()
        {
            string termino = _txt.Text.Trim();
            // Old results are cleared and Aceptar disabled before anything else. An empty term or
            // a failed search therefore leaves an empty grid, and an empty term returns without
            // calling the service.
            _grilla.Items.Clear();
            _datos.Clear();
            _aceptar.Enabled = false;
            if (termino == "") { _estado.Text = "Escriba el RUT, el nombre o el codigo."; return; }
            _estado.Text = "Buscando...";
            Cursor = Cursors.WaitCursor;
            // DoEvents lets the status text and wait cursor paint before the synchronous search
            // blocks the UI thread.
            Application.DoEvents();
            try
            {
                string error;
                var lista = ClienteHuella.Buscar(_token, _empresa, _modo, termino, out error, _criterio);
                if (lista == null || lista.Count == 0)
                {
                    // A null or empty list shows the returned error text if there is one;
                    // otherwise it shows a "not found" message quoting the term.
                    _estado.Text = (error != "" ? error : "No se encontro nadie con \"" + termino + "\".");
                    return;
                }
                // _datos takes the very list the rows are built from, in the same order, which
                // keeps the index pairing VerFicha depends on.
                _datos = lista;
                foreach (var r in lista)
                {
                    var it = new ListViewItem(r.Codigo.ToString());
                    it.SubItems.Add(r.Nombre ?? "");
                    it.SubItems.Add(r.RutBonito());
                    it.SubItems.Add(r.Nombre ?? "");
                    _grilla.Items.Add(it);
                }
                // For example, three results show "3 encontrados. Elija uno y acepte.", while
                // exactly one shows "1 encontrado.".
                _estado.Text = lista.Count == 1
                    ? "1 encontrado."
                    : lista.Count + " encontrados. Elija uno y acepte.";
                if (_grilla.Items.Count > 0)
                {
                    // The first row is preselected and Aceptar enabled, so Enter or Aceptar opens
                    // it straight away.
                    _grilla.Items[0].Selected = true;
                    _aceptar.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                _estado.Text = "No se pudo buscar: " + ex.Message;
            }
            finally
            {
                // The finally block restores the cursor on every path, including the early return
                // when nothing is found.
                Cursor = Cursors.Default;
            }
        }

        private void VerFicha()
        {
            if (_grilla.SelectedItems.Count == 0) return;
            int iSel = _grilla.SelectedItems[0].Index;
            // The range check keeps a selected row without a matching record in _datos from
            // indexing out of bounds.
            if (iSel < 0 || iSel >= _datos.Count) return;
            var r = _datos[iSel];
            try
            {
                // The mode is sent upper-cased, for example "cliente" becomes "CLIENTE", together
                // with the record's Rut.
                string url = ClienteHuella.UrlFicha(_token, _empresa,
                    _modo.ToUpperInvariant(), r.Rut);
                string titulo = (_modo == "funcionario" ? "Funcionario  -  " : "Cliente  -  ") + r.Nombre;
                // The using block disposes the record window once its modal loop ends. The search
                // dialog keeps its results, so another row can be opened afterwards.
                using (var d = new DialogoFicha(url, titulo))
                    d.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo abrir la ficha: " + ex.Message,
                    "Busqueda", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
