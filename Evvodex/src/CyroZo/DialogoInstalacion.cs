/*
 * Modal progress window shown while a company's local database is prepared. Ejecutar shows it and
 * blocks. The Shown event starts a background thread that calls EsclavaLocal.Preparar, passing
 * Paso for progress and a delegate that reports the cancel flag. Progress updates and the final
 * close are posted to the UI thread with BeginInvoke. The worker stores its ResultadoEsclava in
 * Resultado before closing, and Ejecutar returns it, substituting an error result when it is null.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Barra de progreso mientras EsclavaLocal prepara la base de la empresa.
    /// El trabajo va en un hilo aparte con BeginInvoke para no congelar la ventana.
    /// </summary>
    class DialogoInstalacion : Form
    {
        readonly int _empresa;
        readonly string _empresaNombre;
        readonly string _rut;

        ProgressBar _barra;
        Label _paso;
        Label _completo;
        Label _porcentaje;
        Button _cancelar;

        /// <summary>
        /// Written by the UI thread and read by the worker through the cancel delegate, hence
        /// volatile. It only asks Preparar to stop; it does not close the window.
        /// </summary>
        volatile bool _cancelado = false;
        volatile bool _terminado = false;
        public ResultadoEsclava Resultado = null;
        /// <summary>
        /// Reset in Arrancar, so the 20 s count starts when the work starts.
        /// </summary>
        DateTime _inicio = DateTime.Now;

        public DialogoInstalacion(int empresa, string empresaNombre, string rut)
        {
            _empresa = empresa;
            _empresaNombre = empresaNombre ?? "";
            _rut = rut ?? "";
            Armar();
        }

        void Armar()
        {
            Text = "Base local  -  " + _empresaNombre;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // No close box, so the window closes only when the worker finishes.
            ControlBox = false;
            BackColor = Color.FromArgb(250,249,246);
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(520, 290);

            var barra = new Panel { Location = new Point(0, 0), Size = new Size(520, 64),
                                    BackColor = Paleta.Acento };
            Controls.Add(barra);

            var titulo = new Label {
                Text = "Preparando la base local",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = false, Size = new Size(480, 24), Location = new Point(20, 12),
            };
            barra.Controls.Add(titulo);

            var sub = new Label {
                Text = _empresaNombre,
                Font = new Font("Segoe UI", 9f),
                ForeColor = System.Drawing.Color.FromArgb(240,250,245),
                AutoSize = false, Size = new Size(480, 20), Location = new Point(20, 38),
            };
            barra.Controls.Add(sub);

            _paso = new Label {
                Text = "Preparando...",
                AutoSize = false,
                Location = new Point(20, 82),
                Size = new Size(480, 40),
                ForeColor = Color.FromArgb(60,55,50),
                Font = new Font("Segoe UI", 9.5f),
            };
            Controls.Add(_paso);

            _barra = new ProgressBar {
                Location = new Point(20, 128),
                Size = new Size(430, 22),
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
            };
            Controls.Add(_barra);

            _porcentaje = new Label {
                Text = "",
                AutoSize = false,
                Location = new Point(456, 130),
                Size = new Size(46, 18),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(140,132,120),
                Font = new Font("Segoe UI", 8.5f),
            };
            Controls.Add(_porcentaje);

            _completo = new Label {
                Text = MensajeCompleto()
                    ? "Esto puede demorar unos minutos." + Environment.NewLine
                      + "Aproveche y vayase a comer un completo."
                    : "Esto puede demorar unos minutos." + Environment.NewLine
                      + "Puede dejarlo trabajando: al terminar le avisa.",
                AutoSize = false,
                Location = new Point(20, 166),
                Size = new Size(480, 46),
                ForeColor = Color.FromArgb(160,110,60),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Italic),
                Visible = false,
            };
            Controls.Add(_completo);

            _cancelar = new Button {
                Text = "Cancelar",
                Location = new Point(396, 236),
                Size = new Size(104, 32),
            };
            // Cancel only sets the flag and disables itself. The dialog keeps waiting until
            // Preparar notices the flag and returns.
            _cancelar.Click += delegate { _cancelado = true; _cancelar.Enabled = false;
                                          _cancelar.Text = "Cancelando..."; };
            Controls.Add(_cancelar);

            var avisoLargo = new System.Windows.Forms.Timer();
            avisoLargo.Interval = 2000;
            // Checks the elapsed time every 2 s. From 20 s on, if the registry option is set, the
            // message is shown; the registry is read again on each tick until then.
            avisoLargo.Tick += delegate
            {
                double seg = (DateTime.Now - _inicio).TotalSeconds;
                if (seg >= 20 && !_completo.Visible && MensajeCompleto())
                    _completo.Visible = true;
            };
            avisoLargo.Start();
            // El reloj se detiene y se suelta con la ventana.
            Disposed += delegate { avisoLargo.Dispose(); };

            Shown += delegate { Arrancar(); };
        }

        /// <summary>Si el registro tiene la opcion MensajeCompleto en 1, se muestra el mensaje del completo.</summary>
        static bool MensajeCompleto()
        {
            // Checks LocalMachine and then CurrentUser, each in the 64-bit view and then the
            // 32-bit view. It returns true at the first key whose MensajeCompleto value trims to
            // "1", whether stored as text or as a number. Any registry error gives false.
            try
            {
                Microsoft.Win32.RegistryHive[] hives = new Microsoft.Win32.RegistryHive[]
                { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser };
                foreach (Microsoft.Win32.RegistryHive hive in hives)
                {
                    Microsoft.Win32.RegistryView[] vistas = new Microsoft.Win32.RegistryView[]
                    { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 };
                    foreach (Microsoft.Win32.RegistryView vista in vistas)
                    {
                        using (Microsoft.Win32.RegistryKey baseK =
                               Microsoft.Win32.RegistryKey.OpenBaseKey(hive, vista))
                        using (Microsoft.Win32.RegistryKey k =
                               baseK.OpenSubKey(@"SOFTWARE\EVVODEX\Opciones"))
                        {
                            if (k == null) continue;
                            object v = k.GetValue("MensajeCompleto");
                            if (v != null && Convert.ToString(v).Trim() == "1")
                                return true;
                        }
                    }
                }
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Progress callback run on the worker thread, which posts the update to the UI thread. A
        /// negative percent switches to marquee and clears the label. Otherwise the bar is clamped
        /// to 0..100, so 130 fills the bar while the label reads 130%. The IsDisposed check and the
        /// catch drop updates once the window is gone.
        /// </summary>
        void Paso(string texto, int porcentaje)
        {
            if (IsDisposed) return;
            try
            {
                MethodInvoker a = delegate
                {
                    _paso.Text = texto;
                    if (porcentaje < 0)
                    {
                        _barra.Style = ProgressBarStyle.Marquee;
                        _porcentaje.Text = "";
                    }
                    else
                    {
                        _barra.Style = ProgressBarStyle.Continuous;
                        _barra.Value = Math.Max(0, Math.Min(100, porcentaje));
                        _porcentaje.Text = porcentaje + "%";
                    }
                };
                BeginInvoke(a);
            }
            catch {}
        }

        /// <summary>
        /// Runs Preparar on a background thread, so the process can exit without waiting for it.
        /// Any exception becomes a failed result. Resultado is set before the close is posted, so
        /// Ejecutar sees it after ShowDialog returns. DialogResult is OK only when the result is
        /// Ok.
        /// </summary>
        void Arrancar()
        {
            _inicio = DateTime.Now;
            Thread t = new Thread(delegate()
            {
                ResultadoEsclava r = null;
                try
                {
                    r = EsclavaLocal.Preparar(_empresa, _rut,
                                              new Action<string,int>(Paso),
                                              delegate { return _cancelado; });
                }
                catch (Exception ex)
                {
                    r = new ResultadoEsclava { Error = ex.Message };
                }

                Resultado = r;
                _terminado = true;
                MethodInvoker a = delegate
                {
                    DialogResult = (r != null && r.Ok) ? DialogResult.OK : DialogResult.Cancel;
                    Close();
                };
                // BeginInvoke throws if the window handle is already gone; then the exception is
                // ignored and nothing is posted.
                try { BeginInvoke(a); } catch {}
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Lo llama el llamador en vez de EsclavaLocal.Preparar cuando quiere
        /// ver el avance. Bloquea hasta que termina o se cancela.
        /// </summary>
        public static ResultadoEsclava Ejecutar(IWin32Window duenio, int empresa,
                                                string nombre, string rut)
        {
            // ShowDialog blocks the caller until the worker closes the window. A null Resultado
            // becomes an error result, so callers always get an object.
            using (var d = new DialogoInstalacion(empresa, nombre, rut))
            {
                d.ShowDialog(duenio);
                var r = d.Resultado;
                if (r == null) r = new ResultadoEsclava { Error = "Se cerro sin terminar" };
                return r;
            }
        }
    }
}
