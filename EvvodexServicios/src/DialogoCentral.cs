/*
 * Signs in to the central server with email and password (Autenticacion.Entrar) and lists the
 * companies it returns. Entrar shows the server's own error on a refusal. Guardar, labelled "Usar
 * esta empresa", hands the chosen company to Autenticacion.ElegirEmpresa, which writes its
 * connection on this machine, and shows the result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Evvodex.Servicios {
    /// <summary>
    /// Entrar clears the list and hides the save button, then shows it again only when a sign-in
    /// returns at least one company, so Guardar is only reachable with a list from the current
    /// account. The list holds the EmpresaDelVps objects themselves, so their ToString gives the
    /// shown text and Guardar gets the company back by casting. Guardar never closes the dialog.
    /// </summary>
    internal class DialogoCentral : DialogoBase {
        private TextBox _txtCorreo, _txtClave;
        private Button _btnEntrar;
        private ListBox _lstEmpresas;

        public DialogoCentral()
            : base("Central", "Entrar al servidor central con el correo y la clave, y elegir la empresa cuya base se abre en este equipo.", 560, 500) {

            int y = 0; Seccion("La cuenta", ref y);
            _txtCorreo = Entrada("Correo", ref y);
            _txtClave = Entrada("Clave", ref y);
            _txtClave.UseSystemPasswordChar = true;
            _btnEntrar = new Button { Text = "Entrar", Size = new Size(110, 28), Location = new Point(210, y), FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            _btnEntrar.Click += (s, e) => Entrar();
            Cuerpo.Controls.Add(_btnEntrar);
            y += 40;

            Seccion("Las empresas de la cuenta", ref y);
            _lstEmpresas = new ListBox { Size = new Size(Cuerpo.Width - 40, Cuerpo.Height - y - 20), Location = new Point(0, y) };
            Cuerpo.Controls.Add(_lstEmpresas);

            // Enter in either text box signs in rather than saving.
            AcceptButton = _btnEntrar;
            BtnGuardar.Text = "Usar esta empresa";
            // Widening by 40 and moving left by 40 keeps the button's right edge in place.
            BtnGuardar.Width += 40; BtnGuardar.Left -= 40;
            DiNeutro("Escriba el correo y la clave");
        }

        /// <summary>
        /// Each row puts the label at x 0 and the box at x 210, then moves y down by 32.
        /// </summary>
        private TextBox Entrada(string etiqueta, ref int y) {
            Cuerpo.Controls.Add(new Label { Text = etiqueta, ForeColor = Tenue, AutoSize = false, Size = new Size(200, 22), Location = new Point(0, y + 3) });
            TextBox t = new TextBox { Size = new Size(260, 24), Location = new Point(210, y) };
            Cuerpo.Controls.Add(t);
            y += 32;
            return t;
        }

        private void Entrar() {
            // Clearing first means a failed or empty sign-in leaves no company from an earlier
            // account for Guardar to use.
            _lstEmpresas.Items.Clear();
            BtnGuardar.Visible = false;
            DiNeutro("Entrando…");
            // Refresh paints the message before the server call, which blocks this thread until it
            // returns.
            Refresh();
            // The email is trimmed but the password is sent as typed, so its spaces count.
            SesionVps s = Autenticacion.Entrar(_txtCorreo.Text.Trim(), _txtClave.Text);
            if (!s.Ok) { DiMal(s.Error); return; }
            foreach (EmpresaDelVps e in s.Empresas) _lstEmpresas.Items.Add(e);
            if (s.Empresas.Count == 0) { DiAviso("La cuenta no tiene empresas"); return; }
            // Preselecting the first company lets save work without a click.
            _lstEmpresas.SelectedIndex = 0;
            BtnGuardar.Visible = true;
            DiBien("Hola " + (s.Nombre != "" ? s.Nombre : s.Email) + ": elija la empresa");
        }

        protected override void Guardar() {
            EmpresaDelVps e = _lstEmpresas.SelectedItem as EmpresaDelVps;
            if (e == null) { DiMal("Elija una empresa de la lista"); return; }
            string r = Autenticacion.ElegirEmpresa(e);
            // ElegirEmpresa returns "" on success, which is logged as "ok".
            Anotar("central: empresa " + e.Id + " elegida  resultado: " + (r == "" ? "ok" : r));
            if (r == "") DiBien("Listo: " + e + " queda como la base de este equipo");
            else DiMal(r);
        }
    }
}
