/*
 * Configures the price-check screen. The on/off switch is kept in local settings, while the
 * clear-screen and advert intervals live in the service and are read from and posted back to it.
 * Refrescar loads the current intervals, the voice flag and the count of lookups, and runs at
 * construction and again when the window is shown. Guardar writes the switch locally first, then
 * posts the intervals, and reports a partial save when the post fails.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Evvodex.Servicios {
    internal class DialogoConsultor : DialogoBase {
        private CheckBox _chkActivo;
        private NumericUpDown _numLimpia, _numPubli;
        private Label _lVoz, _lVisitas;

        public DialogoConsultor()
            : base("Consultor de Precios", "El cliente escanea un código y ve el precio. Lee de la base local y no escribe nada.", 600, 520) {

            int y = 0; Seccion("El servicio", ref y);
            _chkActivo = Casilla("Consultor prendido", "Si está apagado, la pantalla del consultor no responde.", ref y,
                Servicios.LeerSiNo("Consultor_Activo", false));
            _lVisitas = Fila("Consultas", "…", ref y);

            y += 6; Seccion("La pantalla", ref y);
            // These start at 60 and 30 seconds and are replaced by the service's values whenever
            // it answers.
            _numLimpia = Numero("Limpiar a los (segundos)", 60, 10, 600, ref y);
            _numPubli = Numero("Publicidad cada (segundos)", 30, 5, 600, ref y);
            _lVoz = Fila("Voz", "…", ref y);

            BtnGuardar.Visible = true;

            Refrescar();
            Shown += (s, e) => Refrescar();
        }

        private void Refrescar() {
            Respuesta r = Http.Get("/api/consultor/config", 8);
            if (r.Ok) {
                // Values from the service are clamped to the spinner range first: a clear time of
                // 5 becomes 10, and 900 becomes 600.
                _numLimpia.Value = Math.Min(_numLimpia.Maximum, Math.Max(_numLimpia.Minimum, r.Numero("limpiar_segundos", 60)));
                _numPubli.Value = Math.Min(_numPubli.Maximum, Math.Max(_numPubli.Minimum, r.Numero("publi_segundos", 30)));
                // Voice counts as on only when the text is exactly "1".
                bool voz = r.Texto("voz_activa") == "1";
                _lVoz.Text = voz ? "activada" : "apagada";
                _lVoz.ForeColor = voz ? Verde : Tenue;
                DiBien("Leyendo la configuración del consultor");
            } else {
                DiMal("No se pudo leer: " + Http.Mensaje(r));
            }

            // cuántas consultas van, sacado de lo que contesta el servicio
            Respuesta v = Http.Get("/api/consultor/admin", 8);
            // A separate request, so a failed count does not undo the settings already shown.
            if (v.Ok) {
                // Reads "visitas", falling back to "consultas" and then 0.
                int n = v.Numero("visitas", v.Numero("consultas", 0));
                _lVisitas.Text = n == 0 ? "todavía no hay" : n + " consulta(s)";
            } else _lVisitas.Text = "(no se pudo leer)";
        }

        /// <summary>
        /// The local switch is written before the request and the log line after it, so both are
        /// kept even when the post fails. In that case the status turns amber with the service's
        /// reply.
        /// </summary>
        protected override void Guardar() {
            Servicios.Escribir("Consultor_Activo", _chkActivo.Checked);
            Dictionary<string, object> cuerpo = new Dictionary<string, object>();
            cuerpo["limpiar_segundos"] = (int)_numLimpia.Value;
            cuerpo["publi_segundos"] = (int)_numPubli.Value;
            Respuesta r = Http.Post("/api/consultor/admin", cuerpo, 15);
            Anotar("consultor guardado: activo=" + _chkActivo.Checked + " limpiar=" + _numLimpia.Value + "s publi=" + _numPubli.Value + "s");
            if (r.Ok) DiBien("Guardado en el servicio y en el registro");
            else DiAviso("Se guardó el registro, pero el servicio dijo: " + Http.Mensaje(r));
        }
    }
}
