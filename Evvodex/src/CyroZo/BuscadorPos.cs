/*
 * Builds and shows a modal search dialog entirely in code and returns the chosen record's code, or
 * 0 when it closes without a choice. The type string picks the texts, colors, search path and JSON
 * list key. A timer ticks every 320 ms: it runs a text search once typing pauses, and it consumes
 * any fingerprint sample the reader has left. Text searches call the local HTTP service and fill a
 * list box plus a parallel list of codes. Fingerprints go through Verificar, which compares the
 * sample with every stored template, taken from the service or, failing that, read from the local
 * MySQL database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Evvodex.CyroZo
{
  // Un solo buscador para los tres: clientes, vendedores y proveedores.
  // Devuelve el codigo del elegido, o 0 si nadie eligio.
  internal static class BuscadorPos
  {
    static RemoteCertificateValidationCallback prevCert;

    /// <summary>
    /// Builds the form, wires every handler as a closure over the locals below, and blocks in
    /// ShowDialog. The handlers set elegido before closing, so its value once ShowDialog returns is
    /// the result. Any tipo other than "vendedor" or "proveedor", null included, falls back to
    /// customer search.
    /// </summary>
    public static long Buscar(IWin32Window duenio, string tipo, string urlPos, string token)
    {
      bool esVend = string.Equals(tipo, "vendedor", StringComparison.OrdinalIgnoreCase);
      bool esProv = string.Equals(tipo, "proveedor", StringComparison.OrdinalIgnoreCase);

      string titulo = esProv ? "Buscar proveedor" : esVend ? "Buscar vendedor" : "Buscar cliente";
      string sugerencia = esProv ? "Escriba el RUT o el nombre del proveedor"
                       : esVend ? "Escriba el nombre, o ponga el dedo en el lector"
                       : "Escriba el RUT o el nombre, o ponga el dedo en el lector";
      // The escaped typed text is appended to this path, so every query carries a 30-row limit.
      // claveLista must match the array key the service puts in its reply.
      string apiBusqueda = esProv ? "/api/proveedores?limite=30&q=" : esVend ? "/api/vendedores?limite=30&q=" : "/api/clientes?limite=30&q=";
      string claveLista = esProv ? "proveedores" : esVend ? "vendedores" : "clientes";
      Color accion = esProv ? Color.FromArgb(120, 62, 18) : esVend ? Color.FromArgb(22, 122, 84) : Color.FromArgb(30, 77, 140);
      Color acentoClaro = esProv ? Color.FromArgb(232, 206, 180) : esVend ? Color.FromArgb(186, 226, 208) : Color.FromArgb(198, 216, 240);
      // Stays 0 unless a handler picks a row or a fingerprint, so Cancel, Escape or the close box
      // return 0.
      long elegido = 0;
      EscuchaPos lector = new EscuchaPos();

      Form f = new Form();
      f.Text = titulo;
      f.ClientSize = new Size(600, 470);
      f.FormBorderStyle = FormBorderStyle.FixedDialog;
      f.StartPosition = FormStartPosition.CenterParent;
      f.MaximizeBox = false;
      f.MinimizeBox = false;
      f.ShowInTaskbar = false;
      f.BackColor = Color.FromArgb(244, 247, 252);
      f.Font = new Font("Segoe UI", 10f);
      try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      // Cabecera de color con el tipo: asi se ve enseguida cual de las tres busquedas
      // esta abierta.
      Panel banda = new Panel();
      banda.SetBounds(0, 0, 600, 74);
      banda.BackColor = accion;
      Label lblTit = new Label();
      lblTit.Text = titulo;
      lblTit.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
      lblTit.ForeColor = Color.White;
      lblTit.SetBounds(20, 14, 400, 28);
      Label lblSub = new Label();
      lblSub.Text = sugerencia;
      lblSub.Font = new Font("Segoe UI", 9f);
      lblSub.ForeColor = acentoClaro;
      lblSub.SetBounds(20, 43, 520, 20);
      banda.Controls.Add(lblTit);
      banda.Controls.Add(lblSub);

      // La caja con marco: asi se ve donde se escribe.
      Panel cajaPanel = new Panel();
      cajaPanel.SetBounds(18, 90, 564, 44);
      cajaPanel.BackColor = Color.White;
      cajaPanel.Paint += delegate(object s, PaintEventArgs e)
      {
        using (Pen pen = new Pen(Color.FromArgb(205, 216, 232)))
          e.Graphics.DrawRectangle(pen, 0, 0, cajaPanel.Width - 1, cajaPanel.Height - 1);
      };

      TextBox caja = new TextBox();
      caja.SetBounds(12, 9, 540, 28);
      caja.Font = new Font("Segoe UI", 13f);
      caja.BorderStyle = BorderStyle.None;
      caja.BackColor = Color.White;
      cajaPanel.Controls.Add(caja);

      Label est = new Label();
      est.SetBounds(20, 140, 560, 20);
      est.ForeColor = Color.FromArgb(29, 78, 216);
      est.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
      est.Text = lector.Disponible() ? "Lector listo: ponga el dedo cuando quiera" : "Lector no disponible: escriba el RUT o el nombre";

      // ListBox con filas dibujadas a mano (OwnerDrawFixed): el teclado, el doble clic
      // y el Enter siguen funcionando igual.
      ListBox lista = new ListBox();
      lista.SetBounds(18, 166, 564, 246);
      lista.Font = new Font("Segoe UI", 11f);
      lista.IntegralHeight = false;
      lista.BorderStyle = BorderStyle.None;
      lista.BackColor = Color.White;
      lista.DrawMode = DrawMode.OwnerDrawFixed;
      lista.ItemHeight = 34;
      lista.DrawItem += delegate(object s, DrawItemEventArgs e)
      {
        // Index is -1 when an empty list is painted, so nothing is drawn.
        if (e.Index < 0) return;
        e.DrawBackground();
        bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        Color fondo = sel ? Color.FromArgb(224, 236, 252) : Color.White;
        using (SolidBrush br = new SolidBrush(fondo))
          e.Graphics.FillRectangle(br, e.Bounds);

        string texto = Convert.ToString(lista.Items[e.Index]);
        // Cada fila trae "rut + tres espacios + nombre": el nombre va grande y el rut
        // abajo.
        string rut = texto;
        string nombre = "";
        // The part before the first triple space is the displayed RUT and is drawn small and gray
        // below; the rest is the name, drawn in bold on top. Example: "12345678-9   Ana Soto"
        // shows "Ana Soto" above and "12345678-9" below. A row with no separator, or starting with
        // one, draws the whole text small below and leaves the top line empty.
        int sep = texto.IndexOf("   ");
        if (sep > 0)
        {
          rut = texto.Substring(0, sep).Trim();
          nombre = texto.Substring(sep + 3).Trim();
        }
        Rectangle r = new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 20, e.Bounds.Height);
        using (Font fn = new Font("Segoe UI", 10.5f, FontStyle.Bold))
        using (Font fs = new Font("Segoe UI", 9f))
        using (SolidBrush b1 = new SolidBrush(sel ? Color.FromArgb(20, 60, 120) : Color.FromArgb(40, 48, 60)))
        using (SolidBrush b2 = new SolidBrush(Color.FromArgb(120, 132, 150)))
        {
          e.Graphics.DrawString(nombre, fn, b1, r.X, r.Y + 3);
          e.Graphics.DrawString(rut, fs, b2, r.X, r.Y + 18);
        }
        using (Pen p = new Pen(Color.FromArgb(232, 238, 248)))
          e.Graphics.DrawLine(p, e.Bounds.X + 8, e.Bounds.Bottom - 1, e.Bounds.Right - 8, e.Bounds.Bottom - 1);
      };

      Button btnOk = new Button();
      btnOk.Text = "Elegir";
      btnOk.SetBounds(392, 422, 92, 34);
      btnOk.FlatStyle = FlatStyle.Flat;
      btnOk.FlatAppearance.BorderSize = 0;
      btnOk.BackColor = accion;
      btnOk.ForeColor = Color.White;
      btnOk.Font = new Font("Segoe UI", 10f, FontStyle.Bold);

      Button btnCancel = new Button();
      btnCancel.Text = "Cancelar";
      btnCancel.SetBounds(490, 422, 92, 34);
      btnCancel.FlatStyle = FlatStyle.Flat;
      btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 216, 232);
      btnCancel.BackColor = Color.White;
      btnCancel.ForeColor = Color.FromArgb(60, 72, 90);

      f.Controls.Add(banda);
      f.Controls.Add(cajaPanel);
      f.Controls.Add(est);
      f.Controls.Add(lista);
      f.Controls.Add(btnOk);
      f.Controls.Add(btnCancel);
      // With no AcceptButton, Enter in the box reaches caja.KeyDown instead of clicking Elegir.
      // CancelButton makes Escape close the dialog with elegido still 0.
      f.AcceptButton = null;
      f.CancelButton = btnCancel;

      // Parallel to lista.Items: buscar clears and appends both together, so an item's index is
      // also the index of its code.
      List<long> codigos = new List<long>();

      // La busqueda va con un retardo: si se busca por cada letra se tapan unas a
      // otras y sale la respuesta de una letra vieja.
      Timer reloj = new Timer();
      reloj.Interval = 320;
      // UTC time of the last keystroke; MinValue means "search on the next tick". Each key pushes
      // this forward, and the first tick more than 320 ms after the last key searches, so a pause
      // of roughly 320 to 640 ms triggers the search.
      DateTime ultimaTecla = DateTime.MinValue;
      // Lo ultimo que se busco y si hay una busqueda en curso.
      string textoBuscado = null;
      bool buscando = false;
      // Runs one search synchronously on the UI thread, so the dialog waits on Get for up to its
      // 15 s timeouts. Text under 2 characters never searches, and text already on screen isn't
      // sent again, so idle ticks cost nothing. A failed request makes Get return null, which
      // empties the list and shows "no results" rather than an error.
      Action buscar = delegate()
      {
        string palabra = (caja.Text ?? "").Trim();
        if (palabra.Length < 2) return;
        if (palabra == textoBuscado && !buscando) return; // lo que ya esta en pantalla
        if (buscando) return;                              // que el timer vuelva a mirar cuando termine
        textoBuscado = palabra;
        buscando = true;
        try
        {
          // EscapeDataString keeps spaces, '&' and accents in the typed text from breaking the
          // query string. apiBusqueda starts with a slash, so urlPos is expected without a
          // trailing one.
          string url = urlPos + apiBusqueda + Uri.EscapeDataString(palabra);
          string r = Get(url);
          lista.Items.Clear();
          codigos.Clear();
          if (!string.IsNullOrEmpty(r))
          {
            foreach (Dictionary<string, object> c in ObjetosDeLista(r, claveLista))
            {
              long codigo = Num(c, "codigo");
              // A record may carry only "rsocial", which is used when "nombre" is missing or
              // blank.
              string nombre = Campo(c, "nombre"); if (nombre == "") nombre = Campo(c, "rsocial");
              string rut = Campo(c, "rut");
              string dv = Campo(c, "rut_dv");
              // Rows without a positive code are left out of both lists, which keeps them parallel
              // and ensures a chosen code is never the 0 that means no choice.
              if (codigo <= 0) continue;

              string rutMostrar = rut;
              // rut_dv is appended after a dash only when the RUT has none: rut "12345678" with
              // rut_dv "5" shows as "12345678-5", while "12345678-5" is kept as it is.
              if (rut.IndexOf('-') < 0 && dv != "") { rutMostrar = rut + "-" + dv; }

              codigos.Add(codigo);
              lista.Items.Add(rutMostrar + "   " + nombre);
            }
          }

          if (lista.Items.Count > 0)
          {
            // Preselecting the first row lets Enter or Elegir choose it without touching the list.
            lista.SelectedIndex = 0;
            est.ForeColor = Color.FromArgb(29, 78, 216);
            est.Text = lista.Items.Count + " resultado(s). Enter para elegir.";
          }
          else
          {
            est.ForeColor = Color.FromArgb(176, 42, 55);
            est.Text = "Sin resultados para \"" + palabra + "\"";
          }
        }
        catch (Exception ex)
        {
          est.ForeColor = Color.FromArgb(176, 42, 55);
          est.Text = "No se pudo buscar: " + ex.Message;
        }
        finally
        {
          buscando = false;
          // Si mientras duraba la busqueda se siguio tecleando, se repite en seguida.
          string ahora = (caja.Text ?? "").Trim();
          // MinValue makes the next tick see a huge elapsed time and search the newer text at
          // once, instead of waiting for another pause.
          if (ahora.Length >= 2 && ahora != textoBuscado) { ultimaTecla = DateTime.MinValue; }
        }
      };

      caja.KeyDown += delegate(object s, KeyEventArgs e)
      {
        // Down moves focus into the list so the arrows browse results; SuppressKeyPress keeps the
        // key from also acting in the text box.
        if (e.KeyCode == Keys.Down && lista.Items.Count > 0)
        { lista.Focus(); if (lista.SelectedIndex < 0) lista.SelectedIndex = 0; e.SuppressKeyPress = true; }
        if (e.KeyCode == Keys.Return)
        {
          e.SuppressKeyPress = true;
          if (lista.Items.Count > 0)
          {
            // Math.Max falls back to row 0 when nothing is selected.
            elegido = codigos[Math.Max(0, lista.SelectedIndex)];
            f.DialogResult = DialogResult.OK; f.Close();
          }
          else
          {
            // Sin nada que elegir, el Enter busca; con una sola letra todavia no se
            // busca, pero se dice por que.
            buscar();
            if (lista.Items.Count > 0)
            {
              elegido = codigos[Math.Max(0, lista.SelectedIndex)];
              f.DialogResult = DialogResult.OK; f.Close();
            }
            else
            {
              est.ForeColor = Color.FromArgb(176, 42, 55);
              est.Text = caja.Text.Trim().Length < 2
                ? "Escriba al menos 2 letras, o ponga el dedo en el lector"
                : "Sin resultados para \"" + caja.Text.Trim() + "\"";
            }
          }
        }
      };
      caja.TextChanged += delegate(object s, EventArgs e)
      {
        ultimaTecla = DateTime.UtcNow; // la busqueda la dispara el reloj, no aqui
      };
      lista.DoubleClick += delegate(object s, EventArgs e)
      {
        // Solo si hay algo seleccionado.
        if (lista.SelectedIndex >= 0 && lista.SelectedIndex < codigos.Count)
        {
          elegido = codigos[lista.SelectedIndex];
          f.DialogResult = DialogResult.OK; f.Close();
        }
      };
      btnOk.Click += delegate(object s, EventArgs e)
      {
        if (lista.SelectedIndex >= 0 && lista.SelectedIndex < codigos.Count)
        {
          elegido = codigos[lista.SelectedIndex];
          f.DialogResult = DialogResult.OK; f.Close();
        }
        else
        {
          // Se busca de nuevo, y si trae algo se elige el primero.
          buscar();
          // A list filled by buscar has its first row preselected, so this picks the top result.
          if (lista.Items.Count > 0)
          {
            elegido = codigos[Math.Max(0, lista.SelectedIndex)];
            f.DialogResult = DialogResult.OK; f.Close();
          }
          else
          {
            est.ForeColor = Color.FromArgb(176, 42, 55);
            est.Text = "No hay a quien elegir todavia: escriba o ponga el dedo";
          }
        }
      };

      // The tick handler is attached only once the form is visible, so neither reader polling nor
      // searching runs before the dialog shows.
      f.Shown += delegate(object s, EventArgs e)
      {
        caja.Focus();
        // Se descarta la huella que haya quedado guardada antes de abrir la ventana.
        lector.Ultima = null;
        // Suppliers are searched by text only, so the reader is started just for customers and
        // sellers; whether it started is logged and shown.
        bool arranco = false;
        if (!esProv)
        {
          arranco = lector.Empezar();
          Log("lector: disponible=" + lector.Disponible() + "  empezar=" + arranco);
          if (!arranco) Log("  -> el lector NO arranco: puede estar tomado por otra ventana");
        }
        if (!esProv) { est.Text = arranco ? "Lector listo: ponga el dedo cuando quiera" : "Lector no disponible: escriba el RUT o el nombre"; }
        reloj.Tick += delegate(object ss, EventArgs ee)
        {
          // Ultima holds a base64 sample. Taking it and nulling it first means each sample is
          // verified once, even when verification only shows a message and the tick goes on.
          string b64 = lector.Ultima;
          if (b64 != null)
          {
            lector.Ultima = null;
            try
            {
              byte[] muestra = Convert.FromBase64String(b64);
              string q, c2, err;
              // Verificar blocks the UI thread while it fetches and compares templates. A positive
              // code closes the dialog at once and skips the text search on this tick.
              long encontrado = Verificar(muestra, urlPos, token, out q, out c2, out err);
              if (encontrado > 0)
              {
                elegido = encontrado;
                f.DialogResult = DialogResult.OK;
                f.Close();
                return;
              }
              est.ForeColor = Color.FromArgb(176, 42, 55);
              Log("  resultado: cod=" + encontrado + "  error=" + (err == null ? "(ninguno)" : err));
              est.Text = err != null ? err : "Huella no reconocida. Siga escribiendo o pruebe otra vez.";
            }
            catch (Exception ex)
            {
              est.ForeColor = Color.FromArgb(176, 42, 55);
              Log("  huella ilegible: " + ex.GetType().Name + ": " + ex.Message);
              est.Text = "Huella ilegible: " + ex.Message;
            }
          }
          // The pause check runs on every tick, including after a rejected fingerprint.
          if ((DateTime.UtcNow - ultimaTecla).TotalMilliseconds > 320)
          {
            buscar();
          }
        };
        reloj.Start();
      };
      // Stopping the timer first means no further tick calls buscar or Verificar on the closed
      // form. Both steps swallow errors, so closing never throws.
      f.FormClosed += delegate(object s, FormClosedEventArgs e)
      {
        try { reloj.Stop(); reloj.Dispose(); } catch { }
        try { lector.Parar(); } catch { }
      };

      f.ShowDialog(duenio);
      return elegido;
    }

    /// <summary>
    /// Appends a timestamped line to buscar.log in the temp folder. Any I/O error is swallowed, so
    /// logging never interrupts a search.
    /// </summary>
    internal static void Log(string texto)
    {
      // La bitacora se escribe siempre en la carpeta temporal: es lo que permite
      // entender los fallos.
      try
      {
        string ruta = Path.Combine(Path.GetTempPath(), "buscar.log");
        File.AppendAllText(ruta, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + texto + Environment.NewLine);
      }
      catch { }
    }

    // Compara la muestra con todas las huellas del equipo y devuelve el codigo del que
    // calza, o 0 si ninguna.
    static long Verificar(byte[] muestra, string urlPos, string token, out string nombre, out string codigo, out string error)
    {
      // All outs start null. On a match nombre and codigo are set; otherwise error explains the
      // failure. The return value is codigo parsed as a number.
      nombre = null; codigo = null; error = null;

      Log("");
      Log("===== Verificar: muestra de " + (muestra == null ? 0 : muestra.Length) + " bytes");

      // Convierte la muestra en FeatureSet con el mismo extractor que las apps.
      DPFP.FeatureSet featureSet = null;
      // The SDK reports sample quality through fb. Anything but Good is rejected before templates
      // are fetched, so a poor touch costs no network call.
      DPFP.Capture.CaptureFeedback fb = DPFP.Capture.CaptureFeedback.None;
      try
      {
        DPFP.Sample sample;
        using (MemoryStream ms = new MemoryStream(muestra))
        {
          sample = new DPFP.Sample(ms);
        }
        featureSet = new DPFP.FeatureSet();
        new DPFP.Processing.FeatureExtraction().CreateFeatureSet(sample,
          DPFP.Processing.DataPurpose.Verification, ref fb, ref featureSet);
        Log("  extraccion: fb=" + fb + "  featureset=" + (featureSet == null ? "null" : "ok"));
        if (fb != DPFP.Capture.CaptureFeedback.Good || featureSet == null)
        {
          error = "La muestra no tiene calidad suficiente. Intente de nuevo.";
          return 0;
        }
      }
      catch (Exception ex) { error = "Muestra ilegible: " + ex.Message; return 0; }

      Log("  consultando " + urlPos + "/api/huellas/todas");
      // A failed request returns null. A reply without the word "huellas" is treated the same, and
      // both cases fall back to the local database.
      string r = Get(urlPos + "/api/huellas/todas");   // trae todas las huellas
      Log("  respuesta: " + (r == null ? "null" : r.Length + " chars"));
      if (r == null || r.IndexOf("huellas") < 0)
      {
        Log("  sin POS local: se lee la base directo");
        r = LeerHuellasDeLaBaseLocal();
      }
      if (r == null) { error = "No se pudieron leer las huellas del equipo"; return 0; }

      DPFP.Verification.Verification verificador = new DPFP.Verification.Verification();
      // La respuesta trae una lista de objetos: se recorren uno por uno.
      int ip = r.IndexOf("\"huellas\"");
      if (ip < 0) ip = 0;
      int probadas = 0;
      // At most 200 objects that have a template are compared; objects without one don't count
      // toward the limit.
      while (probadas < VerificadorHuella.MAXIMO)
      {
        int inicio = r.IndexOf('{', ip);
        if (inicio < 0) break;
        int nivel = 0;
        int fin = inicio;
        while (fin < r.Length)
        {
          if (r[fin] == '{') nivel++;
          if (r[fin] == '}') { nivel--; if (nivel == 0) break; }
          fin++;
        }
        // An object whose braces never balance before the end of the text stops the scan.
        if (fin >= r.Length) break;

        string obj = r.Substring(inicio, fin - inicio + 1);
        ip = fin + 1;
        Log("    objeto: " + (obj.Length > 260 ? obj.Substring(0, 260) + "..." : obj));
        // Either "template" or "huella" may hold the base64 template; the JSON built from the
        // local database uses "template".
        string tb = Campo(obj, "template"); if (tb == "") tb = Campo(obj, "huella");
        if (string.IsNullOrEmpty(tb)) { Log("    -> sin template en este objeto"); continue; }
        probadas++;

        try
        {
          // Deja solo los caracteres validos de base64
          StringBuilder clean = new StringBuilder(tb.Length);
          // Keeps only base64 alphabet characters, so line breaks or spaces inside the stored text
          // don't make FromBase64String throw.
          foreach (char c in tb) if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=') clean.Append(c);
          byte[] bin = Convert.FromBase64String(clean.ToString());
          DPFP.Template patron;
          using (MemoryStream msT = new MemoryStream(bin))
          {
            patron = new DPFP.Template(msT);
            Log("    template abierto: " + bin.Length + " bytes");
          }

          DPFP.Verification.Verification.Result rr = new DPFP.Verification.Verification.Result();
          verificador.Verify(featureSet, patron, ref rr);
          Log("    compare: rut=" + Campo(obj, "rut") + " dedo=" + Campo(obj, "dedo") + " verified=" + rr.Verified);
          // The first matching template wins, and later ones are not compared.
          if (rr.Verified)
          {
            // The code comes from "rut", or from "codigo" when "rut" is empty. The name falls back
            // to that code for the log.
            nombre = Campo(obj, "nombre"); codigo = Campo(obj, "rut"); if (codigo == "") codigo = Campo(obj, "codigo");
            long cn = 0; long.TryParse(codigo, out cn);
            if (nombre == "") nombre = codigo;
            Log("    -> ENCONTRADA: " + nombre + "  rut=" + codigo);
            return cn;
          }
        }
        catch { } // este objeto no se pudo leer · se prueba con el siguiente
      }
      Log("  -> probadas=" + probadas + "  ninguna calzo");
      Log("  -> probadas=" + probadas + " ninguna calzo");
      error = "No reconozco esa huella";
      return 0;
    }

    /// <summary>
    /// Produces the same JSON shape as /api/huellas/todas from the local MySQL database, so
    /// Verificar reads both alike. Returns null when there is no EmpresaEsclava company, no
    /// connection, no client or no database name, and on any error. An empty query result yields an
    /// empty list instead.
    /// </summary>
    static string LeerHuellasDeLaBaseLocal()
    {
      try
      {
        int esclava = EmpresaEsclava();
        Log("    base local: empresa esclava = " + esclava);
        if (esclava <= 0) { Log("    -> no hay empresa esclava"); return null; }
        Log("    base local: tiene conexion = " + EsclavaLocal.TieneConexion(esclava));
        if (!EsclavaLocal.TieneConexion(esclava)) { Log("    -> sin conexion de esclava"); return null; }
        string mysql = EsclavaLocal.ClienteMysql();
        Log("    base local: mysql = [" + mysql + "]");
        if (mysql == "") { Log("    -> no hay mysql.exe"); return null; }
        int puerto = 3306; int p = 0;
        // DbPuerto overrides 3306 only when it parses as a positive integer.
        if (int.TryParse(Terminal.LeerTexto(esclava, "DbPuerto"), out p) && p > 0) { puerto = p; Log("    base local: puerto = " + puerto); }
        string bd = Terminal.LeerTexto(esclava, "DbBase");
        if (bd == "") { Log("    -> la base esta vacia en el registro"); return null; }
        // The database name goes unquoted into the cmd.exe command line, so only letters, digits,
        // '_', '$' and '-' are accepted.
        foreach (char ch in bd)
        {
          if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '$' && ch != '-') { Log("    -> nombre de base no valido"); return null; }
        }
        // to_base64 turns the binary template into text that fits the tab-separated output.
        // coalesce treats a null activa as active.
        string sql = "select rut, dedo, nombre, to_base64(huella) from ent_huellas where coalesce(activa,1) = 1";
        string archivo = Path.Combine(Path.GetTempPath(), "evvodex-huellas.sql");
        // The query reaches mysql through a temp file and cmd.exe input redirection. The finally
        // below deletes the file whether or not the process ran.
        File.WriteAllText(archivo, sql, Encoding.UTF8);
        string salida = "";
        try
        {
          ProcessStartInfo psi = new ProcessStartInfo();
          psi.FileName = "cmd.exe";
          // -N drops the header row and -B prints one tab-separated line per row; the parsing
          // below relies on both.
          psi.Arguments = "/c \"\"" + mysql + "\" --protocol=TCP -h 127.0.0.1 -P " + puerto + " -u root -D " + bd + " -N -B < \"" + archivo + "\"\"";
          // la clave va en el entorno de mysql y no en la linea de ordenes, que otros procesos pueden leer
          psi.EnvironmentVariables["MYSQL_PWD"] = EsclavaLocal.CLAVE_ROOT_POR_DEFECTO;
          psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
          using (Process proc = Process.Start(psi))
          {
            // Stdout is read to the end before stderr, and only then is the exit awaited, with a
            // 30 s limit.
            salida = proc.StandardOutput.ReadToEnd();
            string err = proc.StandardError.ReadToEnd();
            Log("    mysql: salida=" + salida.Length + " chars" + (err.Trim() == "" ? "" : "  ERROR=[" + err.Trim() + "]"));
            proc.StandardError.ReadToEnd();
            if (!proc.WaitForExit(30000)) { try { proc.Kill(); } catch { } }
          }
        }
        finally { try { File.Delete(archivo); } catch { } }
        // Empty output becomes a valid empty list, so Verificar reports no match rather than
        // failing to read the fingerprints.
        if (string.IsNullOrWhiteSpace(salida)) return "{\"ok\":true,\"total\":0,\"huellas\":[]}";
        string salidaLocal = "";
        int total = 0;
        foreach (string linea in salida.Split('\n'))
        {
          string renglon = linea.Trim();
          if (renglon == "") continue;
          string[] partes = renglon.Split('\t');
          // Rows with fewer than four tab-separated fields are skipped, and extra fields are
          // ignored.
          if (partes.Length < 4) { Log("    linea con " + partes.Length + " campos, se salta"); continue; }
          if (total > 0) salidaLocal += ",";
          // rut and dedo are written as bare JSON values, and nombre is escaped for backslashes
          // and quotes. Example: the row "7<tab>2<tab>Ana<tab>AAAA" becomes
          // {"rut":7,"dedo":2,"nombre":"Ana","template":"AAAA"}.
          salidaLocal += "{\"rut\":" + partes[0].Trim() + ",\"dedo\":" + partes[1].Trim() + ",\"nombre\":\"" + partes[2].Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"template\":\"" + partes[3].Trim() + "\"}";
          total++;
        }
        return "{\"ok\":true,\"total\":" + total + ",\"huellas\":[" + salidaLocal + "]}";
      }
      catch { return null; }
    }

    /// <summary>
    /// Looks in the current user's hive, then the local machine's, both in the 64-bit view, under
    /// SOFTWARE\EVVODEX\Empresa. The first subkey whose EsclavaLocal value is "1" and whose name
    /// is an integer gives the company code. Returns 0 when none matches or the registry can't be
    /// read.
    /// </summary>
    static int EmpresaEsclava()
    {
      try
      {
        foreach (RegistryKey baseKey in new RegistryKey[] { RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) })
        using (RegistryKey raiz = baseKey.OpenSubKey(@"SOFTWARE\EVVODEX\Empresa"))
        {
          if (raiz == null) continue;
          foreach (string nombre in raiz.GetSubKeyNames())
          using (RegistryKey k = raiz.OpenSubKey(nombre))
          {
            if (k == null) continue;
            string es = Convert.ToString(k.GetValue("EsclavaLocal", "")).Trim();
            if (es != "1") continue;
            int codigo = 0;
            if (int.TryParse(nombre, out codigo)) return codigo;
          }
        }
      }
      catch { }
      return 0;
    }

    /// <summary>
    /// Returns the body read as UTF-8, or null on any failure. This includes timeouts and error
    /// HTTP statuses, which GetResponse raises as exceptions.
    /// </summary>
    static string Get(string url)
    {
      // null si no se pudo consultar.
      try
      {
        // This sets the protocol for the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
req.Method = "GET"; req.Timeout = 15000; req.ReadWriteTimeout = 15000; req.UserAgent = "EVVODEX-CyroZo/1.0";
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
          return sr.ReadToEnd();
      }
      catch { return null; }
    }

    /// <summary>
    /// Returns the dictionaries found under the root key clave. A missing key, a value that isn't a
    /// list, items that aren't objects, or invalid JSON give fewer items or an empty list, never an
    /// exception.
    /// </summary>
    static List<Dictionary<string, object>> ObjetosDeLista(string json, string clave)
    {
      List<Dictionary<string, object>> salida = new List<Dictionary<string, object>>();
      try
      {
        JavaScriptSerializer ser = new JavaScriptSerializer();
        // Raises the deserializer's length limit to 8,388,608 characters (8 MiB).
        ser.MaxJsonLength = 8388608;
        Dictionary<string, object> raiz = ser.Deserialize<Dictionary<string, object>>(json);
        if (raiz == null || !raiz.ContainsKey(clave)) return salida;
        IEnumerable lista = raiz[clave] as IEnumerable;
        if (lista == null) return salida;
        foreach (object item in lista)
        {
          Dictionary<string, object> d = item as Dictionary<string, object>;
          if (d != null) salida.Add(d);
        }
      }
      catch { }
      return salida;
    }

    /// <summary>
    /// Goes through the string form, so numbers and numeric strings both parse. Decimals,
    /// non-numbers and missing or null keys give 0.
    /// </summary>
    static long Num(Dictionary<string, object> d, string k)
    {
      if (d == null || !d.ContainsKey(k) || d[k] == null) return 0;
      long valor = 0;
      long.TryParse(Convert.ToString(d[k]), out valor);
      return valor;
    }

    /// <summary>
    /// Missing or null keys give "", so callers compare with "" without null checks.
    /// </summary>
    static string Campo(Dictionary<string, object> d, string k)
    {
      if (d == null || !d.ContainsKey(k) || d[k] == null) return "";
      return Convert.ToString(d[k]).Trim();
    }

    // Campo de un objeto json crudo; "" si no se puede leer.
    static string Campo(string obj, string nombre)
    {
      try
      {
        JavaScriptSerializer ser = new JavaScriptSerializer();
        ser.MaxJsonLength = 8388608;
        Dictionary<string, object> d = ser.Deserialize<Dictionary<string, object>>(obj);
        return Campo(d, nombre);
      }
      catch { return ""; }
    }

  }
}
