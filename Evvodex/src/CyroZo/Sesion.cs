/*
 * Keeps a login session in a plain-text key=value file under the user's roaming application data
 * folder, so the register can reopen without asking for the e-mail again. Guardar writes the whole
 * file at once with a local-time stamp, and Leer parses it back into a SesionGuardada. Leer
 * returns null, and deletes the file through Borrar, once the stamp is more than DIAS days old.
 * The tax id and the last company used live in two separate one-number files. Those two files
 * never expire, and Borrar never touches them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evvodex.CyroZo
{
    // Sesión en disco con vigencia de días: token, email, nombre, RUT y empresas del ME.
    // Mientras su vigencia dure, al reabrir la caja entra sola al resumen sin volver a pedir
    // el correo. Al pasar los días, se limpia.
    internal static class Sesion
    {
        /// <summary>
        /// Age limit in days. Leer discards the session only when it is strictly older than this,
        /// so a session exactly 30.0 days old is still accepted.
        /// </summary>
        public const int DIAS = 30;

        // Ruta del archivo de sesión, estable para cualquier usuario (Roaming).
        public static string Ruta()
        {
            // Folder creation errors are swallowed, so the path is returned even if the folder
            // could not be made, and the later write or read then fails inside its own try.
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVODEX");
            try { Directory.CreateDirectory(carpeta); } catch { }
            return Path.Combine(carpeta, "cyrozo-sesion.txt");
        }

        // Guarda la sesión con su marca de tiempo (para que venza en DIAS). Texto plano simple.
        public static bool Guardar(string token, string email, string nombre, List<Empresa> empresas)
        {
            // Keeps older callers working by storing a tax id of 0, which Leer reads back as 0.
            return Guardar(token, email, nombre, 0, empresas);
        }

        /// <summary>
        /// Rewrites the whole file on each call, so nothing from an earlier session survives. Any
        /// exception is caught and reported as false, including a null empresas list.
        /// </summary>
        public static bool Guardar(string token, string email, string nombre, int rut, List<Empresa> empresas)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Concatenating a null token or email writes an empty value, and Leer then rejects
                // that session.
                sb.AppendLine("token=" + token);
                sb.AppendLine("email=" + email);
                sb.AppendLine("nombre=" + (nombre ?? ""));
                sb.AppendLine("rut=" + rut);
                // Local time in a fixed culture-free format that Leer parses back with the same
                // pattern.
                sb.AppendLine("creado=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                foreach (Empresa e in empresas)
                {
                    // One line per company with five fields separated by '|', in the order Leer
                    // reads them back into Id, Base, Nombre, Rsocial and Rut.
                    sb.AppendLine("empresa=" + e.Id + "|" + e.Base + "|" + e.Nombre + "|" + e.Rsocial + "|" + e.Rut);
                }
                // The Hidden attribute of an earlier save is cleared first: Windows refuses to
                // overwrite a hidden file.
                try { FileInfo previo = new FileInfo(Ruta()); if (previo.Exists) previo.Attributes = FileAttributes.Normal; } catch { }
                // UTF-8 without a byte-order mark, so the first line begins directly with the key.
                File.WriteAllText(Ruta(), sb.ToString(), new UTF8Encoding(false));
                // Archivo oculto: sirve para la entrada sin clic, no hay por qué mostrarlo en el explorador.
                try { FileInfo fi = new FileInfo(Ruta()); if (fi.Exists) fi.Attributes = FileAttributes.Hidden; } catch { }
                return true;
            }
            catch { return false; }
        }

        // Lee la sesión guardada. Null si no hay o si ya venció (más de DIAS desde que se creó).
        public static SesionGuardada Leer()
        {
            // Any read or parse exception ends in null, the same result as having no session.
            try
            {
                string ruta = Ruta();
                if (!File.Exists(ruta)) return null;
                SesionGuardada s = new SesionGuardada();
                DateTime creado = DateTime.MinValue;
                string[] lineas = File.ReadAllLines(ruta, Encoding.UTF8);
                for (int i = 0; i < lineas.Length; i++)
                {
                    string t = lineas[i].Trim();
                    // The key is split at the first '=' only, so a value may itself contain '='.
                    // Lines without '=' are skipped, later repeats of a key overwrite earlier
                    // ones, and unknown keys are ignored.
                    int eq = t.IndexOf('=');
                    if (eq < 0) continue;
                    string clave = t.Substring(0, eq).Trim();
                    string valor = t.Substring(eq + 1).Trim();
                    switch (clave)
                    {
                        case "token": s.Token = valor; break;
                        case "email": s.Email = valor; break;
                        case "nombre": s.Nombre = valor; break;
                        // A non-numeric tax id becomes 0 instead of failing the read.
                        case "rut": { int rut = 0; int.TryParse(valor, out rut); s.Rut = rut; break; }
                        // If the stamp is missing or does not parse, creado stays at MinValue and
                        // the age check below is skipped.
                        case "creado": DateTime.TryParseExact(valor, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out creado); break;
                        case "empresa":
                            {
                                string[] p = valor.Split('|');
                                // Company lines with fewer than five fields are dropped, and
                                // fields beyond the fifth are ignored. A non-numeric id becomes 0.
                                if (p.Length >= 5)
                                {
                                    Empresa em = new Empresa();
                                    int id = 0; int.TryParse(p[0], out id);
                                    em.Id = id; em.Base = p[1]; em.Nombre = p[2]; em.Rsocial = p[3]; em.Rut = p[4];
                                    s.Empresas.Add(em);
                                }
                                break;
                            }
                    }
                }
                // Token and Email default to empty strings, so a file missing either key counts as
                // no session.
                if (s.Token == "" || s.Email == "") return null;
                // ¿venció? Si la marca es válida y pasaron más de DIAS, se limpia y no se usa.
                if (creado != DateTime.MinValue && (DateTime.Now - creado).TotalDays > DIAS)
                {
                    Borrar();
                    return null;
                }
                return s;
            }
            catch { return null; }
        }

        // ===== RUT: aparte, de larga vida (no vence). Sirve para la entrada automática. =====

        private static string RutaRut()
        {
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVODEX");
            try { Directory.CreateDirectory(carpeta); } catch { }
            return Path.Combine(carpeta, "cyrozo-rut.txt");
        }

        /// <summary>
        /// A tax id of zero or below is refused with false, because LeerRut uses 0 to mean no
        /// stored value.
        /// </summary>
        public static bool GuardarRut(int rut)
        {
            try
            {
                if (rut <= 0) return false;
                File.WriteAllText(RutaRut(), rut.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 when the file is missing or unreadable, or when its content is not a number.
        /// </summary>
        public static int LeerRut()
        {
            try
            {
                string ruta = RutaRut();
                if (!File.Exists(ruta)) return 0;
                int r = 0; int.TryParse(File.ReadAllText(ruta, Encoding.UTF8).Trim(), out r);
                return r;
            }
            catch { return 0; }
        }

        // ===== Última empresa: aparte, de largo plazo. Para reabrir directo en la del último cierre. =====

        private static string RutaUltima()
        {
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVODEX");
            try { Directory.CreateDirectory(carpeta); } catch { }
            return Path.Combine(carpeta, "cyrozo-ultima.txt");
        }

        /// <summary>
        /// Ids of zero or below are ignored silently, and write errors are swallowed.
        /// </summary>
        public static void GuardarUltima(int id)
        {
            try
            {
                if (id <= 0) return;
                File.WriteAllText(RutaUltima(), id.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when no last company is stored or when the value cannot be read.
        /// </summary>
        public static int LeerUltima()
        {
            try
            {
                string ruta = RutaUltima();
                if (!File.Exists(ruta)) return 0;
                int r = 0; int.TryParse(File.ReadAllText(ruta).Trim(), out r);
                return r;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Only the session file is removed. The tax id and last-company files stay. The Hidden
        /// attribute set by Guardar is cleared first.
        /// </summary>
        public static void Borrar()
        {
            try
            {
                string ruta = Ruta();
                if (File.Exists(ruta))
                {
                    try { new FileInfo(ruta).Attributes = FileAttributes.Normal; } catch { }
                    File.Delete(ruta);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Empty-string and empty-list defaults let Leer tell missing keys apart and let callers
    /// iterate Empresas without a null check.
    /// </summary>
    internal class SesionGuardada
    {
        public int Rut = 0;
        public string Token = "";
        public string Email = "";
        public string Nombre = "";
        public List<Empresa> Empresas = new List<Empresa>();
    }
}
