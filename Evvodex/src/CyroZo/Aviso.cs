/*
 * Branded modal dialogs that replace the standard message box, with a coloured icon, a bold title,
 * a wrapped message and one or two buttons. The static Preguntar and Mostrar methods are the only
 * way in: each builds a private instance, shows it modally over the parent and disposes it.
 * Preguntar's button label is passed in through the shared static TextoSi, which Armar reads while
 * building and which is put back to "Aceptar" afterwards. The window height grows with the
 * measured message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    // Aviso con la presencia del resto del sistema: título grande, texto grande, sin botones de
    // maximizar ni minimizar, centrado sobre el panel. Reemplaza al cuadro nativo de Windows donde
    // el aviso no debe asustar ni sentirse como una falla del equipo del cliente.
    internal class Aviso : Form
    {
        /// <summary>
        /// Fixed at construction. Armar and PintarIcono read these to build the layout and draw the
        /// icon.
        /// </summary>
        private string _titulo;
        private string _mensaje;
        private TipoAviso _tipo;
        private bool _dosBotones;

        // Texto del botón de confirmación. "Continuar" en los pasos donde el cambio de empresa
        // empieza a ejecutarse (en vez de un "Aceptar" genérico).
        public static string TextoSi = "Aceptar";

        // Sí/No: para acciones que requieren confirmación explícita (ej. cambiar de empresa).
        public static bool Preguntar(IWin32Window padre, string titulo, string mensaje)
        {
            return Preguntar(padre, titulo, mensaje, "Aceptar");
        }

        /// <summary>
        /// Sets TextoSi before the constructor runs, because Armar reads it there, and restores it
        /// in finally even if showing the dialog throws. Returns true only for Yes, so Cancelar,
        /// Escape and the window's close box all count as a refusal. A null or empty label becomes
        /// "Continuar".
        /// </summary>
        public static bool Preguntar(IWin32Window padre, string titulo, string mensaje, string textoSi)
        {
            TextoSi = string.IsNullOrEmpty(textoSi) ? "Continuar" : textoSi;
            try
            {
                using (Aviso a = new Aviso(titulo, mensaje, TipoAviso.Pregunta, true))
                {
                    return a.ShowDialog(padre) == DialogResult.Yes;
                }
            }
            finally { TextoSi = "Aceptar"; }
        }

        /// <summary>
        /// Single "Entendido" button. The dialog result is not returned.
        /// </summary>
        public static void Mostrar(IWin32Window padre, string titulo, string mensaje, TipoAviso tipo)
        {
            using (Aviso a = new Aviso(titulo, mensaje, tipo, false))
            {
                a.ShowDialog(padre);
            }
        }

        private Aviso(string titulo, string mensaje, TipoAviso tipo, bool dosBotones)
        {
            // Null title or message becomes empty, so the measuring and labels below always get a
            // string.
            _titulo = titulo ?? ""; _mensaje = mensaje ?? ""; _tipo = tipo; _dosBotones = dosBotones;
            Armar();
        }

        private void Armar()
        {
            // Client width in pixels. The text columns, the measuring width (480 - 120 = 360) and
            // the button positions are all worked out from it.
            const int ancho = 480;
            Text = _titulo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Paleta.Blanco;
            Font = new Font("Segoe UI", 9F);

            // Medir el mensaje para que la ventana crezca sola con él (hasta lo visible).
            Size texto;
            using (Font medida = new Font("Segoe UI", 10F))
                texto = System.Windows.Forms.TextRenderer.MeasureText(_mensaje, medida, new Size(ancho - 120, 0), TextFormatFlags.WordBreak);
            // The height is 168 plus the wrapped text height, but never less than 190. For
            // example, text 40 px tall gives 208, and text 10 px tall gives 178, which is raised
            // to 190.
            int alto = Math.Max(190, 92 + texto.Height + 76);
            ClientSize = new Size(ancho, alto);

            // Franja de marca arriba.
            Panel franja = new Panel(); franja.Location = new Point(0, 0); franja.Size = new Size(ancho, 5); franja.BackColor = Paleta.Acento;
            Controls.Add(franja);

            // Icono (círculo con marca tipada) a la izquierda: la lectura más rápida del tipo de mensaje.
            Panel icono = new Panel(); icono.Location = new Point(30, 46); icono.Size = new Size(46, 46); icono.BackColor = Paleta.Blanco;
            // The icon is redrawn on every Paint of its panel, using the type chosen at
            // construction.
            icono.Paint += (s, e) => PintarIcono(e.Graphics, icono.ClientSize);
            Controls.Add(icono);

            Label tit = new Label();
            tit.Text = _titulo;
            tit.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            tit.ForeColor = Paleta.Texto;
            tit.AutoSize = false; tit.Size = new Size(ancho - 120, 28); tit.Location = new Point(94, 44);
            Controls.Add(tit);

            // The message label runs from y = 76 down to 8 px above the button row (alto - 62).
            Label men = new Label();
            men.Text = _mensaje;
            men.Font = new Font("Segoe UI", 10F);
            men.ForeColor = Color.FromArgb(70, 62, 50);
            men.AutoSize = false; men.Size = new Size(ancho - 130, alto - 146); men.Location = new Point(96, 76);
            Controls.Add(men);

            // The button row sits 62 px above the bottom edge, so it moves down as the window
            // grows.
            int filaBoton = alto - 62;
            if (_dosBotones)
            {
                // The confirm button is right-aligned with a 28 px margin at x = 480 - 118 - 28 =
                // 334, and Cancelar sits 10 px to its left at x = 206.
                Button si = Boton(TextoSi, true); si.Location = new Point(ancho - si.Width - 28, filaBoton);
                si.Click += (s, e) => { DialogResult = DialogResult.Yes; Close(); };
                Controls.Add(si);
                Button no = Boton("Cancelar", false); no.Location = new Point(si.Left - no.Width - 10, filaBoton);
                no.Click += (s, e) => { DialogResult = DialogResult.No; Close(); };
                Controls.Add(no);
                // Enter triggers the confirm button.
                AcceptButton = si;
            }
            else
            {
                Button ok = Boton("Entendido", true); ok.Location = new Point(ancho - 130 - 12, filaBoton);
                ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
                Controls.Add(ok);
                AcceptButton = ok;
            }
            // The form sees keys before the focused button does, so Escape always closes it: as No
            // when there are two buttons and as OK for a plain notice.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = _dosBotones ? DialogResult.No : DialogResult.OK; Close(); } };
        }

        /// <summary>
        /// Every button has a fixed 118x38 size, which the position maths in Armar relies on. The
        /// main button is filled with the accent colour and has no border. The secondary button is
        /// light with a 1 px border.
        /// </summary>
        private Button Boton(string texto, bool principal)
        {
            Button b = new Button();
            b.Text = texto;
            b.Font = new Font("Segoe UI", 9.5F, principal ? FontStyle.Bold : FontStyle.Regular);
            b.Size = new Size(118, 38);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            if (principal)
            {
                b.BackColor = Paleta.Acento;
                b.ForeColor = Paleta.Blanco;
                b.FlatAppearance.BorderSize = 0;
            }
            else
            {
                b.BackColor = Paleta.Hueso;
                b.ForeColor = Paleta.Texto;
                b.FlatAppearance.BorderColor = Paleta.Borde;
                b.FlatAppearance.BorderSize = 1;
            }
            return b;
        }

        /// <summary>
        /// The dialog type picks the colour and mark, and any type not listed falls back to the "i"
        /// notice style. The icon is drawn in three layers: a translucent filled disc (alpha 36), a
        /// 2 px ring inset by one pixel so it is not clipped, and the mark centred in the whole
        /// panel.
        /// </summary>
        private void PintarIcono(Graphics g, Size tam)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Color color;
            string marca;
            switch (_tipo)
            {
                case TipoAviso.Pregunta: color = Paleta.Acento; marca = "?"; break;
                case TipoAviso.Alerta: color = Color.FromArgb(214, 158, 46); marca = "!"; break;
                case TipoAviso.Error: color = Paleta.Rojo; marca = "×"; break;
                default: color = Paleta.Acento; marca = "i"; break;
            }
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(36, color)))
                g.FillEllipse(halo, 0, 0, tam.Width - 1, tam.Height - 1);
            using (Pen rim = new Pen(color, 2F))
                g.DrawEllipse(rim, 1, 1, tam.Width - 3, tam.Height - 3);
            using (Font f = new Font("Segoe UI", 17F, FontStyle.Bold))
            using (SolidBrush sb = new SolidBrush(color))
            using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(marca, f, sb, new RectangleF(0, 0, tam.Width, tam.Height), fmt);
        }
    }
}
