/*
 * Resolves the register number and the invoice series kept for a named database, and finds the
 * connection data for that database. On Windows NT both values live in the registry; on other
 * platforms they live in caja.json and series.json under a per-user config folder. GetNroCaja
 * falls back to pos.ini and then config.json. SetNroCaja writes the platform store and also
 * rewrites those two files so every source agrees. Connection data comes from caja.js run under
 * node, or from a cascade of INI files. All JSON and INI parsing is done by hand with IndexOf
 * scans. Failures become 0, an empty string or false rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Evvodex.Comun
{
    /// <summary>
    /// Holds no state of its own: every value is read from or written to the registry or files on
    /// each call, so callers see changes made by other processes immediately.
    /// </summary>
    public static class Caja
    {
        // El numero de caja se guarda como valor REG_SZ con el nombre de la base en:
        //   ...\Software\VB and VBA Program Settings\EVVODEX\NROCAJA\<base>
        // Se escribe en las dos rutas de registro conocidas.
        private const string RUTA_NROCAJA = @"Software\VB and VBA Program Settings\EVVODEX\NROCAJA";
        /// <summary>
        /// EscribirRegistro writes this path alongside RUTA_NROCAJA, but reads in this class use
        /// only RUTA_NROCAJA.
        /// </summary>
        private const string RUTA_NROCAJA_ALTERNA = @"SOFTWARE\EVVODEX\NROCAJA";

        // Serie de factura de la caja: valor ID_POS (REG_SZ) en ...\EVVODEX\<base>.
        private const string CLAVE_SERIE = "ID_POS";
        private const string CLAVE_SERIE_VIEJA = "ID";

        public static string Carpeta
        {
            // Every local file used here (pos.ini, config.json, caja.js, node\node.exe) resolves
            // against the application base folder, not the current working directory.
            get { return System.AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string RutaPosIni
        {
            get { return Path.Combine(Carpeta, "pos.ini"); }
        }

        public static string RutaConfig
        {
            get { return Path.Combine(Carpeta, "config.json"); }
        }

        public static string RutaArchivo
        {
            get
            {
                // XDG_CONFIG_HOME overrides the base folder when set; with it unset and a profile
                // folder P, the result is P\.config\evvodex\caja.json.
                string carpetaBase = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(carpetaBase))
                    carpetaBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Path.Combine(carpetaBase, "evvodex", "caja.json");
            }
        }

        public static bool UsaRegistro
        {
            // Win32NT covers all modern Windows versions, so the file store is used only on other
            // platforms.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// Builds display text only. It names the HKEY_CURRENT_USER path, which LeerRegistro checks
        /// first, and it shows "&lt;base&gt;" when the name is empty.
        /// </summary>
        public static string DondeSeGuarda(string baseDatos)
        {
            if (UsaRegistro)
                return @"HKEY_CURRENT_USER\" + RUTA_NROCAJA + @"\" + (baseDatos == "" ? "<base>" : baseDatos);
            return RutaArchivo;
        }

        public static int GetNroCaja(string baseDatos)
        {
            string b = (baseDatos ?? "").Trim();
            // An empty name returns 0 before any fallback, so pos.ini and config.json are
            // consulted only when a database name is given.
            if (b == "") return 0;

            int n = UsaRegistro ? LeerRegistro(b) : LeerArchivo(b);
            // Only positive numbers count as found; a stored 0, a negative value or unparsable
            // text falls through to the INI lookup.
            if (n > 0) return n;

            // El terminal/caja tambien puede venir en pos.ini.
            n = LeerEntero(LeerIni(Caja.RutaPosIni, "CONEXION", "TERMINAL"));
            // CAJA is read only when TERMINAL is missing or not positive.
            if (n <= 0) n = LeerEntero(LeerIni(Caja.RutaPosIni, "CONEXION", "CAJA"));
            if (n > 0) return n;

            // Ultimo respaldo: el terminal de config.json.
            return LeerTerminalDeConfig();
        }

        /// <summary>
        /// The return value reflects only the registry or caja.json write. The pos.ini and
        /// config.json updates are always attempted, and their results are ignored. Those two
        /// helpers only touch files that already exist, so a missing pos.ini or config.json is
        /// never created here.
        /// </summary>
        public static bool SetNroCaja(string baseDatos, int codigo)
        {
            string b = (baseDatos ?? "").Trim();
            if (b == "" || codigo <= 0) return false;

            bool ok = UsaRegistro ? EscribirRegistro(b, codigo) : EscribirArchivo(b, codigo);

            // Runs even when the platform write failed, so pos.ini can end up holding the new
            // number while the registry does not.
            EscribirPosIni(codigo);
            EscribirConfigJson(codigo);
            return ok;
        }

        /// <summary>
        /// The value is stored as text, so it is parsed with LeerEntero. A value of "27" gives 27,
        /// while "abc" gives 0 and moves the search on to HKLM. Any exception, such as a permission
        /// error, yields 0.
        /// </summary>
        public static int LeerRegistro(string baseDatos)
        {
            if (!UsaRegistro) return 0;
            try
            {
                // Primero el alcance propio (HKCU) y, si no lo hubiera, el del equipo (HKLM):
                // sin permisos de maquina SetNroCaja solo alcanza a escribir el propio.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUTA_NROCAJA))
                    if (k != null)
                    {
                        int n = LeerEntero(Convert.ToString(k.GetValue(baseDatos)));
                        if (n > 0) return n;
                    }
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RUTA_NROCAJA))
                    if (k != null)
                    {
                        int n = LeerEntero(Convert.ToString(k.GetValue(baseDatos)));
                        if (n > 0) return n;
                    }
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Tries four writes: both paths under both HKLM and HKCU. Each write has its own try, so a
        /// denied machine-wide write does not stop the user-scope writes. The method succeeds if
        /// any single write succeeded.
        /// </summary>
        public static bool EscribirRegistro(string baseDatos, int codigo)
        {
            if (!UsaRegistro) return false;
            bool okAlguno = false;
            string[] rutas = new string[] { RUTA_NROCAJA, RUTA_NROCAJA_ALTERNA };
            foreach (string ruta in rutas)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ruta))
                        if (k != null) { k.SetValue(baseDatos, codigo.ToString(), RegistryValueKind.String); okAlguno = true; }
                }
                catch { /* sin permisos de maquina */ }
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ruta))
                        if (k != null) { k.SetValue(baseDatos, codigo.ToString(), RegistryValueKind.String); okAlguno = true; }
                }
                catch { }
            }
            return okAlguno;
        }

        /// <summary>
        /// The first occurrence of the quoted name anywhere in the text is taken. Trace: {"VENTAS":
        /// 27} finds "VENTAS", moves to the colon, skips spaces and quotes, and reads 27. Quotes
        /// are skipped too, so "VENTAS": "27" also gives 27.
        /// </summary>
        public static int LeerArchivo(string baseDatos)
        {
            try
            {
                if (!File.Exists(RutaArchivo)) return 0;
                string json = File.ReadAllText(RutaArchivo, Encoding.UTF8);
                // Parser minimo y suficiente: busca  "BASE" : 27  en el objeto plano.
                int i = json.IndexOf("\"" + baseDatos + "\"");
                if (i < 0) return 0;
                int dos = json.IndexOf(':', i);
                if (dos < 0) return 0;
                int ini = dos + 1;
                while (ini < json.Length && (Char.IsWhiteSpace(json[ini]) || json[ini] == '"')) ini++;
                int fin = ini;
                while (fin < json.Length && Char.IsDigit(json[fin])) fin++;
                // No digits after the colon, for example a negative number or null, yields 0.
                if (fin == ini) return 0;
                return LeerEntero(json.Substring(ini, fin - ini));
            }
            catch { return 0; }
        }

        public static bool EscribirArchivo(string baseDatos, int codigo)
        {
            try
            {
                string ruta = RutaArchivo;
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                string json = "";
                if (File.Exists(ruta))
                {
                    json = File.ReadAllText(ruta, Encoding.UTF8).Trim();
                }
                // An empty or missing file is normalised to "{\n}" so the insertion branch always
                // finds a closing brace.
                if (json == "" || json == "{}")
                {
                    json = "{\n}";
                }
                int i = json.IndexOf("\"" + baseDatos + "\"");
                if (i >= 0)
                {
                    int dos = json.IndexOf(':', i);
                    int ini = dos + 1;
                    while (ini < json.Length && (Char.IsWhiteSpace(json[ini]) || json[ini] == '"')) ini++;
                    int fin = ini;
                    while (fin < json.Length && Char.IsDigit(json[fin])) fin++;
                    // Only the digit run is replaced, and the rest of the text stays byte for
                    // byte. With "VENTAS": 27 and codigo 5 the line becomes "VENTAS": 5.
                    json = json.Substring(0, ini) + codigo.ToString() + json.Substring(fin);
                }
                else
                {
                    // No estaba: se agrega como una propiedad mas antes de la llave de cierre.
                    int llave = json.LastIndexOf('}');
                    // Text with no closing brace is left untouched, and the method reports
                    // failure.
                    if (llave < 0) return false;
                    string previo = json.Substring(0, llave).TrimEnd();
                    // Si el objeto esta vacio se pega sin la coma.
                    string coma = previo.EndsWith("{") ? "" : ",";
                    json = previo + coma + "\n  \"" + baseDatos + "\": " + codigo + "\n}\n";
                }
                // Writes UTF-8 without a byte order mark.
                File.WriteAllText(ruta, json, new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Section and key names are compared case-insensitively, lines starting with ; or # are
        /// skipped, and the first matching key wins. A missing file, section or key and any read
        /// error all return "", so callers cannot tell these cases apart.
        /// </summary>
        public static string LeerIni(string ruta, string seccion, string clave)
        {
            try
            {
                if (!File.Exists(ruta)) return "";
                bool enSeccion = false;
                foreach (string cruda in File.ReadAllLines(ruta))
                {
                    string linea = cruda.Trim();
                    if (linea == "" || linea.StartsWith(";") || linea.StartsWith("#")) continue;
                    if (linea.StartsWith("[") && linea.EndsWith("]"))
                    {
                        // Each section header switches enSeccion on or off, so keys that appear
                        // before the first header are never matched.
                        enSeccion = linea.Trim(new char[] { '[', ']' }).Trim().ToUpperInvariant() == seccion.ToUpperInvariant();
                        continue;
                    }
                    if (!enSeccion) continue;
                    int i = linea.IndexOf('=');
                    // i < 1 skips lines without '=' and lines whose key is empty.
                    if (i < 1) continue;
                    if (linea.Substring(0, i).Trim().ToUpperInvariant() == clave.ToUpperInvariant())
                        return linea.Substring(i + 1).Trim();
                }
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Updates only an existing pos.ini. It locates the [CONEXION] section, which ends at the
        /// next header or at the end of the file.
        /// </summary>
        public static bool EscribirPosIni(int codigo)
        {
            try
            {
                if (!File.Exists(RutaPosIni)) return false;
                string[] lineas = File.ReadAllLines(RutaPosIni);
                int inicioConexion = -1;
                int finConexion = lineas.Length;
                for (int i = 0; i < lineas.Length; i++)
                {
                    string t = lineas[i].Trim();
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        // The scan stops at the first header after [CONEXION], so a later
                        // duplicate [CONEXION] section is not examined.
                        if (inicioConexion >= 0) { finConexion = i; break; }
                        if (t.Trim(new char[] { '[', ']' }).Trim().ToUpperInvariant() == "CONEXION") inicioConexion = i;
                    }
                }
                List<string> salida = new List<string>(lineas);
                // With no [CONEXION] section, the method appends a blank line, the header and
                // TERMINAL= at the end of the file.
                if (inicioConexion < 0)
                {
                    salida.Add("");
                    salida.Add("[CONEXION]");
                    salida.Add("TERMINAL=" + codigo);
                }
                else
                {
                    int pos = -1;
                    // salida is still a copy of lineas at this point, so indices found in lineas
                    // are valid for salida.
                    for (int i = inicioConexion + 1; i < finConexion; i++)
                    {
                        string t = lineas[i].Trim();
                        int eq = t.IndexOf('=');
                        if (eq < 1) continue;
                        string clave = t.Substring(0, eq).Trim().ToUpperInvariant();
                        // The first TERMINAL or CAJA line is replaced with TERMINAL=, so a key
                        // written as CAJA is renamed to TERMINAL.
                        if (clave == "TERMINAL" || clave == "CAJA") { pos = i; break; }
                    }
                    if (pos >= 0) salida[pos] = "TERMINAL=" + codigo;
                    else salida.Insert(finConexion, "TERMINAL=" + codigo);
                }
                // Takes a timestamped copy before writing; if the copy fails, the write still goes
                // ahead.
                try { File.Copy(RutaPosIni, RutaPosIni + ".bak-caja-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); } catch { }
                // WriteAllLines rewrites every line ending with the platform newline and drops any
                // byte order mark.
                File.WriteAllLines(RutaPosIni, salida.ToArray(), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike LeerArchivo, this skips only spaces and tabs after the colon. A quoted value such
        /// as "12", or a value on the next line, therefore gives 0. Digits and '-' are collected,
        /// so "terminal": 12 gives 12.
        /// </summary>
        public static int LeerTerminalDeConfig()
        {
            try
            {
                if (!File.Exists(RutaConfig)) return 0;
                // The BOM is stripped so it cannot sit in front of the first key.
                string json = File.ReadAllText(RutaConfig, Encoding.UTF8).TrimStart('\uFEFF');
                int i = json.IndexOf("\"terminal\"");
                if (i < 0) return 0;
                int dos = json.IndexOf(':', i);
                if (dos < 0) return 0;
                int ini = dos + 1;
                while (ini < json.Length && (json[ini] == ' ' || json[ini] == '\t')) ini++;
                int fin = ini;
                while (fin < json.Length && (Char.IsDigit(json[fin]) || json[fin] == '-')) fin++;
                if (fin == ini) return 0;
                return LeerEntero(json.Substring(ini, fin - ini));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Only replaces an existing numeric terminal value and never adds the key. Trace:
        /// "terminal": 3, with codigo 7 becomes "terminal": 7, and the rest of the file is kept.
        /// </summary>
        public static bool EscribirConfigJson(int codigo)
        {
            try
            {
                if (!File.Exists(RutaConfig)) return false;
                string crudo = File.ReadAllText(RutaConfig, Encoding.UTF8);
                // Records whether a BOM was present so that UTF8Encoding(tenia_bom) writes one
                // back exactly when the original had one.
                bool tenia_bom = crudo.Length > 0 && crudo[0] == '\uFEFF';
                string json = crudo.TrimStart('\uFEFF');
                int i = json.IndexOf("\"terminal\"");
                if (i < 0) return false;
                int dos = json.IndexOf(':', i);
                if (dos < 0) return false;
                int ini = dos + 1;
                while (ini < json.Length && (json[ini] == ' ' || json[ini] == '\t')) ini++;
                int fin = ini;
                while (fin < json.Length && (Char.IsDigit(json[fin]) || json[fin] == '-')) fin++;
                if (fin == ini) return false;
                string salida = json.Substring(0, ini) + codigo.ToString() + json.Substring(fin);
                try { File.Copy(RutaConfig, RutaConfig + ".bak-caja-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); } catch { }
                File.WriteAllText(RutaConfig, salida, new UTF8Encoding(tenia_bom));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The series key is a sibling of NROCAJA under the same EVVODEX key, named after the
        /// database.
        /// </summary>
        public static string RutaRegistroSerie(string baseDatos)
        {
            return @"Software\VB and VBA Program Settings\EVVODEX\" + baseDatos;
        }

        /// <summary>
        /// Resolves the folder with the same rule as RutaArchivo, so series.json sits next to
        /// caja.json.
        /// </summary>
        public static string RutaArchivoSeries
        {
            get
            {
                string carpetaBase = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(carpetaBase))
                    carpetaBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Path.Combine(carpetaBase, "evvodex", "series.json");
            }
        }

        /// <summary>
        /// Returns the text between the first two quotes after the colon, with no unescaping.
        /// "VENTAS": "B001" gives B001.
        /// </summary>
        private static string LeerSerieDelArchivo(string baseDatos)
        {
            try
            {
                string ruta = RutaArchivoSeries;
                if (!File.Exists(ruta)) return "";
                string json = File.ReadAllText(ruta, Encoding.UTF8);
                int i = json.IndexOf("\"" + baseDatos + "\"");
                if (i < 0) return "";
                int dos = json.IndexOf(':', i);
                if (dos < 0) return "";
                int q1 = json.IndexOf('"', dos);
                if (q1 < 0) return "";
                int q2 = json.IndexOf('"', q1 + 1);
                if (q2 < 0) return "";
                return json.Substring(q1 + 1, q2 - q1 - 1).Trim();
            }
            catch { return ""; }
        }

        private static bool EscribirSerieEnArchivo(string baseDatos, string serie)
        {
            try
            {
                string ruta = RutaArchivoSeries;
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                string json = File.Exists(ruta) ? File.ReadAllText(ruta, Encoding.UTF8).Trim() : "";
                // An empty file gets the same "{\n}" normalisation as EscribirArchivo.
                if (json == "" || json == "{}") json = "{\n}";
                int i = json.IndexOf("\"" + baseDatos + "\"");
                if (i >= 0)
                {
                    int dos = json.IndexOf(':', i);
                    int q1 = json.IndexOf('"', dos);
                    int q2 = json.IndexOf('"', q1 + 1);
                    // Keeps both quotes and replaces only what lies between them.
                    json = json.Substring(0, q1 + 1) + serie + json.Substring(q2);
                }
                else
                {
                    int llave = json.LastIndexOf('}');
                    if (llave < 0) return false;
                    string previo = json.Substring(0, llave).TrimEnd();
                    string coma = previo.EndsWith("{") ? "" : ",";
                    json = previo + coma + "\n  \"" + baseDatos + "\": \"" + serie + "\"\n}\n";
                }
                File.WriteAllText(ruta, json, new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Each hive has its own try, so an error in HKCU still lets HKLM be read. The returned
        /// value is trimmed.
        /// </summary>
        public static string GetSerie(string baseDatos)
        {
            string b = (baseDatos ?? "").Trim();
            if (b == "") return "";
            try
            {
                if (UsaRegistro)
                {
                    // Primero el alcance de usuario (HKCU) y, si no lo hubiera, el del equipo (HKLM).
                    foreach (RegistryKey basePadre in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
                    {
                        try
                        {
                            using (RegistryKey k = basePadre.OpenSubKey(RutaRegistroSerie(b)))
                            {
                                if (k == null) continue;
                                string valor = Convert.ToString(k.GetValue(CLAVE_SERIE));
                                if (!string.IsNullOrEmpty(valor)) return valor.Trim();
                            }
                        }
                        catch { }
                    }
                    return "";
                }
                return LeerSerieDelArchivo(b);
            }
            catch { return ""; }
        }

        public static bool SetSerie(string baseDatos, string serie)
        {
            string b = (baseDatos ?? "").Trim();
            string s = (serie ?? "").Trim();
            // Empty names and empty series are both rejected, so this method cannot clear a
            // series.
            if (b == "" || s == "") return false;
            try
            {
                if (UsaRegistro)
                {
                    bool okAlguno = false;
                    // Se escribe en AMBOS alcances (HKLM y HKCU) igual que SetNroCaja,
                    // para que cualquiera de las rutas que lee GetSerie encuentre la serie.
                    foreach (RegistryKey basePadre in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
                    {
                        try
                        {
                            using (RegistryKey k = basePadre.CreateSubKey(RutaRegistroSerie(b)))
                            {
                                if (k == null) continue;
                                k.SetValue(CLAVE_SERIE, s, RegistryValueKind.String);
                                okAlguno = true;
                            }
                        }
                        catch { }
                    }
                    return okAlguno;
                }
                return EscribirSerieEnArchivo(b, s);
            }
            catch { return false; }
        }

        /// <summary>Datos de conexion a la base: primero los pide a caja.js (node);
        /// si no los obtiene, los busca en los INI.</summary>
        public static DatosBase ConexionDeLaBase()
        {
            // Ok needs both host and database. If the node result lacks either, the INI result
            // replaces it entirely; when both fail, the caller gets an empty DatosBase with port
            // 3306.
            DatosBase c = ConexionPorNode();
            if (c.Ok) return c;
            return ConexionDelIni();
        }

        private static DatosBase ConexionPorNode()
        {
            DatosBase c = new DatosBase();
            try
            {
                // Prefers a node.exe bundled under the program folder; otherwise "node" is
                // resolved through the system PATH.
                string node = Path.Combine(Carpeta, "node", "node.exe");
                if (!File.Exists(node)) node = "node";
                string caja = Path.Combine(Carpeta, "caja.js");
                if (!File.Exists(caja)) return c;
                // The script loads caja.js, calls conexionDeLaBase with the program folder, and
                // prints one JSON line with short keys h, b, u, p and n.
                string codigo = "const c=require(process.env.CAJA_JS).conexionDeLaBase(process.env.CAJA_CARPETA);"
                    + "console.log(JSON.stringify({h:String(c.host||''),b:String(c.base||''),"
                    + "u:String(c.usuario||''),p:String(c.clave||''),n:String(Number(c.puerto)||3306)}));";
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = node,
                    Arguments = "-e \"" + codigo.Replace("\"", "\\\"") + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Carpeta
                };
                // Paths go through environment variables with forward slashes, so no path text is
                // embedded in the JavaScript source and backslashes need no escaping.
                psi.EnvironmentVariables["CAJA_JS"] = caja.Replace("\\", "/");
                psi.EnvironmentVariables["CAJA_CARPETA"] = Carpeta.Replace("\\", "/");
                using (Process pr = Process.Start(psi))
                {
                    // Stderr is drained so a long message cannot fill its pipe and stop the child.
                    // Stdout is read to its end, waiting at most 15 s for it to close, before
                    // WaitForExit, so a child that fills the output pipe does not stall.
                    pr.BeginErrorReadLine();
                    System.Threading.Tasks.Task<string> lectura = pr.StandardOutput.ReadToEndAsync();
                    string sal = lectura.Wait(15000) ? lectura.Result : "";
                    pr.WaitForExit(15000);
                    sal = (sal ?? "").Trim();
                    // Output that does not start with '{', such as an error message, leaves every
                    // field empty.
                    if (sal == "" || sal[0] != '{') return c;
                    c.Host = ValorJson(sal, "h");
                    c.Base = ValorJson(sal, "b");
                    c.Usuario = ValorJson(sal, "u");
                    c.Clave = ValorJson(sal, "p");
                    int n = 0;
                    Int32.TryParse(ValorJson(sal, "n"), out n);
                    if (n > 0) c.Puerto = n;
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Handles only quoted string values. It returns the raw text between the first two quotes
        /// after the colon, without unescaping.
        /// </summary>
        private static string ValorJson(string json, string campo)
        {
            int i = json.IndexOf("\"" + campo + "\"");
            if (i < 0) return "";
            int p = json.IndexOf(':', i);
            if (p < 0) return "";
            int i1 = json.IndexOf('"', p);
            if (i1 < 0) return "";
            int i2 = json.IndexOf('"', i1 + 1);
            if (i2 < 0) return "";
            return json.Substring(i1 + 1, i2 - i1 - 1);
        }

        // Cascada de lectura del INI para no depender de la ruta exacta
        // de instalacion: carpeta del programa -> ..\Bin -> carpeta superior.
        private static DatosBase ConexionDelIni()
        {
            // Search order is root, then file name, then section. The first section that yields
            // both a server and a database name wins, and the method returns from there.
            DatosBase c = new DatosBase();
            string[] raices = new string[] { Carpeta, Path.Combine(Carpeta, "..", "Bin"), Path.GetFullPath(Path.Combine(Carpeta, "..")) };
            foreach (string raiz in raices)
            {
                foreach (string nombre in new string[] { "pos.ini", "evvodex.ini" })
                {
                    string ruta = Path.Combine(raiz, nombre);
                    if (!File.Exists(ruta)) continue;
                    foreach (string sec in new string[] { "CONEXION", "1", "BASE" })
                    {
                        // SERVER falls back to HOST and DATABASE falls back to BASE, so either
                        // spelling is accepted.
                        string server = LeerIni(ruta, sec, "SERVER");
                        if (server == "") server = LeerIni(ruta, sec, "HOST");
                        string dbname = LeerIni(ruta, sec, "DATABASE");
                        if (dbname == "") dbname = LeerIni(ruta, sec, "BASE");
                        if (server == "" || dbname == "") continue;
                        c.Host = server;
                        c.Base = dbname;
                        c.Usuario = LeerIni(ruta, sec, "USER");
                        // Clave is returned exactly as stored; an ENC: value is not passed through
                        // DescifrarIni here.
                        c.Clave = LeerIni(ruta, sec, "PASSWORD");
                        int puerto = 0;
                        Int32.TryParse(LeerIni(ruta, sec, "PUERTO"), out puerto);
                        if (puerto > 0) c.Puerto = puerto;
                        return c;
                    }
                }
            }
            return c;
        }

        /// <summary>Escribe clave=valor en la seccion del INI conservando el BOM UTF-8;
        /// los saltos quedan como CRLF. Si no estaba la seccion la crea.</summary>
        public static bool EscribirIni(string ruta, string seccion, string clave, string valor)
        {
            try
            {
                if (!File.Exists(ruta)) return false;
                string crudo = File.ReadAllText(ruta, Encoding.UTF8);
                bool tenia_bom = crudo.Length > 0 && crudo[0] == '\uFEFF';
                // CRLF is normalised to LF so a single Split('\n') works for both line-ending
                // styles.
                string sal = crudo.TrimStart('\uFEFF').Replace("\r\n", "\n");
                string[] lineas = sal.Split('\n');
                int inicioSec = -1, finSec = lineas.Length;
                for (int i = 0; i < lineas.Length; i++)
                {
                    string t = lineas[i].Trim();
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        // finSec marks the next header, which is where a new key is inserted.
                        if (inicioSec >= 0) { finSec = i; break; }
                        if (t.Trim(new char[] { '[', ']' }).Trim().ToUpperInvariant() == seccion.ToUpperInvariant()) inicioSec = i;
                    }
                }
                List<string> salida = new List<string>(lineas);
                string renglon = clave + "=" + valor;
                if (inicioSec < 0)
                {
                    salida.Add(""); salida.Add("[" + seccion + "]"); salida.Add(renglon);
                }
                else
                {
                    int pos = -1;
                    for (int i = inicioSec + 1; i < finSec; i++)
                    {
                        string t = lineas[i].Trim();
                        int eq = t.IndexOf('=');
                        if (eq < 1) continue;
                        // The key match ignores case, and the replacement line uses the casing of
                        // the clave argument.
                        if (t.Substring(0, eq).Trim().ToUpperInvariant() == clave.ToUpperInvariant()) { pos = i; break; }
                    }
                    if (pos >= 0) salida[pos] = renglon;
                    else salida.Insert(finSec, renglon);
                }
                try { File.Copy(ruta, ruta + ".bak-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); } catch { }
                // The BOM is added as a character and the encoding itself emits none, so it
                // appears once exactly when the original had it. A trailing newline survives:
                // "a=1\r\n" splits into ["a=1", ""] and joins back to "a=1\r\n".
                File.WriteAllText(ruta, (tenia_bom ? "\uFEFF" : "") + string.Join("\r\n", salida.ToArray()), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>Descifra un valor ENC: con caja.js. Si no esta cifrado, lo devuelve tal cual.</summary>
        public static string DescifrarIni(string valor)
        {
            string v = (valor ?? "").Trim();
            // A value without the ENC: prefix is returned trimmed and unchanged, with no process
            // started.
            if (v == "" || !v.StartsWith("ENC:")) return v;
            try
            {
                string node = Path.Combine(Carpeta, "node", "node.exe");
                if (!File.Exists(node)) node = "node";
                string caja = Path.Combine(Carpeta, "caja.js");
                // A missing caja.js returns "" rather than the original value.
                if (!File.Exists(caja)) return "";
                string codigo = "process.stdout.write(require(process.env.CAJA_JS).descifrarIni(process.env.CAJA_VALOR))";
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = node,
                    Arguments = "-e \"" + codigo.Replace("\"", "\\\"") + "\"",
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    CreateNoWindow = true, WorkingDirectory = Carpeta };
                psi.EnvironmentVariables["CAJA_JS"] = caja.Replace("\\", "/");
                // The encrypted value travels in an environment variable, so it never appears on
                // the node command line.
                psi.EnvironmentVariables["CAJA_VALOR"] = v;
                using (Process pr = Process.Start(psi))
                {
                    pr.BeginErrorReadLine();
                    System.Threading.Tasks.Task<string> lectura = pr.StandardOutput.ReadToEndAsync();
                    string sal = lectura.Wait(12000) ? lectura.Result : "";
                    pr.WaitForExit(12000);
                    // Anything node writes to stderr is drained and ignored, so a failed decryption
                    // or a node that does not answer within 12 s comes back as an empty string.
                    return (sal ?? "").Trim();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Null, blank, non-numeric and overflowing text all become 0, which is why 0 means "not
        /// found" throughout this class. For example, " 12 " gives 12 and "99999999999" gives 0.
        /// </summary>
        private static int LeerEntero(string s)
        {
            int n;
            return Int32.TryParse((s ?? "").Trim(), out n) ? n : 0;
        }

        /// <summary>
        /// Lookups always return an instance, never null. The defaults are empty strings and port
        /// 3306.
        /// </summary>
        public class DatosBase
        {
            public string Host = "";
            public string Base = "";
            public string Usuario = "";
            public string Clave = "";
            public int Puerto = 3306;
            /// <summary>
            /// Ok checks only Host and Base; user, password and port may still be empty or
            /// defaulted.
            /// </summary>
            public bool Ok { get { return Host != "" && Base != ""; } }
        }
    }
}
