/*
 * Signs in with a card code (the QR printed on the user's card) and its PIN against the central
 * server, and returns a session like ClientePase.Canjear's: token, name, email and companies.
 */
using System;
using System.Collections.Generic;

namespace Evvodex.CyroZo
{
    // Habla con api/qr.php: tarjeta + PIN, como ClientePin y ClientePase.
    internal static class ClienteQR
    {
        /// <summary>
        /// Endpoint that receives the sign-in as a JSON POST.
        /// </summary>
        public const string URL = "https://servidor.example/caja/api/qr.php";

        /// <summary>
        /// Every out value is set before anything can fail, so on false the caller gets empty
        /// strings, an empty list and a message in error; true requires both "ok":true in the reply
        /// and a non-empty token.
        /// </summary>
        public static bool Entrar(string qr, string pin, out string token, out string nombre,
            out string correo, out List<Empresa> lista, out string error)
        {
            token = ""; nombre = ""; correo = ""; error = "";
            lista = new List<Empresa>();
            try
            {
                // This setting is process-wide and applies to every later HttpWebRequest, not only
                // this one.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // The body is assembled by hand; card code, PIN and the machine identifier from
                // ClientePase.Equipo each pass through ClienteLogin.Json before being quoted.
                string json = "{\"accion\":\"entrar\",\"qr\":\"" + ClienteLogin.Json(qr)
                    + "\",\"pin\":\"" + ClienteLogin.Json(pin)
                    + "\",\"equipo\":\"" + ClienteLogin.Json(ClientePase.Equipo()) + "\"}";

                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Timeout limits getting the response, ReadWriteTimeout each stream read or write;
                // both are 18 seconds.
                req.Timeout = 18000;
                req.ReadWriteTimeout = 18000;
                req.UserAgent = "EVVODEX-CyroZo/1.0";
                byte[] cuerpo = System.Text.Encoding.UTF8.GetBytes(json);
                req.ContentLength = cuerpo.Length;
                using (System.IO.Stream s = req.GetRequestStream())
                    s.Write(cuerpo, 0, cuerpo.Length);

                string respuesta;
                using (System.Net.HttpWebResponse r = (System.Net.HttpWebResponse)req.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(r.GetResponseStream(), System.Text.Encoding.UTF8))
                    respuesta = sr.ReadToEnd();

                // Success is found by plain text search, so the reply must hold "ok":true with no
                // space after the colon; otherwise the server's "error" text is used, or the
                // generic card/PIN message.
                if (respuesta.IndexOf("\"ok\":true") < 0)
                {
                    string e = ClienteLogin.Texto(respuesta, "error");
                    error = e != "" ? e : "La tarjeta o el PIN no son correctos";
                    return false;
                }
                token = ClienteLogin.Texto(respuesta, "token");
                nombre = ClienteLogin.Texto(respuesta, "nombre");
                correo = ClienteLogin.Texto(respuesta, "email");

                // Las empresas, objetos planos dentro de "empresas", como en ClientePase.Canjear.
                int p = respuesta.IndexOf("\"empresas\"");
                if (p >= 0)
                {
                    // The list is read from the first '[' after the key to the last ']' of the
                    // whole reply, and each company runs from a '{' to the next '}', so companies
                    // must be flat objects.
                    int abre = respuesta.IndexOf('[', p);
                    int cierra = respuesta.LastIndexOf(']');
                    int i = abre + 1;
                    while (abre >= 0 && cierra > abre && i < cierra)
                    {
                        int ab = respuesta.IndexOf('{', i);
                        if (ab < 0 || ab > cierra) break;
                        int ce = respuesta.IndexOf('}', ab);
                        if (ce < 0) break;
                        string objeto = respuesta.Substring(ab, ce - ab + 1);
                        Empresa e = new Empresa();
                        e.Id = ClienteLogin.Numero(objeto, "id");
                        e.Nombre = ClienteLogin.Texto(objeto, "nombre");
                        e.Rsocial = ClienteLogin.Texto(objeto, "rsocial");
                        e.Rut = ClienteLogin.Texto(objeto, "rut");
                        // A company with neither name nor business name is dropped; an object
                        // holding only "id":5 is skipped.
                        if (e.Nombre != "" || e.Rsocial != "") lista.Add(e);
                        i = ce + 1;
                    }
                }
                // Companies may already be parsed, but without a token the sign-in still fails.
                if (token == "") { error = "No se pudo abrir la sesion"; return false; }
                return true;
            }
            catch (System.Net.WebException we)
            {
                // An HTTP error status arrives as a WebException; an "error" field in its body
                // becomes the message, while a missing body or a failed read falls through to the
                // connection message.
                try
                {
                    if (we.Response != null)
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(we.Response.GetResponseStream(), System.Text.Encoding.UTF8))
                        {
                            string e = ClienteLogin.Texto(sr.ReadToEnd(), "error");
                            error = e != "" ? e : "La tarjeta o el PIN no son correctos";
                            return false;
                        }
                    }
                }
                catch { }
                error = "No se pudo hablar con el servidor";
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception's own message is handed back.
                error = ex.Message;
                return false;
            }
        }
    }
}
