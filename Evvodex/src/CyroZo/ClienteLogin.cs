/*
 * Handles the login API calls for the register: sign-in with email and password, fingerprint
 * lookup, fetching stored fingerprint templates and enrolling a new one. Each network call sets
 * TLS 1.2 on the process-wide ServicePointManager, sends a hand-built request with a fixed user
 * agent and timeouts, and reads the whole reply into one string. Success is decided by finding the
 * literal "ok":true in that text. Fields are pulled out with the Texto and Numero scanners below,
 * except in Templates, which uses JavaScriptSerializer. The network methods catch their exceptions
 * and return an empty result plus a message, looking first for an "error" field in HTTP error
 * bodies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvodex.CyroZo
{
    // Habla con caja/api
    internal static class ClienteLogin
    {
        // /posweb/e/{empresa} es por donde se cargan los datos de la empresa
        public const string URL_LOGIN = "https://servidor.example/caja/api/login.php";
        public const string URL_CONECTAR = "https://servidor.example/caja/api/conectar.php";
        public const string URL_HUELLA = "https://servidor.example/caja/api/huella.php";
        public const string URL_RECUPERAR = "https://servidor.example/caja/api/recuperar.php";
        public const string URL_POSWEB = "https://servidor.example/posweb/e/";
        public const string URL_BASE = "https://servidor.example";

        // Identifica por huella, devuelve el email de quien la registro
        public static string PorHuella(byte[] muestra, out string motivo)
        {
            // Starts empty so a successful return carries no message.
            motivo = "";
            // Rejected before any network call, so an empty sample never reaches the server.
            if (muestra == null || muestra.Length == 0)
            {
                motivo = "La huella vino vacía";
                return "";
            }
            try
            {
                // This assignment replaces the protocol set for the whole process, not just this
                // request; every method here repeats it, so it holds whichever one runs first.
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
                // Base64 output only uses letters, digits, +, / and =, so it goes into the JSON
                // string without escaping.
                string huella = Convert.ToBase64String(muestra);
                string body = "{\"accion\":\"porHuella\",\"huella\":\"" + huella + "\"}";
                System.Net.HttpWebRequest req =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL_HUELLA);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Timeout bounds GetRequestStream and GetResponse, and ReadWriteTimeout bounds the
                // stream reads and writes; both are in milliseconds (18 s).
                req.Timeout = 18000;
                req.ReadWriteTimeout = 18000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                // ContentLength is the UTF-8 byte count, not the character count, so it matches
                // what is written to the stream.
                req.ContentLength = bytes.Length;
                using (System.IO.Stream st = req.GetRequestStream())
                    st.Write(bytes, 0, bytes.Length);
                string resp = "";
                using (System.Net.HttpWebResponse r = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(
                    r.GetResponseStream(), System.Text.Encoding.UTF8))
                    resp = sr.ReadToEnd();
                // Success is a plain substring test, so the server must write "ok":true with no
                // space after the colon.
                if (resp.IndexOf("\"ok\":true") < 0)
                {
                    motivo = Texto(resp, "error");
                    if (motivo == "") motivo = "No se pudo revisar la huella";
                    return "";
                }
                // An ok reply whose email is missing or not a quoted string counts as an unknown
                // fingerprint.
                string email = Texto(resp, "email");
                if (email == "")
                {
                    motivo = "No reconozco esa huella";
                    return "";
                }
                return email;
            }
            catch (System.Net.WebException wex)
            {
                // A 4xx/5xx reply still carries the server body; its "error" text wins over the
                // generic message. Reading it has its own try, so a failure there falls through to
                // the generic text.
                try
                {
                    if (wex.Response != null)
                    using (System.IO.StreamReader er = new System.IO.StreamReader(
                        wex.Response.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        string t = Texto(er.ReadToEnd(), "error");
                        if (t != "") { motivo = t; return ""; }
                    }
                }
                catch { }
                motivo = "No se pudo hablar con el servidor";
                return "";
            }
            catch (Exception ex)
            {
                // Any other failure, such as a bad cast or an I/O error, returns the exception's
                // own message.
                motivo = ex.Message;
                return "";
            }
        }

        // Las huellas registradas, para reconocerlas en Entrar.
        public static List<HuellaGuardada> Templates(out string motivo)
        {
            motivo = "";
            // The list is returned on every path, possibly empty or partly filled, so callers must
            // check motivo to tell a failure from no data.
            List<HuellaGuardada> lista = new List<HuellaGuardada>();
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest req =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                        "https://servidor.example/caja/api/huella.php?accion=templates");
                req.Method = "GET";
                req.Timeout = 18000;
                req.ReadWriteTimeout = 18000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                string resp = "";
                using (System.Net.HttpWebResponse r = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(
                    r.GetResponseStream(), System.Text.Encoding.UTF8))
                    resp = sr.ReadToEnd();
                if (resp.IndexOf("\"ok\":true") < 0)
                {
                    motivo = "No se pudieron traer las huellas";
                    return lista;
                }
                // JavaScriptSerializer yields Dictionary<string, object> for objects and object[]
                // for arrays; the casts below rely on that shape and throw into the catch if the
                // root or "huellas" has another type.
                System.Web.Script.Serialization.JavaScriptSerializer js =
                    new System.Web.Script.Serialization.JavaScriptSerializer();
                Dictionary<string, object> raiz =
                    (Dictionary<string, object>)js.DeserializeObject(resp);
                object o;
                if (!raiz.TryGetValue("huellas", out o) || o == null)
                {
                    motivo = "No hay huellas registradas";
                    return lista;
                }
                foreach (object it in (object[])o)
                {
                    Dictionary<string, object> f = it as Dictionary<string, object>;
                    if (f == null) continue;
                    HuellaGuardada h = new HuellaGuardada();
                    h.Email = Texto(f, "email");
                    h.Rut = Texto(f, "rut");
                    string b = Texto(f, "huella");
                    // Entries missing a template or an email are skipped instead of failing the
                    // whole list.
                    if (b == "" || h.Email == "") continue;
                    // An invalid base64 template skips only that entry.
                    try { h.Template = Convert.FromBase64String(b); }
                    catch { continue; }
                    lista.Add(h);
                }
            }
            catch (Exception e)
            {
                // The message is kept alongside any entries added before the failure.
                motivo = e.Message;
            }
            return lista;
        }

        // Texto que venga como venga el valor, un numero se vuelve texto y un
        // valor vacio da cadena vacia. Sirve con el JavaScriptSerializer, que
        // no es Dictionary<string,string> sino Dictionary<string,object>.
        private static string Texto(Dictionary<string, object> d, string campo)
        {
            object v;
            if (!d.TryGetValue(campo, out v) || v == null) return "";
            // Non-string values are formatted, so a rut sent as the number 12345 comes back as
            // "12345".
            return Convert.ToString(v);
        }

        // La huella se guarda como template, el API ya se encarga de eso
        public static bool Enrolar(string token, byte[] muestra, out string aviso)
        {
            // Delegates with dedo 0, the value that means no finger was chosen.
            return Enrolar(token, muestra, 0, out aviso);
        }

        // dedo cabe del 1 al 10, 0 si el operador no eligio ninguno
        public static bool Enrolar(string token, byte[] muestra, int dedo, out string aviso)
        {
            aviso = "";
            // Both checks run before the request is built; a missing token or sample never reaches
            // the server.
            if (token == null || token == "")
            {
                aviso = "Sin sesion, no se puede enrolar";
                return false;
            }
            if (muestra == null || muestra.Length == 0)
            {
                aviso = "La huella llego vacia";
                return false;
            }
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
                string huella = Convert.ToBase64String(muestra);
                // dedo goes in as a bare JSON number (3 gives ,"dedo":3). The machine name passes
                // through Escapar, so a quote or backslash in it cannot end the string early.
                string body =
                    "{\"accion\":\"registrar\",\"token\":\"" + token + "\"" +
                    ",\"equipo\":\"" + Escapar(Environment.MachineName) + "\"" +
                    ",\"dedo\":" + dedo +
                    ",\"huella\":\"" + huella + "\"}";
                System.Net.HttpWebRequest req =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL_HUELLA);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Enrolling allows 25 s, longer than the 18 s used by the other calls.
                req.Timeout = 25000;
                req.ReadWriteTimeout = 25000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (System.IO.Stream st = req.GetRequestStream())
                    st.Write(bytes, 0, bytes.Length);
                string resp = "";
                using (System.Net.HttpWebResponse r = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(
                    r.GetResponseStream(), System.Text.Encoding.UTF8))
                    resp = sr.ReadToEnd();
                // RevisarEnrole decides both the normal reply and an error body, so both give the
                // same verdict and message.
                return RevisarEnrole(resp, out aviso);
            }
            catch (System.Net.WebException wex)
            {
                try
                {
                    // If the error body can be read, its verdict is returned as is, usually false
                    // with the server's own error text.
                    if (wex.Response != null)
                    using (System.IO.StreamReader er = new System.IO.StreamReader(
                        wex.Response.GetResponseStream(), System.Text.Encoding.UTF8))
                        return RevisarEnrole(er.ReadToEnd(), out aviso);
                }
                catch { }
                aviso = "No se pudo hablar con el servidor";
                return false;
            }
            catch (Exception ex)
            {
                aviso = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns a raw reply into the result: true only when "ok":true appears; otherwise aviso
        /// gets the server's "error" string or a default. A null reply is treated as empty and gets
        /// the default message.
        /// </summary>
        private static bool RevisarEnrole(string json, out string aviso)
        {
            aviso = "";
            if (json == null) json = "";
            if (json.IndexOf("\"ok\":true") >= 0) return true;
            string err = Texto(json, "error");
            aviso = err != "" ? err : "No se pudo enrolar la huella";
            return false;
        }

        /// <summary>
        /// Only backslashes and double quotes are escaped, backslashes first so those added before
        /// quotes are not doubled again.
        /// </summary>
        private static string Escapar(string t)
        {
            if (t == null) return "";
            return t.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Overload for callers that don't need the user's rut; it is still parsed and then
        /// discarded.
        /// </summary>
        public static string Entrar(string email, string clave, out string nombre,
            out string token, out List<Empresa> empresas)
        {
            int rutUsuario;
            return Entrar(email, clave, out nombre, out token, out empresas, out rutUsuario);
        }

        // Agrega el rut del usuario que entro.
        public static string Entrar(string email, string clave, out string nombre,
            out string token, out List<Empresa> empresas, out int rut)
        {
            // Every out value is reset first, so an error return leaves empty values rather than
            // stale ones, and empresas is never null.
            nombre = "";
            token = "";
            rut = 0;
            empresas = new List<Empresa>();
            try
            {
                // el hosting no acepta el protocolo viejo de Windows 7
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
                // Email and password go through Json() so quotes, backslashes and line breaks in
                // them keep the body valid.
                string body = "{\"email\":\"" + Json(email)
                    + "\",\"clave\":\"" + Json(clave) + "\"}";
                System.Net.HttpWebRequest req =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL_LOGIN);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 18000;
                req.ReadWriteTimeout = 18000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (System.IO.Stream st = req.GetRequestStream())
                    st.Write(bytes, 0, bytes.Length);
                string resp = "";
                using (System.Net.HttpWebResponse r = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(
                    r.GetResponseStream(), System.Text.Encoding.UTF8))
                    resp = sr.ReadToEnd();
                // Any reply without "ok":true is reported as wrong credentials, whatever the
                // server said.
                if (resp.IndexOf("\"ok\":true") < 0)
                    return "La cuenta no entro. Revisar el correo y la clave.";
                nombre = Texto(resp, "nombre");
                token = Texto(resp, "token");
                // The token is masked as *** before logging, and the logged text is cut to its
                // first 400 characters.
                string visible = token != "" ? resp.Replace(token, "***") : resp;
                Pestana.Log("login JSON: " + (visible.Length > 400 ? visible.Substring(0, 400) : visible));
                // Numero accepts the rut either as a bare number or as quoted digits.
                rut = Numero(resp, "rut");
                // las empresas vienen en el mismo JSON, objetos sueltos dentro
                // del arreglo "empresas", se miden a mano como siempre
                int q = resp.IndexOf("\"empresas\"");
                if (q >= 0)
                {
                    int ini = resp.IndexOf('[', q);
                    // The array is taken from the first '[' after the "empresas" key up to the
                    // last ']' anywhere in the reply.
                    int fin = resp.LastIndexOf(']');
                    if (ini >= 0 && fin > ini)
                    {
                        string lista = resp.Substring(ini + 1, fin - ini - 1);
                        int pos = 0;
                        // Each company object runs from a '{' to the next '}', so company objects
                        // must not contain nested braces. For example, {"id":5,"nombre":"A"} gives
                        // Id 5 and Nombre "A".
                        while (pos < lista.Length)
                        {
                            int a = lista.IndexOf('{', pos);
                            if (a < 0) break;
                            int b2 = lista.IndexOf('}', a);
                            if (b2 < 0) break;
                            string item = lista.Substring(a, b2 - a + 1);
                            Empresa em = new Empresa();
                            em.Id = Numero(item, "id");
                            em.Nombre = Texto(item, "nombre");
                            em.Rsocial = Texto(item, "rsocial");
                            em.Rut = Texto(item, "rut");
                            // Entries with neither a name nor a business name are dropped.
                            if (em.Nombre != "" || em.Rsocial != "")
                            {
                                empresas.Add(em);
                            }
                            // Scanning resumes after the closing brace, so each object is read
                            // once.
                            pos = b2 + 1;
                        }
                    }
                }
                // An empty string means success; any other return value is a message for the user.
                return "";
            }
            catch (System.Net.WebException wex)
            {
                try
                {
                    if (wex.Response != null)
                    using (System.IO.StreamReader er = new System.IO.StreamReader(
                        wex.Response.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        string body = er.ReadToEnd();
                        string err = Texto(body, "error");
                        if (err != "") return err;
                    }
                }
                catch { }
                // Used when there is no response body or its "error" field is missing or
                // unreadable.
                return "No se pudo conectar con el servidor.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Finds the first "clave" key anywhere in the text, at any depth, takes the quoted value
        /// after the next colon and ends it at the next double quote. Escape sequences come back
        /// undecoded. For example, {"nombre": "Ana"} gives Ana, and {"rut":123} gives "". Any
        /// exception, including a null json, returns "".
        /// </summary>
        internal static string Texto(string json, string clave)
        {
            try
            {
                int a = json.IndexOf("\"" + clave + "\"");
                if (a < 0) return "";
                int b = json.IndexOf(':', a);
                if (b < 0) return "";
                // Solo un valor entre comillas es texto: un numero, null o true/false da ""
                int ini = b + 1;
                while (ini < json.Length && char.IsWhiteSpace(json[ini])) ini++;
                if (ini >= json.Length || json[ini] != '"') return "";
                int fin = json.IndexOf('"', ini + 1);
                if (fin < 0) return "";
                return json.Substring(ini + 1, fin - ini - 1);
            }
            catch { return ""; }
        }

        // El API devuelve los totales del turno como "1234.50", se leen a mano
        internal static double Decimal(string json, string clave)
        {
            // Texto only returns quoted values, so a total sent as a bare number reads as 0. The
            // invariant culture makes "1234.50" parse as 1234.5 whatever the PC's decimal
            // separator; missing or unparsable values also give 0.
            string t = Texto(json, clave);
            if (t == "") return 0;
            double d;
            if (double.TryParse(t,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            return 0;
        }

        /// <summary>
        /// Reads the digits after the key's colon, skipping spaces or tabs and one opening quote,
        /// so "id":42 and "id":"42" both give 42. A minus sign, no digits or a value too large for
        /// int gives 0, because TryParse leaves n at 0 when it fails.
        /// </summary>
        internal static int Numero(string json, string clave)
        {
            try
            {
                int a = json.IndexOf("\"" + clave + "\"");
                if (a < 0) return 0;
                int b = json.IndexOf(':', a);
                if (b < 0) return 0;
                int ini = b + 1;
                while (ini < json.Length && (json[ini] == ' ' || json[ini] == '\t')) ini++;
                if (ini < json.Length && json[ini] == '"') ini++;
                int fin = ini;
                while (fin < json.Length && char.IsDigit(json[fin])) fin++;
                if (fin == ini) return 0;
                int n = 0;
                int.TryParse(json.Substring(ini, fin - ini), out n);
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Escapes text for a JSON string: backslashes first, then quotes. Carriage returns are
        /// dropped and line feeds become \n, so a CR LF line break becomes a single \n. Null gives
        /// "".
        /// </summary>
        internal static string Json(string s)
        {
            if (s == null) return "";
            return s
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "")
                .Replace("\n", "\\n");
        }
    }
}
