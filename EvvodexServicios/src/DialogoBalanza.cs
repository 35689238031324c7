/*
 * Chooses the scale's serial port, its baud rate and the pattern that pulls the weight out of what
 * it sends. The port list is the machine's serial ports, and a name can also be typed. Guardar
 * checks that there is a port, a numeric rate and a pattern that compiles, writes Balanza_Puerto,
 * Balanza_Baudios and Balanza_Patron, and closes with OK; PuertoElegido holds the port.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Evvodex.Servicios {
    internal class DialogoBalanza : DialogoBase {
        private ComboBox _cmbPuerto, _cmbBaudios;
        private TextBox _txtPatron;

        public string PuertoElegido { get; private set; }

        public DialogoBalanza()
            : base("Balanza", "El puerto serie donde está conectada la balanza y cómo se lee el peso de lo que manda. Se prueba con \"Ver la balanza\".", 560, 420) {

            PuertoElegido = "";
            int y = 0; Seccion("La conexión", ref y);
            _cmbPuerto = Combo("Puerto", ref y);
            try { foreach (string p in SerialPort.GetPortNames()) _cmbPuerto.Items.Add(p); } catch { }
            _cmbPuerto.Text = Servicios.LeerTexto("Balanza_Puerto", "");

            _cmbBaudios = Combo("Velocidad (baudios)", ref y);
            foreach (int b in new int[] { 9600, 4800, 19200, 38400, 115200 }) _cmbBaudios.Items.Add(b.ToString());
            _cmbBaudios.Text = Servicios.LeerNumero("Balanza_Baudios", 9600).ToString();

            y += 6; Seccion("El peso", ref y);
            // An empty pattern leaves the viewer's own default in force.
            _txtPatron = new TextBox {
                Text = Servicios.LeerTexto("Balanza_Patron", ""), Font = new Font("Consolas", 9f),
                Size = new Size(Cuerpo.Width - 40, 24), Location = new Point(0, y)
            };
            Cuerpo.Controls.Add(_txtPatron);

            BtnGuardar.Visible = true;
            DiNeutro(_cmbPuerto.Text == "" ? "La balanza no tiene puerto todavía" : "Puerto actual: " + _cmbPuerto.Text);
        }

        private ComboBox Combo(string etiqueta, ref int y) {
            Cuerpo.Controls.Add(new Label {
                Text = etiqueta, ForeColor = Tenue, AutoSize = false,
                Size = new Size(200, 22), Location = new Point(0, y + 3)
            });
            ComboBox c = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDown, Size = new Size(200, 24), Location = new Point(210, y)
            };
            Cuerpo.Controls.Add(c);
            y += 34;
            return c;
        }

        protected override void Guardar() {
            string puerto = _cmbPuerto.Text.Trim();
            int baudios;
            if (puerto == "") { DiMal("Elija o escriba el puerto de la balanza"); return; }
            if (!int.TryParse(_cmbBaudios.Text.Trim(), out baudios) || baudios <= 0) { DiMal("La velocidad tiene que ser un número"); return; }
            try { if (_txtPatron.Text != "") new Regex(_txtPatron.Text); }
            catch (ArgumentException ex) { DiMal("El patrón no sirve: " + ex.Message); return; }

            if (!(Servicios.Escribir("Balanza_Puerto", puerto) & Servicios.Escribir("Balanza_Baudios", baudios)
                  & Servicios.Escribir("Balanza_Patron", _txtPatron.Text))) { DiMal("No se pudo escribir el registro"); return; }
            PuertoElegido = puerto;
            DialogResult = DialogResult.OK;
        }
    }
}
