using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Evvodex.Servicios
{
    // Llamadas HTTP al servicio local. Devolvemos la respuesta cruda
    // (Respuesta.Cuerpo) y que quien llama la parsee.
    internal static class Http
    {
        public static int Puerto()
        {
            // 17777 is the fallback passed to Servicios.LeerNumero for the Servidor_Puerto key.
            return Servicios.LeerNumero("Servidor_Puerto", 17777);
        }

        static string Url(string ruta)
        {
            // "a/b" and "/a/b" give the same URL.
            if (!ruta.StartsWith("/")) ruta = "/" + ruta;
            return "http://127.0.0.1:" + Puerto() + ruta;
        }

        public static Respuesta Get(string ruta, int segundos = 8)
        {
            return Llamar("GET", ruta, null, segundos);
        }

        public static Respuesta Post(string ruta, object cuerpo, int segundos = 15)
        {
            // json starts empty rather than null, so a POST always sends a JSON content type and a
            // body, which is empty for a null or unserializable cuerpo.
            string json = "";
            if (cuerpo != null)
            {
                try
                {
                    var ser = new JavaScriptSerializer();
                    ser.MaxJsonLength = 50 * 1024 * 1024;
                    json = ser.Serialize(cuerpo);
                }
                catch { }
            }
            return Llamar("POST", ruta, json, segundos);
        }

        public static Respuesta Delete(string ruta, int segundos = 10)
        {
            return Llamar("DELETE", ruta, null, segundos);
        }

        static Respuesta Llamar(string metodo, string ruta, string cuerpo, int segundos)
        {
            var res = new Respuesta();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Url(ruta));
                req.Method = metodo;
                // Seconds become milliseconds, both for waiting on the response and for each
                // stream read or write.
                req.Timeout = segundos * 1000;
                req.ReadWriteTimeout = segundos * 1000;
                req.KeepAlive = false;
                req.Proxy = null;
                // hablamos con nuestro propio servicio en localhost: sin proxy
                if (cuerpo != null)
                {
                    // GET and DELETE pass null and send no body or content type at all.
                    byte[] datos = Encoding.UTF8.GetBytes(cuerpo);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = datos.Length;
                    using (Stream s = req.GetRequestStream()) { s.Write(datos, 0, datos.Length); }
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    res.Codigo = (int)resp.StatusCode;
                    res.Cuerpo = sr.ReadToEnd();
                    // Only 2xx counts as Ok; HttpWebRequest raises WebException for error
                    // statuses, which lands in the catch below with Ok still false.
                    res.Ok = res.Codigo >= 200 && res.Codigo < 300;
                }
            }
            catch (WebException wex)
            {
                // si el servicio contesta con error, conservamos el cuerpo entero,
                // no solo el mensaje
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    try
                    {
                        using (resp)
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            res.Codigo = (int)resp.StatusCode;
                            res.Cuerpo = sr.ReadToEnd();
                        }
                    }
                    catch { }
                }
                // Error gets the reply body flattened and cut to 200 characters, or the exception
                // message when no body came back.
                res.Error = res.Cuerpo != "" ? Recortar(res.Cuerpo, 200) : wex.Message;
            }
            catch (Exception ex) { res.Error = ex.Message; }

            // Any non-Ok result still without text gets a generic message; Codigo stays 0 when no
            // reply arrived.
            if (!res.Ok && res.Error == "")
                res.Error = "No se pudo hablar con el servicio (código " + res.Codigo + ")";
            return res;
        }

        public static string Recortar(string t, int max)
        {
            if (t == null) return "";
            t = t.Replace("\r", " ").Replace("\n", " ").Trim();
            // Example: a 250-character body becomes its first 200 characters plus "…", after line
            // breaks are turned into spaces.
            return t.Length <= max ? t : t.Substring(0, max) + "…";
        }

        // Mensaje legible a partir de una respuesta de error
        public static string Mensaje(Respuesta r)
        {
            if (r == null) return "Sin respuesta";
            if (r.Ok) return "";
            // A JSON "error" field in the body wins over the transport error text.
            string e = r.Texto("error");
            if (e != "") return e;
            return r.Error == "" ? "Error " + r.Codigo : r.Error;
        }
    }
}
