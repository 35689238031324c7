/*
 * Tests of the tray program, split across two processes. Each xUnit fact calls Escena, which
 * prepares a throwaway folder and picks a free port. It then runs an optional setup step, hands a
 * scene name to Programas.Escena, and afterwards kills leftovers and deletes the folder. In the
 * child process, EscenaServicios.Correr writes that port to the settings, invokes the named static
 * scene by reflection, and prints BIEN or FALLA before exiting. Scenes read the tray's private
 * fields with C and answer the windows that menu clicks open by arming Cuando timers before each
 * click, because the asserts after a click expect that window already handled and closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Evvodex.Servicios;
using Microsoft.Win32;
using Xunit;
using Ajustes = Evvodex.Servicios.Servicios;

namespace Evvodex.Tests
{
    // EVVODEX Servicios, the tray (S1-S11). Each test runs one scene (EscenaServicios, below) in a
    // Mono process of its own, as the tray runs: Mono's csharp.exe copied into a fresh folder that
    // stands for the exe's folder (node/node.exe, servicio.js and nombre-empresa.js linked there, as
    // stubs/entorno.sh does beside the built exe), with its own registry (MONO_REGISTRY_PATH), engine
    // port and data (EVVODEX_ESTADO) and RustDesk state. The scene builds the Tray, clicks its menu
    // items and drives the windows they open. The scale (S3) needs stubs/entorno.sh's LD_PRELOAD.
    public class ServiciosTests
    {
        [Fact] public void S1_ArrancaConElIconoYLosServicios() { Escena("S1"); }

        [Fact]
        public void S2_CadaServicioSePrendeYApagaYQuedaGuardado()
        {
            // despues runs in the test process after the scene's process has exited, reading the
            // values file Mono wrote under dir's registro folder (MONO_REGISTRY_PATH from
            // Programas.Escena), so the switches must have reached disk.
            Escena("S2", despues: dir =>
            {
                string v = File.ReadAllText(Path.Combine(dir, "registro/LocalMachine/software/evvodex/servicios/values.xml"));
                // The patterns allow any whitespace between the name and type attributes, so only
                // the stored 0 or 1 is checked: SendPOS was switched off once, and Balanza ended
                // on after its second click.
                Assert.Matches("name=\"SendPOS_Activo\"\\s+type=\"int\">0<", v);
                Assert.Matches("name=\"Balanza_Activo\"\\s+type=\"int\">1<", v);
            });
        }

        [Fact]
        public void S3_LaBalanzaSeEligeYSeVeSuPeso()
        {
            Process balanza = null;
            try
            {
                Escena("S3", antes: dir =>
                {
                    File.WriteAllText(Path.Combine(dir, "plato"), "2,5\n");
                    balanza = Process.Start(new ProcessStartInfo(Path.Combine(Programas.Raiz, "stubs/balanza/balanza.sh"),
                        "\"" + dir + "/ttyBalanza\" \"" + dir + "/plato\"") { UseShellExecute = false });
                    // Waits at most 5 s (50 × 100 ms) for the device file; if it never appears,
                    // the scene goes on and fails on its own.
                    for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "ttyBalanza")); i++) Thread.Sleep(100);
                });
            }
            finally { if (balanza != null && !balanza.HasExited) balanza.Kill(); }
        }

        [Fact] public void S4_ReiniciarSinServicioDiceComoInstalarlo() { Escena("S4"); }
        [Fact] public void S5_ElPanelMuestraLaPaginaDelMotor() { Escena("S5"); }
        [Fact] public void S6_EstadoYSincronizacion() { Escena("S6"); }
        [Fact] public void S6_OtraEmpresaReiniciaElMotor() { Escena("S6Esclava"); }

        [Fact]
        public void S7_ConsultorPublicidadTurnosYVales()
        {
            Escena("S7", antes: dir =>
            {
                Directory.CreateDirectory(Path.Combine(dir, "publicidad"));
                // Empty files with extensions in different cases; S7 expects them listed as
                // "oferta|imagen" and then "promo|video".
                File.WriteAllText(Path.Combine(dir, "publicidad/promo.MP4"), "");
                File.WriteAllText(Path.Combine(dir, "publicidad/oferta.png"), "");
            });
        }

        [Fact]
        public void S8_SoporteRemotoSeApagaPrendeYRehaceLaClave()
        {
            Escena("S8", antes: dir =>
            {
                RustDesk(dir, "--password clave-vieja");
                RustDesk(dir, "--option custom-rendezvous-server soporte.example");
            });
        }

        [Fact] public void S8_SinClaveSePoneLaPrimera() { Escena("S8SinClave"); }

        [Fact] public void S9_VerElRegistroYSalir() { Escena("S9"); }
        [Fact] public void S10_PuertoDelServidor() { Escena("S10"); }
        [Fact] public void S11_CentralYEmpresa() { Escena("S11"); }

        // Branches: a scale dialog that refuses what can't work, RustDesk missing, the engine down.
        [Fact] public void BalanzaSinPuertoOPatronMaloNoSeGuarda() { Escena("BalanzaMal"); }
        /// <summary>
        /// With conRustDesk false, stubs/bin is left out of PATH, so the remote-support tool cannot
        /// be found by the scene.
        /// </summary>
        [Fact] public void SinRustDeskElSoporteQuedaApagado() { Escena("SinRustDesk", conRustDesk: false); }
        [Fact] public void ConElMotorCaidoElEstadoLoDice() { Escena("MotorCaido"); }

        static void RustDesk(string dir, string args)
        {
            var psi = new ProcessStartInfo(Path.Combine(Programas.Raiz, "stubs/bin/rustdesk.exe"), args) { UseShellExecute = false };
            psi.EnvironmentVariables["RUSTDESK_ESTADO"] = Path.Combine(dir, "rustdesk.conf");
            using (Process p = Process.Start(psi)) p.WaitForExit();
        }

        static void Escena(string nombre, Action<string> antes = null, Action<string> despues = null, bool conRustDesk = true)
        {
            string dir = Programas.CarpetaTemporal();
            try
            {
                // The folder stands for the exe's folder, so the engine's runtime and scripts are
                // linked into it, not copied.
                Directory.CreateDirectory(Path.Combine(dir, "node"));
                Enlazar("/usr/bin/node", Path.Combine(dir, "node/node.exe"));
                foreach (string js in new[] { "servicio.js", "nombre-empresa.js" })
                    Enlazar(Path.Combine(Programas.Raiz, "stubs/servicios", js), Path.Combine(dir, js));
                // Port 0 lets the system pick a free loopback port; it is read back and released
                // at once so the scene's engine can bind it.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                if (antes != null) antes(dir);

                Programas.Escena("EscenaServicios", nombre, dir, new Dictionary<string, string> {
                    { "EVVODEX_ESTADO", dir }, { "RUSTDESK_ESTADO", Path.Combine(dir, "rustdesk.conf") },
                    { "ESCENA_PUERTO", puerto.ToString() }, { "ESCENA_DIR", dir },
                    { "PATH", (conRustDesk ? Path.Combine(Programas.Raiz, "stubs/bin:") : "") + "/usr/local/bin:/usr/bin:/bin" } }, 150000);
                // despues runs only when Programas.Escena returned normally, which requires BIEN
                // in the scene's output.
                if (despues != null) despues(dir);
            }
            finally
            {
                // What the scene left running (the engine it launched, the scale) names the folder.
                foreach (string d in Directory.GetDirectories("/proc"))
                {
                    // Scans /proc for numeric entries; each is a process id.
                    int pid;
                    if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                    try { if (File.ReadAllText(d + "/cmdline").Contains(dir)) Process.GetProcessById(pid).Kill(); } catch { }
                }
                // A short pause for the killed processes to let go of the folder; a failed delete
                // is ignored.
                Thread.Sleep(200);
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        static void Enlazar(string a, string enlace)
        {
            // A symbolic link, so the scene sees the real files at the paths the tray expects.
            using (Process p = Process.Start(new ProcessStartInfo("ln", "-s \"" + a + "\" \"" + enlace + "\"") { UseShellExecute = false }))
                p.WaitForExit();
        }
    }

    // The scenes, run inside the scene's own process (see ServiciosTests): each prints BIEN when all
    // its checks pass. The engine's port comes in ESCENA_PUERTO and goes to the registry first.
    public static class EscenaServicios
    {
        /// <summary>
        /// Database password written into each company key by Empresa.
        /// </summary>
        const string CLAVE_ROOT = "<clave-root>";   // stubs/entorno.sh's MariaDB

        public static void Correr(string nombre)
        {
            try
            {
                // Written before the scene so the engine and Http use the test's free port; a
                // missing or non-numeric ESCENA_PUERTO throws here and is reported as FALLA.
                Ajustes.Escribir("Servidor_Puerto", int.Parse(Environment.GetEnvironmentVariable("ESCENA_PUERTO")));
                // NonPublic | Static finds the private scene methods; an unknown name gives null,
                // and the resulting exception is reported as FALLA.
                typeof(EscenaServicios).GetMethod(nombre, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Console.WriteLine("BIEN");
            }
            catch (Exception e) { Console.WriteLine("FALLA: " + (e is TargetInvocationException ? e.InnerException : e)); }
            finally { Motor.Parar(); }
            // Exits with 0 whatever happened, so the outcome reaches the test only through BIEN in
            // the output; Motor.Parar has already stopped the engine in either case.
            Environment.Exit(0);
        }

        static void S1()
        {
            Tray t = new Tray();
            NotifyIcon icono = C<NotifyIcon>(t, "_icono");
            Assert.True(icono.Visible);
            Assert.Equal("EVVODEX Servicios - 3 activo(s)", icono.Text);
            // Samples one pixel of the tray icon to check its colour.
            Assert.Equal(Color.FromArgb(0xb7, 0x79, 0x1f).ToArgb(), icono.Icon.ToBitmap().GetPixel(16, 4).ToArgb());
            // The patterns allow any run of spaces between the service name and its state.
            Assert.Matches("^SendPOS +● activo   cada 15 min$", Item(t, "Servicios", "SendPOS").Text);
            Assert.Matches("^Balanza +○ apagado   sin puerto$", Item(t, "Servicios", "Balanza").Text);
            // The Windows service: Mono has no service manager, so it reads as not installed.
            Assert.False(Motor.ServicioInstalado());
            Assert.Equal("no instalado", Motor.EstadoServicio());
        }

        static void S2()
        {
            Tray t = new Tray();
            Item(t, "Servicios", "SendPOS").PerformClick();
            Assert.Contains("○ apagado", Item(t, "Servicios", "SendPOS").Text);
            // Balanza without a port asks, and "yes" opens DialogoBalanza; the switch stays off.
            string pregunta = null;
            // Both answers are armed before the click: first the question box, answered Yes, then
            // the scale dialog it leads to.
            Caja(DialogResult.Yes, m => pregunta = m);
            Cuando<DialogoBalanza>(d => { C<ComboBox>(d, "_cmbPuerto").Text = "/dev/ttyUSB7"; Guardar(d); });
            Item(t, "Servicios", "Balanza").PerformClick();
            Assert.Contains("no tiene puerto", pregunta);
            Assert.Contains("○ apagado   /dev/ttyUSB7", Item(t, "Servicios", "Balanza").Text);
            // The second click, now that a port is saved, switches Balanza on; the count stays at
            // 3 because SendPOS went off.
            Item(t, "Servicios", "Balanza").PerformClick();
            Assert.Equal("EVVODEX Servicios - 3 activo(s)", C<NotifyIcon>(t, "_icono").Text);
            // A fresh Tray reads the settings again, showing the switch was saved and not only
            // drawn.
            Assert.Contains("● activo   /dev/ttyUSB7", Item(new Tray(), "Servicios", "Balanza").Text);
        }

        static void S3()
        {
            Tray t = new Tray();
            string puerto = Environment.GetEnvironmentVariable("ESCENA_DIR") + "/ttyBalanza";
            Cuando<DialogoBalanza>(d => { C<ComboBox>(d, "_cmbPuerto").Text = puerto; C<ComboBox>(d, "_cmbBaudios").Text = "19200"; Guardar(d); });
            Item(t, "Balanza", "Puerto").PerformClick();
            Assert.Equal(19200, Ajustes.LeerNumero("Balanza_Baudios", 0));
            string peso = null, estado = null;
            Cuando<VisorBalanza>(v =>
            {
                Assert.Equal(puerto, C<ComboBox>(v, "_cmbPuerto").Text);
                // The state label is read right after opening; the bytes label is then polled,
                // with messages pumped, until a reading ends in "estable".
                C<Button>(v, "_btnAbrir").PerformClick();
                estado = C<Label>(v, "_lblEstado").Text;
                Esperar(() => C<Label>(v, "_lblBytes").Text.EndsWith("estable"));
                peso = C<Label>(v, "_lblPeso").Text;
                v.Close();
            });
            Item(t, "Balanza", "Ver la balanza").PerformClick();
            // Joined into one string so a failure shows both values.
            Assert.Equal("abierto|2.500 kg", estado + "|" + peso);
        }

        static void S4()
        {
            string aviso = null;
            Caja(DialogResult.OK, m => aviso = m);
            Item(new Tray(), "Estado", "Reiniciar el servicio").PerformClick();
            // [^$]* allows any text without a dollar sign between the two phrases.
            Assert.Matches("no esta instalado en este equipo[^$]*EVVODEX-Servicio.exe --instalar", aviso);
        }

        static void S5()
        {
            // The scene needs Asegurar to return an empty string before opening the panel.
            Assert.Equal("", Motor.Asegurar());
            Item(new Tray(), "Estado", "Panel").PerformClick();
            PanelEmbebido p = Application.OpenForms.OfType<PanelEmbebido>().Single();
            // Polls the panel's private flag until its page has loaded.
            Esperar(() => C<bool>(p, "_listo"));
            Assert.Contains("Panel del servicio", C<Control>(p, "_web").Controls[0].Text);
            p.Close();
        }

        static void S6()
        {
            Assert.Equal("", Motor.Asegurar());
            Tray t = new Tray();
            string servicio = null, puerto = null;
            Cuando<DialogoEstado>(d => { servicio = C<Label>(d, "_lServicio").Text; puerto = C<Label>(d, "_lPuerto").Text; d.Close(); });
            Item(t, "Estado", "Qué está en línea").PerformClick();
            Assert.Equal("EVVODEX Servicios   v1.0", servicio);
            // The port label must show the port Correr wrote at the start.
            Assert.Equal(Environment.GetEnvironmentVariable("ESCENA_PUERTO"), puerto);
            Cuando<DialogoSincronizacion>(d =>
            {
                // Twenty minutes and CaptPOS off; both are read back from the settings and the
                // menu after the dialog closes.
                C<NumericUpDown>(d, "_numSend").Value = 20;
                C<CheckBox>(d, "_chkCapt").Checked = false;
                C<Button>(d, "BtnGuardar").PerformClick();
                d.Close();
            });
            Item(t, "Estado", "Sincronización").PerformClick();
            Assert.Equal(20, Ajustes.LeerNumero("SendPOS_Minutos", 0));
            Assert.False(Ajustes.LeerSiNo("CaptPOS_Activo", true));
            Assert.Contains("cada 20 min", Item(t, "Servicios", "SendPOS").Text);
        }

        // Two companies kept in the registry (one whose base can't be read keeps the installer's
        // name); choosing the readable one writes the connection and restarts the engine.
        static void S6Esclava()
        {
            // Two companies, one whose base does not exist; the current base is set to "otra" so
            // choosing a company has to rewrite it.
            Empresa(1, "evvodex_ejemplo", "Caja uno", "");
            Empresa(4, "evvodex_no_existe", "Caja cuatro", "");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EVVODEX\Conexion")) k.SetValue("Base", "otra");
            // The engine must be down at the start, so being alive later proves the dialog started
            // it.
            Assert.False(Motor.Vivo());
            string[] filas = null;
            Cuando<DialogoEsclava>(d =>
            {
                ListView l = C<ListView>(d, "_lista");
                // Waits for both rows, the first renamed from its readable base.
                Esperar(() => l.Items.Count == 2 && l.Items[0].Text == "Comercial El Ejemplo SpA");
                filas = l.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToArray();
                // Armed for the message box that opening a company shows.
                Caja(DialogResult.OK);
                l.Items[0].Selected = true;
                C<Button>(d, "_btnAbrir").PerformClick();
                // Up to 40 s for the dialog to record the chosen base and the engine to answer.
                Esperar(() => C<string>(d, "_abierta") == "evvodex_ejemplo" && Motor.Vivo(), 40);
                d.Close();
            });
            Item(new Tray(), "Estado", "Base de datos").PerformClick();
            Assert.Equal(new[] { "Comercial El Ejemplo SpA|evvodex_ejemplo", "Caja cuatro|evvodex_no_existe" }, filas);
            // The restarted engine itself must report the new base and a working connection.
            Respuesta salud = Http.Get("/health");
            Assert.Equal("evvodex_ejemplo", salud.Texto("base"));
            Assert.True(salud.SiNo("conexion"));
        }

        static void S7()
        {
            Assert.Equal("", Motor.Asegurar());
            Tray t = new Tray();
            string msg = null, antes = null, despues = null;
            string[] filas = null;
            Cuando<DialogoConsultor>(d =>
            {
                C<CheckBox>(d, "_chkActivo").Checked = true;
                C<NumericUpDown>(d, "_numLimpia").Value = 90;
                C<Button>(d, "BtnGuardar").PerformClick();
                msg = C<Label>(d, "Mensaje").Text;
                d.Close();
            });
            Item(t, "Estado", "Consultor").PerformClick();
            Assert.Equal("Guardado en el servicio y en el registro", msg);
            // The engine's own setting, read back over HTTP, must match what the dialog saved.
            Assert.Equal(90, Http.Get("/api/consultor/config").Numero("limpiar_segundos"));
            Assert.True(Ajustes.LeerSiNo("Consultor_Activo", false));

            Cuando<DialogoPublicidad>(d => { filas = C<ListView>(d, "_lista").Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToArray(); d.Close(); });
            Item(t, "Estado", "Publicidad").PerformClick();
            Assert.Equal(new[] { "oferta|imagen", "promo|video" }, filas);

            // Turnos and Vales: switched on and saved, and the engine, which reads the setting, says so.
            Cuando<DialogoTurnos>(d => { antes = C<Label>(d, "Mensaje").Text; C<CheckBox>(d, "_chkActivo").Checked = true; C<Button>(d, "BtnGuardar").PerformClick(); d.Close(); });
            Item(t, "Estado", "Turnos").PerformClick();
            Cuando<DialogoTurnos>(d => { despues = C<Label>(d, "Mensaje").Text; d.Close(); });
            Item(t, "Estado", "Turnos").PerformClick();
            // Before and after the save, from two separate openings of the dialog.
            Assert.Equal("Turnos está apagado|Turnos está prendido", antes + "|" + despues);
            Cuando<DialogoVales>(d => { antes = C<Label>(d, "_lSalud").Text; C<CheckBox>(d, "_chkActivo").Checked = true; C<Button>(d, "BtnGuardar").PerformClick(); d.Close(); });
            Item(t, "Estado", "Vale Mesón").PerformClick();
            Cuando<DialogoVales>(d => { despues = C<Label>(d, "_lSalud").Text; d.Close(); });
            Item(t, "Estado", "Vale Mesón").PerformClick();
            Assert.Equal("apagado|en línea", antes + "|" + despues);
        }

        static void S8()
        {
            Tray t = new Tray();
            // Read from the tray's private field rather than from the menu.
            ToolStripMenuItem rd = C<ToolStripMenuItem>(t, "_itemRustDesk");
            Assert.Matches("^RustDesk +● andando   soporte.example$", rd.Text);
            rd.PerformClick();
            Assert.Contains("○ detenido", rd.Text);
            Assert.False(RustDesk.Corriendo());
            rd.PerformClick();
            Assert.True(rd.Checked);
            string aviso = null, nueva = null;
            // The second Caja is armed only when the first box is answered, so the warning and the
            // box with the new key are told apart by order.
            Caja(DialogResult.OK, m => { aviso = m; Caja(DialogResult.OK, m2 => nueva = m2); });
            C<ToolStripMenuItem>(t, "_itemClave").PerformClick();
            Assert.Contains("Hoy tiene una clave puesta", aviso);
            string clave = RustDesk.Clave();
            Assert.NotEqual("clave-vieja", clave);
            // The new key is 12 characters and must appear in the second box's text.
            Assert.Equal(12, clave.Length);
            Assert.Contains(clave, nueva);
            Assert.True(RustDesk.Corriendo());
        }

        // RustDesk just installed, with no permanent key yet: the key item sets the first one.
        static void S8SinClave()
        {
            Tray t = new Tray();
            ToolStripMenuItem item = C<ToolStripMenuItem>(t, "_itemClave");
            Assert.EndsWith("(sin clave)", item.Text);
            string aviso = null, nueva = null;
            Caja(DialogResult.OK, m => { aviso = m; Caja(DialogResult.OK, m2 => nueva = m2); });
            item.PerformClick();
            Assert.Contains("Todavia no tiene clave permanente", aviso);
            string clave = RustDesk.Clave();
            Assert.Equal(12, clave.Length);
            Assert.Contains(clave, nueva);
            Assert.EndsWith("(tiene clave)", item.Text);
        }

        static void S9()
        {
            Tray t = new Tray();
            // The tray's log under the machine-wide application data folder; the scene waits until
            // it exists.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVVODEX/logs/servicios.log");
            Esperar(() => File.Exists(log));
            Item(t, "Soporte", "Ver el registro").PerformClick();
            // notepad.exe (the stand-in) shows the log: a child of this process, given the log's path.
            Process bloc = null;
            // Finds the viewer among this process's children by the log path in its command line,
            // then kills it.
            Esperar(() => (bloc = Hijos().FirstOrDefault(p => File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(log))) != null);
            bloc.Kill();
            NotifyIcon icono = C<NotifyIcon>(t, "_icono");
            bool fin = false;
            // fin records that the tray raised ThreadExit when Salir was clicked.
            t.ThreadExit += (s, e) => fin = true;
            icono.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Salir").PerformClick();
            Assert.True(fin);
            Assert.False(icono.Visible);
            // The tray's last log line must say it closed.
            Assert.EndsWith("tray: se cierra (el servicio sigue)", File.ReadAllLines(log).Last());
        }

        static void S10()
        {
            Tray t = new Tray();
            // One above the current port, so the save must really change it.
            int nuevo = Http.Puerto() + 1;
            Cuando<DialogoServidor>(d => { C<NumericUpDown>(d, "_numPuerto").Value = nuevo; Guardar(d); });
            Item(t, "Estado", "Puerto del servidor").PerformClick();
            Assert.Equal(nuevo, Http.Puerto());
            Assert.Contains("puerto " + nuevo, Item(t, "Servicios", "Servidor").Text);
        }

        // Against the central stand-in's users (stubs/central/datos/caja.json): a wrong password shows
        // the server's error; company 8 has no connection on this machine, company 7 has.
        static void S11()
        {
            // Only company 7 gets a local connection; company 8 is left without one.
            Empresa(7, "evvodex_norte", "Caja norte", "api-siete");
            string mal = null, sin = null, bien = null;
            string[] empresas = null;
            Cuando<DialogoCentral>(d =>
            {
                ListBox l = C<ListBox>(d, "_lstEmpresas");
                C<TextBox>(d, "_txtCorreo").Text = "ana@evvodex.example";
                C<TextBox>(d, "_txtClave").Text = "mala";
                C<Button>(d, "_btnEntrar").PerformClick();
                mal = C<Label>(d, "Mensaje").Text;
                C<TextBox>(d, "_txtClave").Text = "ana-2026";
                C<Button>(d, "_btnEntrar").PerformClick();
                empresas = l.Items.Cast<object>().Select(o => o.ToString()).ToArray();
                // Index 1 is company 8 in the listed order, which gives the "no connection"
                // message; index 0, company 7, then succeeds.
                l.SelectedIndex = 1;
                C<Button>(d, "BtnGuardar").PerformClick();
                sin = C<Label>(d, "Mensaje").Text;
                l.SelectedIndex = 0;
                C<Button>(d, "BtnGuardar").PerformClick();
                bien = C<Label>(d, "Mensaje").Text;
                d.Close();
            });
            Item(new Tray(), "Estado", "Central").PerformClick();
            Assert.Equal("El correo o la clave no son correctos", mal);
            Assert.Equal(new[] { "Comercial Norte Limitada   (7)", "Ferreteria Sur SpA   (8)", "Panaderia Centro EIRL   (9)" }, empresas);
            Assert.Equal("La empresa 8 no tiene conexion configurada en este equipo", sin);
            Assert.StartsWith("Listo: Comercial Norte Limitada   (7)", bien);
            Assert.Equal("evvodex_norte", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Conexion").GetValue("Base"));
            // Saving company 7 copies its base into Conexion and its key into Central.
            Assert.Equal("api-siete", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Central").GetValue("Apikey"));
        }

        static void BalanzaMal()
        {
            string[] mensajes = new string[2];
            Cuando<DialogoBalanza>(d =>
            {
                // The first save has no port; the second has a port but an unbalanced pattern.
                Guardar(d);
                mensajes[0] = C<Label>(d, "Mensaje").Text;
                C<ComboBox>(d, "_cmbPuerto").Text = "/dev/ttyS3";
                C<TextBox>(d, "_txtPatron").Text = "([0-9";
                Guardar(d);
                mensajes[1] = C<Label>(d, "Mensaje").Text;
                d.Close();
            });
            Item(new Tray(), "Balanza", "Puerto").PerformClick();
            Assert.Equal("Elija o escriba el puerto de la balanza", mensajes[0]);
            Assert.StartsWith("El patrón no sirve", mensajes[1]);
            // Neither save may store the port.
            Assert.Equal("", Ajustes.LeerTexto("Balanza_Puerto", ""));
        }

        static void SinRustDesk()
        {
            Tray t = new Tray();
            ToolStripMenuItem rd = C<ToolStripMenuItem>(t, "_itemRustDesk");
            Assert.Matches("^RustDesk +○ no instalado$", rd.Text);
            Assert.False(rd.Enabled);
            Assert.False(C<ToolStripMenuItem>(t, "_itemClave").Enabled);
            // Switching on without the tool returns the reason as text.
            Assert.Equal("no se pudo: RustDesk no esta instalado", RustDesk.Prender(true));
        }

        static void MotorCaido()
        {
            string msg = null, puerto = null;
            Cuando<DialogoEstado>(d => { msg = C<Label>(d, "Mensaje").Text; puerto = C<Label>(d, "_lPuerto").Text; d.Close(); });
            Item(new Tray(), "Estado", "Qué está en línea").PerformClick();
            // With no engine started, the dialog still shows the configured port.
            Assert.StartsWith("El servicio no responde", msg);
            Assert.Equal(Environment.GetEnvironmentVariable("ESCENA_PUERTO"), puerto);
        }

        // ---------- helpers (inside the scene's process) ----------
        static void Empresa(int codigo, string baseDatos, string terminal, string apikey)
        {
            // Creates the key for one company with a local connection, as S6Esclava and S11 need.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EVVODEX\Empresa\" + codigo))
            {
                k.SetValue("DbBase", baseDatos); k.SetValue("DbHost", "127.0.0.1"); k.SetValue("DbPuerto", "3306");
                k.SetValue("DbUsuario", "root"); k.SetValue("DbClave", CLAVE_ROOT); k.SetValue("EsclavaLocal", "1");
                k.SetValue("TerminalNombre", terminal); k.SetValue("CentralApikey", apikey);
            }
        }

        static T C<T>(object o, string campo)
        {
            // Walks up the base types because GetField with NonPublic does not return private
            // fields declared in a base class.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(campo, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            // A missing field fails the scene with the type and field name.
            throw new MissingFieldException(o.GetType().Name, campo);
        }

        static ToolStripMenuItem Item(Tray t, string menu, string item)
        {
            // Single requires exactly one top-level entry with that name; sub-items are matched by
            // prefix because their text carries state.
            ToolStripMenuItem m = C<NotifyIcon>(t, "_icono").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == menu);
            return m.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(item));
        }

        static void Guardar(Form d) { C<Button>(d, "BtnGuardar").PerformClick(); }

        // Runs hacer, from a timer on the UI thread (so inside a modal loop too), on the first window
        // that es picks once it shows; each window is handled once.
        static readonly System.Collections.Generic.HashSet<Form> Vistas = new System.Collections.Generic.HashSet<Form>();

        /// <summary>
        /// A Windows Forms timer ticks on the thread that created it, so the scene's thread must
        /// keep pumping messages: a modal loop, Application.DoEvents in Esperar, or a blocking
        /// click.
        /// </summary>
        static void Cuando(Func<Form, bool> es, Action<Form> hacer)
        {
            var reloj = new System.Windows.Forms.Timer { Interval = 100 };
            reloj.Tick += (s, e) =>
            {
                // Windows already in Vistas are skipped, so two Cuando calls for the same kind of
                // window handle two different windows.
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && es(x) && !Vistas.Contains(x));
                if (f == null) return;
                // Stopped before hacer runs, because hacer may itself pump messages (Esperar, a
                // nested box), and a later tick would otherwise handle the same window again.
                reloj.Stop();
                Vistas.Add(f);
                hacer(f);
            };
            reloj.Start();
        }

        static void Cuando<T>(Action<T> hacer) where T : Form { Cuando(f => f is T, f => hacer((T)f)); }

        // Answers the next message box, after handing its text to ver.
        static void Caja(DialogResult respuesta, Action<string> ver = null)
        {
            // The message box is matched by its type name and its text read from a private field;
            // setting DialogResult closes it with that answer.
            Cuando(f => f.GetType().Name == "MessageBoxForm", f => { if (ver != null) ver(C<string>(f, "msgbox_text")); f.DialogResult = respuesta; });
        }

        static void Esperar(Func<bool> listo, int segundos = 20)
        {
            // Polls listo every 50 ms, pumping messages in between so timers and windows keep
            // working; throws TimeoutException after the given seconds, 20 by default.
            DateTime fin = DateTime.Now.AddSeconds(segundos);
            while (!listo())
            {
                if (DateTime.Now > fin) throw new TimeoutException("no paso en " + segundos + " s");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        static Process[] Hijos()
        {
            string yo = Process.GetCurrentProcess().Id.ToString();
            // In /proc/<pid>/stat the text after the ')' closing the command name begins " S 1234
            // …"; splitting on spaces gives "", the state, then the parent id at index 2, which is
            // compared with this process's id.
            return Process.GetProcesses().Where(p => { try { return File.ReadAllText("/proc/" + p.Id + "/stat").Split(')')[1].Split(' ')[2] == yo; } catch { return false; } }).ToArray();
        }
    }
}
