/*
 * Shows whether the background service is online. It asks the service's health endpoint and fills
 * rows for name and version, port, uptime and database connection, then adds the database name
 * read from the machine registry. The rows are built once in the constructor, and Refrescar only
 * rewrites their text and colours. Refrescar runs at construction and again when the window is
 * shown.
 */
using System;
using System.Windows.Forms;

namespace Evvodex.Servicios {
    internal class DialogoEstado : DialogoBase {
        private Label _lServicio, _lPuerto, _lConexion, _lUptime, _lBase;

        /// <summary>
        /// The port in the subtitle is read through Servicios.LeerNumero, with 17777 as the
        /// fallback.
        /// </summary>
        public DialogoEstado()
            : base("Estado", "Qué está en línea y qué no. Se lee del servicio en el puerto " + Servicios.LeerNumero("Servidor_Puerto", 17777) + ".", 560, 480) {

            int y = 0; Seccion("El servicio", ref y);
            _lServicio = Fila("Servicio", "…", ref y);
            _lPuerto = Fila("Puerto", "…", ref y);
            _lUptime = Fila("Lleva andando", "…", ref y);
            _lConexion = Fila("Base de datos", "…", ref y);
            _lBase = Fila("Base", "…", ref y);

            y += 6; Seccion("Hardware", ref y);

            Refrescar();
            Shown += (s, e) => Refrescar();
        }

        private void Refrescar() {
            DiNeutro("Consultando…");
            Respuesta r = Http.Get("/health", 8);
            // When the service does not answer, the port comes from local settings instead of the
            // response, the other rows show dashes, and the method returns early without reading
            // the registry.
            if (!r.Ok) {
                DiMal("El servicio no responde: " + Http.Mensaje(r));
                _lServicio.Text = "no responde"; _lServicio.ForeColor = Rojo;
                _lPuerto.Text = Servicios.LeerNumero("Servidor_Puerto", 17777).ToString();
                _lUptime.Text = "—"; _lConexion.Text = "—"; _lBase.Text = "—";
                return;
            }
            DiBien("El servicio está en línea");
            _lServicio.Text = r.Texto("servicio") + "   v" + r.Texto("version");
            _lServicio.ForeColor = Verde;
            _lPuerto.Text = r.Texto("puerto");
            _lPuerto.ForeColor = Texto;
            // Uptime arrives in seconds: 45 shows "45 segundos", and 125 shows "2 minutos 5 s".
            int seg = r.Numero("uptime", 0);
            _lUptime.Text = seg < 60 ? seg + " segundos"
                : (seg / 60) + " minutos " + (seg % 60) + " s";
            bool cnx = r.SiNo("conexion", false);
            _lConexion.Text = cnx ? "conectada" : "sin conexión";
            _lConexion.ForeColor = cnx ? Verde : Rojo;

            // The database name comes from HKLM\SOFTWARE\EVVODEX\Conexion, value Base. A missing
            // key, a missing value or a read error leaves it empty, which shows "(sin
            // configurar)".
            string baseDatos = "";
            try {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Conexion")) {
                    if (k != null) baseDatos = Convert.ToString(k.GetValue("Base"));
                }
            } catch { }
            _lBase.Text = baseDatos == "" ? "(sin configurar)" : baseDatos;
        }
    }
}
