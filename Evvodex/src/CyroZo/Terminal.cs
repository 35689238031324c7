/*
 * Links this computer to a point-of-sale terminal of a company, both in the Windows registry and
 * on the server. Per-company values live under one subkey per company id and are read from, and
 * written to, up to four registry roots. Writing the Terminal value also mirrors the code into the
 * NROCAJA branches, under the name held in the company's DbBase value. Listar and Asignar talk to
 * the terminals endpoint through their own Postear. They send the machine name and the persistent
 * serial that SerieDe creates the first time it is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Evvodex.CyroZo
{
    // Terminal logico de la caja. El usuario no ve codigos: elige el nombre
    // que su equipo tiene en el sistema y de ahi se saca su codigo. El
    // registro queda en el PC y en el servidor, asi el escritorio lo ve de
    // inmediato.
    internal class TerminalItem
    {
        /// <summary>
        /// Listar turns Activo off only on an exact "activo":false, and Pc is the machine name the
        /// server reports for the terminal. ToString returns Nombre, so a list control shows only
        /// the name.
        /// </summary>
        public int Id;
        public string Nombre = "";
        public int Sucursal;
        public string SucursalNombre = "";
        public bool Activo = true;
        public string Pc = "";
        public bool Web;

        public override string ToString() { return Nombre; }
    }

    internal static class Terminal
    {
        const string RAIZ = @"SOFTWARE\EVVODEX\Empresa";
        const string URL = "https://servidor.example/caja/api/terminales.php";

        // El equipo se identifica por su nombre de Windows. El mismo equipo
        // con varias cajas comparte el nombre y cambia solo el codigo.
        public static string NombrePC()
        {
            // Cut to at most 30 characters. If the machine name cannot be read, the fixed text
            // "PC" is used instead.
            try
            {
                string n = Environment.MachineName;
                if (n.Length > 30) n = n.Substring(0, 30);
                return n;
            }
            catch { return "PC"; }
        }

        /// <summary>
        /// The order sets read priority: current-user 64-bit view, current-user 32-bit, then
        /// machine-wide 64-bit and 32-bit. Writes go to all four roots, so a machine-wide write
        /// that fails for lack of rights can still land under the current user, which is read first.
        /// </summary>
        static IEnumerable<RegistryKey> Raices()
        {
            // Se lee primero la vista de 64 bits.
            return new List<RegistryKey>() {
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64),
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32),
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
            };
        }

        /// <summary>
        /// Returns the first non-blank value found in root order, trimmed. A company id of zero or
        /// less, a missing key or any error gives an empty string.
        /// </summary>
        public static string LeerTexto(int empresa, string nombre)
        {
            if (empresa <= 0) return "";
            foreach (RegistryKey raiz in Raices())
            {
                try
                {
                    using (RegistryKey k = raiz.OpenSubKey(RAIZ + @"\" + empresa))
                    {
                        if (k == null) continue;
                        object v = k.GetValue(nombre);
                        if (v == null) continue;
                        string valor = Convert.ToString(v).Trim();
                        if (valor != "") return valor;
                    }
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// The value name is the company's DbBase setting, and the data is the terminal code as
        /// text. It is written to both NROCAJA branches in every root, up to eight writes, and
        /// returns true if any succeeded. Without a DbBase nothing is written and the result is
        /// false.
        /// </summary>
        public static bool EscribirNroCaja(int empresa, int terminal)
        {
            if (empresa <= 0 || terminal <= 0) return false;
            string db = LeerTexto(empresa, "DbBase");
            if (db == "") return false;

            bool algo = false;
            string[] ramas = new string[] {
                @"Software\VB and VBA Program Settings\EVVODEX\NROCAJA",
                @"SOFTWARE\EVVODEX\NROCAJA"
            };
            foreach (string rama in ramas)
            {
                foreach (RegistryKey raiz in Raices())
                {
                    try
                    {
                        using (RegistryKey k = raiz.CreateSubKey(rama))
                        {
                            if (k == null) continue;
                            k.SetValue(db, terminal.ToString(), RegistryValueKind.String);
                            algo = true;
                        }
                    }
                    catch { }
                }
            }
            return algo;
        }

        /// <summary>
        /// Returns true if at least one root accepted the value. A null valor is stored as an empty
        /// string.
        /// </summary>
        public static bool EscribirTexto(int empresa, string nombre, string valor)
        {
            if (empresa <= 0) return false;
            bool algo = false;
            foreach (RegistryKey raiz in Raices())
            {
                try
                {
                    using (RegistryKey k = raiz.CreateSubKey(RAIZ + @"\" + empresa))
                    {
                        if (k == null) continue;
                        k.SetValue(nombre, valor ?? "", RegistryValueKind.String);
                        algo = true;
                    }
                }
                catch { }
            }
            // El numero logico va con su espejo del escritorio (NROCAJA),
            // asi nunca quedan dos codigos distintos en el mismo PC.
            if (nombre == "Terminal")
            {
                // Only a positive integer is mirrored: "12" writes 12 to NROCAJA, while "0" or "x"
                // leaves the mirror untouched. The mirror's result does not change the return
                // value.
                int t = 0;
                if (int.TryParse(valor ?? "", out t) && t > 0)
                {
                    EscribirNroCaja(empresa, t);
                }
            }
            return algo;
        }

        public static int LeerRegistro(int empresa)
        {
            // A missing or non-numeric value returns 0.
            string v = LeerTexto(empresa, "Terminal");
            int t = 0;
            if (!int.TryParse(v, out t)) return 0;
            return t;
        }

        public static string LeerNombre(int empresa) { return LeerTexto(empresa, "TerminalNombre"); }
        public static string LeerSucursal(int empresa) { return LeerTexto(empresa, "SucursalNombre"); }
        public static string LeerSerie(int empresa) { return LeerTexto(empresa, "SerieInstPos"); }

        // La serie es la identidad del equipo. La crea el PC y se queda
        // guardada: un equipo que no tiene serie todavia recibe una, y desde
        // ahi la conserva siempre.
        public static string SerieDe(int empresa)
        {
            // Reuses the stored serial when one exists, otherwise generates and saves a new one.
            // The new value is returned whether or not saving succeeded.
            if (empresa <= 0) return "";
            string actual = LeerSerie(empresa);
            if (actual != "") return actual;
            actual = GenerarSerie();
            GuardarSerie(empresa, actual);
            return actual;
        }

        public static string GenerarSerie()
        {
            // Serie del equipo: nombre + fecha + un Guid, pasado por SHA256.
            string basa = NombrePC() + "|" + DateTime.Now.Ticks + "|" + Guid.NewGuid().ToString();
            byte[] b = Encoding.UTF8.GetBytes(basa);
            string hex = "";
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = sha.ComputeHash(b);
                for (int i = 0; i < 12; i++) hex += h[i].ToString("x2");
            }
            return "web-" + hex;
        }

        public static bool GuardarSerie(int empresa, string serie)
        {
            return EscribirTexto(empresa, "SerieInstPos", serie);
        }

        public static bool GuardarRegistro(int empresa, int codigo, string nombre)
        {
            return GuardarRegistro(empresa, codigo, nombre, "", 0);
        }

        /// <summary>
        /// A company or code of zero or less writes nothing. The four values are written
        /// independently, and the result is true if any of them reached the registry. Writing
        /// Terminal also updates the NROCAJA mirror through EscribirTexto. The short overload
        /// stores an empty branch name and branch 0.
        /// </summary>
        public static bool GuardarRegistro(int empresa, int codigo, string nombre, string sucursalNombre, int sucursal)
        {
            if (empresa <= 0 || codigo <= 0) return false;
            bool a = EscribirTexto(empresa, "Terminal", codigo.ToString());
            bool b = EscribirTexto(empresa, "TerminalNombre", nombre);
            bool c = EscribirTexto(empresa, "Sucursal", sucursal.ToString());
            bool d = EscribirTexto(empresa, "SucursalNombre", sucursalNombre);
            // El primer codigo le presta su identidad al equipo entero.
            if (LeerSerie(empresa) == "") GuardarSerie(empresa, GenerarSerie());
            return a || b || c || d;
        }

        // Lee la lista de terminales del servidor. Manda el nombre de maquina,
        // asi se ve cuales son de este equipo.
        public static List<TerminalItem> Listar(string token, int empresa, out string error)
        {
            error = "";
            List<TerminalItem> r = new List<TerminalItem>();
            // The empresa id is inserted as a bare JSON number, while the token and machine name
            // go through ClienteLogin.Json inside quotes.
            string body = "{\"accion\":\"listar\",\"token\":\"" + ClienteLogin.Json(token) + "\""
                + ",\"empresa\":" + empresa
                + ",\"pcname\":\"" + ClienteLogin.Json(NombrePC()) + "\"}";
            string resp = Postear(body, out error);
            if (resp == "") return r;
            if (resp.IndexOf("\"ok\":true") < 0)
            {
                string msg = ClienteLogin.Texto(resp, "error");
                error = msg != "" ? msg : "no se pudo leer los terminales";
                return r;
            }

            int donde = resp.IndexOf("\"terminales\"");
            if (donde < 0) return r;
            // The list runs from the first "[" after "terminales" to the last "]" of the reply.
            // Each object is cut from a "{" to the next "}", so fields are read only from flat
            // objects.
            int abre = resp.IndexOf('[', donde);
            int cierra = resp.LastIndexOf(']');
            if (abre < 0 || cierra <= abre) return r;

            string lista = resp.Substring(abre + 1, cierra - abre - 1);
            int i = 0;
            while (i < lista.Length)
            {
                int ab = lista.IndexOf('{', i);
                if (ab < 0) break;
                int ce = lista.IndexOf('}', ab);
                if (ce < 0) break;
                string objeto = lista.Substring(ab, ce - ab + 1);
                TerminalItem t = new TerminalItem();
                t.Id = ClienteLogin.Numero(objeto, "id");
                t.Nombre = ClienteLogin.Texto(objeto, "nombre");
                t.Sucursal = ClienteLogin.Numero(objeto, "sucursal");
                t.SucursalNombre = ClienteLogin.Texto(objeto, "sucursalNombre");
                t.Pc = ClienteLogin.Texto(objeto, "pc");
                // Both flags are exact substring tests. activo is true unless "activo":false
                // appears, and web is false unless "web":true appears.
                t.Activo = objeto.IndexOf("\"activo\":false") < 0;
                t.Web = objeto.IndexOf("\"web\":true") >= 0;
                // Entries without a name are dropped, since ToString would show them blank.
                if (t.Nombre != "") r.Add(t);
                i = ce + 1;
            }
            return r;
        }

        public static bool Asignar(string token, int empresa, int codigo, out string error)
        {
            return Asignar(token, empresa, codigo, "", out error);
        }

        // Si no se le pasa serie, usa la que guarda el PC.
        public static bool Asignar(string token, int empresa, int codigo, string serie, out string error)
        {
            error = "";
            // An empty or null serie falls back to SerieDe. That call may create and store a new
            // serial before the request is sent.
            if (string.IsNullOrEmpty(serie)) serie = SerieDe(empresa);
            string body = "{\"accion\":\"asignar\",\"token\":\"" + ClienteLogin.Json(token) + "\""
                + ",\"empresa\":" + empresa
                + ",\"codigo\":" + codigo
                + ",\"serie\":\"" + ClienteLogin.Json(serie) + "\""
                + ",\"pcname\":\"" + ClienteLogin.Json(NombrePC()) + "\"}";
            string resp = Postear(body, out error);
            if (resp == "") return false;
            // Returns true only on "ok":true. Otherwise error carries the server's "error" text, a
            // default message, or Postear's network message.
            if (resp.IndexOf("\"ok\":true") >= 0) return true;
            string msg = ClienteLogin.Texto(resp, "error");
            error = msg != "" ? msg : "no se pudo asignar el terminal";
            return false;
        }

        /// <summary>
        /// An HTTP error body is returned as the reply with error left empty. Only a failure with
        /// no readable body yields an empty string with a fixed message.
        /// </summary>
        static string Postear(string cuerpo, out string error)
        {
            error = "";
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] b = Encoding.UTF8.GetBytes(cuerpo);
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(b, 0, b.Length); }
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (System.Net.WebException wex)
            {
                try
                {
                    if (wex.Response != null)
                    {
                        using (StreamReader r = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                        { return r.ReadToEnd(); }
                    }
                }
                catch { }
                error = "no se pudo hablar con el servidor";
                return "";
            }
            catch (Exception ex) { error = ex.Message; return ""; }
        }
    }
}
