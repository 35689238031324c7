/*
 * Modal fingerprint prompt. Mostrar builds the dialog, shows it and copies out the sample or
 * error. The capture runs inside the Shown handler, which blocks in LectorHuella.Capturar; the
 * message pumping there keeps the pulse timer and the "Usar la clave" button alive. That button
 * cancels the capture, after which the handler records the outcome and closes the form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Evvodex.Comun {
  // Ventanita simple que pide el dedo, con la opción "Usar la clave" para cancelar.
  internal class VentanaDedo : Form {
    /// <summary>
    /// Returns true only when bytes were captured. A user cancel replaces any reader error with a
    /// fixed message, and error is never null.
    /// </summary>
    public static bool Mostrar(string app, out byte[] muestra, out string error) {
      muestra = null; error = "";
      using (VentanaDedo v = new VentanaDedo(app)) {
        v.ShowDialog();
        muestra = v._resultado;
        error = v._error;
        if (v._cancelado) error = "Cancelado por el usuario";
        return v._resultado != null;
      }
    }

    private readonly string _app;
    private readonly LectorHuella _huella = new LectorHuella();
    private byte[] _resultado;
    private bool _cancelado;
    private string _error = "";

    private VentanaDedo(string app) {
      // Blank or null names fall back to EVVODEX, so the title and subtitle always have text.
      _app = string.IsNullOrWhiteSpace(app) ? "EVVODEX" : app.Trim();
      Text = "EVVODEX - " + _app; ClientSize = new Size(420, 260); FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; MinimizeBox = false;
      BackColor = Color.White; Font = new Font("Segoe UI", 10f); TopMost = true; ShowInTaskbar = false;
      try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      PictureBox pb = new PictureBox();
      pb.SetBounds(160, 8, 100, 100); pb.SizeMode = PictureBoxSizeMode.Zoom; pb.BackColor = Color.White;
      pb.Image = DibujarHuella(100, Color.FromArgb(29, 78, 216));
      Controls.Add(pb);

      Label titulo = new Label();
      titulo.Text = "Ponga el dedo en el lector"; titulo.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
      titulo.ForeColor = Color.FromArgb(31, 41, 55); titulo.TextAlign = ContentAlignment.MiddleCenter;
      titulo.SetBounds(0, 104, 420, 30); Controls.Add(titulo);

      Label sub = new Label();
      sub.Text = _app.ToUpper() + "  ·  Esperando la huella…"; sub.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
      sub.ForeColor = Color.FromArgb(29, 78, 216); sub.TextAlign = ContentAlignment.MiddleCenter;
      sub.SetBounds(0, 138, 420, 22); Controls.Add(sub);

      ProgressBar barra = new ProgressBar();
      barra.SetBounds(40, 172, 340, 16); barra.Style = ProgressBarStyle.Continuous;
      barra.Minimum = 0; barra.Maximum = 100; Controls.Add(barra);

      Button usar = new Button();
      usar.Text = "Usar la clave"; usar.SetBounds(150, 208, 120, 30); usar.DialogResult = DialogResult.Cancel;
      Controls.Add(usar); CancelButton = usar;
      // Cancelar sets the reader's event, which ends the wait loop in Capturar.
      usar.Click += delegate { _huella.Cancelar(); };
      // Closing the window cancels too: under Mono it hides while Capturar still waits.
      FormClosing += delegate { _huella.Cancelar(); };

      Shown += delegate {
        // animación de "pulso" mientras captura; el drenado se hace en Capturar()
        Timer anim = new Timer(); anim.Interval = 200; int paso = 0;
        anim.Tick += delegate {
          paso++;
          // The bar swings between 20 and 75. The absolute sine repeats every π·8, about 25 ticks
          // or 5 s at 200 ms. For example, paso 4 gives sin(0.5)≈0.48, so the value is 20+26=46.
          barra.Value = (int)(20 + 55 * Math.Abs(Math.Sin(paso / 8.0)));
          // Hints change after roughly 5, 12 and 24 seconds of waiting.
          if (paso == 25) sub.Text = "Apoye el dedo y mantengalo un momento...";
          if (paso == 60) sub.Text = "Siga ahi, esta leyendo...";
          if (paso == 120) sub.Text = "Sin apuro. Tome el tiempo que necesite.";
        };
        anim.Start();
        // Blocks until a sample arrives, the user cancels or the reader fails to open. The ticks
        // above fire only because Capturar pumps messages.
        byte[] m = _huella.Capturar();
        anim.Stop(); anim.Dispose();
        if (m == null) {
          // Null covers cancel, open failure and no sample; Cancelado and UltimoError let Mostrar
          // tell these apart.
          _cancelado = _huella.Cancelado;
          _error = _huella.UltimoError ?? "";
          DialogResult = DialogResult.Cancel; Close();
          return;
        }
        _resultado = m;
        DialogResult = DialogResult.OK;
        Close();
      };
    }

    // Huellita dactilar dibujada con arcos (sin recursos de imagen)
    private static Image DibujarHuella(int lado, Color color) {
      Bitmap bmp = new Bitmap(lado, lado);
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        float cx = lado / 2f;
        // Pen width scales with size but never drops below 1.6; for lado 100 it is about 2.94.
        using (Pen p = new Pen(color, Math.Max(1.6f, lado / 34f))) {
          p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
          // arcos concéntricos, apertura inferior
          float[] anillos = { 0.92f, 0.74f, 0.57f, 0.40f, 0.24f };
          // Each ring is an ellipse 1.22 times taller than it is wide, swept from 165° through
          // 210° clockwise. With GDI+'s downward y axis, this covers the top and leaves the bottom
          // open. For lado 100, cx is 50 and the first ring has rx 46, with an inner companion at
          // 43.
          for (int i = 0; i < anillos.Length; i++) {
            float rx = cx * anillos[i];
            float hueco = cx * (anillos[i] - 0.06f);
            if (hueco <= 0) continue;
            g.DrawArc(p, cx - rx, cx - rx * 1.22f, rx * 2, rx * 2.44f, 165, 210);
            // The smallest ring gets no companion, which leaves room for the center knot.
            if (i < anillos.Length - 1)
              g.DrawArc(p, cx - hueco, cx - hueco * 1.22f, hueco * 2, hueco * 2.44f, 165, 210);
          }
          // nudo del centro
          float m = cx * 0.13f;
          g.DrawArc(p, cx - m, cx - m * 1.15f, m * 2, m * 2.30f, 200, 300);
          g.DrawArc(p, cx - m * 0.45f, cx - m * 0.50f, m * 0.90f, m, 220, 270);
          using (Pen fino = new Pen(Color.FromArgb(90, color), 1f)) {
            g.DrawArc(fino, cx - cx * 0.95f, cx - cx * 0.45f, cx * 1.90f, cx * 2.10f, 200, 140);
          }
        }
      }
      return bmp;
    }
  }
}
