/*
 * Lists the ads shown between tickets and toggles whether they play. Refrescar fetches the list
 * from the service, derives each file's type from its extension, and fills a three-column table.
 * The switch is stored in local settings. The Guardar button, labelled Actualizar, saves the
 * switch, logs it and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Evvodex.Servicios {
    internal class DialogoPublicidad : DialogoBase {
        private CheckBox _chkActiva;
        private ListView _lista;
        private Label _lCuenta;

        public DialogoPublicidad()
            : base("Publicidad", "Las imágenes y videos que aparecen entre turno y turno en el tótem y en el visor. Se guardan en el equipo, no en la base.", 660, 560) {

            int y = 0; Seccion("En el tótem y el visor", ref y);
            _chkActiva = Casilla("Publicidad prendida", "Si está apagada, la pantalla muestra sólo los turnos.", ref y,
                Servicios.LeerSiNo("Publicidad_Activa", true));
            _lCuenta = Fila("Archivos", "…", ref y);

            y += 6; Seccion("Los archivos", ref y);
            // The list fills the rest of the body. At 660 by 560, Cuerpo is 620 by 360 and y
            // reaches 136 here, giving a 580 by 204 list.
            _lista = new ListView {
                View = View.Details, FullRowSelect = true, GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Size = new Size(Cuerpo.Width - 40, Cuerpo.Height - y - 20),
                Location = new Point(0, y),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _lista.Columns.Add("Archivo", 300);
            _lista.Columns.Add("Tipo", 90);
            _lista.Columns.Add("Orden", 70);
            Cuerpo.Controls.Add(_lista);

            BtnGuardar.Visible = true;
            BtnGuardar.Text = "Actualizar";

            Refrescar();
            Shown += (s, e) => Refrescar();
        }

        private void Refrescar() {
            // Cleared first so repeated refreshes do not duplicate rows. On a failed read the list
            // stays empty.
            _lista.Items.Clear();
            Respuesta r = Http.Get("/turnos/admin/publicidad", 12);
            if (!r.Ok) {
                DiAviso("No se pudo leer la lista: " + Http.Mensaje(r));
                _lCuenta.Text = "(no se pudo leer)";
                return;
            }
            List<Dictionary<string, object>> lista = r.Lista("publicidad");
            foreach (Dictionary<string, object> p in lista) {
                string nombre = Campo(p, "nombre");
                string archivo = Campo(p, "archivo");
                string tipo = "";
                // The extension comes from archivo, or from nombre when archivo is empty.
                // "Promo.MP4" gives ".mp4" and so "video"; an unknown or missing extension leaves
                // the type blank.
                string ext = System.IO.Path.GetExtension(archivo != "" ? archivo : nombre).ToLowerInvariant();
                if (ext == ".mp4" || ext == ".webm") tipo = "video";
                else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".webp") tipo = "imagen";
                // Shows nombre, or archivo when nombre is empty.
                ListViewItem it = new ListViewItem(nombre != "" ? nombre : archivo);
                it.SubItems.Add(tipo);
                it.SubItems.Add(Campo(p, "orden"));
                _lista.Items.Add(it);
            }
            _lCuenta.Text = lista.Count == 0 ? "no hay ninguna cargada" : lista.Count + " archivo(s)";
            _lCuenta.ForeColor = lista.Count == 0 ? Tenue : Texto;
            DiBien(lista.Count == 0 ? "No hay publicidad cargada" : lista.Count + " archivo(s) en la lista");
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so callers never deal
        /// with null.
        /// </summary>
        private static string Campo(Dictionary<string, object> d, string clave) {
            if (d == null || !d.ContainsKey(clave)) return "";
            object v = d[clave];
            return v == null ? "" : v.ToString();
        }

        /// <summary>
        /// Refrescar runs last so the list and count reflect the service after each save.
        /// </summary>
        protected override void Guardar() {
            Servicios.Escribir("Publicidad_Activa", _chkActiva.Checked);
            Anotar("publicidad: " + (_chkActiva.Checked ? "prendida" : "apagada"));
            Refrescar();
        }
    }
}
