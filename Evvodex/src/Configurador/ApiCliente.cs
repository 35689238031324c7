/*
 * Locates the point-of-sale install folder and reads its key, database connection and terminal
 * number from config.json, pos.ini, evvodex.ini or the database itself. It then reads and saves
 * terminal data, options, tags, logo and licence. Traffic goes three ways: Post to the central
 * endpoints, PostAlServicio to the local service over plain HTTP, and mysql.exe or the Conexion
 * helper to the local database. JSON is built by string concatenation with EscaparJson and read
 * back with flat text scans (TextoDe, NumeroDe, ArrayDe, CerrarDe), so the reply layout matters.
 * Each save tries database and server independently and succeeds if either works, and paths, keys
 * and connections are re-read from disk on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace Evvodex.Configurador
{
    /// <summary>
    /// Cliente del EVVODEX Control Center Web.
    ///
    /// La key de instalación y la dirección del servidor salen de los archivos de la
    /// instalación en el Bin (config.json, pos.ini) o de la base del POS.
    /// </summary>
    internal static class ApiCliente
    {
        /// <summary>
        /// Connection fields of the POS database, filled by ConexionDeLaBase from the shared Caja
        /// type so callers of this class only see its own type; strings start as "" so Ok can be
        /// checked on a fresh instance.
        /// </summary>
        public class DatosBase
        {
            /// <summary>
            /// Usable once both a host and a database name are set; user, password and port are not
            /// checked, so an empty password still passes.
            /// </summary>
            public bool Ok { get { return Host != "" && Base != ""; } }
            public string Host = "";
            public string Base = "";
            public string Usuario = "";
            public string Clave = "";
            /// <summary>
            /// 3306 is the usual MySQL port and stays unless the source supplies another one.
            /// </summary>
            public int Puerto = 3306;
        }

        public static string Carpeta
        {
            // Recomputed on every read, with up to four File.Exists checks each time, so a config
            // file placed later is picked up without restarting.
            get
            {
                // Folder of the running executable: first candidate, and also the fallback when
                // neither location holds a config file.
                string aquí = AppDomain.CurrentDomain.BaseDirectory;

                // Si junto al exe no están config.json ni pos.ini, se prueba el Bin de la
                // instalación del POS.
                try
                {
                    // Either file is enough to accept the folder, so a folder holding only pos.ini
                    // wins over the install Bin even if that Bin has config.json.
                    if (File.Exists(Path.Combine(aquí, "config.json")) || File.Exists(Path.Combine(aquí, "pos.ini")))
                    {
                        return aquí;
                    }

                    // Second candidate: the POS install's Bin folder under the 32-bit Program
                    // Files directory.
                    string bin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SelrifenPOS", "Bin");
                    if (File.Exists(Path.Combine(bin, "config.json")) || File.Exists(Path.Combine(bin, "pos.ini")))
                    {
                        return bin;
                    }
                }
                catch { }

                // Reached when neither candidate holds a config or a path call threw; RutaConfig,
                // RutaIni, RutaPosIni and mysql.exe then all point next to the executable.
                return aquí;
            }
        }

        /// <summary>
        /// Every reader and writer of config.json goes through this path, so it follows whatever
        /// folder Carpeta chooses at the moment of the call.
        /// </summary>
        public static string RutaConfig { get { return Path.Combine(Carpeta, "config.json"); } }
        /// <summary>
        /// Lives in the same folder as pos.ini and is read with section [1] keys by BaseDeIni,
        /// EmpresaDeIni and ApikeyDeLaBase.
        /// </summary>
        public static string RutaIni { get { return Path.Combine(Carpeta, "evvodex.ini"); } }

        // La key de instalación: del config.json, si no del pos.ini bajo [CENTRAL]\APIKEY,
        // y como último recurso de la base del POS.

        public static string Apikey()
        {
            // Each source is tried only when the previous one gave an empty string, so an empty
            // apikey in config.json falls through to pos.ini instead of being returned.
            string k;

            k = CampoDeConfig("apikey", true);
            if (k != "") return k;

            // Section and key match case-insensitively, as ValorDeIni compares upper-cased names.
            k = ValorDeIni(RutaPosIni, "CENTRAL", "APIKEY");
            if (k != "") return k;

            // The last step starts mysql.exe, so a call with no key in either file can block for
            // up to the 15-second process wait.
            return ApikeyDeLaBase();
        }

        /// <summary>
        /// La key de instalación que el propio POS tiene guardada en sys_predet, leída por
        /// mysql.exe con la conexión asociada o la del pos.ini / evvodex.ini.
        /// </summary>
        public static string ApikeyDeLaBase()
        {
            try
            {
                // mysql.exe must sit in the folder chosen by Carpeta; without it no query is
                // attempted and the key is simply empty.
                string mysql = Path.Combine(Carpeta, "mysql.exe");
                if (!File.Exists(mysql)) return "";

                // Connection parts start empty; the host/database check further down turns a
                // fruitless search into an empty result.
                string host = "", bd = "", usuario = "", clave = "";
                int puerto = 3306;

                // 1) La conexión ya asociada (config.json).
                Conexion c = Conexion.Leer();
                // This source is used only if it is Ok and names a database; a zero or negative
                // port falls back to 3306.
                if (c != null && c.Ok && !string.IsNullOrEmpty(c.Base))
                {
                    host = c.Servidor; bd = c.Base; usuario = c.Usuario; clave = c.Clave;
                    puerto = c.Puerto > 0 ? c.Puerto : 3306;
                }
                else
                {
                    // 2) pos.ini de la instalación, 3) evvodex.ini que el configurador carga a mano.
                    foreach (string ruta in new string[] { RutaPosIni, RutaIni })
                    {
                        // pos.ini is tried before evvodex.ini; the loop stops at the first file
                        // giving both a host and a database, and a file with only one of them is
                        // skipped entirely.
                        if (!File.Exists(ruta)) continue;

                        // Each key is looked up in [CONEXION] first and then in section [1], so
                        // one file may use either layout.
                        string h = ValorDeIni(ruta, "CONEXION", "SERVER");
                        if (h == "") h = ValorDeIni(ruta, "1", "SERVER");

                        string db = ValorDeIni(ruta, "CONEXION", "DATABASE");
                        if (db == "") db = ValorDeIni(ruta, "1", "DATABASE");

                        if (h != "" && db != "")
                        {
                            host = h;
                            bd = db;
                            usuario = ValorDeIni(ruta, "CONEXION", "USER");
                            if (usuario == "") usuario = ValorDeIni(ruta, "1", "USER");

                            clave = ValorDeIni(ruta, "CONEXION", "PASSWORD");
                            if (clave == "") clave = ValorDeIni(ruta, "1", "PASSWORD");

                            // The port is read only from [CONEXION]; a missing or non-numeric
                            // value leaves p at 0 and keeps 3306.
                            int p; int.TryParse(ValorDeIni(ruta, "CONEXION", "PUERTO"), out p);
                            if (p > 0) puerto = p;
                            break;
                        }
                    }
                }

                // Without both host and database there is nothing to connect to, so mysql.exe is
                // never started.
                if (host == "" || bd == "") return "";

                ProcessStartInfo psi = new ProcessStartInfo();
                // Several key names are accepted; the CASE ranks them, so with rows for both
                // 'apikey' and 'api_key' the 'apikey' row (rank 1) beats 'api_key' (rank 4), and
                // limit 1 keeps only that row.
                string sql = "select valor from sys_predet where lower(llave) in ('apikey','apikey_instalacion','apikey_pos','api_key') "
                           + "order by case lower(llave) "
                           + "  when 'apikey' then 1 "
                           + "  when 'apikey_instalacion' then 2 "
                           + "  when 'apikey_pos' then 3 else 4 end limit 1";

                psi.FileName = mysql;
                // Every value goes through Argumento so spaces and quotes survive the command
                // line; -N -B make mysql print bare tab-separated rows without a header, so the
                // output is just the stored value.
                psi.Arguments = "-h " + Argumento(host) + " -P " + puerto + " -u " + Argumento(usuario) + " -p" + Argumento(clave)
                              + " -N -B " + Argumento(bd) + " -e " + Argumento(sql);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
                {
                    // Standard output is read to the end before WaitForExit, so the 15-second wait
                    // only bounds how long the process may linger after closing its output.
                    string salida = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);

                    string v = salida.Trim();

                    // Se toma el primer renglón con largo de key.
                    foreach (string renglon in v.Split('\n'))
                    {
                        string candidato = renglon.Trim();
                        // Lines shorter than 20 characters are skipped, so a blank line or a short
                        // placeholder value is ignored; output holding only '1234' yields "",
                        // while a 32-character value is returned trimmed.
                        if (candidato.Length < 20) continue;
                        return candidato;
                    }
                }
                return "";
            }
            catch
            {
                // Any failure, including an error starting the process, ends as an empty key
                // rather than an exception.
                return "";
            }
        }

        public static string ValorDeIni(string ruta, string seccion, string clave)
        {
            // Minimal ini reader. Blank lines and lines starting with ; or # are skipped, section
            // and key names compare case-insensitively, and the first matching key wins. With
            // '[Conexion]' followed by ' Server = db01', ValorDeIni(ruta, "CONEXION", "SERVER")
            // returns "db01". A missing file, missing key or read error all give "".
            try
            {
                if (!File.Exists(ruta)) return "";

                string[] lineas = File.ReadAllLines(ruta);
                bool dentro = false;

                foreach (string linea in lineas)
                {
                    string li = linea.Trim();
                    if (li == "" || li.StartsWith(";") || li.StartsWith("#")) continue;

                    if (li.StartsWith("[") && li.EndsWith("]"))
                    {
                        // Every header re-evaluates whether the wanted section is open, so keys
                        // after a later header are not matched, and a repeated section name turns
                        // matching back on.
                        dentro = li.Trim('[', ']').Trim().ToUpperInvariant() == seccion.ToUpperInvariant();
                        continue;
                    }

                    if (!dentro) continue;

                    // Lines without '=' are ignored; the value is everything after the first '=',
                    // so 'A=b=c' yields 'b=c'.
                    int igual = li.IndexOf('=');
                    if (igual < 0) continue;

                    if (li.Substring(0, igual).Trim().ToUpperInvariant() == clave.ToUpperInvariant())
                    {
                        return li.Substring(igual + 1).Trim();
                    }
                }

                return "";
            }
            catch
            {
                return "";
            }
        }

        public static string UrlBase()
        {
            // Precedence: config.json api_url, then pos.ini [CENTRAL] SERVIDORES, then
            // URLACTUALIZACION, then a fixed default.
            string url = CampoDeConfig("api_url", true);

            // Sin config.json, la dirección de la central sale del [CENTRAL] del pos.ini.
            if (url == "") url = ValorDeIni(RutaPosIni, "CENTRAL", "SERVIDORES");
            if (url == "") url = ValorDeIni(RutaPosIni, "CENTRAL", "URLACTUALIZACION");
            if (url == "") url = "https://central.example";

            // Si termina en /app/... se corta ahí.
            if (url.IndexOf("/app/") > 0) url = url.Substring(0, url.IndexOf("/app/"));

            // Every endpoint path passed to Post begins with /app/api/, so the base must stop
            // before any /app/ segment. A configured 'servidor/app/inicio' becomes 'servidor', and
            // a trailing slash is dropped so the joined URL has exactly one.
            return url.TrimEnd('/');
        }

        /// <summary>
        /// Lee un campo de config.json, que se escribe en UTF-8.
        /// </summary>
        public static string CampoDeConfig(string campo, bool esTexto)
        {
            // Flat text scan rather than JSON parsing: takes the first occurrence of the quoted
            // field name anywhere in the file and reads after the next ':'; a missing file, field
            // or read error gives "".
            try
            {
                if (!File.Exists(RutaConfig)) return "";

                string texto = File.ReadAllText(RutaConfig, Encoding.UTF8);

                // Se descarta un BOM pegado delante antes de buscar.
                texto = texto.TrimStart('\uFEFF');

                // The first match wins even if the same name appears again deeper in the file.
                int i = texto.IndexOf("\"" + campo + "\"");
                if (i < 0) return "";

                int dos = texto.IndexOf(':', i);
                if (dos < 0) return "";

                int j = dos + 1;
                while (j < texto.Length && (texto[j] == ' ' || texto[j] == '\t')) j++;

                // Text mode needs the value to open with a quote and ends at the next quote,
                // without interpreting escapes; for "apikey": "abc" it returns abc, and for a
                // number it returns "".
                if (esTexto)
                {
                    if (j >= texto.Length || texto[j] != '"') return "";

                    int fin = texto.IndexOf('"', j + 1);
                    if (fin < 0) return "";

                    return texto.Substring(j + 1, fin - j - 1);
                }

                // Number mode collects digits and minus signs only: "puerto": 8080 gives "8080",
                // while a quoted number or true gives "" because the first character is not a
                // digit.
                int k = j;
                while (k < texto.Length && (char.IsDigit(texto[k]) || texto[k] == '-')) k++;

                return texto.Substring(j, k - j);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Código actual del terminal para la base del ini.
        /// </summary>
        public static int TerminalDeConfig()
        {
            // The terminal number is resolved by the shared Caja helper for the database named by
            // BaseDeIni; an empty name is passed on unchanged.
            return Evvodex.Comun.Caja.GetNroCaja(BaseDeIni());
        }

        public static int LeerTerminalDelRegistro(string baseDatos)
        {
            // Pass-through to Caja so the forms depend only on this class; the result is whatever
            // Caja returns.
            return Evvodex.Comun.Caja.LeerRegistro(baseDatos);
        }

        public static bool EscribirTerminalEnRegistro(string baseDatos, int codigo)
        {
            return Evvodex.Comun.Caja.SetNroCaja(baseDatos, codigo);
        }

        public static bool EscribirTerminalEnConfig(int codigo)
        {
            try
            {
                // Only an existing config.json with a numeric terminal field is edited; the method
                // never creates the file or the field.
                if (!File.Exists(RutaConfig)) return false;

                // Siempre en UTF-8, conservando el BOM si lo traía.
                string texto = File.ReadAllText(RutaConfig, Encoding.UTF8);
                // conBom is handed to UTF8Encoding below, which writes a BOM only when it is true,
                // so the file keeps its leading mark.
                bool conBom = texto.Length > 0 && texto[0] == '\uFEFF';
                texto = texto.TrimStart('\uFEFF');

                int i = texto.IndexOf("\"terminal\"");
                if (i < 0) return false;

                int dos = texto.IndexOf(':', i);
                if (dos < 0) return false;

                int j = dos + 1;
                while (j < texto.Length && (texto[j] == ' ' || texto[j] == '\t')) j++;

                // Same scan as CampoDeConfig's number mode: for "terminal": 3, with codigo 7 the
                // digits span just '3', and the rebuilt text reads "terminal": 7, with everything
                // around it untouched. A quoted or non-numeric value leaves k equal to j and the
                // method returns false.
                int k = j;
                while (k < texto.Length && (char.IsDigit(texto[k]) || texto[k] == '-')) k++;

                if (k == j) return false; // el campo no está

                // An equal value returns true without writing, so no backup file is created.
                if (texto.Substring(j, k - j) == codigo.ToString()) return true; // ya está

                string nuevo = texto.Substring(0, j) + codigo.ToString() + texto.Substring(k);

                // Respaldo antes de tocar el archivo.
                try
                {
                    // The backup name carries a timestamp to the second and overwrite is allowed,
                    // so two saves in the same second reuse one backup; a failed copy does not
                    // stop the write.
                    File.Copy(RutaConfig, RutaConfig + ".bak-config-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                }
                catch { }

                File.WriteAllText(RutaConfig, nuevo, new UTF8Encoding(conBom));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nombre de la base del POS: del evvodex.ini si lo cargaron a mano, o del pos.ini de
        /// la instalación ([CONEXION] DATABASE).
        /// </summary>
        public static string BaseDeIni()
        {
            try
            {
                // evvodex.ini section [1] beats pos.ini [CONEXION]; the loop further down is a
                // final pass over evvodex.ini that takes the first DATABASE key from any section.
                string db = ValorDeIni(RutaIni, "1", "DATABASE");
                if (db != "") return db;

                db = ValorDeIni(RutaPosIni, "CONEXION", "DATABASE");
                if (db != "") return db;

                if (File.Exists(RutaIni))
                {
                    string seccion = "";
                    foreach (string linea in File.ReadAllLines(RutaIni))
                    {
                        string l = linea.Trim();
                        if (l.StartsWith("[") && l.EndsWith("]"))
                        {
                            seccion = l.Trim('[', ']').Trim();
                            continue;
                        }

                        // Comment lines are not filtered here, but a line like ';DATABASE=x' keeps
                        // ';DATABASE' as its key text and so does not match.
                        int eq = l.IndexOf('=');
                        if (eq < 0) continue;

                        if (l.Substring(0, eq).Trim().ToUpperInvariant() == "DATABASE")
                        {
                            return l.Substring(eq + 1).Trim();
                        }
                    }
                }

                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// pos.ini del POS, en la carpeta de la instalación. Ahí vive la conexión a la base
        /// y el TERMINAL.
        /// </summary>
        public static string RutaPosIni { get { return Path.Combine(Carpeta, "pos.ini"); } }

        /// <summary>
        /// Escribe el terminal en el [CONEXION] del pos.ini, con respaldo previo del archivo.
        /// </summary>
        public static bool EscribirTerminalEnPosIni(int codigo)
        {
            try
            {
                // Needs an existing pos.ini; the file is rewritten line by line, so other keys,
                // comments and their order are kept.
                if (!File.Exists(RutaPosIni)) return false;

                string[] lineas = File.ReadAllLines(RutaPosIni);

                // Dónde está la sección [CONEXION] y dónde termina.
                int iniSec = -1, finSec = lineas.Length;
                // Records the first [CONEXION] header and ends the section at the next header;
                // later [CONEXION] headers are not considered. For lines '[CONEXION]',
                // 'SERVER=db01', '[SERVICIO]', iniSec is 0 and finSec is 2.
                for (int i = 0; i < lineas.Length; i++)
                {
                    string li = lineas[i].Trim();
                    if (li.StartsWith("[") && li.EndsWith("]"))
                    {
                        if (iniSec >= 0) { finSec = i; break; }

                        if (li.Trim('[', ']').Trim().ToUpperInvariant() == "CONEXION") iniSec = i;
                    }
                }

                // salida starts as an exact copy, so indices found in lineas stay valid for the
                // single replace or insert below.
                List<string> salida = new List<string>(lineas);

                // With no section, three lines go at the end: a blank separator, the header and
                // the key.
                if (iniSec < 0)
                {
                    // Sin sección: se agrega al final.
                    salida.Add("");
                    salida.Add("[CONEXION]");
                    salida.Add("TERMINAL=" + codigo);
                }
                else
                {
                    int donde = -1;
                    // Searches only inside the section; an existing CAJA key is replaced in place
                    // and renamed TERMINAL, so the section never holds both.
                    for (int i = iniSec + 1; i < finSec; i++)
                    {
                        string li = lineas[i].Trim();
                        int eq = li.IndexOf('=');
                        if (eq < 0) continue;

                        string k = li.Substring(0, eq).Trim().ToUpperInvariant();
                        if (k == "TERMINAL" || k == "CAJA") { donde = i; break; }
                    }

                    // Without a key the new line is inserted at finSec, just before the next
                    // header, or at the end when [CONEXION] is last; in the example above it lands
                    // at index 2, before [SERVICIO].
                    if (donde >= 0)
                        salida[donde] = "TERMINAL=" + codigo;
                    else
                        salida.Insert(finSec, "TERMINAL=" + codigo);
                }

                try
                {
                    // The backup is taken only after the new content is ready, and a failed copy
                    // is ignored.
                    File.Copy(RutaPosIni, RutaPosIni + ".bak-terminal-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                }
                catch { }

                // Always written as UTF-8 without BOM, whatever the original encoding was.
                File.WriteAllLines(RutaPosIni, salida.ToArray(), new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nombre de la empresa: del evvodex.ini si lo cargaron a mano, o del pos.ini de la
        /// instalación ([CONEXION] NOMBRE).
        /// </summary>
        public static string EmpresaDeIni()
        {
            try
            {
                // Same precedence as BaseDeIni: evvodex.ini section [1], then pos.ini [CONEXION].
                string empresa = ValorDeIni(RutaIni, "1", "NOMBRE");
                if (empresa != "") return empresa;

                empresa = ValorDeIni(RutaPosIni, "CONEXION", "NOMBRE");
                if (empresa != "") return empresa;

                // The final pass takes NOMBRE from any section of evvodex.ini but skips empty
                // values, so the first non-empty NOMBRE wins.
                if (File.Exists(RutaIni))
                {
                    foreach (string linea in File.ReadAllLines(RutaIni))
                    {
                        string l = linea.Trim();
                        int eq = l.IndexOf('=');
                        if (eq < 0) continue;

                        if (l.Substring(0, eq).Trim().ToUpperInvariant() == "NOMBRE")
                        {
                            string valor = l.Substring(eq + 1).Trim();
                            if (valor != "") return valor;
                        }
                    }
                }

                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Ruta del registro de la serie para la base.</summary>
        public static string RutaRegistro(string baseDatos)
        {
            // Pass-through to Caja, keyed by the database name given, as are the serie read and
            // write below.
            return Evvodex.Comun.Caja.RutaRegistroSerie(baseDatos);
        }

        /// <summary>
        /// Serie que está en el registro local.
        /// </summary>
        public static string LeerSerieDelRegistro(string baseDatos)
        {
            return Evvodex.Comun.Caja.GetSerie(baseDatos);
        }

        /// <summary>
        /// Escribe la serie en el registro local.
        /// </summary>
        public static bool EscribirSerieEnRegistro(string baseDatos, string serie)
        {
            return Evvodex.Comun.Caja.SetSerie(baseDatos, serie);
        }

        /// <summary>Arma una respuesta a partir de un call. Nunca devuelve null.</summary>
        public static Respuesta Post(string ruta, string cuerpoJson)
        {
            // r is created before the try, so every path, exceptions included, returns an instance
            // with whatever Json and Motivo were filled in.
            Respuesta r = new Respuesta();

            try
            {
                // SecurityProtocol is process-wide, so this also fixes TLS 1.2 for every later
                // HttpWebRequest in the application, including PostA.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(UrlBase() + ruta);
                http.Method = "POST";
                http.ContentType = "application/json; charset=utf-8";
                // The 30-second limits cover both waiting for the response and each read or write
                // on the stream.
                http.Timeout = 30000;
                http.ReadWriteTimeout = 30000;
                http.UserAgent = "EVVODEX-Configurador";

                byte[] datos = Encoding.UTF8.GetBytes(cuerpoJson);
                // ContentLength is the UTF-8 byte count rather than the string length, so accented
                // characters are counted correctly.
                http.ContentLength = datos.Length;

                using (Stream salida = http.GetRequestStream())
                {
                    salida.Write(datos, 0, datos.Length);
                }

                using (HttpWebResponse respuesta = (HttpWebResponse)http.GetResponse())
                using (StreamReader lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
                {
                    r.Json = lector.ReadToEnd();
                }

                // Success is a plain substring test: the body must contain "ok":true exactly, with
                // no space after the colon; any other body is failure and its motivo becomes the
                // reason.
                r.Ok = r.Json.IndexOf("\"ok\":true") >= 0;
                if (!r.Ok) r.Motivo = TextoDe(r.Json, "motivo");
            }
            catch (WebException ex)
            {
                // El servidor respondió con código de error: el cuerpo trae el motivo.
                if (ex.Response != null)
                {
                    // For error status codes HttpWebRequest throws, but the error body can still
                    // be read here and its motivo is taken when present; Ok is not set to true on
                    // this path.
                    try
                    {
                        using (StreamReader lector = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            r.Json = lector.ReadToEnd();
                        }

                        r.Motivo = TextoDe(r.Json, "motivo");
                    }
                    catch { }
                }

                // Without a readable body or motivo, the exception message (timeout, name
                // resolution, status) becomes the reason.
                if (r.Motivo == "") r.Motivo = ex.Message;
            }
            catch (Exception ex)
            {
                r.Motivo = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Saca un campo de texto del JSON con un scan plano. Devuelve "" si no está.
        /// </summary>
        public static string TextoDe(string json, string campo)
        {
            // Finds the first "campo", skips spaces and tabs after the colon and returns the raw
            // text up to the next quote not preceded by a backslash, with escapes kept as-is. For
            // {"motivo": "no \"key\""} it returns no \"key\". Numbers, true or null give "".
            if (string.IsNullOrEmpty(json)) return "";

            int i = json.IndexOf("\"" + campo + "\"");
            if (i < 0) return "";

            int dos = json.IndexOf(':', i);
            if (dos < 0) return "";

            int j = dos + 1;
            while (j < json.Length && (json[j] == ' ' || json[j] == '\t')) j++;

            if (j >= json.Length || json[j] != '"') return "";

            int fin = j + 1;
            while (fin < json.Length)
            {
                if (json[fin] == '"' && json[fin - 1] != '\\') break;
                fin++;
            }

            // An unterminated string also yields "" rather than a partial value.
            if (fin >= json.Length) return "";

            return json.Substring(j + 1, fin - j - 1);
        }

        /// <summary>Saca un campo numérico del JSON; devuelve porDefecto si no está.</summary>
        public static int NumeroDe(string json, string campo, int porDefecto)
        {
            // Reads a minus and digits right after the colon: "codigo": -12, gives -12; 12.5 stops
            // at the dot and gives 12; a quoted "12", an empty run or a value that int.TryParse
            // rejects as too large gives porDefecto.
            if (string.IsNullOrEmpty(json)) return porDefecto;

            int i = json.IndexOf("\"" + campo + "\"");
            if (i < 0) return porDefecto;

            int dos = json.IndexOf(':', i);
            if (dos < 0) return porDefecto;

            int j = dos + 1;
            while (j < json.Length && (json[j] == ' ' || json[j] == '\t')) j++;

            int k = j;
            while (k < json.Length && (char.IsDigit(json[k]) || json[k] == '-')) k++;

            int valor;
            if (k > j && int.TryParse(json.Substring(j, k - j), out valor)) return valor;

            return porDefecto;
        }

        /// <summary>
        /// Conexión del POS: host, base, usuario, clave y puerto.
        /// </summary>
        public static DatosBase ConexionDeLaBase()
        {
            // Copies field by field from the shared Caja type; Ok is recomputed by this class from
            // Host and Base.
            ApiCliente.DatosBase r = new DatosBase();
            
            Evvodex.Comun.Caja.DatosBase d = Evvodex.Comun.Caja.ConexionDeLaBase();
            r.Host = d.Host;
            r.Base = d.Base;
            r.Usuario = d.Usuario;
            r.Clave = d.Clave;
            r.Puerto = d.Puerto;
            
            return r;
        }

        /// <summary>
        /// ¿La base está en ESTE equipo?
        /// </summary>
        public static bool BaseEsLocal()
        {
            DatosBase c = ConexionDeLaBase();
            // A connection without host or database counts as not local.
            if (!c.Ok) return false;

            return EsEsteEquipo(c.Host);
        }

        /// <summary>¿El host de la base apunta a este mismo equipo?</summary>
        public static bool EsEsteEquipo(string host)
        {
            // Comparison is on trimmed, lower-cased text, so 'LOCALHOST ' matches.
            string h = (host ?? "").Trim().ToLowerInvariant();
            if (h == "") return false;

            // '.' is accepted along with the loopback names and addresses as meaning this machine.
            if (h == "127.0.0.1" || h == "localhost" || h == "::1" || h == ".") return true;
            if (h == Environment.MachineName.ToLowerInvariant()) return true;

            string mi = Environment.MachineName.ToLowerInvariant();
            // Any name beginning with this machine name and a dot counts, so for a machine named
            // caja1 both caja1.local and caja1.oficina match.
            if (h == mi + ".local" || h.StartsWith(mi + ".")) return true;

            // Address checks compare the text form of each address, so the host must be written as
            // IPAddress.ToString prints it; name resolution or adapter errors end the search with
            // false.
            try
            {
                // direcciones IP del equipo
                foreach (System.Net.IPAddress ip in System.Net.Dns.GetHostAddresses(Environment.MachineName))
                {
                    if (ip.ToString() == h) return true;
                }

                foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are Up are considered, so an address on a disconnected
                    // adapter does not count.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;

                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.ToString() == h) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Ejecuta SQL contra la base por mysql.exe -e. Devuelve "" si anduvo, o la primera
        /// línea de error que no sea un Warning.
        /// </summary>
        public static string EjecutarEnLaBase(string sql)
        {
            try
            {
                // Uses the Caja connection through ConexionDeLaBase, not Conexion.Leer; the
                // statement's own output is discarded and only stderr decides the result.
                DatosBase c = ConexionDeLaBase();
                if (!c.Ok) return "No hay datos de conexion";

                string mysql = Path.Combine(Carpeta, "mysql.exe");
                if (!File.Exists(mysql)) return "No encuentro mysql.exe en la carpeta del POS";

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = mysql;
                // --default-character-set=utf8mb4 makes the client send and read the statement as
                // full UTF-8, so accented names reach the database intact.
                psi.Arguments = "-h " + Argumento(c.Host) + " -P " + c.Puerto + " -u " + Argumento(c.Usuario) + " -p" + Argumento(c.Clave)
                              + " --default-character-set=utf8mb4 " + Argumento(c.Base) + " -e " + Argumento(sql);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
            {
                    // stderr is read to the end first, then up to 20 seconds are allowed for the
                    // process to exit; stdout is drained unread, so a statement that prints does
                    // not block mysql.
                    p.StandardOutput.ReadToEndAsync();
                    string errores = p.StandardError.ReadToEnd();
                    p.WaitForExit(20000);

                    // The client warns when a password is given on the command line; removing that
                    // line and skipping lines that start with Warning leaves only real errors,
                    // so a clean run returns "".
                    errores = Conexion.SinAvisoDeClave(errores).Trim();

                    foreach (string linea in errores.Split('\n'))
                    {
                        string l = linea.Trim();
                        if (l == "" || l.StartsWith("Warning")) continue;
                        return l;
                    }

                    return "";
                }
            }
            catch (Exception ex)
            {
                // A failure to start the process comes back as its message, so callers treat any
                // non-empty string as an error.
                return ex.Message;
            }
        }

        /// <summary>
        /// Manda el terminal al servicio local (terminal-local). Si no responde, el respaldo
        /// es escribir por SQL.
        /// </summary>
        public static string BajarALocal(int codterminal, string nombre, int sucursal, int lista, int bodega, int docto, Dictionary<string, string> tags)
        {
            try
            {
                // Body shape: {"terminal":N,"nombre":"...","codsucursal":N,...,"tags":{"K":"v"}};
                // numbers are appended raw and only strings pass through EscaparJson.
                StringBuilder b = new StringBuilder();
                b.Append("{\"terminal\":").Append(codterminal).Append(",");
                b.Append("\"nombre\":\"").Append(EscaparJson(nombre)).Append("\",");
                b.Append("\"codsucursal\":").Append(sucursal).Append(",");
                b.Append("\"codlista\":").Append(lista).Append(",");
                b.Append("\"codbodega_vta\":").Append(bodega).Append(",");
                b.Append("\"docto_defecto_vta\":").Append(docto).Append(",");
                b.Append("\"tags\":{");

                bool primero = true;
                // A null dictionary still sends an empty tags object.
                if (tags != null)
                {
                    foreach (KeyValuePair<string, string> kv in tags)
                    {
                        if (!primero) b.Append(",");
                        primero = false;
                        b.Append("\"").Append(EscaparJson(kv.Key)).Append("\":\"").Append(EscaparJson(kv.Value)).Append("\"");
                    }
                }

                b.Append("}}");

                string respuesta = PostAlServicio("/api/terminal-local", b.ToString());
                // null means no host answered at all; any reply, even an HTTP error body returned
                // by PostA, counts as an answer and does not trigger the SQL fallback.
                if (respuesta != null)
                {
                    if (respuesta.IndexOf("\"ok\":true") >= 0) return "";
                    
                    // respondió pero dijo que no: le pasamos ese motivo
                    string m = TextoDe(respuesta, "motivo");
                    // An empty return means success; any other string is a message for the user.
                    return m == "" ? "el servicio rechazo el guardado" : m;
                }
                
                // respaldo: el servicio no está. Por MySQL directo.
                return BajarALocalPorMysql(codterminal, nombre, sucursal, lista, bodega, docto, tags);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Respaldo cuando el servicio local no responde: escribe el ent_esttrabajo y los
        /// tags por mysql -e.
        /// </summary>
        private static string BajarALocalPorMysql(int codterminal, string nombre, int sucursal, int lista, int bodega, int docto, Dictionary<string, string> tags)
        {
            Evvodex.Comun.Caja.DatosBase c = Evvodex.Comun.Caja.ConexionDeLaBase();
            // Uses the Caja connection directly and returns its own message when that connection
            // lacks host or database.
            if (!c.Ok) return "no hay datos de conexion en el pos.ini";

            string mysql = Path.Combine(Carpeta, "mysql.exe");
            if (!File.Exists(mysql)) return "no encuentro mysql.exe en el Bin";

            string nom = TextoSql(nombre);
            // The date goes into the SQL unquoted, so fecha receives an eight-digit number.
            string hoy = DateTime.Now.ToString("yyyyMMdd");

            // All statements go into one string separated by semicolons and run in a single mysql
            // -e call: first the terminal row update, then one upsert per tag.
            StringBuilder sql = new StringBuilder();
            sql.Append("update ent_esttrabajo set ");
            sql.Append("nombre='").Append(nom).Append("', ");
            sql.Append("codsucursal=").Append(sucursal).Append(", ");
            sql.Append("codlista=").Append(lista).Append(", ");
            sql.Append("codbodega_vta=").Append(bodega).Append(", ");
            sql.Append("docto_defecto_vta=").Append(docto).Append(", ");
            sql.Append("estadomod=1 ");
            // The update matches by codigo only; it never creates the terminal row.
            sql.Append("where codigo=").Append(codterminal).Append("; ");

            if (tags != null)
            {
                foreach (KeyValuePair<string, string> kv in tags)
                {
                    string etiqueta = TextoSql(kv.Key);
                    string valor = TextoSql(kv.Value);
                    // A tag whose escaped name is empty is skipped; empty values are still
                    // written.
                    if (etiqueta == "") continue;
                    sql.Append("insert into ent_esttrabajo_tags ");
                    sql.Append("(codigo, tipo, valor, valorlong, fecha) values ");
                    sql.Append("(").Append(codterminal).Append(", '").Append(etiqueta);
                    sql.Append("', '").Append(valor).Append("', '', ").Append(hoy).Append(") ");
                    // on duplicate key update overwrites only when the table has a unique key
                    // covering codigo and tipo; on overwrite valorlong is cleared and fecha
                    // refreshed.
                    sql.Append("on duplicate key update valor='").Append(valor);
                    sql.Append("', valorlong='', fecha=").Append(hoy).Append("; ");
                }
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = mysql;
                psi.Arguments = "-h " + Argumento(c.Host) + " -P " + c.Puerto + " -u " + Argumento(c.Usuario) + " -p" + Argumento(c.Clave)
                              + " --default-character-set=utf8mb4 " + Argumento(c.Base) + " -e " + Argumento(sql.ToString());
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
                {
                    string errores = p.StandardError.ReadToEnd();
                    p.WaitForExit(25000);

                    // Unlike EjecutarEnLaBase, a null stderr is tolerated, and real errors get a
                    // 'mysql: ' prefix so the user can tell which path produced them.
                    errores = Conexion.SinAvisoDeClave(errores).Trim();

                    foreach (string linea in errores.Split('\n'))
                    {
                        string l = linea.Trim();
                        if (l == "" || l.StartsWith("Warning")) continue;
                        return "mysql: " + l;
                    }

                    return "";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// POST al servicio local: se prueba el IP del pos.ini ([SERVICIO] IP), localhost y,
        /// si el terminal mira la base de otro equipo, también ahí. El puerto sale del
        /// pos.ini ([SERVICIO] PUERTO) o del config.json.
        /// </summary>
        public static string PostAlServicio(string ruta, string cuerpoJson)
        {
            List<string> hosts = new List<string>();
            hosts.Add("127.0.0.1");

            Evvodex.Comun.Caja.DatosBase c = Evvodex.Comun.Caja.ConexionDeLaBase();
            // A local database host is not added because the loopback entry already reaches this
            // machine.
            if (c.Ok && c.Host != "" && !EsEsteEquipo(c.Host))
            {
                hosts.Add(c.Host);
            }

            // When config.json has a token, it travels as a header on every attempt.
            string token = CampoDeConfig("token", true);
            // Port precedence: pos.ini [SERVICIO] PUERTO, then config.json puerto, then the
            // built-in default; zero or negative values are ignored at each step.
            int puerto = 17777;
            int valor;
            try
            {
                valor = 0;
                if (int.TryParse(Evvodex.Comun.Caja.LeerIni(RutaPosIni, "SERVICIO", "PUERTO"), out valor) && valor > 0)
                {
                    puerto = valor;
                }
                else if (int.TryParse(CampoDeConfig("puerto", false), out valor) && valor > 0)
                {
                    puerto = valor;
                }
            }
            catch { }

            string ipIni = "";
            try { ipIni = Evvodex.Comun.Caja.LeerIni(RutaPosIni, "SERVICIO", "IP"); }
            catch { }
            if (ipIni != "")
            {
                hosts.Insert(0, ipIni);
            }

            // The first non-null reply is returned, even an error body; each silent host can cost
            // up to the 15-second timeout in PostA before the next is tried.
            foreach (string host in hosts)
            {
                string respuesta = PostA(host, puerto, ruta, cuerpoJson, token);
                if (respuesta != null) return respuesta;
            }

            // null tells callers that nothing answered, which BajarALocal uses to fall back to
            // SQL.
            return null;
        }

        private static string PostA(string host, int puerto, string ruta, string cuerpoJson, string token)
        {
            try
            {
                // Plain HTTP to the local service; ruta already starts with a slash.
                string url = "http://" + host + ":" + puerto + ruta;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                // The header is left out entirely when no token is configured.
                if (token != "") req.Headers.Add("X-Evvodex-Token", token);

                byte[] datos = Encoding.UTF8.GetBytes(cuerpoJson);
                req.ContentLength = datos.Length;
                using (Stream escritura = req.GetRequestStream())
                {
                    escritura.Write(datos, 0, datos.Length);
                }

                using (HttpWebResponse respuesta = (HttpWebResponse)req.GetResponse())
                using (StreamReader lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
                {
                    return lector.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // An HTTP error with a body returns that body so the caller can read its motivo;
                // only a missing response gives null.
                if (ex.Response != null)
                {
                    try
                    {
                        using (StreamReader lector = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            return lector.ReadToEnd();
                        }
                    }
                    catch { }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Escapa un texto para meterlo en un valor JSON a mano: comillas, barras
        /// invertidas y saltos de línea.
        /// </summary>
        public static string EscaparJson(string s)
        {
            // Backslashes are doubled first so the ones added before quotes are not doubled again.
            // Carriage returns are dropped and line feeds become spaces, so 'Caja "A"' plus a
            // newline and '1' becomes Caja \"A\" 1; null becomes "".
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
        }

        /// <summary>
        /// Texto para un literal SQL entre comillas simples.
        /// </summary>
        private static string TextoSql(string s)
        {
            // Backslashes are doubled because MySQL reads them as escapes inside quoted literals
            // by default, and single quotes are doubled: can't becomes can''t; null becomes "".
            // Backslashes go first so the quote step adds none that would be doubled.
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Un argumento de línea de comandos entre comillas dobles, escapando comillas y
        /// barras invertidas para que llegue entero al programa.
        /// </summary>
        private static string Argumento(string s)
        {
            // Follows the Windows command-line parsing rule: backslashes are literal unless they
            // precede a double quote, where they must be doubled and the quote escaped. Backslash
            // runs are counted and written only once the next character is known.
            StringBuilder b = new StringBuilder("\"");
            int barras = 0;
            foreach (char ch in s ?? "")
            {
                if (ch == '\\') { barras++; continue; }

                if (ch == '"')
                {
                    // Before a quote, 2n+1 backslashes: a"b becomes "a\"b".
                    b.Append('\\', barras * 2 + 1);
                    b.Append('"');
                }
                else
                {
                    b.Append('\\', barras);
                    b.Append(ch);
                }
                barras = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them: C:\dir\
            // becomes "C:\dir\\".
            b.Append('\\', barras * 2);
            b.Append('"');
            return b.ToString();
        }

        private static string ArrayDe(string json, string campo)
        {
            // Returns the text from the first '[' after the field name to the first ']' after
            // that, brackets included. The match is not balanced, so it fits arrays of flat
            // objects only; an inner array would end it early. A missing field or bracket gives
            // "".
            int i = json.IndexOf("\"" + campo + "\"");
            if (i < 0) return "";

            int inicio = json.IndexOf('[', i);
            if (inicio < 0) return "";

            int fin = json.IndexOf(']', inicio);
            if (fin < 0) return "";

            return json.Substring(inicio, fin - inicio + 1);
        }

        /// <summary>
        /// Parte un array de objetos {...} en sus textos sueltos, cortando en la próxima llave.
        /// </summary>
        private static List<string> ObjetosDe(string trozo)
        {
            // Each piece runs from a '{' to the next '}', so nested objects are not supported;
            // commas and spaces between objects are skipped. For [{"codigo":1},{"codigo":2}] it
            // yields two strings.
            List<string> salida = new List<string>();

            int i = 0;
            while (i < trozo.Length)
            {
                int a = trozo.IndexOf('{', i);
                if (a < 0) break;

                int b = trozo.IndexOf('}', a);
                if (b < 0) break;

                salida.Add(trozo.Substring(a, b - a + 1));
                i = b + 1;
            }

            return salida;
        }

        /// <summary>
        /// Lista los terminales que hay en la base (ent_esttrabajo): código y nombre para el
        /// desplegable. Si la query directa no trae nada, cae al endpoint del control center.
        /// </summary>
        public static List<TerminalDto> ListarTerminales(out string error)
        {
            // The local database is tried first; only when it yields no terminals, or throws, is
            // the central endpoint asked.
            List<TerminalDto> lista = new List<TerminalDto>();
            error = "";

            try
            {
                Conexion c = Conexion.Leer();
                if (c != null && c.Ok)
                {
                    // asegura la columna serieinst_pos en ent_esttrabajo
                    string hay = c.ConsultarFilas("select count(*) from information_schema.columns where table_schema = database() and table_name = 'ent_esttrabajo' and column_name = 'serieinst_pos'");
                    // The column is added when the information_schema count reads 0, so listing
                    // can alter the table the first time; the select below needs the column to
                    // exist.
                    if (hay.Trim() == "0")
                    {
                        c.Ejecutar("alter table ent_esttrabajo add column serieinst_pos varchar(40) null");
                    }

                    string datos = c.ConsultarFilas("select codigo, nombre, ifnull(serieinst_pos, '') from ent_esttrabajo order by codigo");
                    if (!string.IsNullOrEmpty(datos))
                    {
                        // Rows come back as tab-separated lines; a trailing carriage return is
                        // removed before splitting.
                        foreach (string linea in datos.Split('\n'))
                        {
                            string l = linea.TrimEnd('\r');
                            if (l.Trim() == "") continue;

                            string[] p = l.Split('\t');
                            if (p.Length < 2) continue;

                            int codigo = 0;
                            int.TryParse(p[0].Trim(), out codigo);
                            // Rows whose first column is not a positive number, such as code 0,
                            // are skipped.
                            if (codigo <= 0) continue;

                            TerminalDto t = new TerminalDto();
                            t.Codigo = codigo;
                            t.Nombre = p[1].Trim();
                            // TieneSerie is true for any non-empty third column other than '0'.
                            t.TieneSerie = p.Length > 2 && p[2].Trim() != "" && p[2].Trim() != "0";
                            lista.Add(t);
                        }

                        // An empty database list falls through to the endpoint instead of being
                        // returned.
                        if (lista.Count > 0) return lista;
                    }
                }
            }
            catch { }

            // The reply must hold a flat terminales array of objects; entries with codigo 0 or
            // missing are dropped, and tieneSerie matches only the exact text "tieneSerie":true.
            string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"lista\"}";
            Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
            if (!r.Ok)
            {
                // error is set only on this endpoint path; a database failure on its own leaves it
                // empty.
                error = r.Motivo == "" ? "No se pudo leer los terminales" : r.Motivo;
                return lista;
            }

            foreach (string b in ObjetosDe(ArrayDe(r.Json, "terminales")))
            {
                TerminalDto t = new TerminalDto();
                t.Codigo = NumeroDe(b, "codigo", 0);
                t.Nombre = TextoDe(b, "nombre");
                t.TieneSerie = b.IndexOf("\"tieneSerie\":true") >= 0;
                if (t.Codigo > 0) lista.Add(t);
            }

            return lista;
        }

        /// <summary>
        /// Lee los valores actuales del terminal — los ID, no los nombres.
        /// </summary>
        public static Dictionary<string, int> ValoresTerminal(int codterminal, out string error)
        {
            // When the terminal object is found all four keys are filled, each 0 if missing; on
            // endpoint failure or a missing object the dictionary stays empty.
            Dictionary<string, int> valores = new Dictionary<string, int>();
            error = "";

            string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"leer\",\"codterminal\":" + codterminal + "}";
            Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
            if (!r.Ok)
            {
                error = r.Motivo == "" ? "No se pudo leer el terminal" : r.Motivo;
                return valores;
            }

            // The object is cut at its first '}', so it must be flat; keys keep the endpoint's
            // camelCase names (codbodegaVta, doctoVenta), not the column names.
            int i = r.Json.IndexOf("\"terminal\"");
            if (i < 0) return valores;

            int inicio = r.Json.IndexOf('{', i);
            if (inicio < 0) return valores;

            int fin = r.Json.IndexOf('}', inicio);
            if (fin < 0) return valores;

            string obj = r.Json.Substring(inicio, fin - inicio + 1);

            valores["codsucursal"] = NumeroDe(obj, "codsucursal", 0);
            valores["codlista"] = NumeroDe(obj, "codlista", 0);
            valores["codbodegaVta"] = NumeroDe(obj, "codbodegaVta", 0);
            valores["doctoVenta"] = NumeroDe(obj, "doctoVenta", 0);

            return valores;
        }

        /// <summary>
        /// Catálogos para los desplegables: sucursales, listas, bodegas y documentos.
        /// </summary>
        public static Dictionary<string, ItemDto[]> LeerCatalogos(int codterminal, out string error)
        {
            Dictionary<string, ItemDto[]> salida = new Dictionary<string, ItemDto[]>();
            error = "";

            // Sends the same 'leer' request as ValoresTerminal, so calling both costs two round
            // trips for one terminal.
            string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"leer\",\"codterminal\":" + codterminal + "}";
            Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
            if (!r.Ok)
            {
                error = r.Motivo == "" ? "No se pudo leer los datos del terminal" : r.Motivo;
                return salida;
            }

            int i = r.Json.IndexOf("\"catalogos\"");
            if (i < 0) return salida;

            // Everything from "catalogos" onward is searched, so each section is taken at its
            // first occurrence after that point.
            string bloque = r.Json.Substring(i);
            string[] secciones = new string[] { "sucursales", "listas", "bodegas", "documentos" };

            foreach (string s in secciones)
            {
                string arr = ArrayDe(bloque, s);
                // A section missing from the reply is left out of the dictionary rather than
                // stored as an empty array.
                if (arr == "") continue;

                List<ItemDto> items = new List<ItemDto>();
                foreach (string obj in ObjetosDe(arr))
                {
                    ItemDto it = new ItemDto();
                    it.Codigo = NumeroDe(obj, "codigo", 0);
                    it.Nombre = TextoDe(obj, "nombre");
                    // Items with an empty nombre are dropped; code 0 is kept.
                    if (it.Nombre != "") items.Add(it);
                }

                salida[s] = items.ToArray();
            }

            return salida;
        }

        /// <summary>
        /// Guarda el terminal en la base de este equipo (ent_esttrabajo por SQL) y en el
        /// servidor por el endpoint. Basta con que uno de los dos ande.
        /// </summary>
        public static bool GuardarTerminal(int codterminal, string nombre, int sucursal, int lista, int bodega, int docto, int bodegaCmp, int bodegaAjinv, int doctoCmp, int doctoAjinv, out string mensaje)
        {
            string mensajeBase = "";
            string mensajeVps = "";

            // Both saves always run, the server one even after the database save succeeded, so the
            // two can disagree when only one works.
            bool enBase = GuardarTerminalEnBase(codterminal, nombre, sucursal, lista, bodega, docto, bodegaCmp, bodegaAjinv, doctoCmp, doctoAjinv, out mensajeBase);
            bool enVps  = GuardarTerminalEnVps(codterminal, nombre, sucursal, lista, bodega, docto, bodegaCmp, bodegaAjinv, doctoCmp, doctoAjinv, out mensajeVps);

            // The message names the side that failed and appends that side's reason; the database
            // reason may be empty because GuardarTerminalEnBase logs its errors instead.
            if (enBase && enVps)       mensaje = "Guardado en la base y en el servidor";
            else if (enBase)           mensaje = "Guardado en la base de este equipo. El servidor no respondio: " + mensajeVps;
            else if (enVps)            mensaje = "Guardado en el servidor. La base de este equipo no respondio: " + mensajeBase;
            else                       mensaje = "No se pudo guardar. Base: " + mensajeBase + "  Servidor: " + mensajeVps;

            // The outcome is logged with both flags whatever the result.
            Conexion.Registrar("guardar terminal " + codterminal + ": base=" + enBase + " servidor=" + enVps);

            return (enBase || enVps);
        }

        private static bool GuardarTerminalEnVps(int codterminal, string nombre, int sucursal, int lista, int bodega, int docto, int bodegaCmp, int bodegaAjinv, int doctoCmp, int doctoAjinv, out string mensaje)
        {
            mensaje = "";

            // The server also receives purchase and adjustment warehouses and documents, beyond
            // the sale fields that BajarALocal sends.
            string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"guardar\",\"codterminal\":" + codterminal
                          + ",\"nombre\":\"" + EscaparJson(nombre) + "\""
                          + ",\"codsucursal\":" + sucursal
                          + ",\"codlista\":" + lista
                          + ",\"codbodega_vta\":" + bodega
                          + ",\"codbodega_cmp\":" + bodegaCmp
                          + ",\"codbodega_ajinv\":" + bodegaAjinv
                          + ",\"docto_defecto_vta\":" + docto
                          + ",\"docto_defecto_cmp\":" + doctoCmp
                          + ",\"docto_defecto_ajinv\":" + doctoAjinv + "}";

            Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
            if (!r.Ok)
            {
                mensaje = r.Motivo == "" ? "No se pudo guardar" : r.Motivo;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lee las opciones del terminal agrupadas. Primero de la base de este equipo con el
        /// catálogo local; si no trae nada, del endpoint. Devuelve null si el endpoint falla.
        /// </summary>
        public static List<GrupoDto> LeerOpciones(int codterminal, out string error)
        {
            error = "";

            // LeerOpcionesDeLaBase builds options from the catalog even with no database, filling
            // defaults, so the endpoint is reached only when the catalog has no options; a list
            // can come back while error says 'sin conexion a la base'.
            List<GrupoDto> deLaBase = LeerOpcionesDeLaBase(codterminal, out error);
            if (deLaBase != null && deLaBase.Count > 0)
            {
                return deLaBase;
            }

            // The database error is cleared so only the endpoint's outcome is reported.
            error = "";

            try
            {
                string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"opciones\",\"codterminal\":" + codterminal + "}";
                Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
                if (!r.Ok)
                {
                    error = r.Motivo == "" ? "No se pudieron leer las opciones" : r.Motivo;
                    // null, unlike an empty list, marks an endpoint failure.
                    return null;
                }

                return PartirOpciones(r.Json);
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
        }

        private static List<GrupoDto> LeerOpcionesDeLaBase(int codterminal, out string error)
        {
            error = "";

            // Los tags de este terminal, de su base (ent_esttrabajo_tags).
            Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The dictionary compares tag names case-insensitively, so a row stored as 'impresora'
            // fills a catalog key written 'IMPRESORA'.
            try
            {
                Conexion c = Conexion.Leer();
                if (c != null && c.Ok)
                {
                    System.Data.DataTable tabla = c.Consultar("select tipo, valor from ent_esttrabajo_tags where codigo = " + codterminal);
                    if (tabla != null)
                    {
                        foreach (System.Data.DataRow fila in tabla.Rows)
                        {
                            // Skips rows when the query returns fewer than two columns, since both
                            // indices are read.
                            if (fila.Table.Columns.Count < 2) continue;

                            string etiqueta = fila[0] == DBNull.Value ? "" : fila[0].ToString().Trim();
                            string valor = fila[1] == DBNull.Value ? "" : fila[1].ToString();
                            // A later row with the same name overwrites an earlier one; rows with
                            // empty names are ignored but empty values are kept.
                            if (etiqueta != "") tags[etiqueta] = valor;
                        }
                    }
                }
                else
                {
                    error = "sin conexion a la base";
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            // El catálogo da la etiqueta, el grupo y el default; el tag de la base, el valor.
            List<GrupoDto> grupos = new List<GrupoDto>();
            Dictionary<string, GrupoDto> porNombre = new Dictionary<string, GrupoDto>();

            // Groups are created in catalog order first, so the result keeps that order; a group
            // used by an option but not listed is appended after them in order of first use.
            foreach (string g in OpcionesCatalogo.GRUPOS)
            {
                GrupoDto gd = new GrupoDto();
                gd.Grupo = g;
                grupos.Add(gd);
                porNombre[g] = gd;
            }

            // Each catalog entry is read as group, key, label, type and default, in that order.
            foreach (string[] op in OpcionesCatalogo.OPCIONES)
            {
                GrupoDto gd2;
                if (!porNombre.TryGetValue(op[0], out gd2))
                {
                    // grupo que no está en la lista de grupos: se arma en el acto
                    gd2 = new GrupoDto();
                    gd2.Grupo = op[0];
                    grupos.Add(gd2);
                    porNombre[op[0]] = gd2;
                }

                OpcionDto o = new OpcionDto();
                o.Clave = op[1];
                o.Etiqueta = op[2];
                o.Tipo = op[3];
                o.Def = op[4];

                string actual;
                // Tiene marks that the terminal has its own row, even with an empty value;
                // otherwise the catalog default is shown and Tiene is false.
                if (tags.TryGetValue(op[1], out actual))
                {
                    o.Valor = actual;
                    o.Tiene = true;
                }
                else
                {
                    o.Valor = op[4];
                    o.Tiene = false;
                }

                gd2.Opciones.Add(o);
            }

            // Los grupos sin opciones no se devuelven.
            List<GrupoDto> finales = new List<GrupoDto>();
            // Listed groups that received no options are dropped here.
            foreach (GrupoDto g in grupos)
            {
                if (g.Opciones.Count > 0) finales.Add(g);
            }

            return finales;
        }

        /// <summary>
        /// Guarda un conjunto de tag=valor en el terminal: en la base de este equipo y en el
        /// servidor. Basta con que uno de los dos ande.
        /// </summary>
        public static bool GuardarOpciones(int codterminal, Dictionary<string, string> cambios, out string mensaje)
        {
            mensaje = "";

            // Nothing to save counts as success with an empty message, unlike GuardarTags, which
            // reports failure.
            if (cambios == null || cambios.Count == 0) return true;

            string mensajeBase = "";
            string mensajeVps = "";

            // Database first, then server; both always run.
            bool enBase = GuardarTagsEnBase(codterminal, cambios, out mensajeBase);

            bool enVps = GuardarOpcionesEnVps(codterminal, cambios, out mensajeVps);

            if (enBase && enVps)       mensaje = "Guardado en la base y en el servidor";
            else if (enBase)           mensaje = "Guardado en la base de este equipo. El servidor no respondio: " + mensajeVps;
            else if (enVps)            mensaje = "Guardado en el servidor. La base de este equipo no respondio: " + mensajeBase;
            else mensaje = "No se pudo guardar. Base: " + mensajeBase + "  Servidor: " + mensajeVps;

            Conexion.Registrar("guardar opciones " + codterminal + ": base=" + enBase + " servidor=" + enVps);

            return (enBase || enVps);
        }

        /// <summary>
        /// Guarda las opciones por el endpoint del control center y, si anduvo, las baja
        /// también al servicio local.
        /// </summary>
        private static bool GuardarOpcionesEnVps(int codterminal, Dictionary<string, string> cambios, out string mensaje)
        {
            mensaje = "";

            StringBuilder cuerpo = new StringBuilder();
            cuerpo.Append("{\"apikey\":\"").Append(EscaparJson(Apikey())).Append("\",");
            cuerpo.Append("\"accion\":\"guardaropciones\",");
            cuerpo.Append("\"codterminal\":").Append(codterminal).Append(",");
            cuerpo.Append("\"cambios\":{");

            bool primero = true;
            foreach (KeyValuePair<string, string> kv in cambios)
            {
                if (!primero) cuerpo.Append(",");
                primero = false;
                cuerpo.Append("\"").Append(EscaparJson(kv.Key)).Append("\":\"").Append(EscaparJson(kv.Value)).Append("\"");
            }
            cuerpo.Append("}}");

            Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo.ToString());
            if (!r.Ok)
            {
                mensaje = r.Motivo == "" ? "No se pudieron guardar las opciones" : r.Motivo;
                return false;
            }

            // Only after the server accepted the options are they pushed to the local service;
            // that push's result is ignored and any exception swallowed, so it never turns a
            // server success into failure.
            try
            {
                // A new dictionary is filled from cambios and handed on, so the local push does
                // not receive the caller's instance.
                Dictionary<string, string> copia = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> kv in cambios)
                {
                    copia[kv.Key] = kv.Value;
                }

                BajarTagsALocal(codterminal, copia);
            }
            catch { }

            return true;
        }

        public static bool BajarTagsALocal(int codterminal, Dictionary<string, string> tags)
        {
            // Null or empty input returns false without contacting the service.
            if (tags == null || tags.Count == 0) return false;

            try
            {
                // Arma el JSON de tags (a pelo, con el escape mínimo que ya usamos).
                StringBuilder b = new StringBuilder();
                b.Append("{\"terminal\":").Append(codterminal).Append(",");
                b.Append("\"tags\":{");

                bool primero = true;
                foreach (KeyValuePair<string, string> kv in tags)
                {
                    if (!primero) b.Append(",");
                    primero = false;
                    b.Append("\"").Append(EscaparJson(kv.Key)).Append("\":\"").Append(EscaparJson(kv.Value)).Append("\"");
                }

                b.Append("}}");

                // Unlike BajarALocal there is no SQL fallback; the result is true only when some
                // host answered with "ok":true.
                string respuesta = PostAlServicio("/api/terminal-local", b.ToString());
                return respuesta != null && respuesta.IndexOf("\"ok\":true") >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parte el JSON de opciones del terminal en grupos consecutivos. Cada grupo viene
        /// con su nombre y su array de opciones; el objeto de la opción puede traer
        /// "valores" con sub-arrays [valor,etiqueta].
        /// </summary>
        private static List<GrupoDto> PartirOpciones(string json)
        {
            List<GrupoDto> salida = new List<GrupoDto>();
            if (json == null) return salida;

            // Walks the reply group by group: find "grupo", read its name, find the next
            // "opciones" array, close it with CerrarDe, parse its objects, then continue after
            // that array.
            // {"grupo":"Caja","opciones":[{"clave":"K","valores":[["1","Si"],["0","No"]]}]} gives
            // group Caja with option K and values (1,Si) and (0,No).
            int pos = 0;

            while (true)
            {
                int gPos = json.IndexOf("\"grupo\"", pos);
                if (gPos < 0) break;

                // The name is read from gPos onward, so the first "grupo" after the previous array
                // is used.
                string grupo = TextoDe(json.Substring(gPos), "grupo");

                int oPos = json.IndexOf("\"opciones\"", gPos);
                if (oPos < 0) break;

                int arrIzq = json.IndexOf('[', oPos);
                if (arrIzq < 0) break;

                // A balanced close is needed because option objects hold nested valores arrays;
                // CerrarDe ignores quotes, so a bracket inside a string value would shift it.
                int arrDer = CerrarDe(json, arrIzq, '[', ']');
                if (arrDer < 0) break;

                GrupoDto g = new GrupoDto();
                // An empty group name becomes 'Opciones'.
                g.Grupo = (grupo == "" ? "Opciones" : grupo);

                string cajon = json.Substring(arrIzq + 1, arrDer - arrIzq - 1);

                // Recorre cada objeto del array de opciones con llaves balanceadas.
                int pos2 = 0;
                while (true)
                {
                    int o2 = cajon.IndexOf('{', pos2);
                    if (o2 < 0) break;

                    // Objects are closed the same balanced way so a nested valores array does not
                    // end them early.
                    int o3 = CerrarDe(cajon, o2, '{', '}');
                    if (o3 < 0) break;

                    string op = cajon.Substring(o2, o3 - o2 + 1);
                    pos2 = o3 + 1;

                    OpcionDto o = new OpcionDto();
                    o.Clave = TextoDe(op, "clave");
                    o.Etiqueta = TextoDe(op, "etiqueta");
                    o.Tipo = TextoDe(op, "tipo");
                    o.Def = TextoDe(op, "def");
                    o.Valor = TextoDe(op, "valor");
                    o.Tiene = (op.IndexOf("\"tiene\":true") >= 0);

                    // A missing tipo defaults to 'texto'.
                    if (o.Tipo == "") o.Tipo = "texto";

                    // valores: [["X","Y"],["Z","W"]]
                    int vPos = op.IndexOf("\"valores\"");
                    // vPos > 0 is enough because index 0 of op always holds its opening brace.
                    if (vPos > 0)
                    {
                        int arrV = op.IndexOf('[', vPos);
                        if (arrV > 0)
                        {
                            int arrVDer = CerrarDe(op, arrV, '[', ']');
                            if (arrVDer > arrV)
                            {
                                string vArr = op.Substring(arrV + 1, arrVDer - arrV - 1);

                                int pos3 = 0;
                                while (true)
                                {
                                    int u1 = vArr.IndexOf('[', pos3);
                                    if (u1 < 0) break;

                                    int u2 = CerrarDe(vArr, u1, '[', ']');
                                    if (u2 < 0) break;

                                    string par = vArr.Substring(u1 + 1, u2 - u1 - 1);
                                    pos3 = u2 + 1;

                                    // A pair with one string uses it as both value and label; an
                                    // empty pair is skipped.
                                    List<string> ch = TextosDe(par);
                                    if (ch.Count < 1) continue;

                                    ValorDto v = new ValorDto();
                                    v.Valor = ch[0];
                                    v.Etiqueta = ch.Count >= 2 ? ch[1] : ch[0];
                                    o.Valores.Add(v);
                                }
                            }
                        }
                    }

                    // Options without clave are dropped, and groups left empty are not returned.
                    if (o.Clave != "") g.Opciones.Add(o);
                }

                if (g.Opciones.Count > 0) salida.Add(g);

                // Resumes after the closing bracket so the next "grupo" search starts past this
                // group.
                pos = arrDer + 1;
            }

            return salida;
        }

        /// <summary>
        /// Recorre `s` desde `desde` (donde hay un `abre`) y devuelve el índice del
        /// cierre balanceado. No considera las comillas.
        /// </summary>
        private static int CerrarDe(string s, int desde, char abre, char cierra)
        {
            // Depth count from desde, which must hold abre: for [a,[b]] from 0 the depth goes 1,
            // 2, 1, 0 and 6 is returned; -1 means no balanced close.
            int prof = 0;
            for (int i = desde; i < s.Length; i++)
            {
                if (s[i] == abre) prof++;
                else if (s[i] == cierra)
                {
                    prof--;
                    if (prof == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Devuelve los textos entre comillas de un fragmento. Toma la secuencia
        /// "["TXT","TXT2"]" y devuelve [TXT, TXT2]. Maneja los escapes \", \\, \n y \r.
        /// </summary>
        private static List<string> TextosDe(string s)
        {
            // Collects every quoted string in the fragment, decoding \", \\, \n and \r; any other
            // escaped character is kept without its backslash, so \t becomes t. For "1","Si" it
            // returns [1, Si].
            List<string> salida = new List<string>();

            int i = 0;
            while (i < s.Length)
            {
                if (s[i] != '\"') { i++; continue; }

                i++;
                StringBuilder act = new StringBuilder();
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '\\' && i + 1 < s.Length)
                    {
                        char n = s[i + 1];
                        if (n == '\"') { act.Append('\"'); i += 2; continue; }
                        if (n == '\\') { act.Append('\\'); i += 2; continue; }
                        if (n == 'n') { act.Append('\n'); i += 2; continue; }
                        if (n == 'r') { act.Append('\r'); i += 2; continue; }
                        act.Append(n); i += 2; continue;
                    }
                    if (c == '\"') { break; }
                    act.Append(c); i++;
                }

                // Skips the closing quote; an unterminated string is still added with what was
                // read.
                i++;
                salida.Add(act.ToString());
            }

            return salida;
        }

        /// <summary>
        /// Lee el logo guardado para el terminal y lo devuelve como data URI.
        ///
        /// Devuelve "" si no hay logo.
        /// </summary>
        public static string LeerLogo(int codterminal, out string error)
        {
            error = "";

            try
            {
                string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"logo\",\"codterminal\":" + codterminal + "}";
                Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
                if (!r.Ok)
                {
                    error = r.Motivo == "" ? "No se pudo leer el logo" : r.Motivo;
                    return "";
                }

                // A reply marked "configurado":false means no logo and returns "" with no error.
                if (r.Json.IndexOf("\"configurado\":false") >= 0) return "";

                string mime = TextoDe(r.Json, "mime");
                string b64  = TextoDe(r.Json, "base64");
                if (b64 == "") return "";
                // A missing mime is taken as PNG.
                if (mime == "") mime = "image/png";

                // JSON may write '/' as '\/', and TextoDe does not decode escapes, so base64
                // slashes are restored here before the data URI is built.
                b64 = b64.Replace("\\/", "/");

                return "data:" + mime + ";base64," + b64;
            }
            catch (Exception e)
            {
                error = e.Message;
                return "";
            }
        }

        /// <summary>
        /// Sube el logo (data URI) del terminal vía endpoint.
        /// </summary>
        public static bool GuardarLogo(int codterminal, string dataUri, out string mensaje)
        {
            mensaje = "";

            try
            {
                // The whole data URI, header and base64 included, travels as one JSON string;
                // base64 has no quotes or backslashes, so EscaparJson leaves it as is.
                StringBuilder cuerpo = new StringBuilder();
                cuerpo.Append("{\"apikey\":\"").Append(EscaparJson(Apikey())).Append("\",");
                cuerpo.Append("\"accion\":\"guardarlogo\",");
                cuerpo.Append("\"codterminal\":").Append(codterminal).Append(",");
                cuerpo.Append("\"imagen\":\"").Append(EscaparJson(dataUri)).Append("\"}");

                // Only the server is updated here; nothing is written to the local database or
                // service.
                Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo.ToString());
                if (!r.Ok)
                {
                    mensaje = r.Motivo == "" ? "No se pudo guardar el logo" : r.Motivo;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                mensaje = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Borra el logo del terminal.
        /// </summary>
        public static bool BorrarLogo(int codterminal, out string mensaje)
        {
            mensaje = "";

            try
            {
                string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"borrarlogo\",\"codterminal\":" + codterminal + "}";
                // Server-only, like GuardarLogo; success means the endpoint answered "ok":true.
                Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
                if (!r.Ok)
                {
                    mensaje = r.Motivo == "" ? "No se pudo borrar el logo" : r.Motivo;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                mensaje = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Todos los tags actuales del terminal. El endpoint los devuelve en
        /// {"tags":{"K":"v",...}}; acá se extrae el objeto y se parten los pares.
        /// </summary>
        public static Dictionary<string, string> LeerTags(int codterminal, out string error)
        {
            Dictionary<string, string> tags = new Dictionary<string, string>();
            error = "";

            string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"accion\":\"tags\",\"codterminal\":" + codterminal + "}";
            Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo);
            if (!r.Ok)
            {
                error = r.Motivo == "" ? "No se pudo leer los ajustes" : r.Motivo;
                return tags;
            }

            int i = r.Json.IndexOf("\"tags\"");
            if (i < 0) return tags;

            int ini = r.Json.IndexOf('{', i);
            if (ini < 0) return tags;

            // The object is closed at the last '}' of the whole reply, which assumes tags is the
            // final member; its own '}' stays in cajon but is skipped because the scan only looks
            // for quotes.
            int fin = r.Json.LastIndexOf('}');
            if (fin <= ini) return tags;

            string cajon = r.Json.Substring(ini + 1, fin - ini - 1);

            int pos = 0;
            while (pos < cajon.Length)
            {
                // Each pair is read as quoted key, ':', quoted value: "A":"1","B":"2" yields A=1
                // and B=2. Values must be strings without escaped quotes, since the next quote
                // ends them, and a repeated key keeps its last value.
                int k1 = cajon.IndexOf('"', pos);
                if (k1 < 0) break;

                int k2 = cajon.IndexOf('"', k1 + 1);
                if (k2 < 0) break;
                string clave = cajon.Substring(k1 + 1, k2 - k1 - 1);

                int dosPuntos = cajon.IndexOf(':', k2);
                if (dosPuntos < 0) break;

                int v1 = cajon.IndexOf('"', dosPuntos);
                if (v1 < 0) break;
                int v2 = cajon.IndexOf('"', v1 + 1);
                if (v2 < 0) break;
                string valor = cajon.Substring(v1 + 1, v2 - v1 - 1);

                tags[clave] = valor;
                pos = v2 + 1;
            }

            return tags;
        }

        /// <summary>
        /// Guarda un paquete de tags (clave:valor) del terminal en la base de este equipo
        /// y en el servidor.
        /// </summary>
        public static bool GuardarTags(int codterminal, Dictionary<string, string> tags, out string mensaje)
        {
            mensaje = "";

            // Empty input is reported as failure with a message, unlike GuardarOpciones.
            if (tags == null || tags.Count == 0)
            {
                mensaje = "No hay ajustes que guardar";
                return false;
            }

            string mensajeBase = "";
            string mensajeVps = "";

            // Por mysql primero y por el endpoint después.
            bool enBase = GuardarTagsEnBase(codterminal, tags, out mensajeBase);
            // The server save runs even when the database save worked; each side's reason ends up
            // in the combined message.
            bool enVps  = GuardarTagsEnVps(codterminal, tags, out mensajeVps);

            if (enBase && enVps)       mensaje = "Guardado en la base y en el servidor";
            else if (enBase)           mensaje = "Guardado en la base de este equipo. El servidor no respondio: " + mensajeVps;
            else if (enVps)            mensaje = "Guardado en el servidor. La base de este equipo no respondio: " + mensajeBase;
            else mensaje = "No se pudo guardar. Base: " + mensajeBase + "  Servidor: " + mensajeVps;

            Conexion.Registrar("guardar tags " + codterminal + ": base=" + enBase + " servidor=" + enVps);

            return (enBase || enVps);
        }

        /// <summary>
        /// Guarda los tags por el endpoint del control center.
        /// </summary>
        private static bool GuardarTagsEnVps(int codterminal, Dictionary<string, string> tags, out string mensaje)
        {
            mensaje = "";

            // Same body shape as GuardarOpcionesEnVps but with action guardarTags and a tags
            // object, and without the later push to the local service.
            StringBuilder cuerpo = new StringBuilder();
            cuerpo.Append("{\"apikey\":\"").Append(EscaparJson(Apikey())).Append("\",");
            cuerpo.Append("\"accion\":\"guardarTags\",");
            cuerpo.Append("\"codterminal\":").Append(codterminal).Append(",");
            cuerpo.Append("\"tags\":{");

            bool primero = true;
            foreach (KeyValuePair<string, string> kv in tags)
            {
                if (!primero) cuerpo.Append(",");
                primero = false;
                cuerpo.Append("\"").Append(EscaparJson(kv.Key)).Append("\":\"").Append(EscaparJson(kv.Value)).Append("\"");
            }
            cuerpo.Append("}}");

            Respuesta r = Post("/app/api/endpoints/pos/terminal.php", cuerpo.ToString());
            if (!r.Ok)
            {
                mensaje = r.Motivo == "" ? "No se pudo guardar los ajustes" : r.Motivo;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Activa la licencia de este terminal contra el Control Center Web. El endpoint
        /// devuelve la serie completa y un mensaje.
        /// </summary>
        public static bool ActivarAqui(int codterminal, string serie, out string serieFinal, out string mensaje)
        {
            // serieFinal starts as the input, so a failure returns the serie unchanged; on success
            // it becomes the reply's serie, which is "" if the reply lacks it.
            serieFinal = serie;
            mensaje = "";

            string cuerpo = "{\"apikey\":\"" + EscaparJson(Apikey()) + "\",\"codterminal\":" + codterminal
                          + ",\"serie\":\"" + EscaparJson(serie) + "\"}";

            // Separate licence endpoint whose body has no accion field, only key, terminal and
            // serie.
            Respuesta r = Post("/app/api/endpoints/pos/licencia-terminal.php", cuerpo);
            if (!r.Ok)
            {
                mensaje = r.Motivo == "" ? "No se pudo activar la licencia" : r.Motivo;
                return false;
            }

            serieFinal = TextoDe(r.Json, "serie");
            mensaje = TextoDe(r.Json, "mensaje");

            return true;
        }

        /// <summary>
        /// Escribe directo en ent_esttrabajo por la conexión a la base.
        /// </summary>
        private static bool GuardarTerminalEnBase(int codterminal, string nombre, int sucursal, int lista, int bodega, int docto, int bodegaCmp, int bodegaAjinv, int doctoCmp, int doctoAjinv, out string mensaje)
        {
            // mensaje is never filled here: a missing connection returns false silently, and SQL
            // errors or exceptions go only to Conexion.Registrar.
            mensaje = "";

            try
            {
                Conexion c = Conexion.Leer();
                if (c == null || !c.Ok) return false;

                string quote = "'";
                string nombreSafe = TextoSql(nombre);

                // Uses Conexion.Leer rather than the Caja connection; only nombre is a quoted
                // literal, and the codes are integers appended directly.
                string sql = "update ent_esttrabajo set nombre = " + quote + nombreSafe + quote
                           + ", codsucursal = " + sucursal
                           + ", codlista = " + lista
                           + ", codbodega_vta = " + bodega
                           + ", codbodega_cmp = " + bodegaCmp
                           + ", codbodega_ajinv = " + bodegaAjinv
                           + ", docto_defecto_vta = " + docto
                           + ", docto_defecto_cmp = " + doctoCmp
                           + ", docto_defecto_ajinv = " + doctoAjinv
                           + ", estadomod = 1"
                           + " where codigo = " + codterminal;

                // Any non-empty text from Ejecutar is treated as an error, logged and turned into
                // false.
                string error = c.Ejecutar(sql);
                if (!string.IsNullOrEmpty(error))
                {
                    Conexion.Registrar("guardar terminal: " + error);
                    return false;
                }

                Conexion.Registrar("guardar terminal: OK por SQL, codigo=" + codterminal);
                return true;
            }
            catch (Exception ex)
            {
                Conexion.Registrar("guardar terminal: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Guarda cada tag en ent_esttrabajo_tags: el valor en valor y valorlong vacío.
        /// </summary>
        private static bool GuardarTagsEnBase(int codterminal, Dictionary<string, string> tags, out string mensaje)
        {
            mensaje = "";

            try
            {
                Conexion c = Conexion.Leer();
                if (c == null || !c.Ok) return false;

                string quote = "'";
                // Tags are written one at a time with no transaction: the first failing insert
                // stops the loop while earlier tags stay saved, so false can mean a partial write.
                foreach (KeyValuePair<string, string> kv in tags)
                {
                    string etiqueta = TextoSql(kv.Key);
                    string valor    = TextoSql(kv.Value);

                    // Borro el tag anterior y escribo el nuevo, así no dependo de que la
                    // tabla tenga una llave única.
                    c.Ejecutar("delete from ent_esttrabajo_tags where codigo = " + codterminal + " and tipo = " + quote + etiqueta + quote);

                    // The preceding delete's result is not checked; this insert decides success.
                    // Unlike BajarALocalPorMysql, fecha is not set here.
                    string sql = "insert into ent_esttrabajo_tags (codigo, tipo, valor, valorlong) values (" + codterminal + ", " + quote + etiqueta + quote + ", " + quote + valor + quote + ", '')";
                    string error = c.Ejecutar(sql);
                    if (!string.IsNullOrEmpty(error))
                    {
                        Conexion.Registrar("guardar tag " + etiqueta + ": " + error);
                        return false;
                    }
                }

                // The logged count is the number of tags requested, all written if this line is
                // reached.
                Conexion.Registrar("guardar tags: OK por SQL, " + tags.Count + " etiquetas");
                return true;
            }
            catch (Exception ex)
            {
                Conexion.Registrar("guardar tags: " + ex.Message);
                return false;
            }
        }
    }
}
