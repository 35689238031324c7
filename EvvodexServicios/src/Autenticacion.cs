/*
 * Signs in to the central server and copies the chosen company's database connection into the
 * local machine settings. Entrar posts email, password and machine name as hand-built JSON. It
 * reads the reply with small string scanners (Texto, Numero) into a SesionVps that includes the
 * company list. ElegirEmpresa then copies that company's database values from its per-company
 * registry key into the shared connection key, and any central apikey into a key of its own.
 * BaseEsclava is a plain record whose counts start at -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Evvodex.Servicios
{
    /*
     * El servidor central responde con JSON.
     * Un id y una lista de empresas con la base que cada una usa.
     */
    internal class SesionVps
    {
        /// <summary>
        /// Ok turns true only after the reply contains "ok":true; otherwise Error holds the reason.
        /// All strings start as "" rather than null, so callers can compare them without null
        /// checks.
        /// </summary>
        public bool   Ok;
        public int    Rut;
        public string Error      = "";
        public string Token      = "";
        public string Nombre     = "";
        public string Email      = "";
        public List<EmpresaDelVps> Empresas = new List<EmpresaDelVps>();
    }

    internal class EmpresaDelVps
    {
        public int    Id;
        public string Nombre  = "";
        public string Rsocial = "";
        /// <summary>
        /// Shows the legal name when present, otherwise the name, followed by the id. For example,
        /// Rsocial "" with Nombre "Norte" and Id 7 gives "Norte   (7)".
        /// </summary>
        public override string ToString() { return (Rsocial != "" ? Rsocial : Nombre) + "   (" + Id + ")"; }
    }

    internal static class Autenticacion
    {
        public const string URL_LOGIN = "https://central.example/caja/api/login.php";
        public const string URL_PASE  = "https://central.example/caja/api/pase.php";

        /// <summary>
        /// Entrar con correo y clave. Devuelve la sesion con la lista de empresas.
        /// </summary>
        public static SesionVps Entrar(string email, string clave)
        {
            SesionVps s = new SesionVps();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(clave))
            {
                s.Error = "Falta el correo o la clave";
                return s;
            }

            string error = "";
            // Every value passes through Escapar, so a quote or backslash in the password cannot
            // break the hand-built JSON body.
            string cuerpo = "{\"email\":\"" + Escapar(email) + "\",\"clave\":\"" + Escapar(clave) + "\",\"equipo\":\"" + Escapar(Equipo()) + "\"}";
            string bruto = Postear(URL_LOGIN, cuerpo, out error);
            // Postear returns "" only on a transport failure. An HTTP error that carries a body
            // still comes back in bruto, so the server's own error text reaches the checks below.
            if (bruto == "")
            {
                s.Error = error != "" ? error : "No se pudo hablar con el servidor";
                return s;
            }

            // Success is a literal substring test for "ok":true with no whitespace, so the reply
            // must use that compact form to be accepted. On failure, the server's "error" field is
            // used when present.
            if (bruto.IndexOf("\"ok\":true") < 0)
            {
                string falla = Texto(bruto, "error");
                s.Error = falla != "" ? falla : "El correo o la clave no sirven";
                return s;
            }

            s.Ok     = true;
            s.Token  = Texto(bruto, "token");
            s.Nombre = Texto(bruto, "nombre");
            s.Email  = Texto(bruto, "email");
            s.Rut    = Numero(bruto, "rut");

            /* La lista de empresas viene como un arreglo JSON: se recorre a mano. */
            int posEmpresas = bruto.IndexOf("\"empresas\"");
            if (posEmpresas >= 0)
            {
                // The array is taken from the first '[' after "empresas" to the last ']' anywhere
                // in the reply.
                int abre = bruto.IndexOf('[', posEmpresas);
                int cierra = bruto.LastIndexOf(']');
                if (abre >= 0 && cierra > abre)
                {
                    string lista = bruto.Substring(abre + 1, cierra - abre - 1);
                    int pos = 0;
                    while (pos < lista.Length)
                    {
                        // Each company is the text from a '{' to the next '}', and Numero and
                        // Texto read its fields. For `{"id":3,"nombre":"A"},{"id":0}` only the
                        // first is added, because an id that is missing, not numeric or not
                        // positive drops the entry.
                        int ini = lista.IndexOf('{', pos);
                        if (ini < 0) break;
                        int fin = lista.IndexOf('}', ini);
                        if (fin < 0) break;
                        string item = lista.Substring(ini, fin - ini + 1);
                        EmpresaDelVps emp = new EmpresaDelVps();
                        emp.Id     = Numero(item, "id");
                        emp.Nombre = Texto(item, "nombre");
                        emp.Rsocial = Texto(item, "rsocial");
                        if (emp.Id > 0) s.Empresas.Add(emp);
                        pos = fin + 1;
                    }
                }
            }

            return s;
        }

        /// <summary>
        /// Ya con la empresa elegida, se toma la conexion de ESA empresa y se guarda
        /// en HKLM\SOFTWARE\EVVODEX\Conexion.
        /// Queda la conexion del negocio, no la de una empresa cualquiera.
        /// </summary>
        public static string ElegirEmpresa(EmpresaDelVps e)
        {
            // A null company or a non-positive id is rejected before any registry access, using
            // the same "" success convention as the other returns.
            if (e == null || e.Id <= 0) return "Empresa invalida";

            try
            {
                string host = "", puerto = "", baseD = "", usuario = "", clave = "", apikey = "";

                /* Los datos de la empresa viven en el registro bajo su Id. */
                RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Empresa\" + e.Id);
                using (k)
                {
                    if (k == null) return "La empresa " + e.Id + " no tiene conexion configurada en este equipo";
                    host   = T(k, "DbHost");
                    puerto = T(k, "DbPuerto");
                    baseD  = T(k, "DbBase");
                    usuario = T(k, "DbUsuario");
                    clave  = T(k, "DbClave");
                    apikey = T(k, "CentralApikey");
                }

                // The database name is the only value required. Host, user and password may be
                // empty and are written exactly as read.
                if (baseD == "") return "La empresa " + e.Id + " no tiene base configurada";

                /* Se escribe en la hive de la conexion del negocio, no en la de la empresa */
                RegistryKey conexion = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EVVODEX\Conexion");
                using (conexion)
                {
                    if (conexion == null) return "No se pudo escribir el registro";
                    conexion.SetValue("Servidor", host,   RegistryValueKind.String);
                    // An empty port is stored as "3306", so the connection key always holds a port
                    // value.
                    conexion.SetValue("Puerto",   puerto == "" ? "3306" : puerto, RegistryValueKind.String);
                    conexion.SetValue("Base",     baseD,  RegistryValueKind.String);
                    conexion.SetValue("Usuario",  usuario,RegistryValueKind.String);
                    conexion.SetValue("Clave",    clave,  RegistryValueKind.String);
                }

                // The apikey is written only when present, so an existing value is never replaced
                // with an empty one. Any failure here is swallowed and the method still returns
                // "".
                if (apikey != "")
                {
                    /* La apikey central va en su propio valor, no se pierde */
                    try
                    {
                        RegistryKey k2 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EVVODEX\Central");
                        using (k2)
                        {
                            if (k2 != null) k2.SetValue("Apikey", apikey, RegistryValueKind.String);
                        }
                    }
                    catch { }
                }

                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string Equipo()
        {
            // "?" when the machine name cannot be read, so the login body always has a value to
            // send.
            try { return Environment.MachineName; } catch { return "?"; }
        }

        /* POST de JSON al servidor central. Devuelve el cuerpo, o "" con el motivo en error. */
        static string Postear(string url, string cuerpo, out string error)
        {
            error = "";
            try
            {
                // This sets TLS 1.2 on ServicePointManager for the whole process, so later
                // requests from any code in this process use it too.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method           = "POST";
                req.ContentType      = "application/json; charset=utf-8";
                // 20 seconds to get a response, and 20 seconds for each read or write on the
                // streams.
                req.Timeout          = 20000;
                req.ReadWriteTimeout = 20000;
                req.KeepAlive        = false;
                req.UserAgent        = "EVVODEX-Servicios/1.0";

                byte[] datos = Encoding.UTF8.GetBytes(cuerpo);
                req.ContentLength = datos.Length;
                using (Stream salida = req.GetRequestStream())
                {
                    salida.Write(datos, 0, datos.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return lector.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                /* Aunque el servidor responda con error, su cuerpo trae el motivo */
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    try
                    {
                        using (resp)
                        using (StreamReader lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            return lector.ReadToEnd();
                        }
                    }
                    catch { }
                }

                error = "No se pudo conectar: " + ex.Message;
                return "";
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return "";
            }
        }

        /* Lee el valor de una clave del JSON, sea texto o no. "" si no esta. */
        public static string Texto(string json, string clave)
        {
            // Finds the first occurrence of the quoted key anywhere in the text, whatever its
            // nesting, then the next colon, skipping spaces and tabs. Quoted values are unescaped;
            // unquoted values run to the next comma, brace or bracket and are trimmed, so `"rut":
            // 123}` gives "123".
            if (json == null) return "";

            string buscar = "\"" + clave + "\"";
            int pos = json.IndexOf(buscar);
            if (pos < 0) return "";

            pos = json.IndexOf(':', pos + buscar.Length);
            if (pos < 0) return "";

            pos++;
            while (pos < json.Length && (json[pos] == ' ' || json[pos] == '\t')) pos++;
            if (pos >= json.Length) return "";

            if (json[pos] == '"')
            {
                StringBuilder sb = new StringBuilder();
                pos++;
                while (pos < json.Length && json[pos] != '"')
                {
                    if (json[pos] == '\\' && pos + 1 < json.Length)
                    {
                        pos++;
                        char c = json[pos];
                        if (c == 'n') sb.Append('\n');
                        else if (c == 'r') sb.Append('\r');
                        else if (c == 't') sb.Append('\t');
                        else if (c == 'u' && pos + 4 < json.Length)
                        {
                            try
                            {
                                // If the four characters after u are not hex, the catch appends
                                // nothing and pos stays on the u, which the increment below then
                                // steps past.
                                sb.Append((char)Convert.ToInt32(json.Substring(pos + 1, 4), 16));
                                pos += 4;
                            }
                            catch { }
                        }
                        else sb.Append(c);
                    }
                    else sb.Append(json[pos]);
                    pos++;
                }
                return sb.ToString();
            }

            int fin = pos;
            while (fin < json.Length && json[fin] != ',' && json[fin] != '}' && json[fin] != ']') fin++;
            return json.Substring(pos, fin - pos).Trim();
        }

        public static int Numero(string json, string clave)
        {
            string t = Texto(json, clave);
            int n;
            // A missing or non-integer value gives 0, so 0 also means "absent"; Entrar relies on
            // this to drop companies without an id.
            return int.TryParse(t, out n) ? n : 0;
        }

        static string Escapar(string t)
        {
            if (t == null) return "";

            StringBuilder sb = new StringBuilder();
            foreach (char c in t)
            {
                // Escapes only quote, backslash, newline, carriage return and tab, and passes
                // every other character through unchanged.
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /* Lectura del registro */
        static string T(RegistryKey k, string n)
        {
            object v = k.GetValue(n);
            // A missing value becomes ""; any other value is converted to text and trimmed.
            return v == null ? "" : v.ToString().Trim();
        }
    }

    internal class BaseEsclava
    {
        public int    Codigo;
        public bool   Esclava;
        public string Nombre     = "";
        public string Base       = "";
        public string Host       = "";
        public string Puerto     = "";
        public string Usuario    = "";
        public string Clave      = "";
        public string Apikey     = "";
        public string Terminal   = "";
        public string NombreReal = "";
        public string Rut        = "";
        public string Giro       = "";
        /// <summary>
        /// The four counts start at -1 and Leida starts false, so a freshly created record can be
        /// told apart from one whose counts have been filled in.
        /// </summary>
        public int    Productos  = -1;
        public int    Entidades  = -1;
        public int    Precios    = -1;
        public int    Imagenes   = -1;
        public bool   Leida      = false;

        public string ParaMostrar
        {
            // Falls back to Nombre when NombreReal is empty, and ToString appends the database
            // name to this result.
            get { return NombreReal != "" ? NombreReal : Nombre; }
        }

        public override string ToString() { return ParaMostrar + "   ·   " + Base; }
    }
}
