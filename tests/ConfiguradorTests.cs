using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Evvodex.Configurador;
using Xunit;

namespace Evvodex.Tests
{
    // Configurador (K1-K8) against the central stand-in's test installation (stubs/central/datos/
    // configurador.json) and a fresh copy of the sample company base on the real MariaDB. K2-K7 use
    // its window here, with the POS installation's files beside this code and the connection that an
    // evvodex.ini loaded by hand leaves (Conexion.Forzada). K1 and K8 run the program itself in a
    // folder of its own (its config.json, registry, log and fingerprint reader), driven with xdotool.
    public class ConfiguradorTests : IDisposable
    {
        const string CLAVE = "<clave-root>", APIKEY = "prueba-configurador-3b8e61d0c2a7", BASE = "cfg_prueba";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly string _tmp = Programas.CarpetaTemporal();
        readonly string _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly int _puerto = PuertoLibre();

        public ConfiguradorTests()
        {
            Sql("drop database if exists " + BASE + "; create database " + BASE);
            Sql(File.ReadAllText(Path.Combine(Programas.Raiz, "Evvodex/src/esquema-pos.sql"))
                + File.ReadAllText(Path.Combine(Programas.Raiz, "stubs/mariadb/datos-ejemplo.sql")), BASE);
            File.WriteAllText(Path.Combine(Bin, "config.json"), "{\"apikey\": \"" + APIKEY + "\", \"api_url\": \"https://central.example\", \"terminal\": 1, \"token\": \"t-prueba\"}");
            File.WriteAllText(Path.Combine(Bin, "pos.ini"), "[CONEXION]\nSERVER=127.0.0.1\nDATABASE=" + BASE + "\nUSER=root\nPASSWORD=" + CLAVE
                + "\nTERMINAL=1\n\n[SERVICIO]\nPUERTO=" + _puerto + "\n");
            Correr("ln", "-sf \"" + Path.Combine(Programas.Raiz, "stubs/bin/mysql.exe") + "\" \"" + Path.Combine(Bin, "mysql.exe") + "\"", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _tmp);
            Conexion.Forzada = new Conexion { Servidor = "127.0.0.1", Base = BASE, Usuario = "root", Clave = CLAVE, Ok = true };
        }

        public void Dispose()
        {
            Conexion.Forzada = null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
            foreach (string f in Directory.GetFiles(Bin))
                if (new[] { "config.json", "pos.ini", "mysql.exe" }.Any(Path.GetFileName(f).StartsWith)) File.Delete(f);
            Sql("drop database if exists " + BASE);
            Directory.Delete(_tmp, true);
        }

        // K2: the dropdown lists the base's terminals (adding the serial column), a terminal shows the
        // central's values, and Guardar saves to the base and the central and hands it down locally
        // (straight into the base: no service answers on the port).
        [Fact]
        public void TerminalesDeLaBaseSeLeenYSeGuardan()
        {
            string nombre = "Caja 2 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (VentanaConfigurador v = Abrir(2))
            {
                Assert.Equal(new[] { 1, 2, 3 }, v.cbTerminal.Items.Cast<TerminalDto>().Select(t => t.Codigo));
                Assert.Equal("1", Sql("select count(*) from information_schema.columns where table_schema = '" + BASE + "' and column_name = 'serieinst_pos'").Trim());
                Assert.Equal("Sucursal Norte", v.cbSucursal.Text);
                Assert.Equal("Factura electronica", v.cbDocto.Text);
                v.tNombre.Text = nombre;
                v.cbBodega.SelectedIndex = 0;
                v.bGuardar.PerformClick();
                Assert.Equal("Guardado en la base y en el servidor. Equipo local al dia.", v.estado.Text);
            }
            Assert.Equal(nombre + "\t1\t1", Sql("select nombre, codbodega_vta, estadomod from ent_esttrabajo where codigo = 2", BASE).Trim());
            string error;
            Assert.Equal(1, ApiCliente.ValoresTerminal(2, out error)["codbodegaVta"]);
        }

        // K2: a local service with another token refuses the terminal, and the window says why.
        [Fact]
        public void ServicioLocalConOtroTokenLoRechaza()
        {
            string reg = Path.Combine(_tmp, "reg", "LocalMachine", "software", "evvodex", "servicios");
            Directory.CreateDirectory(reg);
            File.WriteAllText(Path.Combine(reg, "values.xml"), "<values><value name=\"Servidor_Puerto\" type=\"string\">" + _puerto
                + "</value><value name=\"Token\" type=\"string\">otro</value></values>");
            ProcessStartInfo psi = new ProcessStartInfo("node", "servicio.js")
            { WorkingDirectory = Path.Combine(Programas.Raiz, "stubs", "servicios"), UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_tmp, "reg");
            psi.EnvironmentVariables["EVVODEX_ESTADO"] = _tmp;
            using (Process motor = Process.Start(psi))
                try
                {
                    motor.StandardOutput.ReadLine();
                    using (VentanaConfigurador v = Abrir(1))
                    {
                        v.bGuardar.PerformClick();
                        Assert.Equal("Guardado en la base y en el servidor. Equipo local: token invalido", v.estado.Text);
                    }
                }
                finally { motor.Kill(); }
        }

        // K2: a terminal name with accents comes back whole, whatever the console's code page (850
        // on a Spanish Windows, which a child's output is read with unless told otherwise).
        [Fact]
        public void NombreConAcentosSeLeeEntero()
        {
            string nombre = "Caja \u00d1u\u00f1oa";
            Sql("update ent_esttrabajo set nombre = _utf8mb4 x'" + BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(nombre)).Replace("-", "")
                + "' where codigo = 2", BASE);
            System.Text.Encoding consola = Console.OutputEncoding;
            Console.OutputEncoding = System.Text.Encoding.GetEncoding(850);
            try
            {
                string error;
                Assert.Equal(nombre, ApiCliente.ListarTerminales(out error).First(t => t.Codigo == 2).Nombre);
            }
            finally { Console.OutputEncoding = consola; }
        }

        // K3: this PC takes the chosen terminal in its registry store, config.json and pos.ini.
        [Fact]
        public void EsteEquipoQuedaEnElTerminalElegido()
        {
            using (VentanaConfigurador v = Abrir(1))
            {
                Assert.EndsWith("Este equipo: terminal 1", v.lEquipo.Text);
                v.cbTerminal.SelectedItem = v.cbTerminal.Items.Cast<TerminalDto>().First(t => t.Codigo == 3);
                v.bAsignar.PerformClick();
                Assert.Equal("Este equipo queda como terminal 3 (registro: si, config.json: si, pos.ini: si)", v.estado.Text);
                Assert.EndsWith("Este equipo: terminal 3", v.lEquipo.Text);
            }
            Assert.Contains("\"terminal\": 3", File.ReadAllText(Path.Combine(Bin, "config.json")));
            Assert.Contains("TERMINAL=3", File.ReadAllText(Path.Combine(Bin, "pos.ini")));
            Assert.Contains("\"" + BASE + "\": 3", File.ReadAllText(Path.Combine(_tmp, "evvodex", "caja.json")));
        }

        // K2: the connection that the installation's caja.js gives keeps its port, and a caja.js
        // that writes much to stderr ends the call, as it does for an ENC: value it deciphers.
        [Fact]
        public void CajaJsDaLaConexionConSuPuertoYDescifra()
        {
            string js = Path.Combine(Bin, "caja.js");
            File.WriteAllText(js, "const aviso = () => process.stderr.write('aviso de caja.js\\n'.repeat(8000));\nmodule.exports = {\n"
                + "  conexionDeLaBase: () => { aviso(); return { host: '127.0.0.1', base: '" + BASE + "', usuario: 'root', clave: 'x', puerto: 3307 }; },\n"
                + "  descifrarIni: (v) => { aviso(); return v.substring(4); }\n};\n");
            try
            {
                var conexion = System.Threading.Tasks.Task.Run(() => Evvodex.Comun.Caja.ConexionDeLaBase());
                Assert.True(conexion.Wait(20000), "ConexionDeLaBase sigue esperando a caja.js");
                Assert.Equal("127.0.0.1 " + BASE + " 3307", conexion.Result.Host + " " + conexion.Result.Base + " " + conexion.Result.Puerto);
                var clave = System.Threading.Tasks.Task.Run(() => Evvodex.Comun.Caja.DescifrarIni("ENC:secreto"));
                Assert.True(clave.Wait(20000), "DescifrarIni sigue esperando a caja.js");
                Assert.Equal("secreto", clave.Result);
            }
            finally { File.Delete(js); }
        }

        // K4: the option tree, a control per type; only the changed options are saved, and they come
        // back from the base. The terminal's tags follow the save, so a later Guardar on the
        // Terminal tab does not write the old values back.
        [Fact]
        public void OpcionesCambiadasSeGuardan()
        {
            string m;
            Assert.True(ApiCliente.GuardarTags(1, new Dictionary<string, string> { { "VTA_PRINTONSAVE", "1" } }, out m), m);
            using (VentanaConfigurador v = Abrir(1))
            {
                Assert.Equal("Terminal", v.arbol.Nodes[0].Text);
                Assert.IsType<ComboBox>(ControlDe(v, "POS_SKIN"));
                Assert.IsType<TextBox>(ControlDe(v, "POS_VALE_CAJA_PIE"));
                CheckBox imprime = (CheckBox)ControlDe(v, "VTA_PRINTONSAVE");
                Assert.True(imprime.Checked);
                imprime.Checked = false;
                ((NumericUpDown)ControlDe(v, "POS_VALE_CAJA_COPIAS")).Value = 3;
                v.tabs.SelectedIndex = 1;
                v.bOpciones.PerformClick();
                Assert.Equal("2 opciones: Guardado en la base y en el servidor", v.estado.Text);
                Assert.Contains(v.grilla.Rows.Cast<DataGridViewRow>(), f => "VTA_PRINTONSAVE".Equals(f.Cells[0].Value) && "0".Equals(f.Cells[1].Value));
                v.tabs.SelectedIndex = 0;
                v.bGuardar.PerformClick();
            }
            Assert.Equal("POS_VALE_CAJA_COPIAS\t3\nVTA_PRINTONSAVE\t0",
                Sql("select tipo, valor from ent_esttrabajo_tags where codigo = 1 and tipo in ('POS_VALE_CAJA_COPIAS', 'VTA_PRINTONSAVE') order by tipo", BASE).Trim());
            string error;
            Assert.Equal("0", ApiCliente.LeerTags(1, out error)["VTA_PRINTONSAVE"]);
            using (VentanaConfigurador v = Abrir(1))
                Assert.False(((CheckBox)ControlDe(v, "VTA_PRINTONSAVE")).Checked);
        }

        // K4: each option has one control in the tree, so an edit has no stale twin to lose to.
        [Fact]
        public void CadaOpcionTieneUnSoloControl()
        {
            using (VentanaConfigurador v = Abrir(1))
            {
                List<string> claves = v.panelOpciones.Controls.Cast<Control>().SelectMany(p => p.Controls.Cast<Control>())
                    .Select(c => c.Name).Where(n => n != "").ToList();
                Assert.Equal(claves.Distinct(StringComparer.OrdinalIgnoreCase), claves);
            }
        }

        // K5: the terminal's "ajustes" from the central, a new one saved to the base and the central.
        [Fact]
        public void AjustesSeLeenYSeGuardan()
        {
            string valor = "COM" + new Random().Next(1, 99);
            using (VentanaConfigurador v = Abrir(1))
            {
                Assert.Contains(v.grilla.Rows.Cast<DataGridViewRow>(), f => "IMPRESORA".Equals(f.Cells[0].Value) && "POS-80".Equals(f.Cells[1].Value));
                v.grilla.Rows.Add("GAVETA", valor);
                v.tabs.SelectedIndex = 2;
                v.bTags.PerformClick();
                Assert.Equal("Guardado en la base y en el servidor", v.estado.Text);
            }
            Assert.Equal(valor, Sql("select valor from ent_esttrabajo_tags where codigo = 1 and tipo = 'GAVETA'", BASE).Trim());
            string error;
            Assert.Equal(valor, ApiCliente.LeerTags(1, out error)["GAVETA"]);
        }

        // K6: an image file becomes the terminal's logo and shows; removing it leaves none.
        [Fact]
        public void LogoSeCambiaYSeQuita()
        {
            string png = Path.Combine(_tmp, "logo.png");
            using (Bitmap b = new Bitmap(24, 12)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            using (VentanaConfigurador v = Abrir(2))
            {
                v.tabs.SelectedIndex = 3;
                v.GuardarLogoDe(png);
                Assert.Equal("Logo guardado", v.estado.Text);
                Assert.Equal(new Size(24, 12), v.logo.Image.Size);
                v.bQuitarLogo.PerformClick();
                Assert.Equal("Logo quitado", v.estado.Text);
                Assert.Null(v.logo.Image);
            }
            string error;
            Assert.Equal("", ApiCliente.LeerLogo(2, out error));
        }

        // K7: the licence server refuses; its message shows and no serie is kept.
        [Fact]
        public void ActivarAquiLoRechazaElServidorDeLicencias()
        {
            using (VentanaConfigurador v = Abrir(1))
            {
                v.tSerie.Text = "SER-PRUEBA";
                v.tabs.SelectedIndex = 4;
                v.bActivar.PerformClick();
                Assert.Equal("No se activo la licencia: El servidor de licencias no activo el terminal 1 con la serie SER-PRUEBA: "
                    + "no hay licencias disponibles para esta instalacion", v.estado.Text);
            }
            Assert.Equal("", ApiCliente.LeerSerieDelRegistro(BASE));
        }

        // K1: the central asks; a finger from its list lets the user in, and with no base the
        // dropdown comes from the central.
        [Fact]
        public void EntraConUnaHuellaDeLaCentral()
        {
            using (Process p = Programa(APIKEY, "pulgar derecho de Pia Prueba"))
                try { Assert.True(Esperar(() => Log().Contains("ventana: 2 terminales"))); }
                finally { p.Kill(); }
        }

        // K1: another finger falls to RUT and password: a wrong password is refused, the right one
        // lets the user in.
        [Fact]
        public void OtraHuellaPideLaClaveYRechazaUnaMala()
        {
            using (Process p = Programa(APIKEY, "dedo de otra persona"))
                try
                {
                    Xdo("windowfocus --sync " + Ventana("^EVVODEX - Seguridad$") + " type 9.876.543-3");
                    Xdo("key Tab type mala");
                    Xdo("key Return");
                    Ventana("^El RUT o la clave no son correctos.$");
                    Xdo("type prueba-1");
                    Xdo("key Return");
                    Assert.True(Esperar(() => Log().Contains("ventana abierta")));
                }
                finally { p.Kill(); }
        }

        // K1: when the central gives no answer to the question (here it does not know the key), RUT
        // and password are asked instead of letting the user in.
        [Fact]
        public void SinRespuestaDeLaCentralPideLaClave()
        {
            using (Process p = Programa("desconocida-0c5e2a9f7b13", null))
                try
                {
                    Ventana("^EVVODEX - Seguridad$");
                    Assert.DoesNotContain("ventana abierta", Log());
                }
                finally { p.Kill(); }
        }

        // K8 (and K1 when the central does not ask: the window opens at once): an evvodex.ini chosen
        // by hand lands beside the program, its connection in the registry, and the terminals then
        // come from the base it names. One without DATABASE is refused and leaves the good one.
        [Fact]
        public void EvvodexIniElegidoQuedaEnElRegistro()
        {
            string ini = Path.Combine(_tmp, "elegido.ini"), malo = Path.Combine(_tmp, "malo.ini");
            File.WriteAllText(ini, "[1]\nNOMBRE=Prueba\nSERVER=127.0.0.1\nDATABASE=" + BASE + "\nUSER=root\nPASSWORD=" + CLAVE + "\n");
            File.WriteAllText(malo, "[1]\nNOMBRE=Otra\nSERVER=127.0.0.1\n");
            using (Process p = Programa("abierta-9d41c07b2e6f58a3b1d4", null))
                try
                {
                    Assert.True(Esperar(() => Log().Contains("ventana: 1 terminales")));
                    foreach (string elegido in new[] { ini, malo })
                    {
                        Xdo("mousemove --window " + Ventana("^Cargar evvodex.ini...$") + " 20 10 click 1");
                        Xdo("windowfocus --sync " + Ventana("^Elegir el evvodex.ini$") + " type " + elegido);
                        Xdo("key Return");
                        Assert.True(Esperar(() => Log().Contains(elegido == ini ? "ventana: 3 terminales" : "ventana: El evvodex.ini no tiene DATABASE en [1]")));
                    }
                    string reg = Path.Combine(_tmp, "reg/LocalMachine/software/evvodex/conexion/values.xml");
                    Assert.True(Esperar(() => File.Exists(reg) && File.ReadAllText(reg).Contains(">" + BASE + "<")));
                    Assert.Equal(File.ReadAllText(ini), File.ReadAllText(Path.Combine(_tmp, "app", "evvodex.ini")));
                }
                finally { p.Kill(); }
        }

        static VentanaConfigurador Abrir(int terminal)
        {
            VentanaConfigurador v = new VentanaConfigurador();
            v.Show();
            v.cbTerminal.SelectedItem = v.cbTerminal.Items.Cast<TerminalDto>().First(t => t.Codigo == terminal);
            return v;
        }

        static Control ControlDe(VentanaConfigurador v, string clave) { return v.panelOpciones.Controls.Find(clave, true).Single(); }

        // The built program in _tmp/app with mysql.exe and its config.json; its log, registry, user folders and
        // fingerprint reader (holding one touch when dedo is given) are its own.
        Process Programa(string apikey, string dedo)
        {
            string app = Path.Combine(_tmp, "app"), lector = Path.Combine(_tmp, "lector");
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(lector);
            foreach (string f in new[] { "Configurador.exe", "EvvodexComun.dll", "DPFP.dll", "Microsoft.Web.WebView2.dll" })
                File.Copy(Path.Combine(Bin, f), Path.Combine(app, f));
            Correr("ln", "-s \"" + Path.Combine(Programas.Raiz, "stubs/bin/mysql.exe") + "\" \"" + app + "/mysql.exe\"", null);
            File.WriteAllText(Path.Combine(app, "config.json"), "{\"apikey\": \"" + apikey + "\", \"api_url\": \"https://central.example\"}");
            if (dedo != null) File.WriteAllText(Path.Combine(lector, "toque"), dedo);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "Configurador.exe") { WorkingDirectory = app, UseShellExecute = false };
            psi.EnvironmentVariables["TMPDIR"] = _tmp;
            psi.EnvironmentVariables["HOME"] = _tmp;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = _tmp;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_tmp, "reg");
            psi.EnvironmentVariables["DPFP_LECTOR"] = lector;
            return Process.Start(psi);
        }

        string Log()
        {
            string f = Path.Combine(_tmp, "tec_config-registro.log");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        static bool Esperar(Func<bool> listo)
        {
            for (int i = 0; i < 150 && !listo(); i++) Thread.Sleep(200);
            return listo();
        }

        static string Ventana(string nombre)
        {
            string id = "";
            Assert.True(Esperar(() => (id = Xdo("search --onlyvisible --name \"" + nombre + "\"").Split('\n')[0].Trim()) != ""), "no aparece " + nombre);
            return id;
        }

        static string Xdo(string args) { return Correr("xdotool", args, null); }

        static string Sql(string sql, string baseDatos = null)
        {
            return Correr("mysql", "--protocol=TCP -h 127.0.0.1 -u root \"--password=" + CLAVE + "\" -N -B " + (baseDatos ?? ""), sql);
        }

        static string Correr(string programa, string args, string entrada)
        {
            ProcessStartInfo psi = new ProcessStartInfo(programa, args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                if (entrada != null) p.StandardInput.Write(entrada);
                p.StandardInput.Close();
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return salida;
            }
        }

        static int PuertoLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }
    }
}
