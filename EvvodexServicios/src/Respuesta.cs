/*
 * Holds one HTTP reply as status, raw body and error text, and turns the body into a JSON object
 * the first time a value is asked for. Texto, Numero, SiNo and Lista read through Valor, which
 * reads through Datos, so a body that is empty, invalid or not an object gives every lookup its
 * default.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Evvodex.Servicios
{
    // respuesta cruda del servicio: el cuerpo es JSON y se parsea recien cuando
    // se piden los datos
    internal class Respuesta
    {
        public bool Ok = false;
        public int Codigo = 0;
        public string Cuerpo = "";
        public string Error = "";

        Dictionary<string, object> _datos;

        public Dictionary<string, object> Datos
        {
            get
            {
                // A parsed object is cached; a failed or non-object parse leaves _datos null, so
                // parsing is tried again on each access.
                if (Cuerpo == "" || _datos != null) return _datos;
                try
                {
                    var ser = new JavaScriptSerializer();
                    ser.MaxJsonLength = 50 * 1024 * 1024;
                    // Objects deserialize as Dictionary<string, object>; a top-level array or
                    // plain value leaves _datos null.
                    _datos = ser.DeserializeObject(Cuerpo) as Dictionary<string, object>;
                }
                catch { }
                return _datos;
            }
        }

        public string Texto(string clave) { object v = Valor(clave); return v == null ? "" : v.ToString(); }

        public int Numero(string clave, int porDefecto = 0)
        {
            object v = Valor(clave);
            if (v == null) return porDefecto;
            int n;
            // Goes through text, so 42 and "42" both give 42, while 3.5 or true give porDefecto.
            return int.TryParse(v.ToString(), out n) ? n : porDefecto;
        }

        public bool SiNo(string clave, bool porDefecto = false)
        {
            object v = Valor(clave);
            if (v == null) return porDefecto;
            // A JSON true prints as "True", hence the lowercasing.
            string x = v.ToString().ToLowerInvariant();
            if (x == "true" || x == "1" || x == "si") return true;
            if (x == "false" || x == "0" || x == "no") return false;
            return porDefecto;
        }

        public object Valor(string clave)
        {
            Dictionary<string, object> d = Datos;
            if (d == null || !d.ContainsKey(clave)) return null;
            return d[clave];
        }

        // las listas vienen como arreglo de objetos: se devuelven solo los que
        // son objetos JSON
        public List<Dictionary<string, object>> Lista(string clave)
        {
            var res = new List<Dictionary<string, object>>();
            object v = Valor(clave);
            // A string is also IEnumerable, but its characters are not dictionaries, so a text
            // value yields an empty list.
            var lista = v as System.Collections.IEnumerable;
            if (lista == null) return res;
            foreach (object it in lista)
            {
                var d = it as Dictionary<string, object>;
                if (d != null) res.Add(d);
            }
            return res;
        }
    }
}
