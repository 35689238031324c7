/*
 * Sets up a local MariaDB or MySQL database for one company on this machine and records how to
 * reach it. Preparar runs the whole path. It first detects an engine by port, binary or service;
 * if none is found it downloads, checks, installs and starts one, and it upgrades an engine older
 * than major version 11. It then takes the database name from the registry, builds the database
 * through a Node.js script and flags it as a disconnected branch. Every SQL call runs mysql.exe as
 * a child process through SqlEn, and the final connection is stored both in Terminal and in the
 * registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Evvodex.CyroZo
{
    /**
     * La base local del portatil.
     *
     * Comprueba si ya hay un MariaDB o MySQL en el equipo. Si no lo hay, baja el instalador,
     * verifica su md5, lo instala en silencio y espera a que el motor arranque. Despues crea la
     * base local con src\crear-base-local.js, la deja marcada como sucursal desconectada y guarda
     * la conexion.
     */
    internal static class EsclavaLocal
    {
        // md5 del instalador de MariaDB 11.8 de 64 bits
        public const string MD5_MSI = "9abe2b82a1bdcbefd2d148c89bccf665";

        /// <summary>
        /// Used as the root password when installing, when building and flagging the local
        /// database, and as the fallback password in Consultar when Terminal has none stored.
        /// </summary>
        public const string CLAVE_ROOT_POR_DEFECTO = "<clave-root>"; // la clave estandar para root

        /// <summary>
        /// Primary download source; Descargar tries it first with a five-minute limit before
        /// switching to UrlMSIRespaldo.
        /// </summary>
        private static string UrlMSI() { return "https://descargas.example/install/bin/mariadb_64.msi"; }

        // Ruta de respaldo cuando la principal falla o no termina a tiempo.
        private static string UrlMSIRespaldo()
        {
            string raiz = "https://respaldo.example";
            // TrimEnd removes any trailing slash from the root before the path is appended, so the
            // joined URL has exactly one slash between them whichever way the root is written.
            return raiz.TrimEnd('/') + "/app/actualizacion/instaladores/mariadb_64.msi";
        }

        // Las rutas donde suelen quedar el mysqld de un MariaDB/MySQL.
        private static readonly string[] RUTAS_MYSQLD = new string[] {
            @"C:\Program Files\MariaDB 11.8\bin\mysqld.exe",
            @"C:\Program Files\MariaDB 11.4\bin\mysqld.exe",
            @"C:\Program Files\MariaDB 10.11\bin\mysqld.exe",
            @"C:\Program Files\MariaDB 10.6\bin\mysqld.exe",
            @"C:\Program Files\MariaDB 10.5\bin\mysqld.exe",
            @"C:\Program Files\MariaDB 10.4\bin\mysqld.exe",
            @"C:\Program Files\MariaDB 10.3\bin\mysqld.exe",
            @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysqld.exe",
            @"C:\Program Files (x86)\MariaDB 10.3\bin\mysqld.exe",
            @"C:\Program Files (x86)\AlriRa\Bin\mysqld.exe"
        };

        // Los nombres de servicio con que suele quedar registrado el motor
        private static readonly string[] NOMBRES_SERVICIO = new string[] {
            "MariaDB", "MySQL", "mariadb", "MariaDBTECSF", "MySQL80"
        };

        // Clave de la conexion en Terminal.Tabla
        public const string K_HOST = "DbHost";
        /// <summary>
        /// These keys are written together by GuardarConexion and blanked together by
        /// BorrarConexion; Consultar reads them back and fills in defaults for host, user, password
        /// and port when they are empty.
        /// </summary>
        public const string K_PUERTO = "DbPuerto";
        public const string K_BASE = "DbBase";
        public const string K_USUARIO = "DbUsuario";
        public const string K_CLAVE = "DbClave";
        public const string K_ROOT = "DbRootClave";      // la clave de root de ese MariaDB
        public const string K_ESCLAVA = "EsclavaLocal";  // "1" si ya esta hecha

        /* ------------------------------------------------------------- deteccion */

        // Busca de tres maneras:
        //   1. un puerto 3306/3307/3308 que responda
        //   2. un mysqld.exe en las carpetas donde lo deja cada instalador
        //   3. un servicio con cualquiera de esos nombres, parado o no
        public static bool HayServidor(out int puerto, out string comoSupo)
        {
            // The out values are set first so every return false leaves puerto at 0 and comoSupo
            // empty.
            puerto = 0;
            comoSupo = "";

            // The probes stop at the first hit, in the order 3306, 3307, 3308, so the lowest
            // responding port wins.
            foreach (int p in new int[] { 3306, 3307, 3308 })
            {
                if (PuertoAbierto(p)) { puerto = p; comoSupo = "responde en el puerto " + p; return true; }
            }
            foreach (string ruta in RUTAS_MYSQLD)
            {
                // A binary on disk counts as a server even though nothing answered, and 3306 is
                // assumed as its port; exceptions from odd paths are swallowed so the scan
                // continues.
                try { if (File.Exists(ruta)) { puerto = 3306; comoSupo = "esta instalado en " + ruta + " pero no responde"; return true; } }
                catch { }
            }
            foreach (string nombre in NOMBRES_SERVICIO)
            {
                try
                {
                    // sc.exe query prints SERVICE_NAME only for a registered service, so that text
                    // is the test; stopped services count too.
                    Process q = Process.Start(new ProcessStartInfo
                    {
                        FileName = "sc.exe", Arguments = "query " + nombre,
                        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                    });
                    // Output is read asynchronously before waiting, so a full pipe cannot hold the
                    // child open; if sc does not exit within 5 seconds it is killed and sc stays
                    // empty, which counts as not found.
                    Task<string> lecturaSc = q.StandardOutput.ReadToEndAsync();
                    string sc = "";
                    if (q.WaitForExit(5000)) { try { sc = lecturaSc.Result; } catch { } }
                    else { try { q.Kill(); } catch { } }
                    if (sc.IndexOf("SERVICE_NAME", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        puerto = 3306; comoSupo = "el servicio " + nombre + " esta registrado"; return true;
                    }
                }
                catch { }
            }
            return false;
        }

        public static bool PuertoAbierto(int puerto)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    // BeginConnect plus a 1200 ms wait bounds each probe; a plain Connect on a
                    // closed or filtered port could block far longer.
                    var t = c.BeginConnect("127.0.0.1", puerto, null, null);
                    if (!t.AsyncWaitHandle.WaitOne(1200)) return false;
                    // EndConnect throws on a refused connection, which the catch turns into false.
                    c.EndConnect(t);
                    return c.Connected;
                }
            }
            catch { return false; }
        }

        /* ------------------------------------------------------------- instalacion */

        // Baja el instalador avisando del avance y vigilando la cancelacion.
        public static bool Descargar(out string archivo, Action<long, long> avance, Func<bool> cancelar, out string error)
        {
            archivo = "";
            error = "";
            try
            {
                // The installer always lands at the same temp path, and any earlier copy is
                // deleted so a stale or partial file is never mistaken for a fresh download.
                string carpeta = Path.Combine(Path.GetTempPath(), "EVVODEX-Instalacion");
                Directory.CreateDirectory(carpeta);
                string destino = Path.Combine(carpeta, "mariadb_64.msi");
                if (File.Exists(destino)) File.Delete(destino);

                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "AlriRa");
                    long total = 0, recibido = 0;
                    // The handler reports each progress event and checks the cancel callback; when
                    // cancelar returns true it calls CancelAsync on the same WebClient.
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                    {
                        total = e.TotalBytesToReceive; recibido = e.BytesReceived;
                        if (avance != null) avance(recibido, total);
                        if (cancelar != null && cancelar()) { try { wc.CancelAsync(); } catch { } }
                    };
                    // Con tope duro: si la ruta principal falla o no termina en 5 minutos se sigue con el respaldo.
                    try
                    {
                        // A WebException here, including the timeout raised by DescargarConTope,
                        // sends control to the backup source, except a user cancel; a WebException
                        // from the backup instead reaches the outer catch.
                        DescargarConTope(wc, UrlMSI(), destino, 300000); // 5 minutos
                    }
                    catch (WebException we)
                    {
                        // Una cancelacion del usuario no sigue con el respaldo: llega al catch de afuera.
                        if (we.Status == WebExceptionStatus.RequestCanceled) throw;
                        // Progress counters are reset so the backup download reports from zero
                        // instead of continuing the first attempt's numbers.
                        total = 0; recibido = 0;
                        // Se borra lo que haya quedado de la ruta principal antes de bajar del respaldo.
                        if (File.Exists(destino)) { try { File.Delete(destino); } catch { } }
                        DescargarConTope(wc, UrlMSIRespaldo(), destino, 300000);
                    }
                    if (total <= 0) total = recibido;
                }
                // Anything under 1,000,000 bytes is treated as a truncated or error download and
                // deleted, even if no exception was raised; the md5 check in Preparar comes
                // afterwards.
                if (!File.Exists(destino) || new FileInfo(destino).Length < 1000000)
                {
                    error = "El archivo bajo incompleto";
                    try { File.Delete(destino); } catch { }
                    return false;
                }
                archivo = destino;
                return true;
            }
            catch (WebException we)
            {
                // RequestCanceled is the status WebClient reports after CancelAsync, so it is
                // shown as a user cancellation rather than a network failure.
                error = we.Status == WebExceptionStatus.RequestCanceled ? "Se cancelo la descarga" : "No se pudo bajar el instalador: " + we.Message;
                return false;
            }
            catch (Exception e) { error = "No se pudo bajar el instalador: " + e.Message; return false; }
        }

        // WebClient.DownloadFileTaskAsync en su propia tarea con tope: si falla o no termina a tiempo se lanza WebException.
        private static void DescargarConTope(WebClient wc, string url, string destino, int milisegundos)
        {
            // DownloadFileTaskAsync, which raises the progress events and stops on CancelAsync, is
            // started from a pool task, so those events never wait on the caller's thread; Task.Wait
            // returns false when the limit passes first, and throws AggregateException when the
            // download fails: its cause goes on as a WebException, which Descargar catches.
            Task tarea = Task.Factory.StartNew(() => wc.DownloadFileTaskAsync(new Uri(url), destino)).Unwrap();
            bool termino;
            try { termino = tarea.Wait(milisegundos); }
            catch (AggregateException ae)
            {
                Exception causa = ae.InnerException ?? ae;
                throw causa as WebException ?? new WebException(causa.Message, causa);
            }
            if (!termino)
            {
                // Se corta la descarga y se espera que suelte el WebClient, para que el respaldo
                // lo pueda usar.
                try { wc.CancelAsync(); tarea.Wait(10000); } catch { }
                // The partial file is removed before throwing, so a timed-out attempt leaves no
                // file behind for the caller's size check.
                try { if (File.Exists(destino)) File.Delete(destino); } catch { }
                throw new WebException("La descarga no termino en " + (milisegundos / 1000) + " segundos");
            }
        }

        /// <summary>
        /// Returns the hash as 32 lowercase hex characters, matching the format of MD5_MSI; any
        /// read failure returns an empty string, which never equals the expected hash, so Preparar
        /// then refuses the installer.
        /// </summary>
        public static string Md5De(string ruta)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = File.OpenRead(ruta))
                {
                    byte[] hash = md5.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        // Instala el msi. El puerto y la clave de root los pone el propio instalador con
        // PORT= y PASSWORD=, de modo que /q no se queda parado esperando nada.
        public static bool Instalar(string msi, int puerto, string claveRoot, out string error)
        {
            error = "";
            try
            {
                if (!File.Exists(msi)) { error = "No esta el instalador"; return false; }
                // The service name MariaDB64 set here is the first name ArrancarServicio tries;
                // the path and password are wrapped in quotes so spaces survive on the msiexec
                // command line.
                string args = "/i \"" + msi + "\" /norestart SERVICENAME=MariaDB64 DEFAULTUSER=root PORT=" + puerto
                    + " PASSWORD=\"" + claveRoot + "\" UTF8=1 /passive /q";
                Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = "msiexec.exe", Arguments = args,
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                });
                // msiexec gets up to 15 minutes (900000 ms); on timeout it is killed and the
                // install is reported as failed.
                if (!p.WaitForExit(900000)) { error = "La instalacion no termino en 15 minutos"; try { p.Kill(); } catch { } return false; }
                // 0 = bien, 3010 = bien pero pide reiniciar
                if (p.ExitCode != 0 && p.ExitCode != 3010) { error = "El instalador termino con codigo " + p.ExitCode; return false; }
                return true;
            }
            catch (Exception e) { error = "No se pudo instalar: " + e.Message; return false; }
        }

        // Arranca el servicio de MariaDB que el msi dejo instalado (MariaDB64 es el nombre del servicio que pone el msi),
        // o el de un motor que ya estaba instalado pero parado
        public static void ArrancarServicio()
        {
            // All five names are tried, not only the first; sc start on a missing or already
            // running service just fails and is ignored, so the order only matters for timing.
            string[] nombres = new string[] { "MariaDB64", "MariaDBTECSF", "MariaDB", "MySQL", "MySQL80" };
            foreach (string n in nombres)
            {
                try
                {
                    Process p = Process.Start(new ProcessStartInfo
                    {
                        FileName = "sc.exe", Arguments = "start " + n,
                        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                    });
                    // Each start waits at most 20 seconds, so the loop can take up to about 100
                    // seconds before returning; the result is never checked here, and Preparar
                    // relies on EsperarServidor instead.
                    p.WaitForExit(20000);
                }
                catch { }
            }
        }

        // Espera a que el motor este recibiendo conexiones (max. segundos)
        public static bool EsperarServidor(int puerto, int segundos)
        {
            // Each round costs up to 1.2 s of probing plus 700 ms of sleep, so 90 seconds gives
            // roughly 45 to 130 probes depending on how fast refusals come back.
            DateTime hasta = DateTime.Now.AddSeconds(segundos);
            while (DateTime.Now < hasta) { if (PuertoAbierto(puerto)) return true; Thread.Sleep(700); }
            return false;
        }

        /* ------------------------------------------------------------- mysql.exe */

        public static string ClienteMysql()
        {
            // The folders are searched in the same order as RUTAS_MYSQLD and the first existing
            // mysql.exe wins; an empty result tells every caller to stop without running SQL.
            string[] cand = new string[] {
                @"C:\Program Files\MariaDB 11.8\bin\mysql.exe",
                @"C:\Program Files\MariaDB 11.4\bin\mysql.exe",
                @"C:\Program Files\MariaDB 10.11\bin\mysql.exe",
                @"C:\Program Files\MariaDB 10.6\bin\mysql.exe",
                @"C:\Program Files\MariaDB 10.5\bin\mysql.exe",
                @"C:\Program Files\MariaDB 10.4\bin\mysql.exe",
                @"C:\Program Files\MariaDB 10.3\bin\mysql.exe",
                @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysql.exe",
                @"C:\Program Files (x86)\MariaDB 10.3\bin\mysql.exe",
                @"C:\Program Files (x86)\AlriRa\Bin\mysql.exe"
            };
            foreach (string c in cand)
            {
                try { if (File.Exists(c)) return c; } catch { }
            }
            return "";
        }

        // Ejecuta una sentencia contra un motor y devuelve la salida (con -N -B: sin encabezado).
        public static string SqlHost(string mysql, string host, int puerto, string usuario, string clave, string baseDatos, string sentencia, out string error)
        {
            // Same as SqlEn but public, for remote hosts; the output is tab-separated rows without
            // headers, and errors return an empty string with error set.
            return SqlEn(mysql, host, puerto, usuario, clave, baseDatos, sentencia, out error);
        }

        // Consulta por empresa: usa la conexion guardada en Terminal.
        public static string Consultar(int empresa, string sentencia)
        {
            string error;
            // Discards the error text, so callers of this overload cannot tell an empty result
            // from a failure.
            return Consultar(empresa, sentencia, out error);
        }

        // Consulta por empresa y devuelve el motivo si fallo.
        public static string Consultar(int empresa, string sentencia, out string error)
        {
            error = "";
            try
            {
                string mysql = ClienteMysql();
                if (mysql == "") { error = "no hay mysql.exe"; return ""; }
                string host = Terminal.LeerTexto(empresa, K_HOST), bd = Terminal.LeerTexto(empresa, K_BASE),
                    usuario = Terminal.LeerTexto(empresa, K_USUARIO), clave = Terminal.LeerTexto(empresa, K_CLAVE);
                int puerto = 3306; int p = 0;
                if (int.TryParse(Terminal.LeerTexto(empresa, K_PUERTO), out p) && p > 0) puerto = p;
                if (host == "") host = "127.0.0.1";
                if (usuario == "") usuario = "root";
                if (clave == "") clave = CLAVE_ROOT_POR_DEFECTO;
                // Only the database name has no default, because querying without one would run
                // against no schema.
                if (bd == "") { error = "la empresa no tiene base"; return ""; }
                return SqlEn(mysql, host, puerto, usuario, clave, bd, sentencia, out error);
            }
            catch (Exception e) { error = e.Message; return ""; }
        }

        /// <summary>
        /// Runs the statements for their side effects and returns only the error text; an empty
        /// string means mysql exited with code 0.
        /// </summary>
        public static string Ejecutar(int empresa, string sentencias)
        {
            string error;
            Consultar(empresa, sentencias, out error);
            return error;
        }

        // Sentencia sin base concreta: para crear la base de la empresa
        public static string Sql(string mysql, int puerto, string usuario, string clave, string sentencia, out string error)
        {
            // Passing an empty database makes SqlEn leave out -D, so the statement runs with no
            // default schema, as CREATE DATABASE needs.
            return SqlEn(mysql, "127.0.0.1", puerto, usuario, clave, "", sentencia, out error);
        }

        private static string SqlEn(string mysql, string host, int puerto, string usuario, string clave, string baseDatos, string sentencia, out string error)
        {
            error = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = mysql, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
                };
                // Every value from outside goes through Argumento so spaces, quotes or backslashes
                // in the host, user or SQL reach mysql.exe as single arguments; the password goes in
                // MYSQL_PWD, off the command line, where other processes could read it.
                string db = string.IsNullOrEmpty(baseDatos) ? "" : " -D " + Argumento(baseDatos);
                psi.Arguments = "--protocol=TCP -h " + Argumento(host) + " -P " + puerto + db + " -u " + Argumento(usuario)
                    + " --default-character-set=utf8mb4 -N -B -e " + Argumento(sentencia);
                psi.EnvironmentVariables["MYSQL_PWD"] = clave ?? "";
                Process p = Process.Start(psi);
                // Closing stdin immediately makes sure mysql never waits for typed input; the
                // statement comes only from -e.
                try { p.StandardInput.Close(); } catch { }
                // Both pipes are drained concurrently before WaitForExit; reading one stream
                // synchronously could deadlock if the other filled its buffer.
                Task<string> tSalida = p.StandardOutput.ReadToEndAsync();
                Task<string> tError = p.StandardError.ReadToEndAsync();
                // On a 60-second timeout the process is killed and an empty string is returned
                // with the timeout message as error.
                if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } error = "mysql no respondio en 60 segundos"; return ""; }
                string salida = ""; string err = "";
                try { salida = tSalida.Result; } catch { }
                try { err = tError.Result; } catch { }
                // A nonzero exit reports mysql's stderr text, or the exit code if stderr was
                // empty, and discards any partial output.
                if (p.ExitCode != 0) { error = err.Trim(); if (error == "") error = "mysql termino con codigo " + p.ExitCode; return ""; }
                return salida;
            }
            catch (Exception e) { error = e.Message; return ""; }
        }

        // Un argumento entre comillas para la linea de ordenes, con comillas y barras escapadas.
        private static string Argumento(string valor)
        {
            // Quotes one value by the usual Windows command-line parsing rules: backslashes count
            // as literal unless they come before a quote. Example: a"b becomes "a\"b", and C:\dir\
            // becomes "C:\dir\\" so the closing quote is not escaped.
            StringBuilder sb = new StringBuilder("\"");
            int barras = 0;
            foreach (char c in valor ?? "")
            {
                // Backslashes are held back and counted until the next character shows whether
                // they come before a quote.
                if (c == '\\') { barras++; continue; }
                // Before a quote each pending backslash is doubled and one more escapes the quote
                // itself: two backslashes then a quote give five backslashes and the quote.
                if (c == '"') { sb.Append('\\', barras * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', barras); sb.Append(c); }
                barras = 0;
            }
            // Trailing backslashes are doubled because they sit right before the closing quote
            // added next.
            sb.Append('\\', barras * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /* ------------------------------------------------------------- nombre de la base */

        // El RUT sin puntos, sin el guion, sin la letra, rellenado a 9 digitos
        public static string RutParaBase(string rut, int empresa)
        {
            // Company 1000 always gets this fixed name, whatever RUT is passed.
            if (empresa == 1000) return "000000094"; // el nombre de la base del catalogo demo
            // Dots and spaces go first, so 12.345.678-9 becomes 12345678-9 before the verifier is
            // cut.
            string r = (rut ?? "").Trim().Replace(".", "").Replace(" ", "");
            int guion = r.IndexOf('-');
            // With a hyphen, everything from the hyphen on is dropped: 12345678-9 gives 12345678.
            if (guion > 0)
            {
                r = r.Substring(0, guion);
            }
            else if (r.Length > 0 && !char.IsDigit(r[r.Length - 1]))
            {
                // Without a hyphen, a trailing letter is the verifier: 12345678K gives 12345678.
                r = r.Substring(0, r.Length - 1); // quita la letra
            }
            else if (r.Length == 9)
            {
                // un numero suelto de 9 digitos es un RUT con su verificador pegado
                r = r.Substring(0, r.Length - 1); // quita el verificador suelto
            }
            // Any non-digits left are removed; if nothing remains the company number stands in, so
            // an empty RUT for company 5 gives 000000005.
            StringBuilder sb = new StringBuilder();
            foreach (char c in r) { if (char.IsDigit(c)) sb.Append(c); }
            string d = sb.ToString();
            if (d == "") d = empresa.ToString();
            // Left padding gives a fixed width: 12345678 becomes 012345678; a longer digit string
            // is kept whole, since PadLeft never truncates.
            return d.PadLeft(9, '0');
        }

        // El nombre que le corresponde a esta empresa
        public static string NombreBase(int empresa, string rut)
        {
            // Company 1000 has its own name here instead of the prefix plus RutParaBase.
            if (empresa == 1000) return "evvodex_demo";
            return "evvodex_" + RutParaBase(rut, empresa);
        }

        // El usuario es el RUT sin el digito verificador
        public static string NombreUsuario(int empresa, string rut)
        {
            // Same nine-character value as the suffix of NombreBase, so the user and the database
            // share the RUT digits.
            return RutParaBase(rut, empresa);
        }

        // Una clave al azar de 24 caracteres.
        public static string ClaveAlAzar()
        {
            // The 57 characters leave out look-alikes such as I, O, l, 0 and 1.
            const string letras = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            StringBuilder sb = new StringBuilder();
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] b = new byte[4];
                for (int i = 0; i < 24; i++)
                {
                    rng.GetBytes(b);
                    // Each character takes 4 random bytes read as an unsigned 32-bit integer,
                    // modulo 57, as the index into letras.
                    sb.Append(letras[(int)(BitConverter.ToUInt32(b, 0) % (uint)letras.Length)]);
                }
            }
            return sb.ToString();
        }

        // Crea la base con el nombre que le corresponde y comprueba que exista.
        public static bool CrearBase(string mysql, int puerto, string claveRoot, int empresa, string rut, string claveBase, out string error)
        {
            error = "";
            string bd = NombreBase(empresa, rut);
            // The name is inserted into the SQL inside backticks; it comes from NombreBase, so it
            // is evvodex_ plus digits or the fixed demo name.
            string sql = "CREATE DATABASE IF NOT EXISTS `" + bd + "` "
                + "CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;";
            string salida = Sql(mysql, puerto, "root", claveRoot, sql, out error);
            if (error != "") return false;
            // A second query confirms the schema exists; with -N -B the output is just the count,
            // so success means it trims to exactly 1.
            string chequeo = Sql(mysql, puerto, "root", claveRoot, "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = '" + bd + "';", out error);
            if (error != "") return false;
            return chequeo.Trim() == "1";
        }

        // Lee la base anotada en SOFTWARE\EVVODEX\Conexion, en CurrentUser y LocalMachine y en las
        // vistas de 64 y 32 bits. Descarta nombres vacios o con espacios. Prefiere la base de un
        // servidor remoto; si solo hay una local, devuelve esa.
        public static string BaseDeLaConexion()
        {
            // Only the first non-empty value of each kind is kept, so earlier locations win within
            // their kind.
            string local = "";  // base anotada con un servidor local
            string nube = "";   // base anotada con un servidor remoto

            // Order searched: CurrentUser 64-bit, CurrentUser 32-bit, LocalMachine 64-bit,
            // LocalMachine 32-bit; a missing key or an access error just skips to the next.
            foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView vista in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey k = RegistryKey.OpenBaseKey(hive, vista))
                    using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\EVVODEX\Conexion"))
                    {
                        if (c == null) continue;
                        string servidor = Convert.ToString(c.GetValue("Servidor", "")).Trim();
                        string leida = Convert.ToString(c.GetValue("Base", "")).Trim();
                        // A name with a space is skipped because it cannot be a plain database
                        // name.
                        if (leida == "" || leida.IndexOf(' ') >= 0) continue;
                        // An empty server counts as local, together with the usual loopback
                        // spellings.
                        bool esLocal = servidor == "" || servidor == "127.0.0.1" || servidor == "." || servidor == "::1"
                            || servidor.Equals("localhost", StringComparison.OrdinalIgnoreCase);
                        if (esLocal) { if (local == "") local = leida; }
                        else { if (nube == "") nube = leida; }
                    }
                }
                catch { }
            }
            if (nube != "") return nube;
            return local;
        }

        // Pregunta al servidor central como se llama la base de esta empresa.
        public static string BaseDelCentral(int empresa)
        {
            try
            {
                // Company codes of zero or below are never looked up.
                if (empresa <= 0) return "";
                string mysql = ClienteMysql();
                if (mysql == "") return "";

                string host = "", baseCentral = "", usuario = "", clave = ""; int puerto = 3306;
                // Unlike BaseDeLaConexion, this reads only LocalMachine in the process's default
                // registry view.
                using (RegistryKey llave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Conexion"))
                {
                    if (llave == null) return "";
                    host = Convert.ToString(llave.GetValue("Servidor", "")).Trim();
                    baseCentral = Convert.ToString(llave.GetValue("Base", "")).Trim();
                    usuario = Convert.ToString(llave.GetValue("Usuario", "")).Trim();
                    clave = Convert.ToString(llave.GetValue("Clave", "")).Trim();
                    int.TryParse(Convert.ToString(llave.GetValue("Puerto", "3306")), out puerto);
                }

                if (host == "" || baseCentral == "") return "";
                string e;
                // The company number is an int, so it goes into the SQL as digits; the query error
                // is ignored and an empty result means unknown.
                string salida = SqlHost(mysql, host, puerto, usuario, clave, baseCentral, "select tec_db from ent_entidades where codigo = " + empresa + " limit 1", out e);
                salida = (salida ?? "").Trim();
                // Empty output or output with a space, such as several columns, is rejected as a
                // database name.
                if (salida == "" || salida.IndexOf(' ') >= 0) return "";
                return salida;
            }
            catch { return ""; }
        }

        // El RUT (solo digitos, con el verificador) de la entidad 0 del servidor central.
        public static string RutDelCentral()
        {
            try
            {
                string mysql = ClienteMysql();
                if (mysql == "") return "";
                string host = "", baseCentral = "", usuario = "", clave = ""; int puerto = 3306;
                // Reads the same registry connection as BaseDelCentral; without a server and base
                // there is nothing to ask.
                using (RegistryKey llave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Conexion"))
                {
                    if (llave == null) return "";
                    host = Convert.ToString(llave.GetValue("Servidor", "")).Trim();
                    baseCentral = Convert.ToString(llave.GetValue("Base", "")).Trim();
                    usuario = Convert.ToString(llave.GetValue("Usuario", "")).Trim();
                    clave = Convert.ToString(llave.GetValue("Clave", "")).Trim();
                    int.TryParse(Convert.ToString(llave.GetValue("Puerto", "3306")), out puerto);
                }
                if (host == "" || baseCentral == "") return "";
                string e;
                string salida = SqlHost(mysql, host, puerto, usuario, clave, baseCentral, "select concat(rut, rut_dv) from ent_entidades where codigo = 0 limit 1", out e);
                salida = (salida ?? "").Trim(); string cifraSalida = "";
                // Only digits are kept, so a rut 12345678 with verifier K gives 12345678, and with
                // verifier 9 gives 123456789.
                foreach (char c in salida) { if (char.IsDigit(c)) cifraSalida += c; }
                return cifraSalida;
            }
            catch { return ""; }
        }

        // Corre src\crear-base-local.js, que construye la base local. Informa los pasos por las
        // lineas con prefijo "PASO " y el fallo por la linea con prefijo "ERROR ". Si hay una
        // conexion remota anotada, se la pasa junto con la APIKEY del servidor.
        private static bool CrearBaseCompleta(string baseDatos, int puerto, string claveRoot, System.Action<string, int> paso, out string error)
        {
            error = "";
            try
            {
                string carpeta = AppDomain.CurrentDomain.BaseDirectory;
                // A node.exe shipped in the app folder is preferred; otherwise plain node is
                // started and found through the system PATH.
                string node = Path.Combine(carpeta, @"node\node.exe");
                string programa = Path.Combine(carpeta, @"src\crear-base-local.js");
                if (!File.Exists(node)) node = "node";
                if (!File.Exists(programa)) { error = @"Falta src\crear-base-local.js en la instalacion"; return false; }

                // Any registry failure leaves these empty, which only skips the remote arguments
                // below.
                string rHost = "", rBase = "", rUsuario = "", rClave = ""; int rPuerto = 3306;
                try
                {
                    using (RegistryKey llave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Conexion"))
                    {
                        if (llave != null)
                        {
                            rHost = Convert.ToString(llave.GetValue("Servidor", "")).Trim();
                            rBase = Convert.ToString(llave.GetValue("Base", "")).Trim();
                            rUsuario = Convert.ToString(llave.GetValue("Usuario", "")).Trim();
                            rClave = Convert.ToString(llave.GetValue("Clave", "")).Trim();
                            int.TryParse(Convert.ToString(llave.GetValue("Puerto", "3306")), out rPuerto);
                        }
                    }
                }
                catch { }
                // The base name and the password are passed through Argumento; the port and the
                // fixed root user are plain tokens.
                string ordenNode = Argumento(programa) + " " + Argumento("--base=" + baseDatos)
                    + " --local-puerto=" + puerto + " --local-usuario=root " + Argumento("--local-clave=" + claveRoot);
                // Remote arguments are added only when both a server and a base are recorded; the
                // user, password and port are passed even if empty.
                if (rHost != "" && rBase != "")
                {
                    ordenNode += " " + Argumento("--remoto-host=" + rHost) + " --remoto-puerto=" + rPuerto
                        + " " + Argumento("--remoto-base=" + rBase) + " " + Argumento("--remoto-usuario=" + rUsuario)
                        + " " + Argumento("--remoto-clave=" + rClave);
                    try
                    {
                        string mysqlRemoto = ClienteMysql();
                        if (mysqlRemoto != "")
                        {
                            string eApikey = "";
                            // The APIKEY is read from the remote sys_predet table; any failure or
                            // empty value just leaves out --apikey, and the script still runs.
                            string apikey = SqlHost(mysqlRemoto, rHost, rPuerto, rUsuario, rClave, rBase,
                                "select valor from sys_predet where llave = 'APIKEY' limit 1", out eApikey);
                            apikey = (apikey ?? "").Trim();
                            if (apikey != "")
                            {
                                ordenNode += " " + Argumento("--apikey=" + apikey);
                            }
                        }
                    }
                    catch { }
                }
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = node,
                    Arguments = ordenNode,
                    WorkingDirectory = carpeta, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                Process p = Process.Start(psi);
                StringBuilder errores = new StringBuilder();
                // Stderr is collected by an event handler into a buffer, so it drains while stdout
                // is read line by line on this thread.
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) errores.AppendLine(e.Data); };
                p.BeginErrorReadLine();
                string linea;
                // Lines starting with PASO are passed to paso with -1, meaning no percentage; for
                // lines starting with ERROR the last one wins; all other output is ignored.
                while ((linea = p.StandardOutput.ReadLine()) != null)
                {
                    if (linea.StartsWith("PASO "))
                    {
                        if (paso != null) paso(linea.Substring(5), -1);
                    }
                    else if (linea.StartsWith("ERROR "))
                    {
                        error = linea.Substring(6);
                    }
                }
                // The loop above ends only when the script closes its output; the 45-minute wait
                // then bounds how long it may take to exit.
                if (!p.WaitForExit(45 * 60 * 1000))
                {
                    try { p.Kill(); } catch { }
                    error = "La preparacion no termino en 45 minutos";
                    return false;
                }
                if (p.ExitCode != 0)
                {
                    // A reported ERROR line takes priority; otherwise collected stderr is used,
                    // and if that is empty, the exit code.
                    if (error == "")
                    {
                        string errorNode = errores.ToString().Trim();
                        error = errorNode == "" ? ("termino con codigo " + p.ExitCode) : errorNode;
                    }
                    // The disconnected-branch flag is set even on failure, so a partly built
                    // database is still marked as a branch.
                    AsegurarEsclava(baseDatos, puerto, claveRoot);
                    return false;
                }
                AsegurarEsclava(baseDatos, puerto, claveRoot);
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        /* ------------------------------------------------------------- esclavizado */

        // Deja ESSUCURSALDESCONECTADO en 1 en la base local; si la llave no existe la crea
        // junto con ESSUCURSALDESCONECTADO_OBLIGA.
        private static void AsegurarEsclava(string baseDatos, int puerto, string claveRoot)
        {
            try
            {
                string mysql = ClienteMysql();
                if (mysql == "" || baseDatos == "") return;
                string error;

                // The LIKE matches every key containing that text, so existing
                // ESSUCURSALDESCONECTADO_OBLIGA rows are also set to 1.
                SqlEn(mysql, "127.0.0.1", puerto, "root", claveRoot, baseDatos,
                    "update sys_predet set valor = '1' where llave like '%ESSUCURSALDESCONECTADO%'", out error);
                string cuantos = SqlEn(mysql, "127.0.0.1", puerto, "root", claveRoot, baseDatos,
                    "select count(*) from sys_predet where llave = 'ESSUCURSALDESCONECTADO'", out error);
                // The exact key is counted; only when it is absent are both rows inserted. If the
                // count query failed, its output is empty rather than 0, and no insert happens.
                if ((cuantos ?? "").Trim() == "0")
                {
                    // The date is stored as an eight-digit yyyyMMdd integer built from the local
                    // clock.
                    int hoy = int.Parse(DateTime.Now.ToString("yyyyMMdd"));
                    SqlEn(mysql, "127.0.0.1", puerto, "root", claveRoot, baseDatos,
                        "insert into sys_predet (llave, valor, fechanew, estadonew) values ('ESSUCURSALDESCONECTADO', '1', " + hoy + ", 1)", out error);
                    SqlEn(mysql, "127.0.0.1", puerto, "root", claveRoot, baseDatos,
                        "insert into sys_predet (llave, valor, fechanew, estadonew) values ('ESSUCURSALDESCONECTADO_OBLIGA', '1', " + hoy + ", 1)", out error);
                }
                // error holds only the last statement's result, so the log shows just the final
                // warning; earlier failures here are never reported.
                Bitacora.Anotar("base local: ESSUCURSALDESCONECTADO asegurado en 1" + (error == "" ? "" : "  (aviso: " + error + ")"));
            }
            catch { }
        }

        /* ------------------------------------------------------------- motor viejo */

        // version mayor del motor instalado (10, 11...) o 0 si no se sabe
        public static int VersionMayorDelMotor(int puerto)
        {
            try
            {
                string mysql = ClienteMysql();
                if (mysql == "") return 0;
                string error;
                string v = Sql(mysql, puerto, "root", CLAVE_ROOT_POR_DEFECTO, "select version()", out error);
                // Example: version 11.8.12-MariaDB has its first dot at index 2, so the text
                // before it is 11 and the result is 11.
                v = (v ?? "").Trim();                 // 11.8.12-MariaDB
                if (v == "") return 0;
                int punto = v.IndexOf('.');
                // No dot, or a dot at the very start, means the version cannot be read and 0 is
                // returned; Preparar does not upgrade in that case.
                if (punto <= 0) return 0;
                int mayor = 0;
                return int.TryParse(v.Substring(0, punto), out mayor) ? mayor : 0;
            }
            catch { return 0; }
        }

        // Actualiza el motor corriendo instalar-mariadb.ps1 de la carpeta del programa (tope de 30 minutos).
        private static void ActualizarMotor(Action<string, int> paso)
        {
            try
            {
                string carpeta = AppDomain.CurrentDomain.BaseDirectory;
                string ps1 = Path.Combine(carpeta, "instalar-mariadb.ps1");
                if (!File.Exists(ps1)) { if (paso != null) paso("Falta instalar-mariadb.ps1", -1); return; }
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps1 + "\"",
                    UseShellExecute = false, CreateNoWindow = true
                };
                Process p = Process.Start(psi);
                // The script gets up to 30 minutes; no result is returned to the caller, and
                // Preparar checks the outcome by detecting the server again.
                if (!p.WaitForExit(30 * 60 * 1000))
                {
                    try { p.Kill(); } catch { }
                    if (paso != null) paso("La actualizacion no termino en 30 minutos", -1);
                    return;
                }
                // The exit code is only reported through paso; a nonzero code does not stop
                // Preparar.
                if (paso != null) paso("Actualizacion terminada (codigo " + p.ExitCode + ")", -1);
            }
            catch (Exception e)
            {
                if (paso != null) paso("No se pudo actualizar el motor: " + e.Message, -1);
            }
        }

        /* ------------------------------------------------------------- conexion guardada */

        // Si esta caja ya tiene su base con su clave, no se genera ninguna clave nueva.
        public static bool TieneConexion(int empresa)
        {
            // Both the branch flag set to 1 and a non-empty database name are required; either
            // alone counts as not prepared.
            return Terminal.LeerTexto(empresa, K_ESCLAVA) == "1" && Terminal.LeerTexto(empresa, K_BASE) != "";
        }

        public static void GuardarConexion(int empresa, int puerto, string baseDatos, string usuario, string clave, string claveRoot)
        {
            Terminal.EscribirTexto(empresa, K_HOST, "127.0.0.1");
            Terminal.EscribirTexto(empresa, K_PUERTO, puerto.ToString());
            Terminal.EscribirTexto(empresa, K_BASE, baseDatos);
            Terminal.EscribirTexto(empresa, K_USUARIO, usuario);
            Terminal.EscribirTexto(empresa, K_CLAVE, clave);
            Terminal.EscribirTexto(empresa, K_ROOT, claveRoot);
            Terminal.EscribirTexto(empresa, K_ESCLAVA, "1");
            // The same values are then written to the registry, where BaseDeLaConexion and the
            // remote lookups read them.
            EscribirConexionActiva("127.0.0.1", puerto, baseDatos, usuario, clave);
        }

        // Escribe la conexion en SOFTWARE\EVVODEX\Conexion de LocalMachine y CurrentUser, en las vistas de 64 y 32 bits.
        public static void EscribirConexionActiva(string host, int puerto, string baseDatos, string usuario, string clave)
        {
            // LocalMachine usually needs administrator rights; a failed write there is caught and
            // the CurrentUser writes still run.
            RegistryHive[] haces = new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] vistas = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryHive hive in haces)
            foreach (RegistryView vista in vistas)
            {
                try
                {
                    using (RegistryKey k = RegistryKey.OpenBaseKey(hive, vista))
                    using (RegistryKey c = k.CreateSubKey(@"SOFTWARE\EVVODEX\Conexion"))
                    {
                        if (c == null) continue;
                        c.SetValue("Servidor", host ?? "127.0.0.1");
                        // The port is stored as a string, which matches how the readers parse it
                        // with int.TryParse.
                        c.SetValue("Puerto", puerto.ToString());
                        c.SetValue("Base", baseDatos ?? "");
                        c.SetValue("Usuario", usuario ?? "");
                        c.SetValue("Clave", clave ?? "");
                    }
                }
                catch { }
            }
        }

        public static void BorrarConexion(int empresa)
        {
            string[] llaves = new string[] { K_HOST, K_PUERTO, K_BASE, K_USUARIO, K_CLAVE, K_ROOT, K_ESCLAVA };
            // The keys are overwritten with empty strings rather than deleted; TieneConexion then
            // returns false because the flag is no longer 1.
            foreach (string k in llaves) Terminal.EscribirTexto(empresa, k, "");
        }

        /* ------------------------------------------------------------- el proceso completo */

        public static ResultadoEsclava Preparar(int empresa, string rut, Action<string, int> paso, Func<bool> cancelar)
        {
            ResultadoEsclava r = new ResultadoEsclava();
            // paso is called directly, so callers must pass a non-null callback; progress is -1
            // for text-only steps.
            paso("Revisando si hay un motor de base de datos...", -1);

            int puerto = 0;
            string como = "";
            if (HayServidor(out puerto, out como))
            {
                r.Motor = como;
                r.Puerto = puerto;
                paso("Hay un motor: " + como, -1);
                // Un motor instalado pero parado (hallado por su binario o su servicio) se arranca
                // antes de consultarlo, como tras instalarlo.
                if (!PuertoAbierto(puerto)) { ArrancarServicio(); EsperarServidor(puerto, 90); }
                int version = VersionMayorDelMotor(puerto);
                // An unknown version (0) is left alone; only a version below 11 triggers the
                // upgrade script.
                if (version > 0 && version < 11)
                {
                    paso("El motor es viejo (MariaDB " + version + "). Actualizando a 11.8...", -1);
                    ActualizarMotor(paso);
                    // Detection runs again after the upgrade because the port may have changed; if
                    // nothing is found, the earlier port is kept.
                    if (HayServidor(out puerto, out como)) { r.Puerto = puerto; r.Motor = "actualizado a 11.8"; }
                }
            }
            else
            {
                paso("No hay motor. Bajando el instalador (52 MB)...", 0);
                string msi = "";
                string eDescarga = "";
                if (!Descargar(out msi, delegate(long hecho, long total)
                {
                    // Example: 26214400 bytes of 52428800 gives 50 percent, shown as 25 of 50 MB;
                    // with an unknown total the percent is -1.
                    int cuanto = total > 0 ? (int)(hecho * 100 / total) : -1;
                    paso("Bajando el instalador... " + (hecho / 1048576) + " de " + (total / 1048576) + " MB", cuanto);
                }, cancelar, out eDescarga))
                {
                    r.Error = eDescarga;
                    return r;
                }
                // A cancel that arrives after the download completes stops here, before the hash
                // check and install.
                if (cancelar != null && cancelar())
                {
                    r.Error = "Se cancelo";
                    return r;
                }

                paso("Revisando que el instalador este completo...", -1);
                string md5 = Md5De(msi);
                // Md5De returns lowercase hex, matching MD5_MSI, so any mismatch, including an
                // unreadable file, deletes the installer and stops.
                if (md5 != MD5_MSI)
                {
                    r.Error = "El instalador llego danado (md5 " + md5 + ")";
                    try { File.Delete(msi); } catch { }
                    return r;
                }

                paso("Instalando el motor. Esto demora unos minutos.", -1);
                string claveMotor = CLAVE_ROOT_POR_DEFECTO;
                // A fresh install always uses port 3306 and the default root password, which the
                // later steps use to connect.
                puerto = 3306;
                if (!Instalar(msi, puerto, claveMotor, out eDescarga))
                {
                    r.Error = eDescarga;
                    return r;
                }
                r.InstaloMotor = true;
                r.Puerto = puerto;
                r.Motor = "recien instalado";
                r.ClaveRoot = claveMotor;

                paso("Esperando que el motor arranque...", -1);
                ArrancarServicio();
                // The service gets up to 90 seconds to accept TCP connections; installing without
                // a running server is reported as failure.
                if (!EsperarServidor(puerto, 90))
                {
                    r.Error = "El motor se instalo pero no arranco. Puerto " + puerto + ".";
                    return r;
                }
            }

            string mysql = ClienteMysql();
            if (mysql == "") { r.Error = "No se encontro el cliente mysql.exe para crear la base"; return r; }

            // All later steps connect as root with this password, whether the engine was just
            // installed or already present.
            string claveRoot = CLAVE_ROOT_POR_DEFECTO;

            string claveBase = ClaveAlAzar();
            // The name comes from the recorded connection, not from NombreBase; without a recorded
            // base the process stops here.
            string baseDatos = BaseDeLaConexion();
            if (baseDatos == "")
            {
                r.Error = "No se sabe como se llama la base: este equipo no tiene una conexion configurada al servidor de la empresa.";
                return r;
            }
            r.Base = baseDatos;

            string diag = "";
            // r.Puerto is the detected or installed port, so the script builds the database on the
            // engine found above.
            if (!CrearBaseCompleta(r.Base, r.Puerto, claveRoot, paso, out diag))
            {
                r.Error = "No se pudo preparar la base local: " + diag;
                return r;
            }
            r.Usuario = "root";
            r.Clave = CLAVE_ROOT_POR_DEFECTO;
            r.ClaveRoot = claveRoot;

            paso("Guardando la conexion...", -1);
            // The connection is saved only after the database is built; any earlier failure leaves
            // Terminal and the registry unchanged.
            GuardarConexion(empresa, r.Puerto, r.Base, "root", CLAVE_ROOT_POR_DEFECTO, claveRoot);
            r.Ok = true;
            return r;
        }
    }
}
