/*
 * Shows the service's local web panel inside a WebView2 window. The constructor builds the URL
 * from the configured port and shows a loading label. Iniciar, started once the form is shown,
 * creates a WebView2 environment with its own profile folder, wires the title and navigation
 * handlers, and navigates. After each successful navigation, OcultarLoDelPos injects a script that
 * hides the cash and session menu entries. On a failed navigation, or when WebView2 cannot start,
 * the same label is reused to show the reason.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Evvodex.Servicios
{
    /* El panel /panel del servicio, embebido en una ventana propia. */
    internal class PanelEmbebido : Form
    {
        WebView2 _web;
        Label _cargando;
        string _url;
        bool _listo;

        public PanelEmbebido()
        {
            int puerto = Servicios.LeerNumero("Servidor_Puerto", 17777);

            _url = "http://127.0.0.1:" + puerto + "/panel";

            Text            = "EVVODEX Servicios - Panel";
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new Size(1200, 800);
            MinimumSize     = new Size(900, 600);
            BackColor       = Color.FromArgb(250, 248, 244);
            Font            = new System.Drawing.Font("Segoe UI", 9f);
            Icon            = null;

            _cargando = new Label();
            _cargando.Text       = "Abriendo el panel…";
            _cargando.Font       = new Font("Segoe UI", 12);
            _cargando.ForeColor  = Color.FromArgb(140, 140, 140);
            _cargando.AutoSize   = false;
            _cargando.Size       = new Size(400, 30);
            _cargando.TextAlign  = ContentAlignment.MiddleCenter;
            _cargando.Dock       = DockStyle.Fill;
            Controls.Add(_cargando);

            // Starting on Shown lets the window appear with the loading label first, while
            // WebView2 initializes asynchronously behind it.
            Shown += delegate { Iniciar(); };
        }

        /// <summary>
        /// Because this is async void, nothing awaits it. Its own try/catch is the only place where
        /// startup errors get turned into a message.
        /// </summary>
        async void Iniciar()
        {
            try
            {
                /*
                 * El perfil de WebView2 va en una carpeta propia de esta app.
                 */
                string carpeta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EVVODEX", "WebView2-Servicios");

                Directory.CreateDirectory(carpeta);

                Microsoft.Web.WebView2.Core.CoreWebView2Environment entorno =
                    await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, carpeta, null);

                _web = new WebView2();
                _web.Dock = DockStyle.Fill;
                _web.DefaultBackgroundColor = Color.White;

                // The control is docked over the label, which stays in the form underneath. That
                // lets either handler bring the label back to the front on failure without
                // recreating it.
                Controls.Add(_web);
                _web.BringToFront();

                await _web.EnsureCoreWebView2Async(entorno);

                CoreWebView2Settings ajustes = _web.CoreWebView2.Settings;

                ajustes.AreDevToolsEnabled              = false;
                ajustes.AreDefaultContextMenusEnabled   = true;
                ajustes.IsStatusBarEnabled              = false;
                ajustes.AreBrowserAcceleratorKeysEnabled = true;

                _web.CoreWebView2.DocumentTitleChanged += delegate
                {
                    string t = _web.CoreWebView2.DocumentTitle;
                    if (t != null && t != "") Text = "EVVODEX Servicios - " + t;
                };

                _web.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    _listo = e.IsSuccess;

                    if (!e.IsSuccess)
                    {
                        // The port is read again here rather than taken from _url, so the message
                        // shows the setting as it stands at failure time.
                        _cargando.Text = "No se pudo abrir el panel.\n\n¿Está el servicio corriendo en el puerto " + Servicios.LeerNumero("Servidor_Puerto", 17777) + "?";
                        _cargando.Visible = true;
                        _cargando.BringToFront();
                    }
                    else
                    {
                        _cargando.Visible = false;
                        // NavigationCompleted fires for every navigation, so the hide script is
                        // injected again after each successful page load, not only the first.
                        OcultarLoDelPos();
                    }
                };

                _web.CoreWebView2.Navigate(_url);
                Text = "EVVODEX Servicios - Panel";
            }
            catch (Exception e)
            {
                // Any exception while creating the folder, environment or control ends up here.
                // The label then reports it as a missing WebView2 engine, followed by the
                // exception text.
                _cargando.Text = "Falta el motor de WebView2.\n\n" + e.Message;
                _cargando.Visible = true;
                _cargando.BringToFront();
            }
        }

        /*
         * Esta app administra servicios: las secciones de caja, pagos y sesiones no
         * le competen y resultan confusas aquí. Aun así el panel las muestra todas,
         * de modo que las escondemos apenas carga.
         */
        void OcultarLoDelPos()
        {
            try
            {
                // The script hides only elements whose whole trimmed text equals one of the six
                // names, that start within 260 px of the left edge, and that measure at least 30
                // by 10 px. It runs at once, then every 400 ms for 12 seconds, and again 150 ms
                // after each hash change. The call is not awaited, so the catch and the log line
                // below cover only issuing it, not what the script does.
                _web.CoreWebView2.ExecuteScriptAsync(@"
                (function () {
                    var ocultas = ['Resumen','Caja','Cuadratura','Sesiones','Documentos','Folios'];

                    function esconder() {
                        var items = document.querySelectorAll('a, button, li, div');

                        for (var i = 0; i < items.length; i++) {
                            var el = items[i];
                            var txt = (el.textContent || '').trim();

                            // Solo los que dicen exactamente el nombre: asi no se
                            // lleva puesto un titulo que lo mencione al pasar.
                            if (ocultas.indexOf(txt) < 0) continue;

                            // Y que sea del menu: tiene que estar a la izquierda
                            var r = el.getBoundingClientRect();

                            if (r.left > 260) continue;
                            if (r.width < 30 || r.height < 10) continue;

                            el.style.display = 'none';
                        }
                    }

                    esconder();

                    // El panel se redibuja al cambiar de seccion: hay que
                    // volver a esconder cada vez.
                    var reloj = setInterval(esconder, 400);

                    setTimeout(function () { clearInterval(reloj); }, 12000);

                    // Y si el usuario navega, otra vez
                    window.addEventListener('hashchange', function () {
                        setTimeout(esconder, 150);
                    });
                })();");

                Anotar("panel: ocultas las secciones del POS");
            }
            catch (Exception e)
            {
                Anotar("panel: no se pudieron ocultar: " + e.Message);
            }
        }

        /// <summary>
        /// Writes to the same log file, in the same line format, as Motor's own logging helper.
        /// Errors are swallowed the same way.
        /// </summary>
        static void Anotar(string que)
        {
            try
            {
                string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVVODEX", "logs");
                Directory.CreateDirectory(carpeta);
                File.AppendAllText(
                    Path.Combine(carpeta, "servicios.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + que + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                // _web is still null if Iniciar failed before creating the control, hence the
                // check. Any error during disposal is ignored so the form always finishes closing.
                if (_web != null) _web.Dispose();
            }
            catch { }

            base.OnFormClosing(e);
        }
    }
}
