/*
 * Builds the settings dialog for the shared voucher service. The constructor lays out one checkbox
 * and three read-only rows. Refrescar then queries three endpoints in turn (health, the currently
 * open voucher, configuration) and fills the rows. It runs once at construction and again every
 * time the dialog is shown. Guardar saves only the on/off checkbox; the rows are display-only.
 */
using System.Windows.Forms;

using Evvodex.Servicios;

namespace Evvodex.Servicios
{
    internal class DialogoVales : DialogoBase
    {
        CheckBox _chkActivo;
        Label    _lSalud, _lAbierto, _lConfig;

        public DialogoVales() : base("Vale Mesón",
            "Guarda los vales de cobro y se los comparte a todos los terminales del local. Es lo que hace andar al vendedor flotante: uno abre el vale en su mano y la caja lo cobra.", 620, 500)
        {
            // Running vertical offset. Each layout helper takes it by ref and advances it, so
            // sections and rows stack in the order they are called.
            int y = 0;

            Seccion("El servicio", ref y);
            _chkActivo = Casilla("Vale Mesón prendido", "Si está apagado, los terminales no pueden abrir ni ver vales. Se apaga para no gastar memoria cuando no hay mesones.", ref y, Servicios.LeerSiNo("Vales_Activo", false));
            _lSalud  = Fila("Estado", "…", ref y);
            _lAbierto = Fila("Vale abierto", "…", ref y);

            y += 6;
            Seccion("Configuración del servicio", ref y);
            _lConfig = Fila("…", "…", ref y);

            BtnGuardar.Visible = true;

            Refrescar();
            Shown += delegate { Refrescar(); };
        }

        void Refrescar()
        {
            // Health request with an 8-second timeout argument. If it fails, the other two
            // requests are skipped and every row is overwritten, so no value from an earlier
            // refresh is left on screen.
            Respuesta r = Http.Get("/api/vales/salud", 8);
            if (!r.Ok)
            {
                DiMal("No responde: " + Http.Mensaje(r));
                _lSalud.Text = "sin respuesta";
                _lSalud.ForeColor = Rojo;
                _lAbierto.Text = "—";
                _lConfig.Text = "—";
                return;
            }

            // A reply without an "ok" field counts as true, so any successful response that lacks
            // it is shown as online.
            bool activo = r.SiNo("ok", true);
            _lSalud.Text = activo ? "en línea" : "apagado";
            _lSalud.ForeColor = activo ? Verde : Tenue;
            if (activo) DiBien("El servidor de vales está en línea"); else DiAviso("El servidor de vales está apagado");

            // El vale que está abierto en este momento
            Respuesta a = Http.Get("/api/vales/abierto", 8);
            if (a.Ok && a.SiNo("abierto", false))
            {
                string mesa  = a.Texto("mesa");
                string total = a.Texto("total");
                // With mesa "4" and total "12000" this reads "sí   mesa 4   $12000". Each part is
                // left out when its field comes back empty.
                _lAbierto.Text = "sí" + (mesa != "" ? "   mesa " + mesa : "") + (total != "" ? "   $" + total : "");
                _lAbierto.ForeColor = Verde;
            }
            else
            {
                _lAbierto.Text = "ninguno";
                _lAbierto.ForeColor = Tenue;
            }

            // Con qué está configurado este servidor de vales
            Respuesta c = Http.Get("/api/vales/config", 8);
            if (c.Ok)
            {
                System.Collections.Generic.List<string> partes = new System.Collections.Generic.List<string>();
                // Only these three keys are shown, in this order, and empty values are dropped. If
                // all three are empty the row reads "(sin datos)".
                foreach (string k in new[] { "impresora", "ancho", "copias" })
                {
                    string v = c.Texto(k);
                    if (v != "") partes.Add(k + ": " + v);
                }
                _lConfig.Text = partes.Count == 0 ? "(sin datos)" : string.Join("   ", partes.ToArray());
            }
            else
            {
                _lConfig.Text = "(no se pudo leer)";
            }
        }

        protected override void Guardar()
        {
            // Only the checkbox is persisted. The message tells the user the service picks the
            // change up on its next cycle, not at once.
            Servicios.Escribir("Vales_Activo", _chkActivo.Checked);
            Anotar("vales: " + (_chkActivo.Checked ? "prendido" : "apagado"));
            DiBien("Guardado. El servicio lo toma en la próxima vuelta.");
        }
    }
}
