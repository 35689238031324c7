/*
 * Loads a JSON map of editable options per module from a file beside the program into a dictionary
 * keyed by module tag, kept in a static cache that De fills on first use.
 * ActualizarDesdeElServidor asks the server for a version and compares it with a short hash of the
 * saved file. When they differ, it downloads the whole map, replaces the file and calls Olvidar so
 * the next De reads it again. The version reply is read with the hand-written Entre, while the
 * full map goes through JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Evvodex.CyroZo
{
    // Una opcion editable de la configuracion de un modulo.
    internal class OpcionConfig
    {
        public string Clave = "";
        public string Titulo = "";
        /// <summary>
        /// Grupo, Tipo and Donde default to the same values Leer substitutes when the file leaves
        /// them empty.
        /// </summary>
        public string Grupo = "General";
        public string Seccion = "";
        public string Tipo = "texto";
        public string Donde = "terminal";
        public string Defecto = "";
        /// <summary>
        /// int.MinValue and int.MaxValue stand for no bound; Leer replaces them only when min or
        /// max parse as whole numbers.
        /// </summary>
        public int Min = int.MinValue;
        public int Max = int.MaxValue;
        public bool Critica = false;
        public string Tabla = "";
        public string Valor = "";
        public string Texto = "";
        public List<ParOpcion> Opciones = new List<ParOpcion>();
        public string TextoElegido = "";  // el texto del valor que esta elegido, no el valor
    }
    internal class ParOpcion
    {
        public string Valor = "";
        public string Texto = "";
    }

    // El mapa de configuracion por modulo. Vive junto al programa y se
    // actualiza solo cuando el servidor avisa que cambio.
    internal static class ConfiguracionModulos
    {
        public const string ARCHIVO = "configuracion-modulos.json";
        private const string URL_MAPA = "https://servidor.example/equipo/configuracion-modulos.php";
        /// <summary>
        /// Null means the map has not been read yet. If Leer returns null because the file is
        /// missing, the cache stays null and the next De call tries again.
        /// </summary>
        private static Dictionary<string, List<OpcionConfig>> _cache;

        public static string Ruta()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ARCHIVO);
        }

        /// <summary>
        /// Returns the options for a module tag, reading the file on the first call. A null or
        /// unknown tag, a missing file or any exception gives a new empty list. A found tag returns
        /// the cached list itself, not a copy, so changes to it change the cache.
        /// </summary>
        public static List<OpcionConfig> De(string tag)
        {
            var vacia = new List<OpcionConfig>();
            try
            {
                if (_cache == null)
                {
                    Bitacora.Anotar("configuracion: leyendo " + Ruta());
                    _cache = Leer();
                    Bitacora.Anotar("configuracion: cache=" + (_cache == null ? "null" : _cache.Count + " modulos"));
                }
                if (_cache == null) return vacia;
                Bitacora.Anotar("configuracion: buscando tag=[" + tag + "]");
                List<OpcionConfig> de;
                if (tag != null && _cache.TryGetValue(tag, out de))
                {
                    Bitacora.Anotar("configuracion: " + de.Count + " opciones");
                    return de;
                }
                string claves = "";
                // Writes every known tag to the log, for example "[A] [B] ", to show why a lookup
                // missed.
                foreach (string k in _cache.Keys) claves += "[" + k + "] ";
                Bitacora.Anotar("configuracion: no hay tag, tengo " + claves);
            }
            catch (Exception ex) { Bitacora.Anotar("configuracion: no se pudo leer el mapa: " + ex.Message); }
            return vacia;
        }

        // Para releerlo: si se actualizo el mapa hay que descartar lo que quedo en memoria.
        public static void Olvidar() { _cache = null; }

        // Revisa si hay un mapa nuevo y lo baja. La primera vez tambien sirve
        // para tener uno recien al instalar.
        public static void ActualizarDesdeElServidor()
        {
            try
            {
                // With no saved file the stored hash stays empty, so any non-empty server version
                // starts a download.
                string ruta = Ruta();
                string guardada = "";
                if (File.Exists(ruta))
                {
                    // La huella del archivo guardado se compara con la version que avisa el servidor.
                    guardada = Huella(File.ReadAllText(ruta, Encoding.UTF8));
                }

                // El aviso es un JSON chico.
                string aviso = Bajar(URL_MAPA + "?v=1");
                // No answer, or an answer without the word version, leaves the current file as it
                // is.
                if (aviso == null || aviso.IndexOf("version") < 0) return;
                // The update goes on only when this value differs from the 12-character hash of
                // the saved file.
                string pedida = Entre(aviso, "\"version\"", "\"");
                if (pedida == "" || pedida == guardada) return;

                // Se revisa que sea el mapa y no la pagina de un error.
                string nuevo = Bajar(URL_MAPA + "?t=" + DateTime.Now.Ticks);
                // The download must be at least 200 characters long and contain one of these two
                // literal strings; otherwise it is discarded and nothing is written.
                if (nuevo == null || nuevo.Length < 200) return;
                if (nuevo.IndexOf("200000") < 0 && nuevo.IndexOf("100000") < 0) return;

                // Copies the previous map to a .bak file, overwriting an older one; a failed copy
                // does not stop the update.
                try { if (File.Exists(ruta)) File.Copy(ruta, ruta + ".bak", true); } catch { }
                string tmp = ruta + ".nuevo";
                // The map is first written in full to a temporary file as UTF-8 without a byte
                // order mark and then moved to the real name, so a failed write leaves the saved
                // map in place.
                File.WriteAllText(tmp, nuevo, new System.Text.UTF8Encoding(false));
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(tmp, ruta);
                // Drops the cached map so the next De reads the new file.
                Olvidar();
                Bitacora.Anotar("configuracion: mapa actualizado desde el servidor (" + pedida + ")");
            }
            catch (Exception ex) { Bitacora.Anotar("configuracion: no se pudo bajar el mapa: " + ex.Message); }
        }

        /// <summary>
        /// Returns the response text, or null on any failure, which callers treat as no update.
        /// Setting SecurityProtocol changes it for the whole process, not only this request.
        /// </summary>
        private static string Bajar(string url)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var wc = new System.Net.WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("User-Agent", "EVVODEX-Lanzador");
                    return wc.DownloadString(url);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Takes the MD5 of the UTF-8 text and keeps the first 6 bytes as 12 lowercase hex digits;
        /// a byte of 10 becomes "0a". Returns "" if hashing fails.
        /// </summary>
        private static string Huella(string texto)
        {
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(texto ?? ""));
                    var s = new System.Text.StringBuilder();
                    for (int i = 0; i < 6; i++) s.Append(h[i].ToString("x2"));
                    return s.ToString();
                }
            }
            catch { return ""; }
        }

        // El valor de una clave de un JSON plano, sin traer una libreria solo
        // para esto. Asume pares "clave": "valor".
        private static string Entre(string json, string clave, string comilla)
        {
            // Takes the first occurrence of the key, then the first colon after it, then the text
            // between the next two double quotes. For {"version": "ab12"} with the quoted key
            // "version" this gives ab12. A missing key, colon or closing quote gives "".
            int p = json.IndexOf(clave);
            if (p < 0) return "";
            p = json.IndexOf(':', p);
            if (p < 0) return "";
            int ini = json.IndexOf('"', p);
            int fin = ini >= 0 ? json.IndexOf('"', ini + 1) : -1;
            if (ini < 0 || fin <= ini) return "";
            return json.Substring(ini + 1, fin - ini - 1);
        }

        /// <summary>
        /// Returns null when the file is missing or parses to null, and otherwise one list per
        /// top-level key. Parse errors are not caught here; they reach De's catch, so _cache stays
        /// null.
        /// </summary>
        private static Dictionary<string, List<OpcionConfig>> Leer()
        {
            string ruta = Ruta();
            if (!File.Exists(ruta)) return null;
            string texto = File.ReadAllText(ruta, Encoding.UTF8);
            var js = new JavaScriptSerializer();
            // Raises the serializer's input limit to 8 * 1024 * 1024 = 8,388,608 characters so a
            // large map is not rejected.
            js.MaxJsonLength = 8 * 1024 * 1024;
            Dictionary<string, object> raiz = js.Deserialize<Dictionary<string, object>>(texto);
            if (raiz == null) return null;

            var resultado = new Dictionary<string, List<OpcionConfig>>();
            foreach (KeyValuePair<string, object> par in raiz)
            {
                if (par.Key.StartsWith("_")) continue; // encabezado
                // Top-level values that are not arrays are skipped; the serializer gives arrays as
                // lists and objects as Dictionary<string, object>.
                var lista = par.Value as System.Collections.IList;
                if (lista == null) continue;

                var opciones = new List<OpcionConfig>();
                foreach (object o in lista)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var op = new OpcionConfig();
                    op.Clave = Texto(d, "clave");
                    op.Titulo = Texto(d, "titulo");
                    op.Grupo = Texto(d, "grupo");
                    op.Seccion = Texto(d, "seccion");
                    op.Tipo = Texto(d, "tipo");
                    op.Donde = Texto(d, "donde");
                    op.Defecto = Texto(d, "defecto");
                    op.Tabla = Texto(d, "tabla");
                    op.Valor = Texto(d, "valor");
                    op.Texto = Texto(d, "texto");
                    // Empty fields fall back to defaults, and an option without a title shows its
                    // key.
                    if (op.Grupo == "") op.Grupo = "General";
                    if (op.Tipo == "") op.Tipo = "texto";
                    if (op.Donde == "") op.Donde = "terminal";
                    if (op.Titulo == "") op.Titulo = op.Clave;
                    int min, max;
                    // min and max go through Texto, so both 5 and "5" are accepted; anything that
                    // does not parse keeps the open bound.
                    if (int.TryParse(Texto(d, "min"), out min)) op.Min = min;
                    if (int.TryParse(Texto(d, "max"), out max)) op.Max = max;
                    object cr;
                    // Convert.ToBoolean accepts a JSON true or false, or the strings "true" and
                    // "false". Any other string throws, which aborts the whole read.
                    if (d.TryGetValue("critica", out cr) && cr != null) op.Critica = Convert.ToBoolean(cr);
                    object os;
                    // Choices that are not a list (an empty string, an object) are ignored; the
                    // option itself stays.
                    if (d.TryGetValue("opciones", out os) && os is System.Collections.IList)
                    {
                        var lo = (System.Collections.IList)os;
                        foreach (object oo in lo)
                        {
                            var d2 = oo as Dictionary<string, object>;
                            if (d2 == null) continue;
                            var pp = new ParOpcion();
                            pp.Valor = Texto(d2, "valor");
                            pp.Texto = Texto(d2, "texto");
                            // A choice without its own text shows its value.
                            if (pp.Texto == "") pp.Texto = pp.Valor;
                            op.Opciones.Add(pp);
                        }
                    }
                    // Options without a key are dropped.
                    if (op.Clave != "") opciones.Add(op);
                }
                // A module whose items were all dropped still gets an empty list, so De finds its
                // tag and returns no options.
                resultado[par.Key] = opciones;
            }
            return resultado;
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value gives ""; other values are converted to
        /// text and trimmed.
        /// </summary>
        private static string Texto(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v).Trim();
        }
    }
}
