/*
 * Shows and toggles the queue-ticket service. Refrescar reads its state from the service: whether
 * it is on, whether its port is open to the network, which printer is the default and how many
 * tickets were issued today. Guardar writes only the on/off switch to local settings and logs it.
 * Refrescar runs at construction and again when the window is shown.
 */
using System;
using System.Windows.Forms;

namespace Evvodex.Servicios {
    internal class DialogoTurnos : DialogoBase {
        private CheckBox _chkActivo;
        private Label _lPuerto, _lResumen, _lImpresoras;

        public DialogoTurnos()
            : base("Turnos", "El tótem saca números y el visor de la TV los muestra. Corre en el puerto 17778 porque son otros equipos los que entran.", 600, 520) {

            int y = 0; Seccion("El servicio", ref y);
            // Off when the setting is absent.
            _chkActivo = Casilla("Turnos prendido", "Si está apagado, el tótem y el visor no reciben números.", ref y,
                Servicios.LeerSiNo("Turnos_Activo", false));
            _lPuerto = Fila("Puerto de red", "17778", ref y);
            _lResumen = Fila("Números del día", "…", ref y);
            _lImpresoras = Fila("Impresora de turnos", "…", ref y);

            BtnGuardar.Visible = true;

            Refrescar();
            Shown += (s, e) => Refrescar();
        }

        private void Refrescar() {
            Respuesta r = Http.Get("/turnos/estado", 8);
            if (!r.Ok) {
                DiMal("No se pudo leer el estado de turnos: " + Http.Mensaje(r));
                _lResumen.Text = "—"; _lImpresoras.Text = "—";
                return;
            }
            bool activo = r.SiNo("activo", false);
            bool red = r.SiNo("red", false);
            // The checkbox is overwritten with the service's current state, so its starting value
            // from settings is replaced whenever the service answers.
            _chkActivo.Checked = activo;
            _lPuerto.Text = r.Texto("puerto") + (red ? "   (abierto a la red)" : "   (sólo local)");
            _lPuerto.ForeColor = red ? Verde : Tenue;

            // Takes the first printer whose "predeterminada" reads as true. If it has no "nombre",
            // it shows "?". If no printer matches, it shows "(ninguna)".
            string impPred = "(ninguna)";
            foreach (var impresora in r.Lista("impresoras")) {
                object pred = null;
                if (impresora.ContainsKey("predeterminada")) pred = impresora["predeterminada"];
                // Comparing the lower-cased text accepts both a boolean True and the string
                // "true".
                if (pred != null && pred.ToString().ToLowerInvariant() == "true") {
                    impPred = impresora.ContainsKey("nombre") ? Convert.ToString(impresora["nombre"]) : "?";
                    break;
                }
            }
            _lImpresoras.Text = impPred;

            if (activo) DiBien("Turnos está prendido"); else DiAviso("Turnos está apagado");

            // A separate request, so a failure here only marks the summary row unreadable and
            // leaves the rest as filled.
            Respuesta q = Http.Get("/turnos/resumen", 8);
            if (q.Ok) {
                // Uses "total", with "cantidad" passed as its fallback and 0 as the last resort.
                int hoy = q.Numero("total", q.Numero("cantidad", 0));
                _lResumen.Text = hoy == 0 ? "todavía no hay números hoy" : hoy + " número(s)";
            } else _lResumen.Text = "(no se pudo leer)";
        }

        protected override void Guardar() {
            Servicios.Escribir("Turnos_Activo", _chkActivo.Checked);
            Anotar("turnos: " + (_chkActivo.Checked ? "prendido" : "apagado"));
            DiBien("Guardado. El servicio lo toma en la próxima vuelta.");
        }
    }
}
