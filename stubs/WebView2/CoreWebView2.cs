/*
 * Stand-in for the WebView2 engine, Microsoft.Web.WebView2.Core (Edge on Windows), with only the
 * types and members the Evvodex code calls.
 * - Navigate (and WebView2.Source) fetches the address with an HTTP GET through the .NET web stack
 *   (HttpWebRequest: the system's certificate trust, cookies kept per environment), shows the page's
 *   text plainly in the control (tags stripped) and raises DocumentTitleChanged and
 *   NavigationCompleted on the UI thread with the real outcome (IsSuccess, HttpStatusCode,
 *   WebErrorStatus). A 4xx/5xx answer is a failure showing the server's page. A certificate the
 *   system does not trust raises ServerCertificateErrorDetected; only AlwaysAllow lets the page load.
 *   Navigating again before a page arrived cancels it (NavigationCompleted with OperationCanceled).
 * - NavigateToString shows its text the same way (Source about:blank).
 * - Scripts are accepted and NOT run: ExecuteScriptAsync does nothing and returns "null".
 *   What a page's script would send is played from outside: RecibirMensaje(json) is a page's
 *   window.chrome.webview.postMessage (WebMessageReceived), PedirVentana(uri) a page's window.open
 *   (NewWindowRequested; nothing opens when no handler takes it).
 * - Settings are kept and change nothing; there is no cache, so ClearBrowsingDataAsync has nothing
 *   to clear.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal readonly CookieContainer Galletas = new CookieContainer();

        /// <summary>Makes the user data folder, as the real one does; the other two are not used.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, object options = null)
        {
            return Task.Run(() =>
            {
                if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 _vista;
        readonly CoreWebView2Environment _entorno;
        long _navegacion;           // number of the latest navigation (UI thread)
        bool _enCurso;              // a fetch is under way for it
        string _html;               // the text of NavigateToString, for Reload
        volatile WebRequest _pedido;

        internal CoreWebView2(WinForms.WebView2 vista, CoreWebView2Environment entorno)
        {
            _vista = vista;
            _entorno = entorno;
            Source = "about:blank";
            Settings = new CoreWebView2Settings();
            Profile = new CoreWebView2Profile();
        }

        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;

        public void Navigate(string uri)
        {
            Uri destino;
            if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out destino))
                throw new ArgumentException("Value does not fall within the expected range.", "uri");
            long numero = Empezar();
            _html = null;
            _enCurso = true;
            Task.Run(() => Traer(destino, numero));
        }

        public void NavigateToString(string htmlContent)
        {
            long numero = Empezar();
            _html = htmlContent;
            _enCurso = true;
            _vista.EnUi(delegate
            {
                if (numero != _navegacion) return;
                _enCurso = false;
                Mostrar("about:blank", "text/html", htmlContent ?? "");
                Completar(true, 0, CoreWebView2WebErrorStatus.Unknown);
            });
        }

        public void Reload()
        {
            if (_html != null) NavigateToString(_html); else Navigate(Source);
        }

        /// <summary>Scripts are not run here: the call is accepted and gives back JSON null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        /// <summary>What a page's window.chrome.webview.postMessage does: WebMessageReceived with this JSON.</summary>
        public void RecibirMensaje(string json)
        {
            _vista.EnUi(delegate
            {
                var h = WebMessageReceived;
                if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(json));
            });
        }

        /// <summary>What a page's window.open does: NewWindowRequested for that address.</summary>
        public void PedirVentana(string uri)
        {
            _vista.EnUi(delegate
            {
                var h = NewWindowRequested;
                if (h != null) h(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
            });
        }

        // A new navigation cancels the one still under way, which then completes as canceled.
        long Empezar()
        {
            WebRequest p = _pedido;
            if (p != null) p.Abort();
            if (_enCurso) _vista.EnUi(() => Completar(false, 0, CoreWebView2WebErrorStatus.OperationCanceled));
            _enCurso = false;
            return ++_navegacion;
        }

        internal void Detener()
        {
            WebRequest p = _pedido;
            if (p != null) p.Abort();
        }

        // Runs on a pool thread: the GET, then the outcome back on the UI thread.
        void Traer(Uri destino, long numero)
        {
            bool ok = false;
            int codigo = 0;
            var error = CoreWebView2WebErrorStatus.Unknown;
            var certificado = CoreWebView2WebErrorStatus.Unknown;
            Uri final = destino;
            string tipo = "", texto = null, motivo = "";
            try
            {
                WebRequest pedido = WebRequest.Create(destino);
                var http = pedido as HttpWebRequest;
                if (http != null)
                {
                    http.CookieContainer = _entorno.Galletas;
                    http.Accept = "text/html,application/xhtml+xml,*/*";
                    http.ServerCertificateValidationCallback = (s, c, cadena, fallas) =>
                    {
                        if (fallas == SslPolicyErrors.None) return true;
                        certificado = ErrorDeCertificado(fallas, cadena);
                        var a = new CoreWebView2ServerCertificateErrorDetectedEventArgs(destino.AbsoluteUri);
                        _vista.EnUiYEsperar(delegate
                        {
                            var h = ServerCertificateErrorDetected;
                            if (h != null && numero == _navegacion) h(this, a);
                        });
                        return a.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                    };
                }
                _pedido = pedido;
                WebResponse respuesta;
                try
                {
                    respuesta = pedido.GetResponse();
                    ok = true;
                }
                catch (WebException e)
                {
                    respuesta = e.Response;
                    error = certificado != CoreWebView2WebErrorStatus.Unknown ? certificado : ErrorDeRed(e.Status);
                    motivo = e.Message;
                }
                if (respuesta != null)
                    using (respuesta)
                    {
                        var r = respuesta as HttpWebResponse;
                        if (r != null) codigo = (int)r.StatusCode;
                        final = respuesta.ResponseUri ?? destino;
                        tipo = respuesta.ContentType ?? "";
                        texto = Leer(respuesta, tipo);
                    }
                if (codigo >= 400) ok = false;
                else if (!ok && codigo >= 300) error = CoreWebView2WebErrorStatus.RedirectFailed;
            }
            catch (Exception e)
            {
                // The body broke off, or the address has a scheme the stack does not fetch.
                ok = false;
                error = e is IOException ? CoreWebView2WebErrorStatus.ConnectionReset : CoreWebView2WebErrorStatus.UnexpectedError;
                motivo = e.Message;
            }
            _pedido = null;
            if (texto == null)
            {
                tipo = "text/plain";
                texto = "No se puede acceder a esta página\r\n\r\n" + destino.AbsoluteUri + "\r\n" + error + ": " + motivo;
            }
            _vista.EnUi(delegate
            {
                if (numero != _navegacion) return;   // canceled: already reported
                _enCurso = false;
                Mostrar(final.AbsoluteUri, tipo, texto);
                Completar(ok, codigo, error);
            });
        }

        void Completar(bool ok, int codigo, CoreWebView2WebErrorStatus error)
        {
            var h = NavigationCompleted;
            if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs(ok, codigo, ok ? CoreWebView2WebErrorStatus.Unknown : error));
        }

        // Sets Source, shows the text (HTML made plain) and updates the title. UI thread.
        void Mostrar(string direccion, string tipo, string texto)
        {
            Source = direccion;
            string titulo = direccion;
            bool html = tipo.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0
                || (tipo == "" && texto.TrimStart().StartsWith("<"));
            if (html)
            {
                Match m = Regex.Match(texto, @"(?is)<title[^>]*>(.*?)</title>");
                if (m.Success) titulo = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
                texto = Plano(texto);
            }
            _vista.Mostrar(texto.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            if (titulo != DocumentTitle)
            {
                DocumentTitle = titulo;
                var h = DocumentTitleChanged;
                if (h != null) h(this, null);
            }
        }

        static string Plano(string html)
        {
            string t = Regex.Replace(html, @"(?s)<!--.*?-->", "");
            t = Regex.Replace(t, @"(?is)<(script|style|head|template)\b.*?</\1\s*>", "");
            t = Regex.Replace(t, @"(?i)<br\s*/?>|</?(p|div|li|tr|h[1-6]|table|ul|ol|section|header|footer|form|nav|main)\b[^>]*>", "\n");
            t = Regex.Replace(t, @"(?i)</(t[dh]|a|button|label)\s*>", " ");
            t = WebUtility.HtmlDecode(Regex.Replace(t, @"<[^>]*>", ""));
            t = Regex.Replace(t, @"[ \t\r\f\v\u00a0]+", " ");
            return Regex.Replace(t, @" ?\n[ \n]*", "\n").Trim();
        }

        static string Leer(WebResponse respuesta, string tipo)
        {
            Encoding codificacion = Encoding.UTF8;
            Match m = Regex.Match(tipo, @"(?i)charset=""?([\w-]+)");
            if (m.Success)
                try { codificacion = Encoding.GetEncoding(m.Groups[1].Value); } catch (ArgumentException) { }
            using (var lector = new StreamReader(respuesta.GetResponseStream(), codificacion))
                return lector.ReadToEnd();
        }

        static CoreWebView2WebErrorStatus ErrorDeCertificado(SslPolicyErrors fallas, X509Chain cadena)
        {
            if ((fallas & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                return CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect;
            if (cadena != null)
                foreach (X509ChainStatus s in cadena.ChainStatus)
                    if (s.Status == X509ChainStatusFlags.NotTimeValid) return CoreWebView2WebErrorStatus.CertificateExpired;
            return CoreWebView2WebErrorStatus.CertificateIsInvalid;
        }

        static CoreWebView2WebErrorStatus ErrorDeRed(WebExceptionStatus s)
        {
            switch (s)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.RequestCanceled: return CoreWebView2WebErrorStatus.OperationCanceled;
                case WebExceptionStatus.TrustFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.ServerProtocolViolation: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                case WebExceptionStatus.ProtocolError: return CoreWebView2WebErrorStatus.Unknown;
                default: return CoreWebView2WebErrorStatus.UnexpectedError;
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        /// <summary>The stand-in keeps no disk cache nor cache storage: there is nothing to clear.</summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            return Task.FromResult(0);
        }
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        CacheStorage = 16,
        DiskCache = 256
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CertificateCommonNameIsIncorrect = 1,
        CertificateExpired = 2,
        CertificateIsInvalid = 5,
        Timeout = 7,
        ErrorHttpInvalidServerResponse = 8,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
        RedirectFailed = 15,
        UnexpectedError = 16
    }

    public enum CoreWebView2ServerCertificateErrorAction
    {
        AlwaysAllow = 0,
        Cancel = 1,
        Default = 2
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, int codigo, CoreWebView2WebErrorStatus error)
        {
            IsSuccess = ok;
            HttpStatusCode = codigo;
            WebErrorStatus = error;
        }

        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        internal CoreWebView2ServerCertificateErrorDetectedEventArgs(string uri)
        {
            RequestUri = uri;
            Action = CoreWebView2ServerCertificateErrorAction.Default;
        }

        public string RequestUri { get; private set; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }
}
