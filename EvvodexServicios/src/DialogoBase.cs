/*
 * Provides the common frame for every settings dialog. Each one is a fixed-size window with a
 * title, a subtitle, a scrolling white body, a status bar with a coloured dot and a message, and
 * the Cerrar and Guardar buttons. Subclasses call the base constructor with their size and then
 * stack rows into Cuerpo through Seccion, Fila, Casilla, Numero and Separador, passing one running
 * y that each helper moves down. DiBien, DiMal, DiAviso and DiNeutro recolour the dot and the
 * message together. Anotar appends a timestamped line to a local log, and saving runs through the
 * virtual Guardar once a subclass shows its button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Evvodex.Servicios {
    internal class DialogoBase : Form {
        /// <summary>
        /// Fixed palette shared by all dialogs; the status helpers choose among Verde, Rojo, Ambar
        /// and Gris for the dot.
        /// </summary>
        protected static readonly Color Acento = Color.FromArgb(0xb7, 0x79, 0x1f);
        protected static readonly Color Fondo = Color.FromArgb(0xfa, 0xf8, 0xf4);
        protected static readonly Color Texto = Color.FromArgb(0x3c, 0x3c, 0x3c);
        protected static readonly Color Tenue = Color.FromArgb(0x82, 0x82, 0x82);
        protected static readonly Color Verde = Color.FromArgb(0x2e, 0x7d, 0x32);
        protected static readonly Color Rojo = Color.FromArgb(0xb0, 0x3e, 0x28);
        protected static readonly Color Ambar = Color.FromArgb(0xe6, 0x91, 0x1e);
        protected static readonly Color Gris = Color.FromArgb(0xbe, 0xbe, 0xbe);

        /// <summary>
        /// Every row helper adds to Cuerpo, so subclass positions are relative to the panel and
        /// their y starts at 0.
        /// </summary>
        protected Panel Cuerpo;
        protected Label Titulo, Subtitulo, Estado, Mensaje;
        protected Panel Barra;
        protected Button BtnCerrar, BtnGuardar;

        /// <summary>
        /// All geometry comes from ancho and alto. At 560 by 480, Cuerpo is 520 wide and 280 tall
        /// from y 84 to 364, Barra starts at 372, and both buttons sit at 418, with Guardar 120 px
        /// left of Cerrar.
        /// </summary>
        public DialogoBase(string titulo, string subtitulo, int ancho, int alto) {
            Text = "EVVODEX Servicios - " + titulo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Fondo;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(ancho, alto);

            Titulo = new Label {
                Text = titulo, Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Acento, AutoSize = false,
                Size = new Size(ancho - 40, 28), Location = new Point(20, 16)
            };
            Controls.Add(Titulo);

            Subtitulo = new Label {
                Text = subtitulo, ForeColor = Tenue, AutoSize = false,
                Size = new Size(ancho - 40, 34), Location = new Point(20, 44)
            };
            Controls.Add(Subtitulo);

            // AutoScroll keeps rows placed below the panel's height reachable.
            Cuerpo = new Panel {
                AutoScroll = true, BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(ancho - 40, alto - 200),
                Location = new Point(20, 84),
                Padding = new Padding(14)
            };
            Controls.Add(Cuerpo);

            Barra = new Panel {
                BackColor = Color.FromArgb(0xf4, 0xf1, 0xeb),
                Size = new Size(ancho - 40, 38), Location = new Point(20, alto - 108)
            };
            Controls.Add(Barra);
            Estado = new Label {
                Text = "●", Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Gris, AutoSize = false, Size = new Size(22, 24),
                Location = new Point(10, 7)
            };
            Barra.Controls.Add(Estado);
            // Shows "Leyendo…" until a subclass calls one of the Di helpers.
            Mensaje = new Label {
                Text = "Leyendo…", ForeColor = Tenue, AutoSize = false,
                Size = new Size(ancho - 80, 24), Location = new Point(34, 8),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Barra.Controls.Add(Mensaje);

            BtnCerrar = new Button {
                Text = "Cerrar", Size = new Size(110, 34),
                Location = new Point(ancho - 130, alto - 62),
                FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(200, 200, 200) },
                BackColor = Color.White
            };
            BtnCerrar.Click += (s, e) => Close();
            Controls.Add(BtnCerrar);

            // Starts hidden; only dialogs that override Guardar make it visible, so read-only
            // dialogs offer just Cerrar.
            BtnGuardar = new Button {
                Text = "Guardar", Size = new Size(110, 34),
                Location = new Point(ancho - 250, alto - 62),
                FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 },
                BackColor = Acento, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Visible = false
            };
            BtnGuardar.Click += (s, e) => Guardar();
            Controls.Add(BtnGuardar);

            // Pressing Esc triggers BtnCerrar and so closes the dialog.
            CancelButton = BtnCerrar;
        }

        /// <summary>
        /// Does nothing by default; each editable dialog overrides it to write its values.
        /// </summary>
        protected virtual void Guardar() { }

        // ---------- piezas de la pantalla ----------

        protected Label Fila(string etiqueta, string valor, ref int y, Color? color = null) {
            // Puts a grey caption at x 0 and the value at x 175 on row y, then moves y down 26. It
            // returns the value label so the caller can change its text and colour later.
            Label l = new Label {
                Text = etiqueta, ForeColor = Tenue, AutoSize = false,
                Size = new Size(170, 22), Location = new Point(0, y)
            };
            Cuerpo.Controls.Add(l);
            Label v = new Label {
                Text = valor, ForeColor = color ?? Texto, AutoSize = false,
                Size = new Size(Cuerpo.Width - 200, 22), Location = new Point(175, y)
            };
            Cuerpo.Controls.Add(v);
            y += 26;
            return v;
        }

        /// <summary>
        /// Adds a bold checkbox at row y. When a detail line follows it, y moves 60 (checkbox plus
        /// two-line note), otherwise 32.
        /// </summary>
        protected CheckBox Casilla(string titulo, string detalle, ref int y, bool marcada) {
            CheckBox c = new CheckBox {
                Text = titulo, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Texto, AutoSize = false,
                Size = new Size(Cuerpo.Width - 40, 24), Location = new Point(0, y), Checked = marcada,
                Cursor = Cursors.Hand
            };
            Cuerpo.Controls.Add(c);
            // Only an empty detail skips the note label.
            if (detalle != "") {
                Label d = new Label {
                    Text = detalle, ForeColor = Tenue, AutoSize = false,
                    Size = new Size(Cuerpo.Width - 60, 30), Location = new Point(22, y + 26)
                };
                Cuerpo.Controls.Add(d);
                y += 60;
            } else y += 32;
            return c;
        }

        /// <summary>
        /// Caption on the left and a spinner at x 210, with the caption nudged down 3 px to line up
        /// with the spinner; y moves 34.
        /// </summary>
        protected NumericUpDown Numero(string etiqueta, int valor, int min, int max, ref int y) {
            Label l = new Label {
                Text = etiqueta, ForeColor = Tenue, AutoSize = false,
                Size = new Size(200, 22), Location = new Point(0, y + 3)
            };
            Cuerpo.Controls.Add(l);
            NumericUpDown n = new NumericUpDown {
                Minimum = min, Maximum = max, Value = Math.Min(max, Math.Max(min, valor)),
                Size = new Size(110, 24), Location = new Point(210, y)
            };
            Cuerpo.Controls.Add(n);
            y += 34;
            return n;
        }

        /// <summary>
        /// Thin 3D rule across the body; y moves 12.
        /// </summary>
        protected void Separador(ref int y) {
            Label s = new Label {
                BorderStyle = BorderStyle.Fixed3D, AutoSize = false,
                Size = new Size(Cuerpo.Width - 40, 2), Location = new Point(0, y)
            };
            Cuerpo.Controls.Add(s);
            y += 12;
        }

        /// <summary>
        /// Small upper-case heading; y moves 22.
        /// </summary>
        protected void Seccion(string titulo, ref int y) {
            Label l = new Label {
                Text = titulo.ToUpperInvariant(), Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Tenue, AutoSize = false,
                Size = new Size(Cuerpo.Width - 40, 20), Location = new Point(0, y)
            };
            Cuerpo.Controls.Add(l);
            y += 22;
        }

        // ---------- el color de lo que se ve abajo ----------

        protected void DiBien(string que) { Estado.ForeColor = Verde; Mensaje.ForeColor = Verde; Mensaje.Text = que; }
        /// <summary>
        /// DiMal and DiAviso pass their text through Http.Recortar with 130, since they often carry
        /// service error messages. DiBien and DiNeutro show their text as given.
        /// </summary>
        protected void DiMal(string que) { Estado.ForeColor = Rojo; Mensaje.ForeColor = Rojo; Mensaje.Text = Http.Recortar(que, 130); }
        protected void DiAviso(string que) { Estado.ForeColor = Ambar; Mensaje.ForeColor = Ambar; Mensaje.Text = Http.Recortar(que, 130); }
        protected void DiNeutro(string que) { Estado.ForeColor = Gris; Mensaje.ForeColor = Tenue; Mensaje.Text = que; }

        protected static void Anotar(string que) {
            // Writes under the common application data folder in EVVODEX\logs\servicios.log,
            // creating the folder if needed. UTF8Encoding(false) writes no byte-order mark. The
            // empty catch means a failed log write never interrupts the save that called it.
            try {
                string carpeta = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVVODEX", "logs");
                System.IO.Directory.CreateDirectory(carpeta);
                System.IO.File.AppendAllText(System.IO.Path.Combine(carpeta, "servicios.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + que + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            } catch { }
        }
    }
}
