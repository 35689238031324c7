/*
 * Chooses the port the local engine answers on, which Http, the panel and the status window read
 * from Servidor_Puerto. Guardar writes it and closes with OK; PuertoElegido holds it. The engine
 * takes a new port the next time it starts.
 */
using System.Windows.Forms;

namespace Evvodex.Servicios {
    internal class DialogoServidor : DialogoBase {
        private NumericUpDown _numPuerto;

        public int PuertoElegido { get; private set; }

        public DialogoServidor()
            : base("Servidor", "El puerto donde atiende el servicio local. El POS, el panel y este tray le hablan ahí.", 520, 340) {

            int y = 0; Seccion("El servicio local", ref y);
            _numPuerto = Numero("Puerto", Servicios.LeerNumero("Servidor_Puerto", 17777), 1024, 65535, ref y);

            BtnGuardar.Visible = true;
            DiNeutro("El servicio toma el puerto nuevo cuando se reinicia");
        }

        protected override void Guardar() {
            PuertoElegido = (int)_numPuerto.Value;
            if (!Servicios.Escribir("Servidor_Puerto", PuertoElegido)) { DiMal("No se pudo escribir el registro"); return; }
            DialogResult = DialogResult.OK;
        }
    }
}
