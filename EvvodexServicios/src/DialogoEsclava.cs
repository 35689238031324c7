/*
 * Reads the company databases listed in the machine's registry, sorts them with local ones first,
 * and paints them into a list that highlights the one currently configured to open. After that
 * first paint, a background thread sends each base's connection details as JSON to a bundled node
 * script. It picks real names, RUT and counts out of the reply by string search, then repaints on
 * the UI thread. Choosing a local row and confirming writes its connection into the key the open
 * base is read from. A second thread then restarts the service and calls Leer again so the
 * highlight follows. Leer, LeerNombresReales, Pintar and MostrarDetalle all work on the shared
 * _bases list and the _abierta name.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace Evvodex.Servicios
{
    internal class DialogoEsclava : DialogoBase
    {
        private ListView _lista;
        private Label _lActual;
        private Label _lDetalle;
        private Label _lCuenta;
        private Button _btnAbrir;
        /// <summary>
        /// Each list row's Tag points at an entry here, and the background reader fills those
        /// entries in place, so Pintar shows the new data without reading the registry again.
        /// </summary>
        private System.Collections.Generic.List<BaseEsclava> _bases = new System.Collections.Generic.List<BaseEsclava>();
        /// <summary>
        /// Database name of the configured connection; empty means none. Rows are matched against
        /// it by exact string comparison.
        /// </summary>
        private string _abierta = "";

        public DialogoEsclava()
            : base("Configuración", "Qué base se abre en este equipo. Las del servidor funcionan igual, pero dependen de la red: si se cae, no hay POS. Las que viven acá siguen andando sin internet.", 700, 580)
        {
            // Running vertical offset; Seccion and Fila advance it through ref so each block
            // stacks below the previous one.
            int y = 0;

            Seccion("Abierta ahora", ref y);
            _lActual = Fila("Base", "…", ref y);
            y += 8;

            Seccion("Las instaladas en este equipo", ref y);

            _lista = new ListView();
            _lista.View = View.Details;
            _lista.FullRowSelect = true;
            _lista.GridLines = true;
            _lista.HideSelection = false;
            _lista.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _lista.MultiSelect = false;
            // Leaves 96 pixels under the list for the button and the two status labels anchored at
            // the bottom.
            _lista.Size = new Size(Cuerpo.Width - 40, Cuerpo.Height - y - 96);
            _lista.Location = new Point(0, y);
            _lista.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lista.Columns.Add("Empresa", 200);
            _lista.Columns.Add("Base", 155);
            _lista.Columns.Add("Dónde", 90);
            _lista.Columns.Add("Servidor", 130);
            _lista.Columns.Add("Terminal", 60);
            // Selection drives the detail line and the button's enabled state. Double-click goes
            // through the same Abrir path as the button, checks included.
            _lista.SelectedIndexChanged += (s, e) => MostrarDetalle();
            _lista.DoubleClick += (s, e) => Abrir();
            Cuerpo.Controls.Add(_lista);

            _btnAbrir = new Button();
            _btnAbrir.Text = "Usar esta empresa";
            _btnAbrir.Size = new Size(150, 30);
            _btnAbrir.Location = new Point(Cuerpo.Width - 190, Cuerpo.Height - 60);
            _btnAbrir.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnAbrir.FlatStyle = FlatStyle.Flat;
            _btnAbrir.FlatAppearance.BorderSize = 0;
            _btnAbrir.BackColor = Acento;
            _btnAbrir.ForeColor = Color.White;
            _btnAbrir.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // Disabled until a row is selected; Pintar and MostrarDetalle re-evaluate it.
            _btnAbrir.Enabled = false;
            _btnAbrir.Click += (s, e) => Abrir();
            Cuerpo.Controls.Add(_btnAbrir);

            _lCuenta = new Label();
            _lCuenta.Text = "";
            _lCuenta.ForeColor = Tenue;
            _lCuenta.AutoSize = false;
            _lCuenta.Size = new Size(300, 20);
            _lCuenta.Location = new Point(0, Cuerpo.Height - 55);
            _lCuenta.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Cuerpo.Controls.Add(_lCuenta);

            _lDetalle = new Label();
            _lDetalle.Text = "";
            _lDetalle.ForeColor = Tenue;
            _lDetalle.AutoSize = false;
            _lDetalle.Size = new Size(Cuerpo.Width - 40, 20);
            _lDetalle.Location = new Point(0, Cuerpo.Height - 32);
            _lDetalle.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Cuerpo.Controls.Add(_lDetalle);

            // The base dialog's save button is hidden because Abrir commits the choice directly.
            BtnGuardar.Visible = false;

            // Loads and paints at once, which also starts the background name lookup.
            Leer();
        }

        // Bases que el instalador ya dejó en el registro de Windows. Una por empresa.
        private void Leer()
        {
            // Starts from a fresh list and an empty open name, so a repeat call after a restart
            // keeps no stale rows.
            _bases = new System.Collections.Generic.List<BaseEsclava>();
            _abierta = "";

            // Registry failures are swallowed, so a missing or unreadable key just leaves no open
            // base.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EVVODEX\\Conexion"))
                    if (k != null) _abierta = Convert.ToString(k.GetValue("Base") ?? "");
            }
            catch { }

            try
            {
                using (RegistryKey raiz = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EVVODEX\\Empresa"))
                {
                    // With no company root key this paints the empty list and returns from Leer
                    // itself, so nothing is sorted and no lookup starts.
                    if (raiz == null) { Pintar(); return; }
                    foreach (string cod in raiz.GetSubKeyNames())
                    {
                        int codigo;
                        // Only subkeys whose names parse as integers count. The number becomes the
                        // company code used to match the script's reply.
                        if (!int.TryParse(cod, out codigo)) continue;
                        using (RegistryKey k = raiz.OpenSubKey(cod))
                        {
                            if (k == null) continue;
                            BaseEsclava b = new BaseEsclava();
                            b.Codigo = codigo;
                            b.Nombre = T(k, "TerminalNombre");
                            // Fallback name: code 3 with no stored name shows as "Empresa 3".
                            if (b.Nombre == "") b.Nombre = "Empresa " + codigo;
                            b.Base = T(k, "DbBase");
                            b.Host = T(k, "DbHost");
                            b.Puerto = T(k, "DbPuerto");
                            b.Usuario = T(k, "DbUsuario");
                            b.Clave = T(k, "DbClave");
                            b.Apikey = T(k, "CentralApikey");
                            b.Terminal = TerminalDe(b.Base);
                            // Only the exact text "1" marks the base as living on this machine.
                            b.Esclava = T(k, "EsclavaLocal") == "1";
                            // Entries without a database name are dropped.
                            if (b.Base != "") _bases.Add(b);
                        }
                    }
                }
            }
            catch { }

            // Las de este equipo arriba y ordenadas por código.
            _bases.Sort(delegate(BaseEsclava a, BaseEsclava b)
            {
                // Local bases go first, then by ascending code. For example, local 7, server 1 and
                // local 2 end up as 2, 7, 1.
                if (a.Esclava != b.Esclava) return a.Esclava ? -1 : 1;
                return a.Codigo.CompareTo(b.Codigo);
            });
            Pintar();

            // Runs off the UI thread so the dialog stays usable while the script runs.
            // IsBackground keeps the thread from holding the process open.
            new System.Threading.Thread(LeerNombresReales) { IsBackground = true }.Start();
        }

        private void LeerNombresReales()
        {
            // The list this lookup fills: a later Leer puts a new one in _bases and leaves this
            // one alone.
            System.Collections.Generic.List<BaseEsclava> bases = _bases;
            try
            {
                // Builds the JSON array by hand, one object per base, with each string passed
                // through Esc.
                System.Text.StringBuilder entrada = new System.Text.StringBuilder();
                entrada.Append("[");
                int i;
                for (i = 0; i < bases.Count; i++)
                {
                    BaseEsclava b = bases[i];
                    if (i > 0) entrada.Append(",");
                    entrada.Append("{\"codigo\":" + b.Codigo);
                    entrada.Append(",\"base\":\"" + Esc(b.Base) + "\"");
                    entrada.Append(",\"host\":\"" + Esc(b.Host) + "\"");
                    entrada.Append(",\"puerto\":\"" + Esc(b.Puerto) + "\"");
                    entrada.Append(",\"usuario\":\"" + Esc(b.Usuario) + "\"");
                    entrada.Append(",\"clave\":\"" + Esc(b.Clave) + "\"");
                    entrada.Append("}");
                }
                entrada.Append("]");

                string dir = AppDomain.CurrentDomain.BaseDirectory;
                string node = System.IO.Path.Combine(dir, "node", "node.exe");
                string script = System.IO.Path.Combine(dir, "nombre-empresa.js");
                // Without the bundled runtime or script, the lookup is logged and skipped, leaving
                // the installer's names in place.
                if (!System.IO.File.Exists(node) || !System.IO.File.Exists(script))
                {
                    Anotar("nombres: falta node o nombre-empresa.js");
                    return;
                }

                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                info.FileName = node;
                info.Arguments = "\"" + script + "\"";
                info.WorkingDirectory = dir;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;

                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(info))
                {
                    // Closing input lets the script see end of stream. Output and errors are read
                    // while the script runs, and one that takes over 20 seconds is ended unread.
                    p.StandardInput.Write(entrada.ToString());
                    p.StandardInput.Close();
                    System.Threading.Tasks.Task<string> leida = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return; }
                    string salida = leida.Result;
                    // Empty output leaves every row unread.
                    if (salida == "") return;

                    // Una por empresa: si una falla, las demas se quedan y el nombre queda
                    // el que puso el instalador.
                    int alguna = 0;
                    foreach (BaseEsclava b in bases)
                    {
                        // The code is searched as a quoted key, and the text up to the next
                        // closing brace becomes its object. For example, {"3":{"nombre":"X"}}
                        // yields "3":{"nombre":"X"}. The leading quote keeps code 1 from matching
                        // "11".
                        string marca = "\"" + b.Codigo + "\":";
                        int p1 = salida.IndexOf(marca);
                        if (p1 < 0) continue;
                        int fin = salida.IndexOf('}', p1);
                        if (fin < 0) continue;
                        string obj = salida.Substring(p1, fin - p1 + 1);

                        string nom = SacarTexto(obj, "nombre");
                        // An empty name keeps the installer's name, but the other fields are
                        // overwritten even when absent, with empty text or -1.
                        if (nom != "") b.NombreReal = nom;
                        b.Rut = SacarTexto(obj, "rut");
                        b.Giro = SacarTexto(obj, "giro");
                        b.Productos = SacarNumero(obj, "productos");
                        b.Entidades = SacarNumero(obj, "entidades");
                        b.Precios = SacarNumero(obj, "precios");
                        b.Imagenes = SacarNumero(obj, "imagenes");
                        // Marks the row as read so MostrarDetalle shows details instead of the
                        // reading placeholder.
                        b.Leida = true;
                        alguna++;
                    }
                    Anotar("info leida: " + alguna + " de " + bases.Count);

                    try
                    {
                        // The repaint goes to the UI thread only while the form still has a live
                        // handle.
                        if (IsHandleCreated && !IsDisposed)
                        {
                            BeginInvoke(new System.Action(Pintar));
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Anotar("nombres: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the text between the first pair of quotes after the key; the value ends at the
        /// first quote found. With obj "rut":"12-3", the search starts at index 6, the opening
        /// quote, and returns 12-3. A missing key or quote gives empty text.
        /// </summary>
        private static string SacarTexto(string obj, string clave)
        {
            int p = obj.IndexOf("\"" + clave + "\":");
            if (p < 0) return "";
            int a = obj.IndexOf('"', p + clave.Length + 3);
            if (a < 0) return "";
            int b = obj.IndexOf('"', a + 1);
            if (b < 0) return "";
            return obj.Substring(a + 1, b - a - 1);
        }

        /// <summary>
        /// Reads the digits and minus signs right after the colon. For example, "precios":1500
        /// gives 1500, while a space after the colon gives an empty slice and so -1. The value -1
        /// also means the key is missing.
        /// </summary>
        private static int SacarNumero(string obj, string clave)
        {
            int p = obj.IndexOf("\"" + clave + "\":");
            if (p < 0) return -1;
            int a = p + clave.Length + 3;
            int b = a;
            while (b < obj.Length && (char.IsDigit(obj[b]) || obj[b] == '-')) b++;
            int n;
            return int.TryParse(obj.Substring(a, b - a), out n) ? n : -1;
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled again.
        /// </summary>
        private static string Esc(string t)
        {
            if (t == null) return "";
            return t.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // El terminal correspondiente a esa base en la vista 64-bit del registro.
        private static string TerminalDe(string baseDatos)
        {
            // Without a database name there is no value name to look up.
            if (string.IsNullOrEmpty(baseDatos)) return "";

            string[] claves = new string[] {
                "Software\\VB and VBA Program Settings\\EVVODEX\\NROCAJA",
                "SOFTWARE\\EVVODEX\\NROCAJA"
            };

            // Tries both key paths, each under local machine and then current user, always in the
            // 64-bit view. The first value that is not empty and not "0" wins.
            foreach (string clave in claves)
            {
                foreach (Microsoft.Win32.RegistryHive hive in new Microsoft.Win32.RegistryHive[] {
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
                {
                    try
                    {
                        using (RegistryKey vista = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                        using (RegistryKey k = vista.OpenSubKey(clave))
                        {
                            // A missing key or value moves on to the next hive, and any registry
                            // error is ignored the same way.
                            if (k == null) continue;
                            object v = k.GetValue(baseDatos);
                            if (v == null) continue;
                            string t = v.ToString().Trim();
                            if (t != "" && t != "0") return t;
                        }
                    }
                    catch { }
                }
            }
            return "";
        }

        private void Pintar()
        {
            // Rebuilding the items drops any selection, so the button state is recomputed at the
            // end.
            _lista.Items.Clear();
            int en_equipo = 0;
            foreach (BaseEsclava b in _bases)
            {
                ListViewItem it = new ListViewItem(b.ParaMostrar);
                it.SubItems.Add(b.Base);
                bool local = b.Esclava;
                it.SubItems.Add(local ? "este equipo" : "servidor");
                it.SubItems.Add(b.Host + (b.Puerto != "" ? ":" + b.Puerto : ""));
                it.SubItems.Add(b.Terminal);
                // Keeps the entry itself so the selection handlers read it back without a search.
                it.Tag = b;
                if (local) en_equipo++;

                // The open base is bold, green when local and amber when on the server; other
                // server rows are grey.
                if (b.Base == _abierta)
                {
                    it.ForeColor = local ? Verde : Ambar;
                    it.Font = new Font(_lista.Font, FontStyle.Bold);
                }
                else if (!local)
                {
                    it.ForeColor = Color.FromArgb(120, 120, 120);
                }

                _lista.Items.Add(it);
            }

            if (_abierta != "")
            {
                // If the open name matches no listed base, only the raw name is shown and the
                // status warns.
                BaseEsclava enc = _bases.Find(delegate(BaseEsclava x) { return x.Base == _abierta; });
                _lActual.Text = enc != null ? enc.ParaMostrar + "   ·   " + _abierta : _abierta;
                _lActual.ForeColor = (enc != null && enc.Esclava) ? Verde : Ambar;
                if (enc != null && !enc.Esclava)
                {
                    DiAviso("La base abierta vive en el servidor: sin red no hay POS");
                }
                else if (enc != null)
                {
                    DiBien("La base abierta está instalada en este equipo");
                }
                else
                {
                    DiAviso("La base abierta no está en la lista de este equipo");
                }
            }
            else
            {
                _lActual.Text = "(ninguna)";
                _lActual.ForeColor = Rojo;
                DiMal("No hay ninguna base configurada para abrir");
            }

            // For example, 5 bases with 2 local gives "2 en este equipo, 3 en el servidor".
            int total = _bases.Count;
            if (total == 0)
            {
                _lCuenta.Text = "Este equipo no tiene ninguna base configurada";
            }
            else if (en_equipo == 0)
            {
                _lCuenta.Text = total + " configurada(s), todas en el servidor";
            }
            else
            {
                _lCuenta.Text = en_equipo + " en este equipo, " + (total - en_equipo) + " en el servidor";
            }

            _btnAbrir.Enabled = _lista.SelectedItems.Count > 0;
        }

        private void MostrarDetalle()
        {
            if (_lista.SelectedItems.Count == 0)
            {
                _lDetalle.Text = "";
                _btnAbrir.Enabled = false;
                return;
            }
            BaseEsclava b = (BaseEsclava) _lista.SelectedItems[0].Tag;
            // Selecting the base that is already open disables the button, so it cannot be
            // reopened.
            if (b.Base == _abierta)
            {
                _lDetalle.Text = "Ya está abierta";
                _lDetalle.ForeColor = Verde;
                _btnAbrir.Enabled = false;
            }
            else
            {
                _btnAbrir.Enabled = true;
                if (!b.Leida)
                {
                    _lDetalle.Text = b.Base + "   ·   leyendo…";
                    _lDetalle.ForeColor = Tenue;
                }
                else
                {
                    System.Collections.Generic.List<string> partes = new System.Collections.Generic.List<string>();
                    partes.Add(b.Base);
                    if (b.Rut != "") partes.Add("RUT " + b.Rut);
                    // Counts of -1 were not reported and are left out. N0 adds group separators
                    // for the current culture.
                    if (b.Productos >= 0) partes.Add(b.Productos.ToString("N0") + " productos");
                    if (b.Entidades >= 0) partes.Add(b.Entidades.ToString("N0") + " entidades");
                    if (b.Precios >= 0) partes.Add(b.Precios.ToString("N0") + " precios");
                    _lDetalle.Text = string.Join("   ·   ", partes.ToArray());
                    _lDetalle.ForeColor = Texto;
                }
            }
        }

        private void Abrir()
        {
            if (_lista.SelectedItems.Count == 0) return;
            BaseEsclava b = (BaseEsclava) _lista.SelectedItems[0].Tag;
            // Only bases marked local can be opened from here; any other row says so and returns.
            if (b == null) return;
            if (!b.Esclava) { DiAviso("Desde acá sólo se abren las bases de este equipo"); return; }
            if (b.Base == _abierta)
            {
                DiBien("Ya está abierta");
                return;
            }

            if (MessageBox.Show(
                "¿Abrir " + b.ParaMostrar + "?" + Environment.NewLine + Environment.NewLine
                + "Base:   " + b.Base + Environment.NewLine
                + "Servidor: " + b.Host + (b.Puerto != "" ? ":" + b.Puerto : "") + Environment.NewLine + Environment.NewLine
                + (!b.Esclava ? "Esta base vive en el servidor: sin red no hay POS." + Environment.NewLine + Environment.NewLine : "")
                + "El servicio se reinicia para tomarla.",
                "EVVODEX Servicios", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            // An empty return means the registry write succeeded; any other text is the exception
            // message.
            string msg = EscribirConexion(b);
            Anotar("base elegida: " + b.Nombre + " (" + b.Base + ")  resultado: " + (msg == "" ? "ok" : msg));
            if (msg != "")
            {
                DiMal("No se pudo: " + msg);
                return;
            }

            DiNeutro("Reiniciando el servicio…");
            string nombre = b.ParaMostrar;
            // The restart runs on a separate thread. Its UI callback reloads the list, and the
            // final message depends on a second Motor.Vivo call made there.
            new System.Threading.Thread(delegate()
            {
                try
                {
                    Motor.Reiniciar();
                    Motor.Vivo();
                    if (IsHandleCreated && !IsDisposed) BeginInvoke(new System.Action(delegate
                    {
                        Leer();
                        if (Motor.Vivo()) DiBien("Listo: " + nombre + " abierta");
                        else DiAviso("Se guardó, pero el servicio no responde todavía");
                    }));
                }
                catch (Exception ex) { Anotar("reinicio: " + ex.Message); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Writes the five connection values into the same key Leer reads the open base from. An
        /// empty port is stored as 3306.
        /// </summary>
        private static string EscribirConexion(BaseEsclava b)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EVVODEX\\Conexion"))
                {
                    if (k == null) return "No se pudo abrir el registro";
                    k.SetValue("Servidor", b.Host, RegistryValueKind.String);
                    k.SetValue("Puerto", b.Puerto == "" ? "3306" : b.Puerto, RegistryValueKind.String);
                    k.SetValue("Base", b.Base, RegistryValueKind.String);
                    k.SetValue("Usuario", b.Usuario, RegistryValueKind.String);
                    k.SetValue("Clave", b.Clave, RegistryValueKind.String);
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns a missing value as empty text and trims the rest, so callers compare against ""
        /// with no null checks.
        /// </summary>
        private static string T(RegistryKey k, string n)
        {
            object v = k.GetValue(n);
            return v == null ? "" : v.ToString().Trim();
        }
    }
}
