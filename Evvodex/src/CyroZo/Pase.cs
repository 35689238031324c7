/*
 * Keeps a one-time login pass per email on disk, encrypted for the current Windows account, and
 * trades it with the server for a session. AlmacenPase stores each email's pass in its own file
 * under the roaming application data folder, named by a hash of the normalized email. ClientePase
 * asks the server for a pass using a live token, redeems a pass for a token, name, Rut and company
 * list, and revokes tokens. Every server call goes through Postear, which returns the raw reply
 * text and leaves parsing to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Evvodex.CyroZo
{
    // El pase: el recibo de que este usuario ya entro con la clave en este PC.
    // Guarda el email y el pase encriptados con DPAPI, ligados a este
    // computador y a la cuenta de Windows. Nunca en claro.
    internal static class AlmacenPase
    {
        /// <summary>
        /// Used as DPAPI extra entropy on both Protect and Unprotect. These bytes must stay
        /// identical, or every stored file stops decrypting and Leer deletes it.
        /// </summary>
        static readonly byte[] SAL = Encoding.UTF8.GetBytes("EVVODEX-CyroZo-2026");

        /// <summary>
        /// Folder creation failures are ignored. The path is returned anyway, and any later file
        /// operation fails inside its caller's catch.
        /// </summary>
        static string Carpeta()
        {
            string baseDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(baseDir, "EVVODEX", "pases");
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        // El archivo se llama por el email, sin archivo central.
        // El nombre del archivo es un hash, asi no se ve de quien es.
        static string Archivo(string email)
        {
            string norma = email == null ? "" : email.Trim().ToLowerInvariant();
            byte[] b = Encoding.UTF8.GetBytes(norma);
            string nombre;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(b);
                nombre = "";
                for (int i = 0; i < 16; i++) nombre += h[i].ToString("x2");
            }
            return Path.Combine(Carpeta(), nombre + ".bin");
        }

        public static bool Existe(string email)
        {
            try { return File.Exists(Archivo(email)); }
            catch { return false; }
        }

        /// <summary>
        /// Returns false for empty input or any I/O or encryption failure instead of throwing. The
        /// stored text is the normalized email, a newline, then the pass; Leer relies on that first
        /// newline to split them.
        /// </summary>
        public static bool Guardar(string email, string pase)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pase)) return false;
            try
            {
                string plano = email.Trim().ToLowerInvariant() + "\n" + pase;
                byte[] bytes = Encoding.UTF8.GetBytes(plano);
                byte[] enc = ProtectedData.Protect(bytes, SAL, DataProtectionScope.CurrentUser);
                string ruta = Archivo(email);
                // The encrypted bytes are written completely to a .tmp file first. The old file is
                // replaced only after that write has succeeded.
                string tmp = ruta + ".tmp";
                File.WriteAllBytes(tmp, enc);
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(tmp, ruta);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns an empty string for an empty email, a missing file, or content without a
        /// newline. Otherwise it returns the text after the first newline, trimmed. The email
        /// stored inside the file is not compared with the one asked for.
        /// </summary>
        public static string Leer(string email)
        {
            if (string.IsNullOrEmpty(email)) return "";
            try
            {
                string ruta = Archivo(email);
                if (!File.Exists(ruta)) return "";
                byte[] enc = File.ReadAllBytes(ruta);
                // With CurrentUser scope, a file copied to another Windows account fails to
                // decrypt here and falls into the catch.
                byte[] dec = ProtectedData.Unprotect(enc, SAL, DataProtectionScope.CurrentUser);
                string plano = Encoding.UTF8.GetString(dec);
                int corte = plano.IndexOf('\n');
                if (corte < 0) return "";
                return plano.Substring(corte + 1).Trim();
            }
            catch
            {
                // si no se pudo leer se borra y se obliga a reloguear
                try { File.Delete(Archivo(email)); } catch { }
                return "";
            }
        }

        public static void Borrar(string email)
        {
            try
            {
                string ruta = Archivo(email);
                if (File.Exists(ruta)) File.Delete(ruta);
            }
            catch { }
        }

        public static void BorrarTodos()
        {
            try
            {
                // Only .bin files are removed, so .tmp files left by an interrupted Guardar stay
                // in the folder.
                string[] archivos = Directory.GetFiles(Carpeta(), "*.bin");
                for (int i = 0; i < archivos.Length; i++)
                {
                    try { File.Delete(archivos[i]); } catch { }
                }
            }
            catch { }
        }
    }

    // Datos de un usuario ya canjeado por su pase de un uso.
    internal class SesionPase
    {
        /// <summary>
        /// Canjear sets Ok only when both a token and at least one company came back.
        /// </summary>
        public bool Ok;
        public string Error = "";
        public string Token = "";
        public string Nombre = "";
        public string Email = "";
        public int Rut = 0;
        public List<Empresa> Empresas = new List<Empresa>();
    }

    // Habla con api/pase.php.
    internal static class ClientePase
    {
        public const string URL_PASE = "https://servidor.example/caja/api/pase.php";

        /// <summary>
        /// Falls back to "?" if the machine name cannot be read. The value is sent as the equipo
        /// field when a pass is created.
        /// </summary>
        public static string Equipo()
        {
            try { return Environment.MachineName; } catch { return "?"; }
        }

        // Pide el pase de un uso con la sesion que ya allano el usuario.
        public static string Pedir(string token, out string error)
        {
            // Returns the "pase" field, or an empty string with error set. The error is "sin
            // sesion" for a missing token, Postear's message on a network failure, or the server's
            // own "error" text when the reply lacks "ok":true.
            error = "";
            if (string.IsNullOrEmpty(token)) { error = "sin sesion"; return ""; }
            string body = "{\"accion\":\"crear\",\"token\":\"" + ClienteLogin.Json(token) + "\""
                + ",\"equipo\":\"" + ClienteLogin.Json(Equipo()) + "\"}";
            string resp = Postear(body, out error);
            if (resp == "") return "";
            // The success test is a plain substring search. It only recognizes the exact text
            // "ok":true with no space after the colon.
            if (resp.IndexOf("\"ok\":true") < 0)
            {
                string msg = ClienteLogin.Texto(resp, "error");
                error = msg != "" ? msg : "no se pudo crear el pase";
                return "";
            }
            return ClienteLogin.Texto(resp, "pase");
        }

        // Cambia el pase de un uso por el email y el token de API.
        public static SesionPase Canjear(string pase)
        {
            // A reply without "ok":true leaves Token and Empresas empty and only sets Error.
            SesionPase r = new SesionPase();
            if (string.IsNullOrEmpty(pase)) { r.Error = "no hay pase"; return r; }
            string error;
            string body = "{\"accion\":\"canjear\",\"pase\":\"" + ClienteLogin.Json(pase) + "\"}";
            string resp = Postear(body, out error);
            if (resp == "") { r.Error = error != "" ? error : "no se pudo hablar con el servidor"; return r; }
            if (resp.IndexOf("\"ok\":true") < 0)
            {
                string msg = ClienteLogin.Texto(resp, "error");
                r.Error = msg != "" ? msg : "el pase no sirvio";
                return r;
            }
            r.Token = ClienteLogin.Texto(resp, "token");
            r.Nombre = ClienteLogin.Texto(resp, "nombre");
            r.Rut = ClienteLogin.Numero(resp, "rut");
            r.Email = ClienteLogin.Texto(resp, "email");

            // The company list runs from the first "[" after the "empresas" key to the last "]" in
            // the whole reply. Each object is cut from a "{" to the next "}", so only flat objects
            // are read whole. A company with neither nombre nor rsocial is dropped.
            int p = resp.IndexOf("\"empresas\"");
            if (p >= 0)
            {
                int abre = resp.IndexOf('[', p);
                int cierra = resp.LastIndexOf(']');
                if (abre >= 0 && cierra > abre)
                {
                    string lista = resp.Substring(abre + 1, cierra - abre - 1);
                    int i = 0;
                    while (i < lista.Length)
                    {
                        int ab = lista.IndexOf('{', i);
                        if (ab < 0) break;
                        int ce = lista.IndexOf('}', ab);
                        if (ce < 0) break;
                        string objeto = lista.Substring(ab, ce - ab + 1);
                        Empresa e = new Empresa();
                        e.Id = ClienteLogin.Numero(objeto, "id");
                        e.Nombre = ClienteLogin.Texto(objeto, "nombre");
                        e.Rsocial = ClienteLogin.Texto(objeto, "rsocial");
                        e.Rut = ClienteLogin.Texto(objeto, "rut");
                        if (e.Nombre != "" || e.Rsocial != "") r.Empresas.Add(e);
                        i = ce + 1;
                    }
                }
            }

            // For example, a reply with a token but an empty list gives Ok false and "la cuenta no
            // tiene empresas". A reply with companies but no token gives the generic message.
            r.Ok = r.Token != "" && r.Empresas.Count > 0;
            if (!r.Ok && r.Error == "") r.Error = r.Empresas.Count == 0
                ? "la cuenta no tiene empresas" : "no se pudo abrir la sesion";
            return r;
        }

        /// <summary>
        /// Returns true only if the reply contains "ok":true. A network failure yields an empty
        /// reply and false, and its error text is discarded.
        /// </summary>
        public static bool Revocar(string token)
        {
            string error;
            string body = "{\"accion\":\"revocar\",\"token\":\"" + ClienteLogin.Json(token) + "\"}";
            string resp = Postear(body, out error);
            return resp.IndexOf("\"ok\":true") >= 0;
        }

        /// <summary>
        /// When the server answers with an HTTP error status, the WebException still carries the
        /// response. Its body is returned as if it were a normal reply, with error left empty, so
        /// callers can read the server's "error" field. Only when no body can be read does it
        /// return an empty string with a fixed message; other exceptions return their own message.
        /// </summary>
        static string Postear(string cuerpo, out string error)
        {
            error = "";
            try
            {
                // This sets the protocol for every request in the process, not only this one.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL_PASE);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Both limits are 20,000 ms. Timeout covers getting the response, and
                // ReadWriteTimeout covers each read or write on the streams.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] cuerpo_bytes = Encoding.UTF8.GetBytes(cuerpo);
                req.ContentLength = cuerpo_bytes.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(cuerpo_bytes, 0, cuerpo_bytes.Length);
                }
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
                        {
                            return r.ReadToEnd();
                        }
                    }
                }
                catch { }
                error = "no se pudo hablar con el servidor";
                return "";
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return "";
            }
        }
    }
}
