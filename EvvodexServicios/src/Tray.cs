/*
 * Runs the tray icon as an ApplicationContext with no main window. The constructor builds the icon
 * and its context menu and starts the Windows service once on a background thread. It then starts
 * a second background thread that restarts the service every five seconds if it is down, and a
 * five-second UI timer that redraws the menu. Most menu handlers call Motor, RustDesk, Servicios
 * or a dialog, write a line with Anotar, and end with Refrescar, which rereads the settings and
 * rewrites item texts, checks, colours, icon and tooltip. Anotar is static and touches only the
 * log file, so the background threads use it, while menu controls are changed only on the UI
 * thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Evvodex.Servicios
{
    // El tray: un globito en la barra de Windows.
    //
    // No tiene ventana propia: vive en el ícono al lado del reloj, y al pasar
    // por arriba dice quién es.
    //
    // El menú tiene:
    //
    //   Servicios          los procesos del motor (activo / apagado)
    //   Balanza            puerto, visor y reinicio del servicio
    //   Estado             el panel y las ventanas de información
    //   Soporte            el asistente remoto y el registro
    //   Salir
    class Tray : ApplicationContext
    {
        Servicios _servicios;
        NotifyIcon _icono;
        ToolStripMenuItem[] _items;
        /// <summary>
        /// Kept as fields so Refrescar can rewrite the remote-support switch and the key item on
        /// every tick.
        /// </summary>
        ToolStripMenuItem _itemRustDesk;
        ToolStripMenuItem _itemClave;
        ToolStripMenuItem _itemBalanzaEstado;

        public Tray()
        {
            _servicios = new Servicios();

            // Icon before menu: ArmarMenu ends by attaching the menu to _icono, which must already
            // exist.
            ArmarIcono();
            ArmarMenu();

            // Y se PRENDE el servicio.
            new Thread(() =>
            {
                // Runs off the UI thread so a slow service start doesn't hold up the icon. It
                // calls only Motor and Anotar and never touches a menu control; the catch turns
                // any exception into a log line.
                try
                {
                    // Not installed: it logs this and stops without trying to start anything.
                    if (!Motor.ServicioInstalado())
                    {
                        Anotar("el servicio de Windows no esta instalado");
                        return;
                    }
                    // Already alive: only its state is logged.
                    if (Motor.Vivo()) { Anotar("servicio arriba: " + Motor.EstadoServicio()); return; }

                    // true asks for a start. This code takes an empty result as success and logs
                    // any other text as the error.
                    string error = Motor.ControlarServicio(true);
                    Anotar(error == ""
                        ? "servicio prendido:" + Motor.EstadoServicio()
                        : "servicio: " + error);
                }
                catch (Exception e) { Anotar("arranque: " + e.Message); }
            })
            { IsBackground = true }.Start();

            // First draw of the menu texts, which are empty until now; the timer repeats it every
            // five seconds.
            Refrescar();

            // A Windows Forms timer ticks on the UI thread, so Refrescar can change the menu items
            // directly from its Tick.
            System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();
            reloj.Interval = 5000;

            // El vigilante: si el servicio se cae, lo vuelve a levantar.
            new Thread(() =>
            {
                // Watchdog loop. It sleeps first, so the first check comes five seconds after
                // startup, then it checks again every five seconds for the life of the process.
                // IsBackground lets the process exit without stopping it.
                while (true)
                {
                    Thread.Sleep(5000);
                    // The catch keeps one failed round from ending the loop; the message is logged
                    // and the next round runs as usual.
                    try
                    {
                        // Alive means nothing to do this round.
                        if (Motor.Vivo()) continue;

                        // Not installed is logged on every round: one line every five seconds,
                        // twelve a minute.
                        if (!Motor.ServicioInstalado())
                        {
                            Anotar("servicio no instalado: no hay que levantar nada");
                            continue;
                        }

                        // Same start call as at startup; both success and failure go only to the
                        // log, with no dialog from this thread.
                        string r = Motor.ControlarServicio(true);
                        Anotar(r == ""
                            ? "servicio prendido de nuevo: " + Motor.EstadoServicio()
                            : "no se pudo prender: " + r);
                    }
                    catch (Exception e) { Anotar("vigilante: " + e.Message); }
                }
            })
            { IsBackground = true }.Start();

            // The first tick comes five seconds after Start.
            reloj.Tick += (s, e) => Refrescar();
            reloj.Start();
        }

        void ArmarIcono()
        {
            _icono = new NotifyIcon();
            // The image comes from Servicios.Icono and is replaced on every Refrescar.
            _icono.Icon = _servicios.Icono(32);
            // Fixed tooltip until the first Refrescar writes the count of active services.
            _icono.Text = "EVVODEX Servicios";
            _icono.Visible = true;
            // Double-click only forces a redraw; it opens nothing.
            _icono.DoubleClick += (s, e) => { Refrescar(); };
        }

        void ArmarMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = new Font("Segoe UI", 9F);
            menu.ShowImageMargin = false;

            ToolStripMenuItem titulo = new ToolStripMenuItem("EVVODEX Servicios");
            titulo.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // A disabled title works as a header and can't be clicked.
            titulo.Enabled = false;
            menu.Items.Add(titulo);
            menu.Items.Add(new ToolStripSeparator());

            //
            // Servicios: cada switch prende o apaga UN proceso del motor.
            //
            ToolStripMenuItem menuServicios = new ToolStripMenuItem("Servicios");
            menuServicios.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            _items = new ToolStripMenuItem[_servicios.Todos.Count];

            for (int i = 0; i < _servicios.Todos.Count; i++)
            {
                Servicio s = _servicios.Todos[i];

                // Created with no text; Refrescar fills in the name, dot, state and detail.
                ToolStripMenuItem item = new ToolStripMenuItem();
                item.Tag = s;
                // The handler reads the Servicio back from the clicked item's Tag, so each item
                // toggles its own entry.
                item.Click += (sender, e) => Alternar((Servicio)((ToolStripMenuItem)sender).Tag);

                _items[i] = item;
                menuServicios.DropDownItems.Add(item);
            }

            menu.Items.Add(menuServicios);
            menu.Items.Add(new ToolStripSeparator());

            //
            // Balanza. Aparte de Servicios, porque ahí la configuración y el
            // switch están juntos: prender la balanza sin puerto da error.
            //
            ToolStripMenuItem menuBalanza = new ToolStripMenuItem("Balanza");
            menuBalanza.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // Disabled status line holding a placeholder text.
            _itemBalanzaEstado = new ToolStripMenuItem("…");
            _itemBalanzaEstado.Enabled = false;
            menuBalanza.DropDownItems.Add(_itemBalanzaEstado);
            menuBalanza.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem itemBalanzaPuerto = new ToolStripMenuItem("Puerto…");
            itemBalanzaPuerto.Click += (sender, args) => ConfigurarBalanza();
            menuBalanza.DropDownItems.Add(itemBalanzaPuerto);

            ToolStripMenuItem itemBalanzaVer = new ToolStripMenuItem("Ver la balanza…");
            itemBalanzaVer.Click += (sender, args) =>
            {
                // Modal viewer; using disposes it once it closes. No Refrescar follows.
                using (VisorBalanza v = new VisorBalanza()) { v.ShowDialog(); }
            };
            menuBalanza.DropDownItems.Add(itemBalanzaVer);

            menuBalanza.DropDownItems.Add(new ToolStripSeparator());

            // Same handler as the item of the same name under Estado.
            ToolStripMenuItem itemServReiniciar = new ToolStripMenuItem("Reiniciar el servicio");
            itemServReiniciar.Click += (sender, args) => ReiniciarServicio();
            menuBalanza.DropDownItems.Add(itemServReiniciar);

            menu.Items.Add(menuBalanza);

            //
            // Estado: las ventanas de información y el servicio de Windows.
            //
            ToolStripMenuItem menuEstado = new ToolStripMenuItem("Estado");
            menuEstado.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            ToolStripMenuItem itemPanel = new ToolStripMenuItem("Panel…");
            itemPanel.Click += (sender, args) => AbrirPanel();
            menuEstado.DropDownItems.Add(itemPanel);

            ToolStripMenuItem itemEstado = new ToolStripMenuItem("Qué está en línea…");
            // Each dialog is created at click time and handed to AbrirVentana, which shows it and
            // disposes it.
            itemEstado.Click += (sender, args) => AbrirVentana(new DialogoEstado());
            menuEstado.DropDownItems.Add(itemEstado);

            ToolStripMenuItem itemSync = new ToolStripMenuItem("Sincronización…");
            itemSync.Click += (sender, args) => AbrirVentana(new DialogoSincronizacion());
            menuEstado.DropDownItems.Add(itemSync);

            ToolStripMenuItem itemBase = new ToolStripMenuItem("Base de datos…");
            itemBase.Click += (sender, args) => AbrirVentana(new DialogoEsclava());
            menuEstado.DropDownItems.Add(itemBase);

            // Las ventanas de los otros servicios, el puerto del servidor y la cuenta del central.
            menuEstado.DropDownItems.Add("Consultor de precios…", null, (sender, args) => AbrirVentana(new DialogoConsultor()));
            menuEstado.DropDownItems.Add("Publicidad…", null, (sender, args) => AbrirVentana(new DialogoPublicidad()));
            menuEstado.DropDownItems.Add("Turnos…", null, (sender, args) => AbrirVentana(new DialogoTurnos()));
            menuEstado.DropDownItems.Add("Vale Mesón…", null, (sender, args) => AbrirVentana(new DialogoVales()));
            menuEstado.DropDownItems.Add("Puerto del servidor…", null, (sender, args) => ConfigurarServidor());
            menuEstado.DropDownItems.Add("Central y empresa…", null, (sender, args) => AbrirVentana(new DialogoCentral()));

            menuEstado.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem itemServicio = new ToolStripMenuItem("Reiniciar el servicio");
            itemServicio.Click += (sender, args) => ReiniciarServicio();
            menuEstado.DropDownItems.Add(itemServicio);

            menu.Items.Add(menuEstado);

            //
            // Soporte: el asistente remoto y el registro.
            //
            //   Checked = Andando
            //   Enabled = Instalado
            //
            ToolStripMenuItem menuSoporte = new ToolStripMenuItem("Soporte");
            menuSoporte.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // No text here; Refrescar sets it, together with Checked for running and Enabled for
            // installed.
            _itemRustDesk = new ToolStripMenuItem();
            _itemRustDesk.Click += (sender, args) => AlternarRustDesk();
            menuSoporte.DropDownItems.Add(_itemRustDesk);

            _itemClave = new ToolStripMenuItem("Rehacer la clave…");
            _itemClave.Click += (sender, args) => RehacerClave();
            menuSoporte.DropDownItems.Add(_itemClave);

            menuSoporte.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem itemLog = new ToolStripMenuItem("Ver el registro");
            itemLog.Click += (sender, args) => VerLog();
            menuSoporte.DropDownItems.Add(itemLog);

            menu.Items.Add(menuSoporte);

            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem itemSalir = new ToolStripMenuItem("Salir");
            itemSalir.Click += (sender, args) => Cerrar();
            menu.Items.Add(itemSalir);

            // Right-clicking the icon shows this menu.
            _icono.ContextMenuStrip = menu;
        }

        // Parar y volver a prender el servicio del motor desde el tray.
        void ReiniciarServicio()
        {
            // Without the service there is nothing to restart. The message says how to install it,
            // and no log line is written.
            if (!Motor.ServicioInstalado())
            {
                MessageBox.Show(
                    "El servicio no esta instalado en este equipo."
                    + Environment.NewLine + Environment.NewLine
                    + "Se instala con EVVODEX-Servicio.exe --instalar, como administrador.",
                    "EVVODEX Servicios", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Shows the progress text in the icon tooltip while the stop and start run.
            DiEstadoMotor("Reiniciando el servicio…");

            // Stop first. The start is tried only if the stop returned empty, so error holds the
            // first failure. Both calls and the two-second pause run on the UI thread, so the menu
            // doesn't respond until they return.
            string error = Motor.ControlarServicio(false);        // parar
            if (error == "")
            {
                Thread.Sleep(2000);
                error = Motor.ControlarServicio(true);            // prender
            }

            // Logged as ok or with the error text, before any dialog appears.
            Anotar("reinicio pedido desde el tray: " + (error == "" ? "ok" : error));

            // Any failure shows the error plus a note about administrator rights.
            if (error != "")
            {
                MessageBox.Show(
                    "No se pudo reiniciar." + Environment.NewLine + Environment.NewLine + error
                    + Environment.NewLine + Environment.NewLine
                    + "El tray necesita permisos de administrador para prender y apagar servicios.",
                    "EVVODEX Servicios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Refrescar also rewrites the tooltip, replacing the progress text.
            Refrescar();
        }

        void DiEstadoMotor(string que)
        {
            try
            {
                // NotifyIcon.Text accepts at most 63 characters and throws beyond that, so longer
                // text is cut: a 70-character message keeps its first 63. The empty catch keeps a
                // tooltip failure from reaching the caller.
                _icono.Text = que.Length > 63 ? que.Substring(0, 63) : que;
            }
            catch { }
        }

        void Refrescar()
        {
            // Everything sits in one try with an empty catch. A failure in any query stops the
            // redraw at that point and leaves the rest as it was, and the timer tries again on the
            // next tick.
            try
            {
                // Rereads the stored settings first, so the menu shows what is saved, including
                // changes made in the dialogs.
                _servicios.Leer();

                _servicios.SendPOS.Corriendo = _servicios.SendPOS.Activo;
                _servicios.CaptPOS.Corriendo = _servicios.CaptPOS.Activo;
                _servicios.Balanza.Corriendo = _servicios.Balanza.Activo;
                _servicios.Servidor.Corriendo = _servicios.Servidor.Activo;

                //
                // Servicios: un switch por cada proceso.
                //
                for (int i = 0; i < _items.Length; i++)
                {
                    Servicio s = _servicios.Todos[i];
                    ToolStripMenuItem item = _items[i];

                    item.Checked = s.Activo;

                    // Pads the name to 22 columns so the dots line up: a 7-letter name gets 15
                    // spaces, and a name of 22 or more letters still gets one. Then come a filled
                    // or hollow dot, the state word, and Detalle if it isn't empty.
                    item.Text = s.Nombre
                        + new string(' ', Math.Max(1, 22 - s.Nombre.Length))
                        + (s.Activo ? "●" : "○")
                        + " "
                        + (s.Activo ? "activo" : "apagado")
                        + (s.Detalle != "" ? "   " + s.Detalle : "");

                    item.ToolTipText = s.Descripcion;
                    // Active items are drawn in dark text, switched-off ones in grey.
                    item.ForeColor = s.Activo
                        ? Color.FromArgb(40, 40, 40)
                        : Color.FromArgb(140, 140, 140);
                }

                //
                // Soporte remoto: instalado, andando y a qué servidor apunta.
                //
                if (_itemRustDesk != null)
                {
                    // Running is asked, and the server read, only when RustDesk is installed;
                    // otherwise the item shows not installed with no server.
                    bool instalado = RustDesk.Instalado();
                    bool andando = instalado && RustDesk.Corriendo();
                    string server = instalado ? RustDesk.Servidor() : "";

                    _itemRustDesk.Checked = andando;
                    // Fixed padding of 14 spaces after the name; the state word is andando,
                    // detenido or no instalado.
                    _itemRustDesk.Text = "RustDesk"
                        + new string(' ', 14)
                        + (andando ? "●" : "○")
                        + " "
                        + (andando ? "andando" : (instalado ? "detenido" : "no instalado"))
                        + (server != "" ? "   " + server : "");
                    // A disabled item can't be clicked, so AlternarRustDesk's own installed check
                    // matters only if the state changed since the last tick.
                    _itemRustDesk.Enabled = instalado;
                    _itemRustDesk.ForeColor = andando
                        ? Color.FromArgb(40, 40, 40)
                        : Color.FromArgb(140, 140, 140);
                    _itemRustDesk.ToolTipText = instalado
                        ? "Soporte remoto. Version " + RustDesk.Version()
                        : "RustDesk no esta instalado en este equipo";
                }

                //
                // Rehacer la clave de soporte. No muestra la clave actual: es
                // información sensible, y lo único que hace falta saber es si tiene.
                //
                if (_itemClave != null)
                {
                    // Asks only whether a key exists; the key text never reaches the menu. The
                    // item is enabled whenever RustDesk is installed, so a first key can be set too.
                    bool instalado = RustDesk.Instalado();
                    bool tiene = instalado && RustDesk.Clave() != "";
                    _itemClave.Enabled = instalado;
                    _itemClave.Text = "Rehacer la clave de soporte..."
                        + (tiene ? "   (tiene clave)" : "   (sin clave)");
                    _itemClave.ToolTipText = tiene
                        ? "La clave no se muestra aca: es informacion sensible. Se puede rehacer, y la nueva se ve una sola vez."
                        : "RustDesk no tiene clave permanente puesta.";
                }

                //
                // El glifo cambia con lo que hay prendido.
                //
                Icon viejo = _icono.Icon;
                // Glyph and tooltip are rebuilt on every tick from the current state; the old
                // glyph is released once replaced.
                _icono.Icon = _servicios.Icono(32);
                if (viejo != null) viejo.Dispose();

                // Counts active entries: three on gives the tooltip "EVVODEX Servicios - 3
                // activo(s)", 32 characters, under the 63-character limit.
                int prendidos = 0;
                foreach (Servicio s in _servicios.Todos) if (s.Activo) prendidos++;

                _icono.Text = prendidos == 0
                    ? "EVVODEX Servicios - todos apagados"
                    : "EVVODEX Servicios - " + prendidos + " activo(s)";
            }
            catch { }
        }

        void AbrirVentana(Form f)
        {
            // A null form is ignored.
            if (f == null) return;
            // Modal, and disposed when it closes; then the menu is redrawn from the stored
            // settings.
            using (f) { f.ShowDialog(); }
            Refrescar();
        }

        // =====================================================================
        //  Soporte remoto
        // =====================================================================

        //
        // Prender o apagar el asistente remoto.
        //
        void AlternarRustDesk()
        {
            // Checked again here because the state can change between the last redraw and the
            // click.
            if (!RustDesk.Instalado())
            {
                MessageBox.Show(
                    "RustDesk no esta instalado en este equipo.",
                    "Soporte remoto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Asks for the opposite of the current state: running means stop, stopped means start.
            bool andando = RustDesk.Corriendo();
            string r = RustDesk.Prender(!andando);

            Anotar((andando ? "rustdesk detenido: " : "rustdesk prendido: ") + r);

            // Failure is recognized only by a result that starts with "no se pudo"; any other text
            // counts as done and is only logged.
            if (r.StartsWith("no se pudo"))
            {
                MessageBox.Show(
                    r + Environment.NewLine + Environment.NewLine
                    + "El tray necesita permisos de administrador para prender y apagar servicios.",
                    "Soporte remoto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            Refrescar();
        }

        //
        // Rehacer la clave de soporte, desde el tray. La clave nueva se muestra
        // una sola vez y no se anota en el registro.
        //
        void RehacerClave()
        {
            // Returns silently if RustDesk isn't installed; Refrescar leaves the item disabled in
            // that case anyway.
            if (!RustDesk.Instalado()) return;

            // Used only to choose the wording of the warning.
            bool tieneClave = RustDesk.Clave() != "";

            // The new key is produced before the confirmation; on Cancel it is dropped unused.
            string texto = RustDesk.ClaveNueva();

            string aviso =
                "Se va a cambiar la clave de soporte remoto."
                + Environment.NewLine + Environment.NewLine
                + (tieneClave
                    ? "Hoy tiene una clave puesta. Deja de servir." + Environment.NewLine
                    : "Todavia no tiene clave permanente." + Environment.NewLine)
                + Environment.NewLine
                + "RustDesk se reinicia para tomarla."
                + Environment.NewLine + Environment.NewLine
                + "La clave NUEVA se muestra una sola vez, al final. Tenga a mano donde anotarla.";

            DialogResult c = MessageBox.Show(aviso, "Rehacer la clave de soporte",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            // Anything but OK, including closing the box, leaves the key unchanged.
            if (c != DialogResult.OK) return;

            // The result is text: empty or andando count as success below, and anything else is
            // shown as the failure.
            string r = RustDesk.PonerClave(texto);

            // The log gets only ok or the result text, never the key.
            Anotar("rustdesk clave rehecha  resultado: " + (r == "" ? "ok" : r));

            if (r == "" || r == "andando")
            {
                // The only place the new key is shown; this class keeps no copy of it once the
                // method returns.
                MessageBox.Show(
                    "La clave quedo puesta." + Environment.NewLine + Environment.NewLine
                    + texto + Environment.NewLine + Environment.NewLine
                    + "RustDesk ya se reinicio.",
                    "Soporte remoto", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(
                    "No se pudo dejar la clave." + Environment.NewLine + Environment.NewLine + r,
                    "Soporte remoto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            Refrescar();
        }

        //
        // Prender o apagar un servicio.
        //
        void Alternar(Servicio s)
        {
            // A null Servicio is ignored.
            if (s == null) return;

            // La balanza sin puerto no anda: avisar antes de prenderla.
            if (s == _servicios.Balanza && !s.Activo)
            {
                // Checked only when turning the scale on; turning it off needs no port. It reads
                // the stored Balanza_Puerto setting.
                string puerto = Servicios.LeerTexto("Balanza_Puerto", "");

                if (puerto == "")
                {
                    DialogResult c = MessageBox.Show(
                        "La balanza no tiene puerto configurado." + Environment.NewLine
                        + Environment.NewLine + "¿Lo configura ahora?",
                        "Balanza", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    // Either answer returns without toggling: after configuring, the user has to
                    // click the switch again to turn it on.
                    if (c == DialogResult.Yes) ConfigurarBalanza();
                    return;
                }
            }

            // Flips and saves only this entry, then logs and redraws from the settings Leer reads
            // back.
            s.Activo = !s.Activo;
            _servicios.Guardar(s);

            Anotar((s.Activo ? "prendido: " : "apagado: ") + s.Nombre);
            Refrescar();
        }

        //
        // Abrir el panel DENTRO de una ventanita, en vez de la ventana del
        // navegador. Si el motor no está corriendo, lo prende primero.
        //
        void AbrirPanel()
        {
            // Engine down: it tries to start the service, or takes the not-installed text as the
            // error.
            if (!Motor.Vivo())
            {
                string error = Motor.ServicioInstalado()
                    ? Motor.ControlarServicio(true)
                    : "El servicio no esta instalado";
                // Waits three seconds on the UI thread for the engine to come up before checking
                // again.
                System.Threading.Thread.Sleep(3000);

                // Stops only when the start reported an error and the engine is still not alive.
                // An error followed by a live engine goes on to open the panel.
                if (error != "" && !Motor.Vivo())
                {
                    MessageBox.Show(
                        "El servicio no esta corriendo." + Environment.NewLine
                        + Environment.NewLine + error,
                        "EVVODEX Servicios",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            Anotar("panel abierto en ventana propia");

            // Shown modeless with Show, so the tray stays usable and the method returns at once.
            PanelEmbebido f = new PanelEmbebido();
            f.Show();
        }

        void ConfigurarBalanza()
        {
            using (DialogoBalanza d = new DialogoBalanza())
            {
                // Only OK logs the chosen port and redraws; Cancel changes nothing here.
                if (d.ShowDialog() == DialogResult.OK)
                {
                    Anotar("balanza configurada: " + d.PuertoElegido);
                    Refrescar();
                }
            }
        }

        void ConfigurarServidor()
        {
            using (DialogoServidor d = new DialogoServidor())
            {
                // Same pattern as ConfigurarBalanza: only OK logs the port and redraws.
                if (d.ShowDialog() == DialogResult.OK)
                {
                    Anotar("servidor configurado: puerto " + d.PuertoElegido);
                    Refrescar();
                }
            }
        }

        //
        // Registro de lo que el programa hace
        // ---------------------------------------------------------------
        //
        // Se puede ver con un click desde el menú de Soporte.
        //
        static string RutaLog()
        {
            // The common application-data folder is machine-wide, so every Windows user on the
            // machine writes to the same EVVODEX\logs\servicios.log.
            string raiz = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "EVVODEX", "logs");

            // Called on every write; an existing folder is fine. A failure is ignored, so the
            // append in Anotar then fails and is swallowed there.
            try { Directory.CreateDirectory(raiz); } catch { }

            return Path.Combine(raiz, "servicios.log");
        }

        static void Anotar(string que)
        {
            try
            {
                // One line per call: date and time to the second, two spaces, then the text.
                string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + "  " + que + Environment.NewLine;

                // The file is opened and closed for each line and no BOM is written. Any error is
                // dropped, so logging never interrupts the caller, including the background
                // threads.
                File.AppendAllText(RutaLog(), linea, new UTF8Encoding(false));
            }
            catch { }
        }

        void VerLog()
        {
            string ruta = RutaLog();

            // No file yet means nothing has been logged, or the folder couldn't be created.
            if (!File.Exists(ruta))
            {
                MessageBox.Show("Todavia no hay nada anotado.",
                    "Registro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The path is quoted so it reaches Notepad as one argument even if it has spaces; a
            // failed launch shows the exception message.
            try { Process.Start("notepad.exe", "\"" + ruta + "\""); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Registro",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void Cerrar()
        {
            Anotar("el tray se cierra");

            Anotar("tray: se cierra (el servicio sigue)");
            // Hidden before Dispose so the icon leaves the notification area at once instead of
            // lingering until the pointer passes over it.
            _icono.Visible = false;
            _icono.Dispose();
            // Ends this context's message loop; the Windows service is not stopped here.
            ExitThread();
        }
    }
}
