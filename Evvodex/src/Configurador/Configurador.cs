/*
 * Three field-only records whose ToString overrides give their display text, with string fields
 * starting empty rather than null. Then the option records and Seguridad, the sign-in gate that
 * Programa runs before the window.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Evvodex.Comun;

namespace Evvodex.Configurador
{
    internal class TerminalDto
    {
        public int Codigo;
        public string Nombre = "";
        /// <summary>
        /// Starts at 1, so a new terminal counts as active unless set otherwise.
        /// </summary>
        public int Activo = 1;
        /// <summary>
        /// Only ToString reads this flag in the code shown, where it adds the licence marker to the
        /// dropdown text.
        /// </summary>
        public bool TieneSerie;
        /// <summary>
        /// Codigo 7, Nombre "Entrada", TieneSerie true yields "7 · Entrada   (con licencia)".
        /// </summary>
        public override string ToString() { return Codigo + " · " + Nombre + (TieneSerie ? "   (con licencia)" : ""); }
    }

    /// <summary>
    /// An entry of a catalogue (branch, price list, warehouse or document); Llenar preselects the
    /// entry whose Codigo equals the terminal's stored value, and the ComboBox shows the text from
    /// ToString.
    /// </summary>
    internal class ItemDto
    {
        public int Codigo;
        public string Nombre = "";
        public override string ToString() { return Nombre; }
    }

    /// <summary>
    /// Result of ApiCliente.Post: Ok chooses the path, Motivo carries the failure text that is
    /// shown or logged, and Json holds the raw body, which Seguridad searches as plain text.
    /// </summary>
    internal class Respuesta
    {
        public bool Ok;
        public string Motivo = "";
        public string Json = "";
    }
    /// <summary>
    /// One group of options: it becomes one node in the Opciones tree and one panel of controls.
    /// </summary>
    class GrupoDto
    {
        public string Grupo = "";
        public List<OpcionDto> Opciones = new List<OpcionDto>();
    }
    /// <summary>
    /// Tipo picks the control CargarOpciones builds: "bool", "num" and "lista" have their own, and
    /// anything else, including the default "texto", gets a TextBox. Valor is the current value as
    /// text.
    /// </summary>
    class OpcionDto
    {
        public bool Tiene;
        public string Clave = "", Etiqueta = "", Tipo = "texto", Def = "", Valor = "";
        public List<ValorDto> Valores = new List<ValorDto>();
    }
    class ValorDto
    {
        public string Valor = "", Etiqueta = "";
        /// <summary>
        /// Falls back to Valor when there is no label: Valor "2" with Etiqueta "" shows "2".
        /// </summary>
        public override string ToString() { return Etiqueta == "" ? Valor : Etiqueta; }
    }

    /// <summary>
    /// Pedir is the only public member and returns true to let the user in. It asks the API whether
    /// identification is needed, tries a fingerprint when offered, and otherwise falls back to the
    /// RUT and password dialog.
    /// </summary>
    static class Seguridad
    {
        /// <summary>
        /// Rastra lo que pasa al comprobar, para ver por que no aparece el login cuando se
        /// supone que deberia. El registro se guarda en %ProgramData%\EVVODEX\configurador.log.
        /// </summary>
        static void LogSeg(string texto)
        {
            // Every exception is swallowed, so a log that cannot be written never stops the
            // sign-in gate.
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVVODEX");
                // Does nothing when the folder already exists, and is needed on the first run
                // before anything is appended.
                System.IO.Directory.CreateDirectory(dir);
                string ruta = System.IO.Path.Combine(dir, "configurador.log");
                // Each call appends one timestamped line, and the file is never trimmed here.
                System.IO.File.AppendAllText(ruta,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  seg: " + texto + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Comprueba si hay que pedir el RUT y la clave antes de dejar entrar al
        /// configurador. La decisión la toma la API, no este código. Si la llamada falla
        /// se piden el RUT y la clave, que también verifica la API: sin ella no se entra.
        /// </summary>
        public static bool Pedir()
        {
            // The JSON is built by hand: the apikey goes through EscaparJson, while the terminal
            // number is inserted bare, as an int.
            string cuerpo = "{\"apikey\":\"" + ApiCliente.EscaparJson(ApiCliente.Apikey()) +
                            "\",\"accion\":\"seguridad\",\"codterminal\":" + ApiCliente.TerminalDeConfig() + "}";
            Respuesta r = ApiCliente.Post("/app/api/endpoints/pos/terminal.php", cuerpo);
            if (!r.Ok)
            {
                LogSeg("sin respuesta de la API: [" + r.Motivo + "]");
                return Dialogo();   // sin respuesta no se entra sin identificarse
            }
            // The flag is matched as this exact text, with no space after the colon. A missing key
            // or any other spelling counts as not required, and the user enters without
            // identifying.
            bool piden = r.Json.IndexOf("\"pideSeguridad\":true") >= 0;
            LogSeg("pideSeguridad=" + piden + "  json=" + r.Json);
            if (!piden) return true;

            // Un funcionario registrado pasa solo apoyando el dedo, sin escribir nada.
            // Si el dedo no reconoce cae al RUT y la clave, que sigue siendo la entrada
            // de siempre.
            bool huella = r.Json.IndexOf("\"huella\":true") >= 0;
            // Huella.Disponible is called here for the log and again in the condition below.
            LogSeg("huella=" + huella + "  lector=" + Evvodex.Comun.Huella.Disponible());
            // The fingerprint path is taken only when the API flags it and a reader is available;
            // otherwise the user goes straight to the dialog.
            if (huella && Evvodex.Comun.Huella.Disponible())
            {
                // Templates are downloaded only on the fingerprint path, so a plain sign-in makes
                // one request fewer.
                string m = BajarHuellas();
                LogSeg("huellas bajadas: " + (m == null ? "null" : m.Length + " chars"));
                // Null means the download failed or the body had no array, and the user falls to
                // the dialog.
                if (m != null)
                {
                    // The matched person's id, name and DNI are received but not used afterwards;
                    // only the success result counts here.
                    int idF = 0; string nombreF = "", dniF = "";
                    if (Evvodex.Comun.Huella.Pedir("Configurador", m, out idF, out nombreF, out dniF))
                        return true;
                }
            }
            // Reached when the fingerprint is not offered, there is no reader, there are no
            // templates, or the finger is not recognised.
            return Dialogo();
        }

        /// <summary>
        /// Pide a la API las plantillas de los funcionarios que pueden entrar al
        /// configurador.
        /// </summary>
        static string BajarHuellas()
        {
            // Any exception becomes null, so Pedir falls back to the dialog instead of failing.
            try
            {
                // Unlike Pedir's request, this one sends no codterminal.
                string cuerpo = "{\"apikey\":\"" + ApiCliente.EscaparJson(ApiCliente.Apikey()) + "\",\"accion\":\"huellas\"}";
                Respuesta r = ApiCliente.Post("/app/api/endpoints/pos/terminal.php", cuerpo);
                if (!r.Ok) return null;
                // Finds the "huellas" key, then the first '[' after it, and returns everything
                // from that bracket to the end of the body. For {"ok":true,"huellas":[{...}]} it
                // returns [{...}]}, so the enclosing closing brace is included.
                int pos = r.Json.IndexOf("\"huellas\"");
                if (pos < 0) return null;
                pos = r.Json.IndexOf('[', pos);
                return pos < 0 ? null : r.Json.Substring(pos);
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the modal sign-in form in code. It returns true only when the API accepts a login
        /// through Entrar; Cancelar, Escape or closing the window return false.
        /// </summary>
        static bool Dialogo()
        {
            System.Windows.Forms.Form f = new System.Windows.Forms.Form();
            f.Text = "EVVODEX - Seguridad";
            f.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            f.ClientSize = new System.Drawing.Size(380, 292);
            f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.BackColor = System.Drawing.Color.FromArgb(244, 247, 252);
            f.Font = new System.Drawing.Font("Segoe UI", 9f);
            // Kept on top because it runs before any main window exists and could otherwise open
            // behind other applications.
            f.TopMost = true;
            System.Windows.Forms.Panel cab = new System.Windows.Forms.Panel();
            cab.Dock = System.Windows.Forms.DockStyle.Top; cab.Height = 56;
            cab.BackColor = System.Drawing.Color.FromArgb(30, 77, 140);
            f.Controls.Add(cab);
            System.Windows.Forms.Label ct = new System.Windows.Forms.Label();
            ct.Text = "Identificacion"; ct.ForeColor = System.Drawing.Color.White;
            ct.Font = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold);
            ct.AutoSize = true; ct.Location = new System.Drawing.Point(16, 8);
            cab.Controls.Add(ct);
            System.Windows.Forms.Label cs = new System.Windows.Forms.Label();
            cs.Text = "Para configurar esta caja"; cs.ForeColor = System.Drawing.Color.FromArgb(200, 220, 245);
            cs.AutoSize = true; cs.Location = new System.Drawing.Point(18, 32);
            cab.Controls.Add(cs);

            System.Windows.Forms.Label l1 = new System.Windows.Forms.Label();
            l1.Text = "RUT o email"; l1.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            l1.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            l1.AutoSize = true; l1.Location = new System.Drawing.Point(20, 74);
            f.Controls.Add(l1);
            System.Windows.Forms.Label sub = new System.Windows.Forms.Label();
            sub.Text = "El RUT como lo usa en el punto de venta";
            sub.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            sub.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            sub.AutoSize = true; sub.Location = new System.Drawing.Point(20, 92);
            f.Controls.Add(sub);
            System.Windows.Forms.TextBox tu = new System.Windows.Forms.TextBox();
            tu.Location = new System.Drawing.Point(20, 112); tu.Width = 330;
            tu.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            f.Controls.Add(tu);
            System.Windows.Forms.Label l2 = new System.Windows.Forms.Label();
            l2.Text = "Clave"; l2.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            l2.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            l2.AutoSize = true; l2.Location = new System.Drawing.Point(20, 144);
            f.Controls.Add(l2);
            System.Windows.Forms.TextBox tc = new System.Windows.Forms.TextBox();
            tc.Location = new System.Drawing.Point(20, 164); tc.Width = 330;
            tc.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            tc.UseSystemPasswordChar = true;
            f.Controls.Add(tc);
            System.Windows.Forms.Label err = new System.Windows.Forms.Label();
            err.Text = ""; err.ForeColor = System.Drawing.Color.FromArgb(220, 38, 38);
            err.AutoSize = false; err.Width = 330; err.Height = 30;
            err.Location = new System.Drawing.Point(20, 192);
            f.Controls.Add(err);

            // Captured by the Entrar handler, which is the only place that sets it to true.
            bool ok = false;
            System.Windows.Forms.Button aceptar = new System.Windows.Forms.Button();
            aceptar.Text = "Entrar"; aceptar.Size = new System.Drawing.Size(120, 34);
            aceptar.Location = new System.Drawing.Point(20, 246);
            aceptar.BackColor = System.Drawing.Color.FromArgb(37, 99, 235); aceptar.ForeColor = System.Drawing.Color.White;
            aceptar.FlatStyle = System.Windows.Forms.FlatStyle.Flat; aceptar.FlatAppearance.BorderSize = 0;
            aceptar.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
            aceptar.Cursor = System.Windows.Forms.Cursors.Hand;
            aceptar.Click += delegate
            {
                // The user name is trimmed but the password is not, so spaces in a password are
                // kept.
                string user = tu.Text.Trim();
                string clave = tc.Text;
                // Both fields are required and checked before any request is made, so an empty
                // submit never reaches the API.
                if (user == "" || clave == "") { err.ForeColor = System.Drawing.Color.FromArgb(220, 38, 38); err.Text = "Escriba el RUT (o email) y la clave."; return; }
                // The button is disabled for the request and enabled again whatever the result.
                aceptar.Enabled = false; err.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128); err.Text = "Verificando...";
                // Every value passes through EscaparJson, so quotes or backslashes in the RUT or
                // password cannot break the body.
                string cuerpo = "{\"apikey\":\"" + ApiCliente.EscaparJson(ApiCliente.Apikey()) + "\",\"accion\":\"login\",\"usuario\":\"" + ApiCliente.EscaparJson(user) + "\",\"clave\":\"" + ApiCliente.EscaparJson(clave) + "\"}";
                Respuesta r = ApiCliente.Post("/app/api/endpoints/pos/terminal.php", cuerpo);
                aceptar.Enabled = true;
                // Success closes the form, which ends ShowDialog below.
                if (r.Ok) { ok = true; f.Close(); }
                else
                {
                    err.ForeColor = System.Drawing.Color.FromArgb(220, 38, 38);
                    // Shows the API's Motivo when it sends one, else a generic message. The
                    // password is then cleared and focused for another try, and the dialog allows
                    // any number of attempts.
                    err.Text = r.Motivo == "" ? "El RUT o la clave no son correctos." : r.Motivo;
                    tc.Text = ""; tc.Focus();
                }
            };
            f.Controls.Add(aceptar);
            System.Windows.Forms.Button salir = new System.Windows.Forms.Button();
            salir.Text = "Cancelar"; salir.Size = new System.Drawing.Size(110, 34);
            salir.Location = new System.Drawing.Point(150, 246);
            salir.BackColor = System.Drawing.Color.White; salir.ForeColor = System.Drawing.Color.FromArgb(31, 41, 55);
            salir.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            salir.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(203, 213, 225);
            salir.Cursor = System.Windows.Forms.Cursors.Hand;
            // Closes without touching ok, so Dialogo returns false.
            salir.Click += delegate { f.Close(); };
            f.Controls.Add(salir);
            // Enter triggers Entrar and Escape triggers Cancelar.
            f.AcceptButton = aceptar; f.CancelButton = salir;
            // Focus is set once the form is shown, because focusing before the form is visible has
            // no effect.
            f.Shown += delegate { tu.Focus(); };
            // Blocks until one of the handlers calls f.Close.
            f.ShowDialog();
            // Disposed only after the dialog has closed; ok was already set by the handler, so the
            // result survives disposal.
            f.Dispose();
            return ok;
        }
    }
}
