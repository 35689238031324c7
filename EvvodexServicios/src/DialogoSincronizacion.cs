/*
 * Edits the on/off switch and run interval of SendPOS, which downloads catalogues, and CaptPOS,
 * which uploads documents. Initial values come from Servicios settings and go back there on
 * Guardar. It also counts the slave databases configured on this machine. Nothing is sent to the
 * service; the values only change in local settings and in the log.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Evvodex.Servicios {
    internal class DialogoSincronizacion : DialogoBase {
        private CheckBox _chkSend, _chkCapt;
        private NumericUpDown _numSend, _numCapt;
        private Label _lEsclavas, _lUltima;

        public DialogoSincronizacion()
            : base("Sincronización", "SendPOS baja las mantenciones y catálogos. CaptPOS sube los documentos. Los dos trabajan sobre las bases esclavas del equipo.", 600, 540) {

            int y = 0; Seccion("Bajar  (SendPOS)", ref y);
            // Both switches read as on when the setting is absent.
            _chkSend = Casilla("SendPOS prendido", "Baja las mantenciones y catálogos desde el central de cada empresa hasta su base local.", ref y,
                Servicios.LeerSiNo("SendPOS_Activo", true));
            // Intervals run from 1 to 1440 minutes (one day). Numero clamps the stored value into
            // that range, with 15 as the fallback here and 5 for CaptPOS.
            _numSend = Numero("Cada cuántos minutos", Servicios.LeerNumero("SendPOS_Minutos", 15), 1, 1440, ref y);

            y += 6; Seccion("Subir  (CaptPOS)", ref y);
            _chkCapt = Casilla("CaptPOS prendido", "Junta los documentos pendientes de cada base local y los sube a su central.", ref y,
                Servicios.LeerSiNo("CaptPOS_Activo", true));
            _numCapt = Numero("Cada cuántos minutos", Servicios.LeerNumero("CaptPOS_Minutos", 5), 1, 1440, ref y);

            y += 6; Seccion("Las bases esclavas de este equipo", ref y);
            _lEsclavas = Fila("Encontradas", "…", ref y);
            _lUltima = Fila("Última corrida", "(todavía no corre)", ref y);

            BtnGuardar.Visible = true;
            BtnGuardar.Text = "Guardar y reiniciar";

            LeerEsclavas();
        }

        /// <summary>
        /// Counts the entries returned by Servicios.Esclavas. With none, both the row and the
        /// status bar say this machine has nothing to sync.
        /// </summary>
        private void LeerEsclavas() {
            List<string[]> lista = new Servicios().Esclavas();
            _lEsclavas.Text = lista.Count == 0
                ? "ninguna — todas las bases viven en el servidor"
                : lista.Count + " base(s)";
            _lEsclavas.ForeColor = lista.Count == 0 ? Tenue : Texto;
            DiNeutro(lista.Count == 0
                ? "Este equipo no tiene bases esclavas: no hay nada que subir ni bajar"
                : lista.Count + " esclava(s) configurada(s)");
        }

        /// <summary>
        /// The spinners have no decimal places, so the (int) casts keep the full value. Switches
        /// are written as bool and intervals as int, and the log line records all four.
        /// </summary>
        protected override void Guardar() {
            Servicios.Escribir("SendPOS_Activo", _chkSend.Checked);
            Servicios.Escribir("CaptPOS_Activo", _chkCapt.Checked);
            Servicios.Escribir("SendPOS_Minutos", (int)_numSend.Value);
            Servicios.Escribir("CaptPOS_Minutos", (int)_numCapt.Value);
            Anotar("sincronizacion guardada: SendPOS=" + _chkSend.Checked + " cada " + _numSend.Value + " min, CaptPOS=" + _chkCapt.Checked + " cada " + _numCapt.Value + " min");
            DiBien("Guardado. El servicio lo toma en la próxima vuelta.");
        }
    }
}
