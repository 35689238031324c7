/*
 * Finds the database connection settings and the workstation terminal number, then runs SQL
 * through the mysql.exe client that sits beside the program. Leer is the entry point. It returns
 * the Forzada instance if one is set. Otherwise it returns the first Conexion found in the
 * registry (HKLM before HKCU, 64-bit view before 32-bit), or else one parsed from evvodex.ini; if
 * nothing usable exists, Ok is false and Motivo says why. The terminal number is kept per database
 * under the NROCAJA key and is written back there and into config.json. Instances returned by Leer
 * then run SQL with Consultar, ConsultarFilas and Ejecutar, each of which starts its own mysql
 * process with the stored credentials.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
namespace Evvodex.Configurador
{
    /// <summary>
    /// Each instance holds one resolved connection; the static members find it, save it and log
    /// what happened.
    /// </summary>
    class Conexion
    {
        /// <summary>
        /// Registry path under which the Conexion and Terminal subkeys are read and written,
        /// relative to whichever hive and view is being tried.
        /// </summary>
        private const string REG_EVVODEX = @"SOFTWARE\EVVODEX";
        /// <summary>
        /// Folder where mysql.exe, config.json and evvodex.ini are all expected; every path in the
        /// class is built from it.
        /// </summary>
        public static string Carpeta { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string RutaConfig { get { return Path.Combine(Carpeta, "config.json"); } }
        public static string RutaIni { get { return Path.Combine(Carpeta, "evvodex.ini"); } }
        public static Conexion LeerDelRegistro()
        {
            RegistryView[] vistas = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            RegistryHive[] raices = new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            // Four places are tried in order: HKLM 64-bit, HKLM 32-bit, HKCU 64-bit, HKCU 32-bit.
            // The first one holding both Servidor and Base wins, and a base key that cannot be
            // opened is skipped by the empty catch.
            foreach (RegistryHive raiz in raices)
            {
                foreach (RegistryView vista in vistas)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(raiz, vista))
                        {
                            Conexion c = LeerDelRegistroEn(baseKey);
                            if (c != null)
                            {
                                Registrar("registro: conexion leida en " + raiz + " vista " + vista + " base=" + c.Base);
                                return c;
                            }
                        }
                    }
                    catch {}
                }
            }
            // A null result tells Leer to fall back to evvodex.ini.
            Registrar("registro: sin conexion en ninguna vista");
            return null;
        }
        /// <summary>
        /// Lee la conexion de una vista del registro. El terminal guardado para la
        /// base (NROCAJA) manda sobre el de la clave Terminal; si solo existe este
        /// ultimo se copia al de la base.
        /// </summary>
        private static Conexion LeerDelRegistroEn(RegistryKey raiz)
        {
            try
            {
                using (RegistryKey sub = raiz.OpenSubKey(REG_EVVODEX + @"\Conexion"))
                {
                    if (sub == null) return null;
                    string servidor = Texto(sub, "Servidor");
                    string baseDatos = Texto(sub, "Base");
                    // Both server and database are required; a key with only one of them counts as
                    // absent, so the search moves on to the next view.
                    if (servidor == "" || baseDatos == "") return null;
                    Conexion c = new Conexion();
                    c.Servidor = servidor;
                    c.Base = baseDatos;
                    c.Usuario = Texto(sub, "Usuario");
                    c.Clave = Texto(sub, "Clave");
                    int puerto = 0;
                    Int32.TryParse(Texto(sub, "Puerto"), out puerto);
                    // A missing, non-numeric, zero or negative Puerto becomes 3306.
                    c.Puerto = (puerto > 0) ? puerto : 3306;
                    c.Ok = true;
                    c.Motivo = "";
                    // TerminalGlobal searches every hive and view, not only the one being read
                    // here, so a number saved from another view still applies.
                    c.Terminal = TerminalGlobal(c.Base);
                    if (c.Terminal <= 0)
                    {
                        int terminalRegistro = 0;
                        try
                        {
                            using (RegistryKey sTerm = raiz.OpenSubKey(REG_EVVODEX + @"\Terminal"))
                            {
                                if (sTerm != null) Int32.TryParse(Texto(sTerm, "Numero"), out terminalRegistro);
                            }
                        }
                        catch {}
                        if (terminalRegistro > 0)
                        {
                            c.Terminal = terminalRegistro;
                            // After this copy, later reads find the number through TerminalGlobal
                            // and skip this branch.
                            GuardarTerminalGlobal(c.Base, terminalRegistro);
                        }
                    }
                    // The company name is resolved by running mysql on every successful read,
                    // which can start up to three client processes. The raw puerto is passed, and
                    // a 0 there becomes 3306 inside NombreDeLaEmpresa.
                    c.NombreEmpresa = NombreDeLaEmpresa(c.Base, servidor, Texto(sub, "Usuario"),
                        Texto(sub, "Clave"), puerto, c.Terminal);
                    return c;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Missing values read as "" and present ones are trimmed, so callers compare against ""
        /// rather than null.
        /// </summary>
        private static string Texto(RegistryKey k, string nombre)
        {
            object v = k.GetValue(nombre);
            return (v == null) ? "" : v.ToString().Trim();
        }
        /// <summary>
        /// Quotes one value for the Windows command line so the mysql process receives it as a
        /// single argument. Values with no space, tab, newline, vertical tab or double quote pass
        /// through unchanged, and an empty value becomes "".
        /// </summary>
        private static string Arg(string valor)
        {
            valor = valor ?? "";
            if (valor.Length > 0 && valor.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0) return valor;
            StringBuilder sb = new StringBuilder("\"");
            // barras counts a run of backslashes not yet written. Before a double quote the run is
            // doubled and one more is added to escape the quote, so x\"y becomes "x\\\"y"; before
            // any other character the run is copied as it is.
            int barras = 0;
            foreach (char ch in valor)
            {
                if (ch == '\\') { barras++; continue; }
                if (ch == '"') sb.Append('\\', barras * 2 + 1);
                else sb.Append('\\', barras);
                barras = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', barras * 2);
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Returns a display name for the company by trying three queries in turn and stopping at
        /// the first that prints a non-empty line. If none does, if mysql.exe is absent or if
        /// anything throws, the database name itself is returned.
        /// </summary>
        private static string NombreDeLaEmpresa(string baseDatos, string servidor, string usuario, string clave, int puerto, int terminal)
        {
            try
            {
                // An empty or null database name comes back as "" without starting any process.
                if (string.IsNullOrEmpty(baseDatos)) return baseDatos ?? "";
                string mysql = Path.Combine(Carpeta, "mysql.exe");
                Registrar("empresa: carpeta=" + Carpeta + " mysql=" + File.Exists(mysql) +
                    " base=" + baseDatos + " servidor=" + servidor + " usuario=" + usuario +
                    " terminal=" + terminal);
                if (!File.Exists(mysql)) return baseDatos;
                // q is a single quote; the second query uses it to write the empty SQL string
                // literal ''.
                string q = "'";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = mysql;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Output is captured instead of shown, and no console window appears.
                psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                // La empresa es la de la terminal segun ent_esttrabajo y ent_empresas.
                string sql;
                if (terminal > 0)
                {
                    sql =
                        "select ifnull(e.rsocial, e.nombre) from ent_empresas e " +
                        "  join ent_esttrabajo t on t.id_empresa = e.codigo " +
                        " where t.codigo = " + terminal + " limit 1";
                }
                else
                {
                    // sin terminal la consulta devuelve vacio y entran los respaldos
                    sql = "select 1 where 1 = 0";
                }
                // -N drops the column header and -B prints tab-separated rows, so the output is
                // only the value. -p and the password go in as one quoted argument.
                psi.Arguments = "-h " + Arg(servidor) + " -P " + (puerto > 0 ? puerto : 3306) +
                    " -u " + Arg(usuario) + " " + Arg("-p" + clave) +
                    " --default-character-set=utf8mb4 -N -B " + Arg(baseDatos) + " -e " + Arg(sql);
                using (Process p = Process.Start(psi))
                {
                    string salida = p.StandardOutput.ReadToEnd();
                    // Standard error is read only to drain it; its content is discarded.
                    p.StandardError.ReadToEnd();
                    // Waits at most 8 seconds; the output has already been read to the end by this
                    // point.
                    p.WaitForExit(8000);
                    string linea = (salida ?? "").Trim();
                    // limit 1 keeps the output to one row, so the trimmed text is the name itself.
                    if (linea != "") return linea;
                }
                // Respaldo: la primera rsocial no vacia de ent_empresas.
                // Second query: the rsocial of the lowest-codigo company whose rsocial is neither
                // null nor empty.
                psi.Arguments = "-h " + Arg(servidor) + " -P " + (puerto > 0 ? puerto : 3306) +
                    " -u " + Arg(usuario) + " " + Arg("-p" + clave) +
                    " --default-character-set=utf8mb4 -N -B " + Arg(baseDatos) + " -e " + Arg("select rsocial from ent_empresas where rsocial is not null and rsocial <> " + q + q + " order by codigo limit 1");
                using (Process p2 = Process.Start(psi))
                {
                    string salida2 = p2.StandardOutput.ReadToEnd();
                    p2.StandardError.ReadToEnd();
                    p2.WaitForExit(8000);
                    string linea2 = (salida2 ?? "").Trim();
                    Registrar("empresa: rsocial=[" + linea2 + "]");
                    if (linea2 != "") return linea2;
                }
                // Respaldo final: la entidad codigo 0 (empresa propia) de la propia base.
                // Last query: the nombre of the entity with codigo 0.
                psi.Arguments = "-h " + Arg(servidor) + " -P " + (puerto > 0 ? puerto : 3306) +
                    " -u " + Arg(usuario) + " " + Arg("-p" + clave) +
                    " --default-character-set=utf8mb4 -N -B " + Arg(baseDatos) + " -e " + Arg("select nombre from ent_entidades where codigo = 0 limit 1");
                using (Process p = Process.Start(psi))
                {
                    string salida = p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    string linea = (salida ?? "").Trim();
                    if (linea != "") return linea;
                }
            }
            catch {}
            // Reached when every query printed nothing or when an exception was swallowed.
            return baseDatos;
        }
        public string Servidor = "";
        public string Base = "";
        public string Usuario = "";
        public string Clave = "";
        /// <summary>
        /// Default port, used whenever no source gives a positive one.
        /// </summary>
        public int Puerto = 3306;
        public string NombreEmpresa = "";
        /// <summary>
        /// 0 means no terminal was found; positive values come from NROCAJA, the Terminal key or
        /// config.json.
        /// </summary>
        public int Terminal = 0;
        /// <summary>
        /// Set to true only once a database name has been found; while it is false, Motivo holds a
        /// message for the user.
        /// </summary>
        public bool Ok = false;
        public string Motivo = "";
        /// <summary>
        /// When not null, Leer returns this instance unchanged, so EscribirConexionEnRegistro and
        /// EscribirTerminalEnConfig also work from it instead of the registry or the ini file.
        /// </summary>
        public static Conexion Forzada;
        public static Conexion Leer()
        {
            // The fresh instance starts with Ok false; it is returned with a Motivo when neither
            // the registry nor the ini file gives a database.
            Conexion c = new Conexion();
            if (Forzada != null) return Forzada;
            try
            {
                Conexion desdeRegistro = LeerDelRegistro();
                if (desdeRegistro != null)
                {
                    return desdeRegistro;
                }
                if (!File.Exists(RutaIni))
                {
                    c.Motivo = "No encuentro evvodex.ini en:\n" + Carpeta;
                    return c;
                }
                string[] lineas = File.ReadAllLines(RutaIni);
                string seccion = "";
                string nombre = "", server = "", database = "", user = "", password = "", puerto = "", activa = "";
                bool hayActiva = false;
                string fServidor = "", fBase = "", fUsuario = "", fClave = "", fNombre = "", fPuerto = "";
                // The loop runs one step past the last line, where a synthetic "[FIN]" line closes
                // the final section the same way a new header would.
                for (int i = 0; i <= lineas.Length; i++)
                {
                    string linea = (i < lineas.Length) ? lineas[i].Trim() : "[FIN]";
                    bool esPrincipio = linea.StartsWith("[");
                    bool esFin = (i == lineas.Length);
                    if (esPrincipio || esFin)
                    {
                        // A section is a candidate only if it had DATABASE or BASE. The first
                        // section with ACTIVA=1 is taken and later ones are ignored. Until an
                        // active one is seen, each candidate overwrites the previous, so with no
                        // active section the last one wins. Example: sections A, B with ACTIVA=1,
                        // and C give B; A and C alone give C.
                        if (database != "")
                        {
                            bool esta = (activa == "1");
                            if (!hayActiva)
                            {
                                fNombre = nombre; fServidor = server; fBase = database;
                                fUsuario = user; fClave = password; fPuerto = puerto;
                                if (esta) hayActiva = true;
                            }
                        }
                        // Lines before the first header form an unnamed section, which is flushed
                        // when that header is reached.
                        nombre = ""; server = ""; database = ""; user = ""; password = ""; puerto = ""; activa = "";
                        if (esFin) break;
                        seccion = linea.Trim(new char[] { '[', ']' }).Trim();
                        continue;
                    }
                    // Blank lines and lines starting with ';' are skipped, as are lines without
                    // '='.
                    if (linea == "" || linea.StartsWith(";")) continue;
                    int eq = linea.IndexOf('=');
                    if (eq < 0) continue;
                    // Keys are compared in upper case, so Database, database and BASE all fill the
                    // same field; a key repeated within a section keeps its last value.
                    string clave = linea.Substring(0, eq).Trim().ToUpperInvariant();
                    string valor = linea.Substring(eq + 1).Trim();
                    if (clave == "NOMBRE") nombre = valor;
                    else if (clave == "SERVER" || clave == "HOST") server = valor;
                    else if (clave == "DATABASE" || clave == "BASE") database = valor;
                    else if (clave == "USER") user = valor;
                    else if (clave == "PASSWORD") password = valor;
                    else if (clave == "PUERTO" || clave == "PORT") puerto = valor;
                    else if (clave == "ACTIVA") activa = valor;
                }
                if (fBase == "")
                {
                    c.Motivo = "El evvodex.ini no tiene ninguna empresa con DATABASE.";
                    return c;
                }
                c.Servidor = (fServidor == "") ? "127.0.0.1" : fServidor;
                c.Base = fBase;
                c.Usuario = fUsuario;
                c.Clave = fClave;
                c.NombreEmpresa = fNombre;
                int p = 0;
                c.Puerto = (Int32.TryParse(fPuerto, out p) && p > 0) ? p : 3306;
                // The NROCAJA value for the chosen database takes priority; config.json is read
                // only when it gives nothing.
                c.Terminal = TerminalGlobal(fBase);
                if (c.Terminal <= 0) c.Terminal = LeerTerminalDeConfig();
                c.Ok = true;
                return c;
            }
            catch (Exception ex)
            {
                // Ok stays false, so the caller sees the message in Motivo.
                c.Motivo = "Error leyendo evvodex.ini: " + ex.Message;
                return c;
            }
        }
        /// <summary>
        /// Reads the terminal number from config.json by scanning text, not by parsing JSON. It
        /// finds the first "terminal" key, skips spaces and tabs after the colon and takes the run
        /// of digits: "terminal": 12, gives 12. A quoted value, a negative number, a missing file
        /// or key, or a number too large for int all give 0.
        /// </summary>
        public static int LeerTerminalDeConfig()
        {
            try
            {
                if (!File.Exists(RutaConfig)) return 0;
                string txt = File.ReadAllText(RutaConfig, Encoding.UTF8);
                // A leading BOM is removed so that an otherwise empty file is recognised as empty.
                txt = txt.TrimStart('\uFEFF').Trim();
                if (txt == "") return 0;
                int i = txt.IndexOf("\"terminal\"");
                if (i < 0) return 0;
                int dp = txt.IndexOf(':', i);
                if (dp < 0) return 0;
                int j = dp + 1;
                while (j < txt.Length && (txt[j] == ' ' || txt[j] == '\t')) j++;
                int fin = j;
                while (fin < txt.Length && char.IsDigit(txt[fin])) fin++;
                if (fin == j) return 0;
                int n = 0;
                Int32.TryParse(txt.Substring(j, fin - j), out n);
                return n;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Copies whatever Leer resolves into HKLM\SOFTWARE\EVVODEX, falling back to HKCU when the
        /// HKLM Conexion key cannot be written. Returns true when a Conexion key was written; when
        /// Forzada is set, its values are the ones saved.
        /// </summary>
        public static bool EscribirConexionEnRegistro()
        {
            try
            {
                Conexion c = Leer();
                if (c == null || !c.Ok) return false;
                if (string.IsNullOrEmpty(c.Base)) return false;
                bool ok = false;
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(REG_EVVODEX + @"\Conexion"))
                    {
                        if (k != null)
                        {
                            k.SetValue("Servidor", c.Servidor ?? "", RegistryValueKind.String);
                            k.SetValue("Base", c.Base ?? "", RegistryValueKind.String);
                            k.SetValue("Usuario", c.Usuario ?? "", RegistryValueKind.String);
                            k.SetValue("Clave", c.Clave ?? "", RegistryValueKind.String);
                            k.SetValue("Puerto", c.Puerto.ToString(), RegistryValueKind.String);
                            ok = true;
                        }
                    }
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(REG_EVVODEX + @"\Terminal"))
                    {
                        // The terminal is written only when positive, and only to HKLM; the HKCU
                        // fallback below writes the connection alone.
                        if (k != null && c.Terminal > 0)
                        {
                            k.SetValue("Numero", c.Terminal.ToString(), RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex) { Registrar("HKLM rechazo la conexion: " + ex.Message); }
                if (!ok)
                {
                    try
                    {
                        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_EVVODEX + @"\Conexion"))
                        {
                            if (k != null)
                            {
                                k.SetValue("Servidor", c.Servidor ?? "", RegistryValueKind.String);
                                k.SetValue("Base", c.Base ?? "", RegistryValueKind.String);
                                k.SetValue("Usuario", c.Usuario ?? "", RegistryValueKind.String);
                                k.SetValue("Clave", c.Clave ?? "", RegistryValueKind.String);
                                k.SetValue("Puerto", c.Puerto.ToString(), RegistryValueKind.String);
                                ok = true;
                            }
                        }
                    }
                    catch {}
                }
                Registrar("conexion escrita base=" + c.Base + " servidor=" + c.Servidor + (ok ? "" : " (no se pudo)"));
                return ok;
            }
            catch (Exception ex)
            {
                Registrar("error al escribir la conexion: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Appends a timestamped line to tec_config-registro.log in the temp folder; any failure is
        /// ignored, so logging never interrupts the caller.
        /// </summary>
        internal static void Registrar(string texto)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "tec_config-registro.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + "\r\n");
            }
            catch {}
        }
        /// <summary>
        /// Saves a terminal number in two places: the NROCAJA value for the database that Leer
        /// resolves, and the digits after "terminal" in config.json. Returns true if either one was
        /// changed.
        /// </summary>
        public static bool EscribirTerminalEnConfig(int codigo)
        {
            bool huboCambio = false;
            try
            {
                // A zero or negative code skips the registry but still reaches the config.json
                // rewrite.
                if (codigo > 0)
                {
                    string baseActiva = Leer().Base;
                    if (!string.IsNullOrEmpty(baseActiva))
                    {
                        huboCambio = GuardarTerminalGlobal(baseActiva, codigo) || huboCambio;
                    }
                }
            }
            catch {}
            try
            {
                if (!File.Exists(RutaConfig)) return huboCambio;
                string txt = File.ReadAllText(RutaConfig, Encoding.UTF8);
                // Whether the file had a BOM is remembered so it is written back the same way.
                bool conBom = txt.Length > 0 && txt[0] == '\uFEFF';
                txt = txt.TrimStart('\uFEFF');
                int i = txt.IndexOf("\"terminal\"");
                if (i < 0) return huboCambio;
                int dp = txt.IndexOf(':', i);
                if (dp < 0) return huboCambio;
                int inicio = dp + 1;
                while (inicio < txt.Length && (txt[inicio] == ' ' || txt[inicio] == '\t')) inicio++;
                int fin = inicio;
                while (fin < txt.Length && char.IsDigit(txt[fin])) fin++;
                // Only an existing numeric value is replaced; if the key is missing or not
                // followed by digits, the file is left as it is. Example: "terminal": 7, with
                // codigo 12 becomes "terminal": 12,.
                if (fin == inicio) return huboCambio;
                string nuevo = txt.Substring(0, inicio) + codigo.ToString() + txt.Substring(fin);
                try
                {
                    // A timestamped copy is made before rewriting; if the copy fails, the write
                    // still goes ahead.
                    File.Copy(RutaConfig, RutaConfig + ".bak-config-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                }
                catch {}
                // UTF8Encoding(conBom) writes a BOM only if the file had one.
                File.WriteAllText(RutaConfig, nuevo, new UTF8Encoding(conBom));
                huboCambio = true;
            }
            catch {}
            return huboCambio;
        }
        /// <summary>
        /// Returns the terminal stored for baseDatos, kept as a value named after the database
        /// under NROCAJA. It searches HKLM then HKCU, and in each the 64-bit then the 32-bit view;
        /// the first positive integer wins, and 0 means none was found.
        /// </summary>
        public static int TerminalGlobal(string baseDatos)
        {
            if (string.IsNullOrEmpty(baseDatos)) return 0;
            const string ruta = @"Software\VB and VBA Program Settings\EVVODEX\NROCAJA";
            RegistryHive[] raices = new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] vistas = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryHive raiz in raices)
            {
                foreach (RegistryView vista in vistas)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(raiz, vista))
                        using (RegistryKey k = baseKey.OpenSubKey(ruta))
                        {
                            // continue inside the using blocks still disposes both keys before the
                            // next view is tried.
                            if (k == null) continue;
                            object v = k.GetValue(baseDatos);
                            if (v == null) continue;
                            int n = 0;
                            if (Int32.TryParse(v.ToString().Trim(), out n) && n > 0) return n;
                        }
                    }
                    catch {}
                }
            }
            return 0;
        }
        /// <summary>
        /// Writes numero in every hive and view that accepts it, so a later TerminalGlobal finds it
        /// wherever it looks first. A location that throws is skipped, and the result is true if at
        /// least one write succeeded.
        /// </summary>
        public static bool GuardarTerminalGlobal(string baseDatos, int numero)
        {
            if (string.IsNullOrEmpty(baseDatos) || numero <= 0) return false;
            const string ruta = @"Software\VB and VBA Program Settings\EVVODEX\NROCAJA";
            bool ok = false;
            RegistryHive[] raices = new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] vistas = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryHive raiz in raices)
            {
                foreach (RegistryView vista in vistas)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(raiz, vista))
                        using (RegistryKey k = baseKey.CreateSubKey(ruta))
                        {
                            if (k == null) continue;
                            k.SetValue(baseDatos, numero.ToString(), RegistryValueKind.String);
                            ok = true;
                        }
                    }
                    catch {}
                }
            }
            Registrar("terminal global: " + baseDatos + " = " + numero + " (escrito=" + ok + ")");
            return ok;
        }
        /// <summary>
        /// Runs a query and returns its rows as a DataTable of strings. Because -N gives no header,
        /// columns are named c0, c1 and so on from the field count of the first non-empty line.
        /// Later rows with more fields lose the extras, and rows with fewer leave the rest empty.
        /// An absent mysql.exe or any exception returns the table built so far.
        /// </summary>
        public DataTable Consultar(string sql)
        {
            DataTable t = new DataTable();
            try
            {
                string mysql = Path.Combine(Carpeta, "mysql.exe");
                if (!File.Exists(mysql))
                {
                    throw new Exception("No encuentro mysql.exe en " + Carpeta);
                }
                using (Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = mysql,
                    Arguments = "-h " + Arg(Servidor) + " -P " + Puerto + " -u " + Arg(Usuario) + " " + Arg("-p" + Clave) +
                        " -N -B --default-character-set=utf8mb4 " + Arg(Base) + " -e " + Arg(sql.Replace("\"", "'")),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                }))
                {
                    string salida = p.StandardOutput.ReadToEnd();
                    // Waits up to 20 seconds after the output has been read to the end.
                    p.WaitForExit(20000);
                    // Carriage returns are stripped and the output is split on line feeds, one row
                    // per line.
                    string[] lineas = salida.Replace("\r", "").Split('\n');
                    bool primera = true;
                    foreach (string l in lineas)
                    {
                        if (l == "") continue;
                        string[] campos = l.Split('\t');
                        if (primera)
                        {
                            for (int i = 0; i < campos.Length; i++)
                            {
                                t.Columns.Add("c" + i, typeof(string));
                            }
                            primera = false;
                        }
                        DataRow fila = t.NewRow();
                        for (int i = 0; i < campos.Length && i < t.Columns.Count; i++)
                        {
                            fila[i] = campos[i];
                        }
                        t.Rows.Add(fila);
                    }
                }
                return t;
            }
            catch
            {
                return t;
            }
        }
        /// <summary>
        /// Como Consultar pero devuelve la salida tal cual la escribe mysql con
        /// -N -B: campos separados por tabulador y una fila por linea. Si mysql
        /// informa de un error devuelve "" y lo deja anotado en el registro.
        /// </summary>
        public string ConsultarFilas(string sql)
        {
            try
            {
                string mysql = Path.Combine(Carpeta, "mysql.exe");
                using (Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = mysql,
                    Arguments = "-h " + Arg(Servidor) + " -P " + Puerto + " -u " + Arg(Usuario) + " " + Arg("-p" + Clave) +
                        " --default-character-set=utf8mb4 -N -B " + Arg(Base) + " -e " + Arg(sql.Replace("\"", "'")),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                }))
                {
                    string salida = p.StandardOutput.ReadToEnd();
                    string errores = p.StandardError.ReadToEnd();
                    p.WaitForExit(20000);
                    // The removed text does not count as an error; anything else left on standard
                    // error makes the result "".
                    errores = SinAvisoDeClave(errores).Trim();
                    if (errores != "")
                    {
                        // Only the first 160 characters of the error text are logged.
                        Registrar("consultar filas: " + errores.Substring(0, Math.Min(160, errores.Length)));
                        return "";
                    }
                    return salida;
                }
            }
            catch (Exception ex)
            {
                Registrar("consultar filas: " + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Runs a statement and returns what mysql wrote to standard error, trimmed and with the
        /// password warning text removed, so "" means nothing else was reported. If the process
        /// cannot start, for example when mysql.exe is missing, the exception message is returned
        /// instead.
        /// </summary>
        public string Ejecutar(string sql)
        {
            try
            {
                string mysql = Path.Combine(Carpeta, "mysql.exe");
                using (Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = mysql,
                    Arguments = "-h " + Arg(Servidor) + " -P " + Puerto + " -u " + Arg(Usuario) + " " + Arg("-p" + Clave) +
                        " --default-character-set=utf8mb4 " + Arg(Base) + " -e " + Arg(sql.Replace("\"", "'")),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                }))
                {
                    // Standard output is drained unread, so a statement that prints does not block mysql.
                    p.StandardOutput.ReadToEndAsync();
                    string errores = p.StandardError.ReadToEnd();
                    p.WaitForExit(20000);
                    errores = SinAvisoDeClave(errores);
                    errores = errores.Trim();
                    return errores;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// mysql warns on standard error when the password is on its command line; that whole line
        /// is no error and is removed. A null text gives "".
        /// </summary>
        internal static string SinAvisoDeClave(string errores)
        {
            return System.Text.RegularExpressions.Regex.Replace(errores ?? "", ".*Using a password on the command line interface can be insecure.*", "");
        }
    }
}
