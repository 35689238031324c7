/*
 * Each Pestana shows one company's point-of-sale page in its own WebView2, with a browser profile
 * folder per company. The constructor adds the hidden browser to the given panel and starts
 * Iniciar, which prepares the browser, chooses between a POS process started on this machine and
 * the remote server, appends terminal, rut and a daily launch code to the address, and navigates.
 * For a local POS, LevantarPos starts Node with the database settings in environment variables,
 * and EsperarPuertoLocal waits for its port before the address is used. Cerrar ends that process
 * and disposes the browser.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using Evvodex.Comun;

namespace Evvodex.CyroZo {
  // Datos de acceso a la MySQL del cliente (los da la Central)
  internal class ConexionEmpresa {
    /// <summary>
    /// Database connection for one company; Error stays empty on success and holds the failure text
    /// otherwise.
    /// </summary>
    public string Host = "";
    public int Puerto = 3306;
    public string Base = "";
    public string Usuario = "";
    public string Clave = "";
    public string Error = "";
  }

  // Una pestaña = una empresa = una sesion del POS dentro del WebView
  internal class Pestana {
    public Empresa Empresa;
    public WebView2 Navegador;
    public Button Boton;
    private Process _pos;          // NODO ESCLAVO: POS levantado aqui
    /// <summary>
    /// Set only after the local POS port has answered, which is what makes UrlPosLocal non-empty.
    /// </summary>
    private int _puertoPos;        // 0 = esta pestana va directa al VPS
    private string _token;         // para pedirle al servidor la conexion de esta empresa
    private System.Windows.Forms.Control _padre;
    /// <summary>
    /// Checked only after the browser environment has been awaited in Iniciar, so it can be
    /// assigned once the constructor has returned.
    /// </summary>
    public Action AlEstarListo;
    // La direccion del POS local de esta pestana, o "" si va directa al VPS
    public string UrlPosLocal { get { return _puertoPos > 0 ? "http://127.0.0.1:" + _puertoPos : ""; } }
    // Rut del usuario que entro en la Central, para entrar SOLO al POS
    // sin volver a pedir la clave
    private int _usuarioRut = 0;
    /// <summary>
    /// A usuarioRut of 0 or less makes Iniciar look for one in the saved session.
    /// </summary>
    public Pestana(Empresa emp, Panel cuerpo, string token, int usuarioRut) {
      Empresa = emp; _token = token; _padre = cuerpo; _usuarioRut = usuarioRut;
      Navegador = new WebView2();
      Navegador.Dock = DockStyle.Fill;
      // Oculto hasta que termine de cargar: cada pestana tiene su propio perfil
      Navegador.Visible = false;
      cuerpo.Controls.Add(Navegador);
      // Iniciar is async void: the constructor returns at its first await, and its exceptions are
      // caught inside it and shown as a status page.
      Iniciar();
    }

    // Traza clara: si una empresa no entra, se ve POR QUE
    internal static void Log(string texto) {
      // Writes to the same file as Bitacora.Anotar, tagged "[pestana]"; I/O errors are discarded
      // so logging can't break the caller.
      try {
        string d = Path.Combine(Path.GetTempPath(), "cyrozo.log");
        File.AppendAllText(d,
          DateTime.Now.ToString("HH:mm:ss") + "  [pestana]  " + texto + Environment.NewLine);
      } catch { }
    }

    // Prepara el navegador con un perfil propio de la empresa y abre el POS,
    // local si esta maquina tiene la base, o el del VPS si no
    private async void Iniciar() {
      try {
        // One profile folder per company keeps their browser data apart; a company named "Caja 1"
        // with Id 7 gets "Caja-1-7".
        string carpeta = Path.Combine(
          Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tec_cyrozo.WebView2"),
          Limpio(Empresa.Nombre) + "-" + Empresa.Id);
        try { Directory.CreateDirectory(carpeta); } catch { }
        CoreWebView2Environment entorno = await CoreWebView2Environment.CreateAsync(null, carpeta, null);
        await Navegador.EnsureCoreWebView2Async(entorno);

        try {
          if (Navegador.CoreWebView2 != null && Navegador.CoreWebView2.Profile != null) {
            // Only the disk cache and CacheStorage are cleared, so cookies and local storage in
            // the profile remain between runs.
            await Navegador.CoreWebView2.Profile.ClearBrowsingDataAsync(
              CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);
            Log("cache del WebView limpiada");
          }
        } catch (Exception ex) { Log("no se pudo limpiar la cache: " + ex.Message); }

        try {
          // Certificate errors are cancelled rather than continued, so such a page does not load;
          // each rejection is logged with its address.
          Navegador.CoreWebView2.ServerCertificateErrorDetected +=
            delegate(object ss, CoreWebView2ServerCertificateErrorDetectedEventArgs ee) {
              Log("certificado rechazado: " + ee.RequestUri);
              ee.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            };
        } catch (Exception ex) { Log("no se pudo enganchar el certificado: " + ex.Message); }

        if (AlEstarListo != null) {
          try { AlEstarListo(); } catch { }
        }

        Mostrar("Conectando con " + Empresa.Nombre + "...");
        // The suffix is the module path for company 0 with "/posweb/e/0" removed; if RutaDe(0)
        // gave "/posweb/e/0/caja", the suffix would be "/caja".
        string sufijo = Modulo.Actual.RutaDe(0).Replace("/posweb/e/0", "");
        string destino;
        // Local mode needs a stored connection for the company; failing to start the POS or to
        // reach its port falls back to the remote address.
        if (EsclavaLocal.TieneConexion(Empresa.Id)) {
          if (!(_puertoPos > 0)) {
            int puerto = VentanaCyroZo.PuertoDelPosLocal();
            ConexionEmpresa cn = ConexionDeLaEmpresa(Empresa.Id);
            Log("POS local: levantando en 127.0.0.1:" + puerto + "  base=" + cn.Base);
            string fallo = LevantarPos(cn, puerto);
            if (fallo != "") {
              Log("POS local NO arranco: " + fallo + "  -> se usa el VPS");
              destino = "https://caja.example/posweb/e/" + Empresa.Id + sufijo;
            } else {
              // The port check blocks for up to 20 seconds, so it runs on a pool thread and the UI
              // stays responsive meanwhile.
              bool listo = await System.Threading.Tasks.Task.Run(() => EsperarPuertoLocal(puerto, 20));
              Log("POS local: puerto " + puerto + (listo ? " listo" : " NO respondio"));
              if (!listo) {
                destino = "https://caja.example/posweb/e/" + Empresa.Id + sufijo;
              } else {
                _puertoPos = puerto;
                destino = "http://127.0.0.1:" + puerto + sufijo;
              }
            }
          } else {
            destino = "http://127.0.0.1:" + _puertoPos + sufijo;
          }
          Log("modo LOCAL: " + destino);
        } else {
          destino = "https://caja.example/posweb/e/" + Empresa.Id + sufijo;
          Log("modo REMOTO: " + destino);
        }

        // Each parameter picks "?" or "&" by whether the address already has a query; ".../caja"
        // with terminal 2 and rut 12345678 becomes ".../caja?terminal=2&rut=12345678".
        int terminal = Terminal.LeerRegistro(Empresa.Id);
        if (terminal > 0)
          destino = destino + (destino.IndexOf('?') >= 0 ? "&" : "?") + "terminal=" + terminal;

        // The rut comes from the constructor, else the saved session, else Sesion.LeerRut; if all
        // give 0 no rut is sent.
        if (!(_usuarioRut > 0)) {
          try {
            SesionGuardada guardada = Sesion.Leer();
            if (guardada != null && guardada.Rut > 0) {
              _usuarioRut = guardada.Rut;
              Log("rut de la sesion guardada: " + _usuarioRut);
            } else {
              int rut = Sesion.LeerRut();
              if (rut > 0) {
                _usuarioRut = rut;
                Log("rut del archivo: " + _usuarioRut);
              } else {
                Log("no hay rut guardado en ningun lado");
              }
            }
          } catch (Exception ex) { Log("no se pudo leer la sesion: " + ex.Message); }
        }
        if (_usuarioRut > 0)
          destino = destino + (destino.IndexOf('?') >= 0 ? "&" : "?") + "rut=" + _usuarioRut;

        string visible = destino;
        // The lt code is the MD5 of company id, rut, terminal, today's local date as yyyyMMdd and
        // a fixed text, written as 32 lowercase hex digits, so it changes at local midnight; it is
        // sent only when both rut and terminal are positive.
        if (_usuarioRut > 0 && terminal > 0) {
          string semilla = Empresa.Id.ToString() + _usuarioRut.ToString() + terminal.ToString()
            + DateTime.Now.ToString("yyyyMMdd") + "LANZADOR_SALT_PLACEHOLDER";
          string lt = "";
          using (MD5 md5 = MD5.Create()) {
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(semilla));
            var sb = new StringBuilder();
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            lt = sb.ToString();
          }
          string sep = destino.IndexOf('?') >= 0 ? "&" : "?";
          destino = destino + sep + "lt=" + lt;
          // The log copy shows "lt=***" in place of the real code.
          visible = visible + sep + "lt=***";
          Log("lt del lanzador generado");
        }

        Log("rut del constructor: " + _usuarioRut + "  terminal: " + terminal);
        Log("destino: " + visible);
        // If the browser core never appeared there is nothing to navigate, and Mostrar would show
        // nothing either, so this is only logged.
        if (Navegador.CoreWebView2 == null) {
          Log("NO hay CoreWebView2");
          Mostrar("El navegador interno no arranco.");
          return;
        }
        // This handler only logs the outcome; it does not make Navegador visible.
        Navegador.CoreWebView2.NavigationCompleted +=
          delegate(object ss, CoreWebView2NavigationCompletedEventArgs ee) {
            Log("navegacion: ok=" + ee.IsSuccess + " error=" + ee.WebErrorStatus.ToString());
          };
        // Any page message whose JSON contains "buscar" asks VentanaCyroZo.BusquedaPedida for a
        // search, "funcionario" if that word appears and "cliente" otherwise;
        // {"accion":"buscar","tipo":"funcionario"} gives "funcionario".
        Navegador.CoreWebView2.WebMessageReceived +=
          delegate(object ss, CoreWebView2WebMessageReceivedEventArgs ee) {
            try {
              string mensaje = ee.WebMessageAsJson;
              if (mensaje == null || mensaje.IndexOf("buscar") < 0) return;
              string tipo = mensaje.IndexOf("funcionario") >= 0 ? "funcionario" : "cliente";
              Log("el POS pide buscar: " + tipo);
              Action<string> buscar = VentanaCyroZo.BusquedaPedida;
              if (buscar != null) buscar(tipo);
            } catch (Exception ex) { Log("mensaje del POS: " + ex.Message); }
          };
        Navegador.CoreWebView2.Navigate(destino);
        Navegador.CoreWebView2.Navigate(destino);
        Log("navegando a " + visible);
      } catch (Exception t) {
        Log("EXCEPCION: " + t.Message);
        Mostrar("Error al abrir la empresa." + Environment.NewLine + Environment.NewLine + t.Message);
      }
    }

    // Espera que un puerto REALMENTE responda. No depende de la salida del
    // programa (en Node algunas etapas salen por stderr y parecia que todo
    // iba bien cuando todavia estaba buscando la base).
    private bool EsperarPuertoLocal(int puerto, int segundos) {
      // Each failed attempt waits up to 700 ms for the connect plus a 350 ms pause; a connect that
      // faults throws from Wait and is caught, so the loop retries until the deadline.
      DateTime limite = DateTime.Now.AddSeconds(segundos);
      while (DateTime.Now < limite) {
        try {
          using (var c = new System.Net.Sockets.TcpClient()) {
            if (c.ConnectAsync("127.0.0.1", puerto).Wait(700)
              && c.Connected) return true;
          }
        } catch { }
        System.Threading.Thread.Sleep(350);
      }
      return false;
    }

    // Datos de la MySQL de la empresa guardados en esta terminal,
    // con valores por defecto para lo que falte.
    public static ConexionEmpresa ConexionDeLaEmpresa(int empresa) {
      var c = new ConexionEmpresa();
      try {
        c.Host = Terminal.LeerTexto(empresa, "DbHost");
        c.Base = Terminal.LeerTexto(empresa, "DbBase");
        c.Usuario = Terminal.LeerTexto(empresa, "DbUsuario");
        c.Clave = Terminal.LeerTexto(empresa, "DbClave");
        int pu = 0;
        if (int.TryParse(Terminal.LeerTexto(empresa, "DbPuerto"), out pu) && pu > 0)
          c.Puerto = pu;
        if (c.Host == "") c.Host = "127.0.0.1";
        if (c.Usuario == "") c.Usuario = "root";
        if (c.Clave == "") c.Clave = EsclavaLocal.CLAVE_ROOT_POR_DEFECTO;
      } catch (Exception e) { c.Error = e.Message; }
      return c;
    }

    // Levanta el POS en ESTA maquina, apuntando a la MySQL local con los datos
    // de la empresa. Devuelve "" si arranco o el motivo si fallo.
    private string LevantarPos(ConexionEmpresa cn, int puerto) {
      // The POS script must be src\server.js under the application folder; a bundled node\node.exe
      // is preferred, otherwise "node" is left to the system's program search.
      try {
        string origen = AppDomain.CurrentDomain.BaseDirectory; // carpeta CyroZo
        string pos = Path.Combine(origen, "src", "server.js");
        if (!File.Exists(pos)) return "No encuentro el POS: falta " + pos;
        // Node que viene DENTRO de CyroZo, asi no depende de que la
        // maquina tenga Node instalado. Si no estuviera, se usa el del PC.
        string node = Path.Combine(origen, "node", "node.exe");
        if (!File.Exists(node)) node = "node";

        var psi = new ProcessStartInfo();
        psi.FileName = node;
        psi.Arguments = "\"" + pos + "\"";
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.WorkingDirectory = origen;
        // The POS receives its port and database settings only as these POS_* variables;
        // POS_EMPRESA is fixed to "1".
        psi.EnvironmentVariables["POS_PUERTO"] = puerto.ToString();
        psi.EnvironmentVariables["POS_HOST"] = "127.0.0.1";
        psi.EnvironmentVariables["POS_DB_HOST"] = cn.Host;
        psi.EnvironmentVariables["POS_DB_PORT"] = cn.Puerto.ToString();
        psi.EnvironmentVariables["POS_DB_NAME"] = cn.Base;
        psi.EnvironmentVariables["POS_DB_USER"] = cn.Usuario;
        psi.EnvironmentVariables["POS_DB_PASS"] = cn.Clave;
        psi.EnvironmentVariables["POS_EMPRESA"] = "1";
        // Kept so Cerrar can end this process with the tab.
        _pos = Process.Start(psi);
        try {
          // Sacar lo que escriba el POS y las excepciones que no entrega
          // por la salida estandar
          _pos.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
          // Both redirected streams are read asynchronously and discarded; if the pipes went
          // unread, the child could block once a buffer filled.
          _pos.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { };
          _pos.BeginOutputReadLine();
          _pos.BeginErrorReadLine();
        } catch { }
        // An empty result means the process started, not that it is listening; Iniciar checks the
        // port next.
        return "";
      } catch (Exception e) { return e.Message; }
    }

    // Espera a que el puerto conteste
    private static bool EsperarPuerto(int puerto, int milisegundos) {
      // Unlike EsperarPuertoLocal this connects synchronously on the calling thread and pumps
      // window messages between tries, with a 300 ms pause.
      DateTime limite = DateTime.Now.AddMilliseconds(milisegundos);
      while (DateTime.Now < limite) {
        try {
          using (var c = new System.Net.Sockets.TcpClient()) {
            c.Connect("127.0.0.1", puerto);
            if (c.Connected) return true;
          }
        } catch { }
        Application.DoEvents();
        System.Threading.Thread.Sleep(300);
      }
      return false;
    }

    // Un puerto libre no usado por la Central ni por otro POS
    // Entre 3301 y 3399
    private static int PuertoLibre() {
      // Returns the first port from 3301 to 3399 that a loopback listener can bind, or 3301 if
      // none can.
      for (int p = 3301; p < 3400; p++) {
        try {
          var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p);
          l.Start(); l.Stop();
          return p;
        } catch { }
      }
      return 3301;
    }

    // Le pregunta a la Central los datos de ESTA empresa y de su NODO
    private ConexionEmpresa PedirConexion() {
      // Sends the session token and company id; Error is set when the reply lacks "ok":true, when
      // host or base is empty, or when the call fails, and a missing or non-positive port becomes
      // 3306.
      var res = new ConexionEmpresa();
      try {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string json = "{\"token\":\"" + Esc(_token) + "\",\"empresa\":" + Empresa.Id + "}";
        var req = (HttpWebRequest)WebRequest.Create("https://caja.example/caja/api/conectar.php");
        req.Method = "POST";
        req.ContentType = "application/json";
        req.Timeout = 20000; req.ReadWriteTimeout = 20000;
        req.UserAgent = "EVVODEX-CyroZo/1.0";
        byte[] datos = Encoding.UTF8.GetBytes(json);
        req.ContentLength = datos.Length;
        using (var s = req.GetRequestStream()) s.Write(datos, 0, datos.Length);
        string cuerpo = "";
        using (var resp = (HttpWebResponse)req.GetResponse())
          using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            cuerpo = sr.ReadToEnd();
        if (cuerpo.IndexOf("\"ok\":true") < 0) {
          res.Error = "El servidor no entrego la conexion de esta empresa.";
          return res;
        }
        res.Host = ClienteLogin.Texto(cuerpo, "host");
        res.Base = ClienteLogin.Texto(cuerpo, "base");
        res.Usuario = ClienteLogin.Texto(cuerpo, "usuario");
        res.Clave = ClienteLogin.Texto(cuerpo, "clave");
        int pu = 0;
        int.TryParse(ClienteLogin.Texto(cuerpo, "puerto"), out pu);
        res.Puerto = pu > 0 ? pu : 3306;
        if (res.Host == "" || res.Base == "") {
          res.Error = "La empresa no tiene la conexion cargada.";
        }
      } catch (WebException we) {
        try {
          if (we.Response != null)
            using (var sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) {
              string det = ClienteLogin.Texto(sr.ReadToEnd(), "error");
              if (det != "") { res.Error = det; return res; }
            }
        } catch { }
        res.Error = "No se pudo hablar con el servidor.";
      } catch (Exception e) { res.Error = e.Message; }
      return res;
    }

    /// <summary>
    /// Does nothing until the browser core exists, so calls made before then are silently lost.
    /// </summary>
    private void Mostrar(string texto) {
      try {
        if (Navegador.CoreWebView2 != null)
          Navegador.CoreWebView2.NavigateToString(Html(Empresa, texto));
      } catch { }
    }

    /// <summary>
    /// The white-space pre-line style turns newlines in the text into line breaks, as in the error
    /// page that puts two newlines before the message.
    /// </summary>
    private static string Html(Empresa e, string texto) {
      return
        "<html><head><meta charset='utf-8'></head>" +
        "<body style='font-family:Segoe UI;background:#faf9f6;color:#322c22;margin:0;" +
        "display:flex;align-items:center;justify-content:center;height:100vh'>" +
        "<div style='text-align:center;max-width:560px;padding:20px'>" +
        "<div style='font-size:20px;font-weight:600;color:#846626;margin-bottom:14px'>" +
        Esc(e.Nombre) + "</div>" +
        "<div style='font-size:13px;color:#8c8478;line-height:1.8;white-space:pre-line'>" +
        Esc(texto) + "</div>" +
        "</div></body></html>";
    }

    /// <summary>
    /// Only &amp;, &lt; and &gt; are replaced, which is enough for text placed in element content,
    /// as Html does.
    /// </summary>
    private static string Esc(string s) {
      if (s == null) return "";
      return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
    /// <summary>
    /// Each character that is not a letter or digit becomes '-', so the name can serve as a folder
    /// name; null or empty gives "empresa".
    /// </summary>
    private static string Limpio(string s) {
      if (string.IsNullOrEmpty(s)) return "empresa";
      var sb = new StringBuilder();
      foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '-');
      return sb.ToString();
    }

    /// <summary>
    /// Does nothing before the browser core exists.
    /// </summary>
    public void Recargar() {
      try { if (Navegador.CoreWebView2 != null) Navegador.CoreWebView2.Reload(); }
      catch { }
    }
    /// <summary>
    /// The POS is killed only if it is still running, with up to 3 seconds to exit; each step has
    /// its own try so a failure cannot skip disposing the browser.
    /// </summary>
    public void Cerrar() {
      try {
        if (_pos != null && !_pos.HasExited) { _pos.Kill(); _pos.WaitForExit(3000); }
      } catch { }
      try { _pos = null; } catch { }
      try { Navegador.Dispose(); } catch { }
    }
  }
}
