/*
 * Works out which module this process runs as and how that module looks. A record holds a
 * six-digit key, display texts, a route template with an {empresa} placeholder and three colors.
 * The static Actual is computed once by DeArranque. It tries, in order, the command-line
 * arguments, an embedded resource, the executable's name, a modulo.txt file and finally the
 * "actual" field of modulos.json. Cargar fills a record from modulos.json, which is read into a
 * shared static cache, and Fabrica supplies built-in values when that file can't be used. Lookups
 * swallow their errors and fall back to defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Evvodex.CyroZo
{
    // --- Modulo --------------------------------------------------------------
    // Un modulo es apariencia + ruta del sistema.
    //
    // Clave: es el id del modulo en el servidor (800000, 400000, ...).
    // Nombre: el nombre que se muestra del modulo.
    // Etiqueta: texto corto para el badge (Informes, Cuadratura...).

    internal class Modulo
    {
        /// <summary>
        /// These field values are the defaults; Aplicar only overwrites the ones whose keys are
        /// present in the json.
        /// </summary>
        public string Clave = "";
        public string Nombre = "Altiro Caja";
        public string Etiqueta = "Modulo";
        public string Descripcion = "";
        public List<string> Caracteristicas = new List<string>();
        /// <summary>
        /// RutaDe replaces every {empresa} in this template with the company id.
        /// </summary>
        public string Ruta = "/posweb/e/{empresa}/";
        /// <summary>
        /// A missing or invalid json color keeps these values, because DeHex returns the color it
        /// was given when parsing fails.
        /// </summary>
        public Color Color = Color.FromArgb(183, 121, 31);
        public Color ColorOscuro = Color.FromArgb(132, 102, 38);
        public Color ColorClaro = Color.FromArgb(222, 178, 90);

        // Nombres historicos de los ejecutables y la clave que les corresponde.
        static readonly string[,] NOMBRES_HISTORICOS = new string[9, 2]
        {
            { "tec_ventas",       CLAVE_VENTAS },
            { "AltiroPOS",        CLAVE_VENTAS },
            { "tec_ventas_me",    CLAVE_VENTAS },
            { "tec_ajustes",      CLAVE_AJUSTES },
            { "tec_abast",        CLAVE_ABASTECIMIENTO },
            { "tec_cuadratura",   CLAVE_CUADRATURA },
            { "evromex", CLAVE_INFORMES },
            { "tec_admin",        CLAVE_INFORMES },
            { "tec_admin_ligero", CLAVE_INFORMES }
        };

        /// <summary>
        /// The keys are const, so the table above can use them before they are declared.
        /// </summary>
        const string CLAVE_VENTAS = "200000";

        const string CLAVE_AJUSTES = "100000";
        const string CLAVE_ABASTECIMIENTO = "300000";
        const string CLAVE_CUADRATURA = "400000";
        const string CLAVE_INFORMES = "800000";

        /// <summary>
        /// For example, Ruta "/posweb/e/{empresa}/" with id 15 gives "/posweb/e/15/"; a null Ruta
        /// gives "".
        /// </summary>
        public string RutaDe(int idEmpresa)
        {
            return (Ruta ?? "").Replace("{empresa}", idEmpresa.ToString());
        }

        // Convierte un nombre historico en su clave de 6 digitos, o "".
        static string TagDeNombre(string nombre)
        {
            // The name is trimmed and compared case-insensitively, so "TEC_VENTAS " gives 200000;
            // an unknown name gives "".
            if (string.IsNullOrEmpty(nombre)) return "";
            string n = nombre.Trim().ToLowerInvariant();
            for (int i = 0; i < NOMBRES_HISTORICOS.GetLength(0); i++)
            {
                if (NOMBRES_HISTORICOS[i, 0].ToLowerInvariant() == n)
                    return NOMBRES_HISTORICOS[i, 1];
            }
            return "";
        }

        // TAG dejado dentro del ejecutable como recurso incrustado.
        static string TagEmbebido()
        {
            // Returns the text of the first matching resource that isn't blank; any error just
            // means there is no tag.
            try
            {
                System.Reflection.Assembly a =
                    System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string res in a.GetManifestResourceNames())
                {
                    // Matching on the end of the name lets the resource carry any namespace
                    // prefix.
                    if (!res.EndsWith("Evvodex.CyroZo.tag",
                        StringComparison.OrdinalIgnoreCase)) continue;
                    using (System.IO.Stream s = a.GetManifestResourceStream(res))
                    {
                        if (s == null) continue;
                        using (StreamReader r = new StreamReader(s))
                        {
                            string v = (r.ReadToEnd() ?? "").Trim();
                            if (v != "") return v;
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        // Cual es el modulo que esta corriendo. Orden de lectura:
        // 1) parametro: primer argumento de 6 digitos o --modulo=CLAVE
        // 2) TAG embebido en el ejecutable
        // 3) nombre del exe: historico "tec_ventas.exe" -> 200000,
        //    o con la clave dentro "Caja-800000.exe" -> 800000
        // 4) archivo modulo.txt al lado del exe (respaldo)
        // Si nada de eso sirve, el que diga modulos.json.
        public static readonly Modulo Actual = DeArranque();

        /// <summary>
        /// Static initializers run in text order, so NOMBRES_HISTORICOS must stay declared above
        /// Actual, since this method reads it. Each step has its own try, so a failure moves on to
        /// the next step.
        /// </summary>
        static Modulo DeArranque()
        {
            // 1) parametro
            try
            {
                // The first entry is the executable path. The first argument that is a --modulo=
                // value or exactly six digits decides the module, so "--modulo=800000" gives
                // 800000 after Substring(9).
                string[] args = Environment.GetCommandLineArgs();
                foreach (string a in args)
                {
                    string t = (a ?? "").Trim();
                    if (t.StartsWith("--modulo=", StringComparison.OrdinalIgnoreCase))
                    {
                        string k = t.Substring(9).Trim();
                        if (k != "") return Cargar(k);
                    }
                    // A bare six-digit argument is accepted even if it is not a known key; Fabrica
                    // then gives it the Cuadratura texts and colors.
                    if (t.Length == 6 && SoloDigitos(t)) return Cargar(t);
                }
            }
            catch { }

            // 2) el TAG embebido en el propio binario
            try
            {
                string tag = TagEmbebido();
                // The embedded tag only has to be all digits, of any length.
                if (tag != "" && SoloDigitos(tag)) return Cargar(tag);
            }
            catch { }

            // 3) nombre del exe
            try
            {
                // FriendlyName is normally the exe file name; removing the extension turns
                // "Caja-800000.exe" into "Caja-800000".
                string exe = Path.GetFileNameWithoutExtension(
                    AppDomain.CurrentDomain.FriendlyName);
                // Historic names are tried before looking for a six-digit key inside the name.
                string v = TagDeNombre(exe);
                if (v != "") return Cargar(v);
                string d = TagEnTexto(exe);
                if (d != "") return Cargar(d);
            }
            catch { }

            // 4) archivo de respaldo
            try
            {
                string ruta = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "modulo.txt");
                if (File.Exists(ruta))
                {
                    // The file's content is scanned like the exe name, so only a known key inside
                    // it counts.
                    string v = TagEnTexto(File.ReadAllText(ruta));
                    if (v != "") return Cargar(v);
                }
            }
            catch { }

            // fallback final: el que diga modulos.json
            return CargarActual();
        }

        // recorta a una clave de 6 digitos, "AltiroPOS-200000" da 200000
        static string TagEnTexto(string texto)
        {
            // Slides a six-character window from left to right and returns the first window that
            // is one of the five known keys. For example, "Caja-1234567-800000" skips 123456 and
            // 234567 and returns 800000.
            if (string.IsNullOrEmpty(texto)) return "";
            for (int i = 0; i + 6 <= texto.Length; i++)
            {
                string candidata = texto.Substring(i, 6);
                if (!SoloDigitos(candidata)) continue;
                if (candidata == CLAVE_INFORMES || candidata == CLAVE_CUADRATURA || candidata == CLAVE_ABASTECIMIENTO
                    || candidata == CLAVE_AJUSTES || candidata == CLAVE_VENTAS) return candidata;
            }
            return "";
        }

        static bool SoloDigitos(string s)
        {
            // An empty or null string does not count as digits, so an empty tag is rejected.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        static string RutaArchivo()
        {
            // The file is looked up in the application's base directory, not the current working
            // directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modulos.json");
        }

        // Modulo de una clave ("800000", "400000", ...). Si la clave no esta
        // en el json, saca los datos del modulo por defecto y se pone la clave.
        // Sin archivo, sale de la tabla de fabrica. Nunca lanza.
        public static Modulo Cargar(string clave)
        {
            // The requested key is set first, so even a failed read returns a module carrying that
            // key.
            Modulo m = new Modulo();
            m.Clave = clave ?? "";
            try
            {
                // The file is parsed once; if it is missing or invalid, _cache stays null and the
                // next call tries again.
                if (_cache == null) _cache = LeerArchivo();
                if (_cache == null) return Fabrica(clave);

                object objMods;
                if (_cache.TryGetValue("modulos", out objMods)
                    && objMods is Dictionary<string, object>)
                {
                    Dictionary<string, object> mods =
                        (Dictionary<string, object>)objMods;
                    object h;
                    // A matching entry under "modulos" is applied over the class defaults.
                    // Otherwise "porDefecto" is applied, and the requested key is kept.
                    if (clave != null && mods.TryGetValue(clave, out h)
                        && h is Dictionary<string, object>)
                    {
                        Aplicar(m, (Dictionary<string, object>)h);
                        return m;
                    }
                }
                object def;
                if (_cache.TryGetValue("porDefecto", out def)
                    && def is Dictionary<string, object>)
                {
                    Aplicar(m, (Dictionary<string, object>)def);
                }
            }
            catch { }
            // If the json has neither section, the result keeps the class field defaults, not
            // Fabrica's values.
            return m;
        }

        // El modulo que dice el campo "actual" del json, o el de fabrica 400000.
        public static Modulo CargarActual()
        {
            try
            {
                // Shares the cache with Cargar. A numeric "actual" such as 400000 becomes "400000"
                // through ToString, and a null value throws into the catch.
                if (_cache == null) _cache = LeerArchivo();
                object a;
                if (_cache != null && _cache.TryGetValue("actual", out a))
                {
                    return Cargar(a.ToString());
                }
            }
            catch { }
            // Used when the file is missing or unreadable, or has no "actual" field.
            return Fabrica(CLAVE_CUADRATURA);
        }

        /// <summary>
        /// Holds the parsed modulos.json for Cargar and CargarActual. Once it is set it is never
        /// reloaded, so later edits to the file are not seen by this process. It has no
        /// initializer, so the value DeArranque stores is not reset afterwards.
        /// </summary>
        static Dictionary<string, object> _cache;

        static Dictionary<string, object> LeerArchivo()
        {
            try
            {
                string ruta = RutaArchivo();
                if (!File.Exists(ruta)) return null;
                System.Web.Script.Serialization.JavaScriptSerializer js =
                    new System.Web.Script.Serialization.JavaScriptSerializer();
                // Raises the serializer's input limit to 4 × 1024 × 1024 = 4,194,304 characters.
                js.MaxJsonLength = 4 * 1024 * 1024;
                object o = js.DeserializeObject(File.ReadAllText(ruta));
                // A root that isn't a JSON object gives null, which callers treat like a missing
                // file.
                return o as Dictionary<string, object>;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only present, non-null keys overwrite the record, and "modulo" maps to Etiqueta. A
        /// "caracteristicas" array replaces the whole list and skips null items.
        /// </summary>
        static void Aplicar(Modulo m, Dictionary<string, object> d)
        {
            object v;
            if (d.TryGetValue("nombre", out v) && v != null) m.Nombre = v.ToString();
            if (d.TryGetValue("modulo", out v) && v != null) m.Etiqueta = v.ToString();
            if (d.TryGetValue("descripcion", out v) && v != null) m.Descripcion = v.ToString();
            if (d.TryGetValue("ruta", out v) && v != null) m.Ruta = v.ToString();
            if (d.TryGetValue("color", out v) && v != null) m.Color = DeHex(v.ToString(), m.Color);
            if (d.TryGetValue("colorOscuro", out v) && v != null) m.ColorOscuro = DeHex(v.ToString(), m.ColorOscuro);
            if (d.TryGetValue("colorClaro", out v) && v != null) m.ColorClaro = DeHex(v.ToString(), m.ColorClaro);
            if (d.TryGetValue("caracteristicas", out v) && v is object[])
            {
                m.Caracteristicas = new List<string>();
                foreach (object li in (object[])v)
                    if (li != null) m.Caracteristicas.Add(li.ToString());
            }
        }

        /// <summary>
        /// Accepts RRGGBB with or without #, so "#047A58" gives (4, 122, 88). Any other length or a
        /// non-hex digit returns porDefecto.
        /// </summary>
        static Color DeHex(string hex, Color porDefecto)
        {
            try
            {
                string h = (hex ?? "").Trim().TrimStart('#');
                if (h.Length != 6) return porDefecto;
                int r = Convert.ToInt32(h.Substring(0, 2), 16);
                int g = Convert.ToInt32(h.Substring(2, 2), 16);
                int b = Convert.ToInt32(h.Substring(4, 2), 16);
                return Color.FromArgb(r, g, b);
            }
            catch { return porDefecto; }
        }

        /// <summary>
        /// An empty key becomes 400000. A key outside the four named cases gets the Cuadratura
        /// texts and colors but keeps its own Clave.
        /// </summary>
        static Modulo Fabrica(string clave)
        {
            Modulo m = new Modulo();
            m.Clave = string.IsNullOrEmpty(clave) ? CLAVE_CUADRATURA : clave;
            switch (m.Clave)
            {
                case CLAVE_AJUSTES:
                    m.Nombre = "Ajustes de Inventario";
                    m.Color = Color.FromArgb(156, 72, 49);
                    m.ColorOscuro = Color.FromArgb(125, 58, 39);
                    m.ColorClaro = Color.FromArgb(226, 104, 71);
                    m.Descripcion = "Productos, precios, stock y mantenciones.";
                    m.Caracteristicas = new List<string>() { "Mantiene productos y precios", "Revisa y ajusta stock", "Configura la empresa" };
                    break;
                case CLAVE_VENTAS:
                    m.Nombre = "Punto de Ventas";
                    m.Color = Color.FromArgb(30, 67, 180);
                    m.ColorOscuro = Color.FromArgb(24, 54, 144);
                    m.ColorClaro = Color.FromArgb(44, 97, 255);
                    m.Descripcion = "Vender, cobrar y emitir documentos.";
                    m.Caracteristicas = new List<string>() { "Vende con lector y balanza", "Cobra en efectivo, tarjeta y vale", "Emite boleta y factura" };
                    break;
                case CLAVE_ABASTECIMIENTO:
                    m.Nombre = "Abastecimiento";
                    m.Color = Color.FromArgb(46, 92, 76);
                    m.ColorOscuro = Color.FromArgb(37, 74, 61);
                    m.ColorClaro = Color.FromArgb(67, 133, 110);
                    m.Descripcion = "Compras, documentos de proveedor y recepcion.";
                    m.Caracteristicas = new List<string>() { "Ingresa documentos de compra", "Recepciona mercaderia", "Controla proveedores" };
                    break;
                case CLAVE_INFORMES:
                    m.Nombre = "Administracion e Informes";
                    m.Color = Color.FromArgb(4, 122, 88);
                    m.ColorOscuro = Color.FromArgb(3, 98, 70);
                    m.ColorClaro = Color.FromArgb(6, 177, 128);
                    m.Descripcion = "Funcionarios, informes y configuracion.";
                    m.Caracteristicas = new List<string>() { "Mantiene funcionarios y permisos", "Informes de la empresa", "Configuracion general" };
                    break;
                default:
                    m.Nombre = "Cuadratura de Caja";
                    m.Color = Color.FromArgb(167, 125, 45);
                    m.ColorOscuro = Color.FromArgb(134, 100, 36);
                    m.ColorClaro = Color.FromArgb(242, 181, 65);
                    m.Descripcion = "Compare lo vendido con lo entregado.\nCierre el turno y revise las diferencias.";
                    m.Caracteristicas = new List<string>() { "Compara la caja contra los documentos", "Revisa diferencias por medio de pago", "Exporta la cuadratura a Excel" };
                    break;
            }
            return m;
        }

        /// <summary>
        /// The inverse of DeHex, dropping alpha, so (4, 122, 88) gives "#047A58". It uses only its
        /// argument, not the instance's colors.
        /// </summary>
        public string ColorHex(Color c)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }
    }
}
