/*
 * Shows one web page in its own maximized window. The constructor builds three parts: a coloured
 * top bar with the title, a status line and a close button; a WebView2 that fills the rest; and a
 * "loading" panel laid over it. Only after the form is first shown does Cargar start. It creates a
 * WebView2 environment with a user-data folder under the program's base directory, attaches the
 * popup and navigation handlers, and navigates to the URL passed in. The status label and the
 * overlay are the shared state that each navigation outcome updates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Ficha del cliente o funcionario.
    ///
    /// Ventana aparte que muestra la ficha dentro de un WebView2 (Microsoft Edge
    /// embebido). Al cerrarla, la ventana que la abrio sigue igual.
    /// </summary>
    public sealed class DialogoFicha : Form
    {
        private readonly string _url;
        private readonly string _titulo;
        private WebView2Control _web;
        private Label _estado;
        private Panel _cargando;

        public DialogoFicha(string url, string titulo)
        {
            // A null url becomes an empty string and a null title becomes "Ficha", so neither
            // Armar nor Cargar ever sees null.
            _url = url ?? "";
            _titulo = titulo ?? "Ficha";
            // Armar runs inside the constructor, so _estado, _cargando and _web already exist when
            // Shown later fires Cargar.
            Armar();
        }

        private void Armar()
        {
            this.Text = _titulo;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Maximized;
            MinimizeBox = true;
            MaximizeBox = true;
            BackColor = Color.FromArgb(245, 248, 252);
            Font = new Font("Segoe UI", 9);
            MinimumSize = new Size(900, 600);
            DoubleBuffered = true;

            // -------- Barra superior (acento + botones propios) --------
            var barra = new Panel();
            barra.Dock = DockStyle.Top;
            barra.Height = 56;
            barra.BackColor = Paleta.Acento;
            barra.Padding = new Padding(0);

            // El boton Cerrar va en un contenedor dedicado al borde derecho.
            var panelCerrar = new Panel();
            panelCerrar.Dock = DockStyle.Right;
            panelCerrar.Width = 128;
            panelCerrar.BackColor = Color.Transparent;
            panelCerrar.Padding = new Padding(0, 12, 16, 12);

            var btnCerrar = new Button();
            btnCerrar.Text = "Cerrar";
            btnCerrar.Dock = DockStyle.Fill;
            btnCerrar.FlatStyle = FlatStyle.Flat;
            btnCerrar.FlatAppearance.BorderSize = 1;
            btnCerrar.FlatAppearance.BorderColor = Color.FromArgb(230, 200, 140);
            btnCerrar.BackColor = Color.FromArgb(255, 252, 245);
            btnCerrar.ForeColor = Color.FromArgb(90, 66, 20);
            btnCerrar.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btnCerrar.Cursor = Cursors.Hand;
            btnCerrar.Click += (s, e) => Close();
            panelCerrar.Controls.Add(btnCerrar);

            // Titulo de la ficha. Sin AutoSize ni AutoEllipsis para que el
            // texto NO se corte con "...".
            var lblTitulo = new Label();
            lblTitulo.Text = _titulo;
            lblTitulo.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            lblTitulo.ForeColor = Color.White;
            lblTitulo.AutoSize = false;
            lblTitulo.Location = new Point(20, 10);
            // A fixed width with a right anchor lets the label stretch with the bar. Since
            // AutoEllipsis is off, text longer than the label is clipped at its edge.
            lblTitulo.Size = new Size(900, 22);
            lblTitulo.AutoEllipsis = false;
            lblTitulo.BackColor = Color.Transparent;
            lblTitulo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _estado = new Label();
            _estado.Text = "";
            _estado.Font = new Font("Segoe UI", 8);
            _estado.ForeColor = Color.FromArgb(245, 235, 215);
            _estado.AutoSize = false;
            _estado.Location = new Point(22, 32);
            _estado.Size = new Size(900, 16);
            _estado.AutoEllipsis = false;
            _estado.BackColor = Color.Transparent;
            _estado.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            barra.Controls.Add(lblTitulo);
            barra.Controls.Add(_estado);
            barra.Controls.Add(panelCerrar);
            Controls.Add(barra);

            // -------- WebView2 --------
            _web = new WebView2Control();
            _web.Dock = DockStyle.Fill;
            _web.DefaultBackgroundColor = Color.White;
            Controls.Add(_web);
            // BringToFront puts the fill-docked web view at the front of the z-order, so it is
            // docked after the top bar and fills only the space the bar leaves.
            _web.BringToFront();

            // -------- Panel superpuesto "Cargando..." (se oculta al terminar) --------
            _cargando = new Panel();
            _cargando.Dock = DockStyle.Fill;
            _cargando.BackColor = Color.FromArgb(248, 250, 253);
            var lblCargando = new Label();
            lblCargando.Text = "Abriendo la ficha...";
            lblCargando.Font = new Font("Segoe UI", 11);
            lblCargando.ForeColor = Color.FromArgb(130, 145, 165);
            lblCargando.AutoSize = false;
            lblCargando.TextAlign = ContentAlignment.MiddleCenter;
            lblCargando.Dock = DockStyle.Fill;
            _cargando.Controls.Add(lblCargando);
            Controls.Add(_cargando);
            // The overlay is brought to the front after the web view, so it covers the page until
            // NavigationCompleted reports success.
            _cargando.BringToFront();

            KeyPreview = true;
            // With KeyPreview on, the form sees Escape even while the web view or the button has
            // focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // Loading starts on Shown rather than in the constructor, so the window is already
            // visible while the asynchronous start-up runs. Its exceptions are caught inside
            // Cargar.
            Shown += async (s, e) => await Cargar();
        }

        // Inicializa el WebView2 y navega.
        private async System.Threading.Tasks.Task Cargar()
        {
            try
            {
                _estado.Text = "Abriendo...";

                // The folder resolves to the base directory plus "tec_cyrozo.WebView2\ficha".
                var carpetaUsuario = System.IO.Path.Combine(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                           "tec_cyrozo.WebView2"), "ficha");
                // Errors from creating the folder are ignored so execution goes on to the
                // environment creation, whose own failures land in the outer catch.
                try { System.IO.Directory.CreateDirectory(carpetaUsuario); } catch { }

                // A null browser folder makes WebView2 use the installed runtime. The third
                // argument leaves the environment options at their defaults.
                var entorno = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, carpetaUsuario, null);
                // CoreWebView2 is null until this await completes, so the handlers and Navigate
                // must come after it.
                await _web.EnsureCoreWebView2Async(entorno);

                // No abrir ventanas nuevas: que la ficha se quede aqui.
                _web.CoreWebView2.NewWindowRequested += (ss, ee) =>
                {
                    // Marking the request handled stops the new window from opening. The requested
                    // URI is loaded in this same view instead, and any failure doing so is
                    // ignored.
                    ee.Handled = true;
                    try { _web.CoreWebView2.Navigate(ee.Uri); } catch { }
                };

                _web.CoreWebView2.NavigationCompleted += (ss, ee) =>
                {
                    // On success the status is cleared and the overlay hidden. On failure the
                    // overlay stays up, the status shows a message and the WebErrorStatus is
                    // logged.
                    if (ee.IsSuccess)
                    {
                        _estado.Text = "";
                        try { _cargando.Visible = false; _web.BringToFront(); } catch { }
                    }
                    else
                    {
                        _estado.Text = "No se pudo cargar. Revise la conexion.";
                        Bitacora.Anotar("ficha: fallo la carga " + ee.WebErrorStatus);
                    }
                };

                // Navigate returns at once; the outcome arrives in the NavigationCompleted
                // handler, which is why that handler is attached before this call.
                _web.CoreWebView2.Navigate(_url);
            }
            catch (Exception ex)
            {
                // This path covers a start-up failure. The overlay is hidden so the status text
                // shows, then the error is logged and reported in an error notice.
                _estado.Text = "No se pudo abrir la ficha.";
                _cargando.Visible = false;
                Bitacora.Anotar("ficha: " + ex.Message);
                Aviso.Mostrar(this, "No se pudo abrir la ficha",
                    "El navegador interno no arranco.\n\n" + ex.Message, TipoAviso.Error);
            }
        }
    }
}
