/*
 * Talks to the fingerprint API by building JSON bodies by hand and sending each one through
 * Postear, which returns the raw response text, or an empty string together with an error message.
 * The search, permission, finger-list and enrolment calls look for literal markers such as
 * "ok":true in that text instead of parsing JSON. The list calls cut flat objects out of the first
 * array found after a named key. After the server accepts a sample, Enrolar also writes the same
 * row into a local MySQL replica through the command-line client, and that step only logs its
 * outcome. SesionVigente reuses the search action to test a stored token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Evvodex.CyroZo
{
    // Buscar y enrolar contra la API del servidor, que valida el token y escribe en su base.
    internal static class ClienteHuella
    {
        /// <summary>
        /// Every request from Postear goes to this single endpoint; the accion field in the body
        /// decides what the server does.
        /// </summary>
        public const string URL = "https://servidor-caja.example/caja/api/cliente-huella.php";

        /// <summary>
        /// Overload for callers that do not need the permission flag; it discards puedeFicha.
        /// </summary>
        public static List<ClienteEmpresa> Buscar(string token, int empresa, string modo, string texto, out string error,
                                                  string criterio = "")
        {
            return Buscar(token, empresa, modo, texto, out error, out _, criterio);
        }
        /// <summary>
        /// Always returns a list, which is empty on failure. error is non-empty when the request
        /// fails or the answer lacks "ok":true. A successful answer with no client array yields an
        /// empty list and an empty error.
        /// </summary>
        public static List<ClienteEmpresa> Buscar(string token, int empresa, string modo, string texto, out string error,
                                                  out bool puedeFicha, string criterio = "")
        {
            error = "";
            puedeFicha = false;
            var lista = new List<ClienteEmpresa>();

            // el RUT entra con o sin guion: se pasa a solo digitos, que es como esta en la base;
            // lo que sigue al guion es el digito verificador y no va
            string soloNumeros = "";
            // Digits are collected up to the first hyphen and every other character is skipped, so
            // "12345678-9" and "12.345.678" both give "12345678".
            foreach (char c in texto)
            {
                if (c == '-') break;
                if (c >= '0' && c <= '9') soloNumeros += c;
            }
            // con el criterio "rut" va como RUT y con "codigo" como texto; si no, se ve por lo escrito
            bool rutPuro = criterio == "rut" ? soloNumeros != ""
                         : criterio != "codigo" && soloNumeros.Length >= 6 && soloNumeros.Length >= texto.Length - 2;

            // Token and search text pass through ClienteLogin.Json. Without a criterio, the RUT
            // shape is used when at least six digits were kept and no more than two other
            // characters remain. So "12345678-9" (8 digits, length 10) goes as a bare number, but
            // "12.345.678-9" (length 12) goes as text. Criterio "rut" forces the number whenever
            // any digit was kept, and "codigo" always sends text.
            string cuerpo = "{\"accion\":\"buscar\",\"token\":\"" + ClienteLogin.Json(token) + "\",\"empresa\":"
                          + empresa + ",\"filtro\":\"" + modo + "\",";
            // el RUT va como numero suelto
            cuerpo += rutPuro
                ? "\"rut\":" + soloNumeros + "}"
                : "\"buscar\":\"" + ClienteLogin.Json(texto) + "\"}";

            string resp = Postear(cuerpo, out error);
            // An empty reply means Postear already filled error, so the method returns at once.
            if (resp == "") return lista;
            // This is a plain substring match, so the server must write ok:true with no space
            // after the colon for any result to be read.
            if (resp.IndexOf("\"ok\":true") < 0)
            {
                string e = ClienteLogin.Texto(resp, "error");
                error = e != "" ? e : "no se pudo buscar";
                return lista;
            }

            // el servidor avisa si esta cuenta tiene permiso de fichar a otras
            puedeFicha = resp.IndexOf("\"ficha\":true") >= 0;

            // The array runs from the first '[' after the clientes key to the last ']' anywhere in
            // the response, with both brackets excluded.
            int ini = resp.IndexOf("\"clientes\"");
            if (ini < 0) return lista;
            int a = resp.IndexOf('[', ini), z = resp.LastIndexOf(']');
            if (a < 0 || z <= a) return lista;
            string arr = resp.Substring(a + 1, z - a - 1);

            int p = 0;
            // Each object is taken from a '{' to the next '}', so [{...},{...}] yields two slices.
            // The scan resumes just past each closing brace and stops when no further '{' or '}'
            // is found.
            while (p < arr.Length)
            {
                int ab = arr.IndexOf('{', p);
                if (ab < 0) break;
                int cz = arr.IndexOf('}', ab);
                if (cz < 0) break;
                string obj = arr.Substring(ab, cz - ab + 1);
                var c = new ClienteEmpresa();
                c.Codigo = ClienteLogin.Numero(obj, "codigo");
                c.Rut = ClienteLogin.Numero(obj, "rut");
                c.RutDv = ClienteLogin.Texto(obj, "rut_dv");
                c.Nombre = ClienteLogin.Texto(obj, "nombre");
                c.Tipo = ClienteLogin.Texto(obj, "tipo");
                c.TieneHuella = obj.IndexOf("\"tieneHuella\":true") >= 0;
                // Slices whose nombre reads back empty are dropped.
                if (c.Nombre != "") lista.Add(c);
                p = cz + 1;
            }
            return lista;
        }

        // "amplio":true si esta cuenta puede gestionar huellas de funcionarios y clientes
        public static bool PuedeEnrolarAOtros(string token, int empresa, out string error)
        {
            error = "";
            string cuerpo = "{\"accion\":\"permisos\",\"token\":\"" + ClienteLogin.Json(token) + "\",\"empresa\":" + empresa + "}";
            string resp = Postear(cuerpo, out error);
            // Failing to reach the server reads as no permission. An answer without the amplio
            // marker also gives false, with error left empty.
            if (resp == "") return false;
            return resp.IndexOf("\"amplio\":true") >= 0;
        }

        // La ficha de RRHH, con el token en la direccion.
        public static string UrlFicha(string token, int empresa, string tipo, int rut)
        {
            // The token is escaped with Uri.EscapeDataString, and a null token yields an empty
            // value. The link always asks for view mode.
            return "https://servidor-caja.example/app/ficha/acceso?token=" + Uri.EscapeDataString(token ?? "")
                 + "&empresa=" + empresa + "&tipo=" + tipo + "&rut=" + rut + "&modo=view";
        }

        public static List<ClienteEmpresa> BuscarPorRut(string token, int empresa, int rut, out string error)
        {
            // The number goes through the text search as a funcionario, so the RUT test in Buscar
            // decides its shape. 12345678 has eight digits and is sent as a bare RUT, while 12345
            // has fewer than six and is sent as search text.
            return Buscar(token, empresa, "funcionario", rut.ToString(), out error);
        }
        public static List<ClienteEmpresa> BuscarPorEmail(string token, int empresa, string modo, string email, out string error)
        {
            // Follows the same flow and parsing as Buscar, but the address travels in its own
            // email field. No RUT test runs and no permission flag is read; error is set only by
            // Postear or by a failed ok check.
            var lista = new List<ClienteEmpresa>();
            // el correo va aparte para que el servidor lo busque como tal
            string cuerpo = "{\"accion\":\"buscar\",\"token\":\"" + ClienteLogin.Json(token) + "\",\"empresa\":" + empresa
                          + ",\"filtro\":\"" + modo + "\",\"email\":\"" + ClienteLogin.Json(email) + "\"}";
            string resp = Postear(cuerpo, out error);
            if (resp == "") return lista;
            if (resp.IndexOf("\"ok\":true") < 0)
            {
                string e = ClienteLogin.Texto(resp, "error");
                error = e != "" ? e : "no se pudo buscar";
                return lista;
            }
            int ini = resp.IndexOf("\"clientes\"");
            if (ini < 0) return lista;
            int a = resp.IndexOf('[', ini), z = resp.LastIndexOf(']');
            if (a < 0 || z <= a) return lista;
            string arr = resp.Substring(a + 1, z - a - 1);
            int p = 0;
            while (p < arr.Length)
            {
                int ab = arr.IndexOf('{', p);
                if (ab < 0) break;
                int cz = arr.IndexOf('}', ab);
                if (cz < 0) break;
                string obj = arr.Substring(ab, cz - ab + 1);
                var c = new ClienteEmpresa();
                c.Codigo = ClienteLogin.Numero(obj, "codigo");
                c.Rut = ClienteLogin.Numero(obj, "rut");
                c.RutDv = ClienteLogin.Texto(obj, "rut_dv");
                c.Nombre = ClienteLogin.Texto(obj, "nombre");
                c.Tipo = ClienteLogin.Texto(obj, "tipo");
                c.TieneHuella = obj.IndexOf("\"tieneHuella\":true") >= 0;
                if (c.Nombre != "") lista.Add(c);
                p = cz + 1;
            }
            return lista;
        }

        /// <summary>
        /// Lists the fingers stored on the server for one RUT, using the same brace slicing as the
        /// searches but under the dedos key.
        /// </summary>
        public static List<DedoCliente> Dedos(string token, int empresa, int rut, out string error)
        {
            error = "";
            var lista = new List<DedoCliente>();
            string cuerpo = "{\"accion\":\"dedos\",\"token\":\"" + ClienteLogin.Json(token) + "\",\"empresa\":"
                          + empresa + ",\"rut\":" + rut + "}";
            string resp = Postear(cuerpo, out error);
            if (resp == "") return lista;
            if (resp.IndexOf("\"ok\":true") < 0)
            {
                string e = ClienteLogin.Texto(resp, "error");
                error = e != "" ? e : "no se pudo leer los dedos";
                return lista;
            }
            int ini = resp.IndexOf("\"dedos\"");
            if (ini < 0) return lista;
            int a = resp.IndexOf('[', ini), z = resp.LastIndexOf(']');
            if (a < 0 || z <= a) return lista;
            string arr = resp.Substring(a + 1, z - a - 1);
            int p = 0;
            while (p < arr.Length)
            {
                int ab = arr.IndexOf('{', p);
                if (ab < 0) break;
                int cz = arr.IndexOf('}', ab);
                if (cz < 0) break;
                string obj = arr.Substring(ab, cz - ab + 1);
                var d = new DedoCliente();
                d.Dedo = ClienteLogin.Numero(obj, "dedo");
                d.Md5 = ClienteLogin.Texto(obj, "md5");
                d.Lector = ClienteLogin.Texto(obj, "lector");
                d.Listo = obj.IndexOf("\"listo\":true") >= 0;
                d.EnFicha = obj.IndexOf("\"enFicha\":true") >= 0;
                // Slices whose dedo reads as zero or less are skipped, so an entry without a
                // finger number never reaches the list.
                if (d.Dedo > 0) lista.Add(d);
                p = cz + 1;
            }
            return lista;
        }

        // graba la muestra del dedo de este cliente
        public static bool Enrolar(string token, int empresa, ClienteEmpresa c, int dedo, byte[] template, out string error)
        {
            error = "";
            // A null or empty sample is rejected locally, and no request is sent.
            if (template == null || template.Length == 0)
            {
                error = "La huella vino vacia";
                return false;
            }
            // The template bytes travel as Base64 inside the JSON. The same string is later handed
            // to the replica copy, so both stores receive identical bytes.
            string base64 = Convert.ToBase64String(template);
            // The reader label is fixed, and the machine name and Windows user name go with every
            // enrolment.
            string cuerpo = "{\"accion\":\"enrolar\",\"token\":\"" + ClienteLogin.Json(token) + "\",\"empresa\":"
                          + empresa + ",\"rut\":" + c.Rut + ",\"dedo\":" + dedo + ","
                          + "\"lector\":\"U.are.U\",\"pcname\":\"" + ClienteLogin.Json(Environment.MachineName) + "\",\"usuario\":\""
                          + ClienteLogin.Json(Environment.UserName) + "\",\"huella\":\"" + base64 + "\"}";
            string resp = Postear(cuerpo, out error);
            if (resp == "") return false;
            if (resp.IndexOf("\"ok\":true") >= 0)
            {
                // The replica copy runs only after the server confirms. Its outcome never changes
                // the true returned here, because it catches and logs every error itself.
                GuardarEnEsclavaLocal(empresa, c, dedo, base64);
                return true;
            }
            string e = ClienteLogin.Texto(resp, "error");
            error = e != "" ? e : "no se pudo guardar";
            return false;
        }

        // Replica la fila de la huella tambien en la esclava local.
        private static void GuardarEnEsclavaLocal(int empresa, ClienteEmpresa c, int dedo, string base64)
        {
            try
            {
                // Each missing prerequisite ends the copy silently, without a log entry: no
                // replica connection for this empresa, no mysql client path, or no database name.
                if (!EsclavaLocal.TieneConexion(empresa)) return;

                string mysql = EsclavaLocal.ClienteMysql();
                if (mysql == "") return;
                // The port stays 3306 unless DbPuerto parses to a positive integer.
                int puerto = 3306;
                int tmp = 0;
                if (int.TryParse(Terminal.LeerTexto(empresa, "DbPuerto"), out tmp) && tmp > 0)
                    puerto = tmp;
                string baseDatos = Terminal.LeerTexto(empresa, "DbBase");
                if (baseDatos == "") return;

                // Backslashes and single quotes are doubled so the name and check digit stay
                // inside their SQL string literals.
                string nom = (c.Nombre ?? "").Replace("\\", "\\\\").Replace("'", "''");
                string dv = (c.RutDv ?? "").Replace("\\", "\\\\").Replace("'", "''");
                // REPLACE INTO swaps out any row that collides on a unique key of ent_huellas. The
                // database itself decodes the Base64 and derives md5 from the decoded bytes,
                // storing calidad 0, activa 1 and the current Unix time.
                string sql = "replace into ent_huellas "
                    + "(codent, rut, rut_dv, nombre, dedo, huella, md5, calidad, lector, activa, fecha_enrola) "
                    + "values (" + empresa + ", " + c.Rut + ", '" + dv + "', '" + nom + "', " + dedo
                    + ", from_base64('" + base64 + "'), md5(from_base64('" + base64 + "')), "
                    + "0, 'U.are.U', 1, unix_timestamp())";

                // el SQL por un archivo temporal y no por la consola, para no comerse comillas ni acentos
                string archivo = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evvodex-huella.sql");
                // The file is written as UTF-8 to match the utf8mb4 character set passed to the
                // client.
                System.IO.File.WriteAllText(archivo, sql, System.Text.Encoding.UTF8);

                string clave = EsclavaLocal.CLAVE_ROOT_POR_DEFECTO;

                string error = "";
                try
                {
                    var pi = new System.Diagnostics.ProcessStartInfo();
                    pi.FileName = "cmd.exe";
                    // cmd.exe is needed for the '<' redirection that feeds the file to mysql. The
                    // outer pair of quotes around the whole command is the pair cmd /c strips, and
                    // quote characters are removed from the database name.
                    pi.Arguments = "/c \"\"" + mysql + "\" --protocol=TCP -h 127.0.0.1 -P " + puerto
                                 + " -u root -D \"" + baseDatos.Replace("\"", "") + "\""
                                 + " --default-character-set=utf8mb4 < \"" + archivo + "\"\"";
                    // la clave va en el entorno de mysql y no en la linea de ordenes, que otros procesos pueden leer
                    pi.EnvironmentVariables["MYSQL_PWD"] = clave;
                    pi.UseShellExecute = false;
                    pi.CreateNoWindow = true;
                    pi.RedirectStandardError = true;
                    pi.RedirectStandardOutput = true;
                    using (var p = System.Diagnostics.Process.Start(pi))
                    {
                        // las salidas se leen sin bloquear, para que el tope de 60 segundos alcance a correr
                        var tSalida = p.StandardOutput.ReadToEndAsync();
                        var tError = p.StandardError.ReadToEndAsync();
                        // After 60000 ms the process is killed and a timeout message is recorded.
                        // Otherwise the stderr text becomes the error, and a nonzero exit with
                        // empty stderr is reported with the exit code and the trimmed stdout.
                        if (!p.WaitForExit(60000))
                        {
                            try { p.Kill(); } catch { }
                            error = "mysql no respondio en 60 segundos";
                        }
                        else
                        {
                            error = tError.Result;
                            if (p.ExitCode != 0 && error == "")
                                error = "mysql termino con " + p.ExitCode + ": " + tSalida.Result.Trim();
                        }
                    }
                }
                catch (Exception e) { error = e.Message; }
                finally { try { System.IO.File.Delete(archivo); } catch { } }

                // This entry is written for every attempt that reached the process step,
                // successful or not, with the error appended when there is one. The temporary file
                // has already been deleted in the finally block.
                Bitacora.Anotar("huella: copiada a la esclava, rut " + c.Rut + " dedo " + dedo
                    + (error != "" ? "  error=" + error : ""));
            }
            catch (Exception e)
            {
                // Anything thrown outside the process step, such as a failure writing the
                // temporary file, ends up here and is only logged.
                Bitacora.Anotar("huella: no se pudo copiar a la esclava: " + e.Message);
            }
        }

        // mira si lo que tiene guardado sigue andando, sin hacer nada mas.
        public static bool SesionVigente(string token, int empresa, out string error)
        {
            error = "";
            // A null or empty token is treated as not current, and no request is made.
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                // This search for the text a is sent only to see whether the server rejects the
                // token; its results are ignored.
                string cuerpo = "{\"accion\":\"buscar\",\"token\":\"" + ClienteLogin.Json(token) + "\",\"empresa\":"
                              + empresa + ",\"filtro\":\"cliente\",\"texto\":\"a\"}";
                string resp = Postear(cuerpo, out error);
                // No reply at all counts as not current, with Postear's error left in place.
                if (resp == "") return false;
                // con el token malo el servidor responde "sesion no valida"
                if (resp.IndexOf("sesion no valida", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    error = "sesion no valida, entre de nuevo";
                    return false;
                }
                // cualquier respuesta (incluso sin nada encontrado) cuenta como vigente
                return true;
            }
            catch { return false; }
        }

        private static string Postear(string cuerpo, out string error)
        {
            error = "";
            try
            {
                // This assignment sets the protocol for the whole process, not only this request,
                // and limits it to TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var req = (HttpWebRequest)WebRequest.Create(URL);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Both the wait for the response and each stream read are capped at 25 seconds.
                req.Timeout = 25000;
                req.ReadWriteTimeout = 25000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] bytes = Encoding.UTF8.GetBytes(cuerpo);
                // ContentLength is the UTF-8 byte count, which is larger than the character count
                // when the body contains accented text.
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException we)
            {
                // algunos errores 4xx/5xx de este servidor vienen con cuerpo JSON
                try
                {
                    // When the failed response carries a body, it is returned like a normal reply
                    // with error left empty, so callers still find the server's error field. Only
                    // failures without a readable body produce the generic message.
                    if (we.Response != null)
                    {
                        using (var sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                            return sr.ReadToEnd();
                    }
                }
                catch { }
                error = "no se pudo hablar con el servidor";
                return "";
            }
            catch (Exception ex)
            {
                // Any other failure returns an empty string with the exception message, which
                // every caller treats as no reply.
                error = ex.Message;
                return "";
            }
        }
    }
}
