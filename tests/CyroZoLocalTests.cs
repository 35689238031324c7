using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Evvodex.CyroZo;
using Microsoft.Win32;
using Xunit;

namespace Evvodex.Tests
{
    // Altiro Caja's local base: C6, C9, C11, C12 and an enrolled finger copied to it, each a scene
    // of EscenaCyroZo (below) as in CyroZoTests, on the real MariaDB (database evvodex_caja_prueba,
    // built by each scene from esquema-pos.sql and datos-ejemplo.sql).
    public class CyroZoLocalTests
    {
        [Fact] public void C6_BaseLocalSeInstalaTrasAutorizarYLaPestanaAbreElPosLocal() { Escena("C6"); }
        [Fact] public void C6_OtroServidorSeGuardaYDiceQueNoResponde() { Escena("C6OtroServidor"); }
        [Fact] public void C6_EsteEquipoSeGuardaYLaPestanaVuelveAlPosLocal() { Escena("C6EsteEquipo"); }
        [Fact] public void C9_BuscadorDelPosPorTextoHuellaYBaseLocal() { Escena("C9"); }
        [Fact] public void C11_ConfiguracionDelModuloConElMapaDelCentral() { Escena("C11"); }
        [Fact] public void C11_ElFiltroDeLaBusquedaOcultaLoQueNoCalza() { Escena("C11Filtro"); }
        [Fact] public void C11_SinLeerLosValoresGuardarNoPisaLaTabla() { Escena("C11SinLeer"); }
        [Fact] public void C11_UnDocumentoSinImpresoraConservaSusColumnas() { Escena("C11SinImpresora"); }
        [Fact] public void C11_MasCopiasDeLasQueOfreceElPanelAbrenLaVentana() { Escena("C11Copias"); }
        [Fact] public void C12_ActualizarLaBaseLocal() { Escena("C12"); }
        [Fact] public void C12_TrasUnArranqueFallidoLasCasillasVuelven() { Escena("C12NoArranca"); }
        [Fact] public void C13_LaHuellaEnroladaQuedaEnLaBaseLocal() { Escena("HuellaEnLaBaseLocal"); }

        // A scene in a folder of its own; the local POS its tab started (node src/server.js in
        // that folder) ends with it.
        static void Escena(string nombre)
        {
            string dir = Programas.CarpetaTemporal();
            try { CyroZoTests.Escena(nombre, dir); }
            finally
            {
                foreach (string p in Directory.GetDirectories("/proc"))
                    try { if (File.ReadAllText(p + "/cmdline").Contains(dir)) Process.GetProcessById(int.Parse(Path.GetFileName(p))).Kill(); } catch { }
                Directory.Delete(dir, true);
            }
        }

        // The installer download: when the first address fails, the backup address is tried too
        // (the central stand-in answers 404 to both; its log shows each request).
        [Fact]
        public void DescargarPruebaElRespaldoCuandoLaPrimeraFalla()
        {
            string log = Path.Combine(Environment.GetEnvironmentVariable("EVVODEX_ESTADO") ?? "/tmp/evvodex-entorno", "central.log");
            int antes = File.ReadAllLines(log).Length;
            string archivo, error;
            Assert.False(EsclavaLocal.Descargar(out archivo, null, null, out error));
            string[] nuevas = File.ReadAllLines(log).Skip(antes).ToArray();
            Assert.Contains(nuevas, l => l.Contains("GET /install/bin/mariadb_64.msi"));
            Assert.Contains(nuevas, l => l.Contains("GET /app/actualizacion/instaladores/mariadb_64.msi"));
            Assert.Contains("404", error);
        }

        // A download the user cancels while it runs (the first address sent to a server of the
        // test's own, 3 MB slowly): its progress is reported, and it stops there, as cancelled.
        [Fact]
        public void DescargarAvisaElAvanceYSeCancela()
        {
            var libre = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((System.Net.IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            var servidor = new System.Net.HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            servidor.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    System.Net.HttpListenerContext c = servidor.GetContext();
                    c.Response.ContentLength64 = 3000000;
                    for (int i = 0; i < 30; i++) { c.Response.OutputStream.Write(new byte[100000], 0, 100000); Thread.Sleep(100); }
                    c.Response.Close();
                }
                catch { }
            });
            Desvio.A = "http://127.0.0.1:" + puerto + "/mariadb_64.msi";
            System.Net.WebRequest.RegisterPrefix("https://descargas.example/", new Desvio());
            try
            {
                int avances = 0;
                string archivo, error;
                Assert.False(EsclavaLocal.Descargar(out archivo, (hecho, total) => avances++, () => avances > 0, out error));
                Assert.True(avances > 0);
                Assert.Equal("Se cancelo la descarga", error);
            }
            finally { Desvio.A = null; servidor.Close(); }
        }

        // Requests for the installer's first address go to Desvio.A while a test sets it.
        class Desvio : System.Net.IWebRequestCreate
        {
            public static string A;
            public System.Net.WebRequest Create(Uri uri) { return System.Net.WebRequest.CreateDefault(A == null ? uri : new Uri(A)); }
        }
    }

    public static partial class EscenaCyroZo
    {
        const string BASE = "evvodex_caja_prueba";

        // C6: "Instalar la base local aqui", authorised by card and PIN, runs DialogoInstalacion ->
        // EsclavaLocal.Preparar: base built from the company's server, marked a disconnected
        // branch, connection saved; the tab reopens on the local POS.
        static void C6()
        {
            Instalacion(); BaseDePrueba(); SesionGuardada(7);
            string anotados = ArgumentosDeMysql();
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EVVODEX\Conexion"))
                foreach (string[] v in new[] { new[] { "Servidor", "servidor.example" }, new[] { "Puerto", "3306" }, new[] { "Base", BASE },
                    new[] { "Usuario", "root" }, new[] { "Clave", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO } })
                    k.SetValue(v[0], v[1]);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            ClicEn(Menu(), "Instalar la base local de esta empresa");
            DialogoBaseLocal d = Dialogo<DialogoBaseLocal>();
            Esperar(() => Todos(d).Any(c => c.Text == "Conexion: el motor responde en 127.0.0.1:3306."), "el estado del motor");
            ClicEn(d, "Instalar la base local aqui");
            DialogoSeguridad s = Dialogo<DialogoSeguridad>();
            Thread.Sleep(300);   // after its Shown (which prefills the remembered email)
            Hacer(() =>
            {
                Campo<TextBox>(s, "_txtEmail").Text = "a1b2c3d4e5f60718293a4b5c6d7e8f90";
                Campo<TextBox>(s, "_txtClave").Text = "4321";
                Clic(Todos(s).First(c => c.Text == "Autorizar"));
            });
            ClicEn(Dialogo<Aviso>("Instalar la base local"), "Comenzar");
            Esperar(() => Todos(d).Any(c => c.Visible && c.Text == "Listo. La base de la empresa quedo preparada en este equipo."), "la base preparada");
            Assert.Equal("1", Sql("select valor from sys_predet where llave = 'ESSUCURSALDESCONECTADO'"));
            Assert.Contains("servidor.example", Sql("select valor from sys_predet where llave = 'ORIGEN_CENTRAL'"));
            Assert.True(EsclavaLocal.TieneConexion(7));
            SinLaClave(anotados);
            ClicEn(d, "Cerrar");
            Esperar(() => Pagina().Contains("POS local, base " + BASE), "la pestana con el POS local");
        }

        // C6, a server on another machine: saved for the company, and the dialog says that no
        // engine answers there.
        static void C6OtroServidor()
        {
            SesionGuardada(7);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            ClicEn(Menu(), "Instalar la base local de esta empresa");
            DialogoBaseLocal d = Dialogo<DialogoBaseLocal>();
            Hacer(() =>
            {
                ((RadioButton)Todos(d).First(c => c.Text == "En otro equipo o servidor (por ejemplo Linux)")).Checked = true;
                Campo<TextBox>(d, "_host").Text = "servidor.example";
                Campo<TextBox>(d, "_puerto").Text = "3399";
                Clic(Todos(d).First(c => c.Text == "Usar este servidor"));
            });
            Esperar(() => Todos(d).Any(c => c.Text == "Conexion: no se pudo conectar a servidor.example:3399."), "el motor que no responde");
            Assert.Contains(En(() => Todos(d).Select(c => c.Text).ToArray()), t => t == "Guardado. Esta empresa va a trabajar contra servidor.example.");
            Assert.Equal("servidor.example", Terminal.LeerTexto(7, "DbHost"));
            Assert.False(EsclavaLocal.TieneConexion(7));
        }

        // C6, back to this machine: a company with its local base that had moved to another
        // server saves "En este equipo", and its tab opens on the local POS again.
        static void C6EsteEquipo()
        {
            Instalacion(); BaseDePrueba(); SesionGuardada(7);
            EsclavaLocal.GuardarConexion(7, 3306, BASE, "root", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
            Terminal.EscribirTexto(7, "DbHost", "servidor.example");
            Terminal.EscribirTexto(7, "EsclavaLocal", "0");
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            ClicEn(Menu(), "Instalar la base local de esta empresa");
            DialogoBaseLocal d = Dialogo<DialogoBaseLocal>();
            Hacer(() =>
            {
                ((RadioButton)Todos(d).First(c => c.Text == "En este equipo")).Checked = true;
                Clic(Todos(d).First(c => c.Text == "Guardar"));
            });
            Esperar(() => Todos(d).Any(c => c.Visible && c.Text == "Guardado."), "el guardado");
            Assert.Equal("127.0.0.1", Terminal.LeerTexto(7, "DbHost"));
            Assert.True(EsclavaLocal.TieneConexion(7));
            ClicEn(d, "Cerrar");
            Esperar(() => Pagina().Contains("POS local, base " + BASE), "la pestana con el POS local");
        }

        // C9 on the tab's local POS: text -> the client's code, a finger -> the seller's RUT
        // (/api/huellas/todas); without the POS, the finger from ent_huellas (cmd.exe + mysql.exe).
        static void C9()
        {
            BaseLocalAbierta();
            string anotados = ArgumentosDeMysql();
            AccionLocal("Buscar en el POS", "cliente");
            Form b = Dialogo<Form>("Buscar cliente");
            Hacer(() => Todos(b).OfType<TextBox>().First().Text = "carla");
            Esperar(() => Todos(b).OfType<ListBox>().First().Items.Contains("15222333-1   Carla Munoz"), "Carla en la lista");
            ClicEn(b, "Elegir");
            Elegido("cliente 201");

            AccionLocal("Buscar en el POS", "vendedor");
            Dialogo<Form>("Buscar vendedor");
            Thread.Sleep(500);
            Tocar("indice-ana-rojas");
            Elegido("vendedor 12345678");

            long elegido = -1;
            Hacer(() => elegido = BuscadorPos.Buscar(_v, "vendedor", "http://127.0.0.1:9", ""));
            Dialogo<Form>("Buscar vendedor");
            Thread.Sleep(500);
            Tocar("indice-ana-rojas");
            Esperar(() => elegido == 12345678, "la huella desde la base local", true);
            SinLaClave(anotados);
        }

        // C11: the map comes from the central at start; a tag's value is read from and saved to
        // ent_esttrabajo_tags; documents and payment methods come from their tables.
        static void C11()
        {
            DialogoConfiguracion d = AbrirConfiguracion();
            TextBox correo = (TextBox)Campo<Dictionary<string, Control>>(d, "_controles")["CUADRATURA_CORREO"];
            Assert.Equal("cierre@almacen.example", En(() => correo.Text));
            Hacer(() => { correo.Text = "otro@almacen.example"; Clic(Todos(d).First(c => c.Text == "Guardar")); });
            Esperar(() => Sql("select valor from ent_esttrabajo_tags where codigo = 1 and tipo = 'CUADRATURA_CORREO'") == "otro@almacen.example", "el valor guardado", true);
            string[] listas = En(() => Todos(d).OfType<ListControl>().SelectMany(l => l is ListBox ? ((ListBox)l).Items.Cast<object>() : ((ComboBox)l).Items.Cast<object>())
                .Select(o => o.ToString()).ToArray());
            Assert.Contains(listas, t => t.Contains("Cierre de caja"));
            Assert.Contains(listas, t => t.Contains("Tarjeta de debito"));
        }

        // The search box hides the fields that do not match, also after the group is shown again.
        static void C11Filtro()
        {
            DialogoConfiguracion d = AbrirConfiguracion();
            Dictionary<string, Control> campos = Campo<Dictionary<string, Control>>(d, "_controles");
            Hacer(() => Campo<TextBox>(d, "_buscar").Text = "foto");
            Esperar(() => Todos(d).Any(c => c.Text == "1 de 10"), "el filtro aplicado");
            Assert.True(En(() => campos["CUADRATURA_FOTO_GAVETA"].Visible));
            Assert.False(En(() => campos["CUADRATURA_CIEGA"].Visible));
        }

        // The base does not answer while the window opens, so the fields show their defaults:
        // Guardar, with the base back, does not write those over the stored values.
        static void C11SinLeer()
        {
            DialogoConfiguracion d = AbrirConfiguracion(() => EsclavaLocal.GuardarConexion(7, 3399, BASE, "root", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, EsclavaLocal.CLAVE_ROOT_POR_DEFECTO));
            EsclavaLocal.GuardarConexion(7, 3306, BASE, "root", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
            Assert.Equal("", En(() => Campo<Dictionary<string, Control>>(d, "_controles")["CUADRATURA_CORREO"].Text));
            Assert.StartsWith("No se pudo guardar", Guardar(d));
            Assert.Equal("cierre@almacen.example", Sql("select valor from ent_esttrabajo_tags where codigo = 1 and tipo = 'CUADRATURA_CORREO'"));
        }

        // A document row with no printer (as the panel saves one when none is chosen) keeps its
        // columns and goes back as it was; a payment method with no name yet is listed too.
        static void C11SinImpresora()
        {
            DialogoConfiguracion d = AbrirConfiguracion(() => Sql("insert into pos_impresion (codterminal, documento, nombre, impresora, copias, mostrar_logo) values (1, 901, '901', '', 2, 1)"));
            Assert.StartsWith("Guardado", Guardar(d));
            Assert.Equal("[] 2 1", Sql("select concat('[', impresora, '] ', copias, ' ', mostrar_logo) from pos_impresion where codterminal = 1 and documento = 901"));
            Assert.Contains("Pago 5", En(() => Todos(d).OfType<ListBox>().SelectMany(l => l.Items.Cast<object>()).Select(o => o.ToString()).ToArray()));
        }

        // A document stored with 12 copies (the panel offers up to 9) opens the window.
        static void C11Copias()
        {
            DialogoConfiguracion d = AbrirConfiguracion(() => Sql("insert into pos_impresion (codterminal, documento, nombre, impresora, copias) values (1, 901, '901', 'POS-80', 12)"));
            Assert.Equal(9m, En(() => Todos(d).OfType<NumericUpDown>().First(n => n.Maximum == 9).Value));
        }

        // Guardar pressed; the footer's line once it answers.
        static string Guardar(DialogoConfiguracion d)
        {
            Label estado = Campo<Label>(d, "_estado");
            Hacer(() => Clic(Todos(d).First(c => c.Text == "Guardar")));
            Esperar(() => !estado.Text.Contains(" opciones en "), "lo que dice Guardar");
            return En(() => estado.Text);
        }

        // C12: prices need an authorisation (cancelled: unticked); catalogues and images run
        // src/actualizacion-completa.js, and the dialog closes with OK and marks the base loaded.
        static void C12()
        {
            BaseLocalAbierta();
            AccionLocal("Actualizar la base local");
            DialogoActualizar d = Dialogo<DialogoActualizar>();
            Func<string, CheckBox> casilla = t => (CheckBox)Todos(d).First(c => c.Text == t);
            Hacer(() => casilla("Precios").Checked = true);
            ClicEn(Dialogo<DialogoSeguridad>(), "Cancelar");
            Esperar(() => !casilla("Precios").Checked, "los precios sin autorizar");
            Hacer(() => { casilla("Imagenes").Checked = true; Clic(Todos(d).First(c => c.Text == "Comenzar")); });
            Esperar(() => !d.Visible, "la actualizacion terminada");
            Assert.Equal(DialogResult.OK, En(() => d.DialogResult));
            Assert.Equal(BASE, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "src", ".base-cargada")));
        }

        // A start that fails (node.exe is not a program) leaves the dialog usable again.
        static void C12NoArranca()
        {
            Instalacion(false); SesionGuardada(7);
            EsclavaLocal.GuardarConexion(7, 3306, BASE, "root", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            AccionLocal("Actualizar la base local");
            DialogoActualizar d = Dialogo<DialogoActualizar>();
            ClicEn(d, "Comenzar");
            Esperar(() => Todos(d).Any(c => c.Text == "No se pudo comenzar."), "el arranque fallido");
            Assert.True(En(() => Todos(d).OfType<CheckBox>().All(c => c.Enabled)));
        }

        // A client's finger enrolled (ClienteHuella.Enrolar) is also in the local ent_huellas.
        static void HuellaEnLaBaseLocal()
        {
            Instalacion(); BaseDePrueba();
            string anotados = ArgumentosDeMysql();
            string token = SesionGuardada(7), error;
            EsclavaLocal.GuardarConexion(7, 3306, BASE, "root", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
            Tocar("dedo de Carla " + Guid.NewGuid());
            byte[] muestra = new LectorHuella().Capturar(10);
            DPFP.Processing.Enrollment enrolar = new DPFP.Processing.Enrollment();
            for (int i = 0; i < 4; i++)
            {
                DPFP.FeatureSet f = null;
                DPFP.Capture.CaptureFeedback fb = DPFP.Capture.CaptureFeedback.None;
                new DPFP.Processing.FeatureExtraction().CreateFeatureSet(new DPFP.Sample(new MemoryStream(muestra)), DPFP.Processing.DataPurpose.Enrollment, ref fb, ref f);
                enrolar.AddFeatures(f);
            }
            MemoryStream plantilla = new MemoryStream();
            enrolar.Template.Serialize(plantilla);
            ClienteEmpresa carla = ClienteHuella.Buscar(token, 7, "cliente", "Carla Diaz", out error).Single();
            Assert.True(ClienteHuella.Enrolar(token, 7, carla, 3, plantilla.ToArray(), out error), error);
            Assert.Equal(Convert.ToBase64String(plantilla.ToArray()), Sql("select to_base64(huella) from ent_huellas where codent = 7 and rut = 15222333 and dedo = 3"));
            SinLaClave(anotados);
        }

        // The scene's mysql.exe (the Windows path the code runs, below its folder, also first on PATH
        // for cmd.exe) as one that notes its command line, which other processes can read, in a
        // file, then runs the built one.
        static string ArgumentosDeMysql()
        {
            string aqui = AppDomain.CurrentDomain.BaseDirectory, anotados = Path.Combine(aqui, "mysql-argumentos");
            string ruta = "C:/Program Files/MariaDB 11.8/bin/mysql.exe", cliente = Path.Combine(aqui, "anota", "mysql.exe");
            Shell("rm \"$1\" && mkdir -p \"$2\" \"$3\"", Path.Combine(aqui, "C:"), Path.GetDirectoryName(Path.Combine(aqui, ruta)), Path.GetDirectoryName(cliente));
            File.WriteAllText(cliente, "#!/bin/sh\necho \"$*\" >> '" + anotados + "'\nexec '"
                + Path.Combine(Path.GetDirectoryName(typeof(EscenaCyroZo).Assembly.Location), ruta) + "' \"$@\"\n");
            Shell("chmod +x \"$1\" && ln -s \"$1\" \"$2\"", cliente, Path.Combine(aqui, ruta));
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(cliente) + ":" + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(anotados, "");
            return anotados;
        }

        // mysql.exe ran, and the root password was not on its command line.
        static void SinLaClave(string anotados)
        {
            string lineas = File.ReadAllText(anotados);
            Assert.NotEqual("", lineas);
            Assert.DoesNotContain(EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, lineas);
        }

        // ---- helpers of these scenes ----

        // Company 7 with its local base (noting its central), open on the local POS.
        static void BaseLocalAbierta()
        {
            Instalacion(); BaseDePrueba(); SesionGuardada(7);
            Sql("insert into sys_predet (llave, valor) values ('ORIGEN_CENTRAL', '{\"host\":\"servidor.example\",\"puerto\":3306,\"base\":\"" + BASE
                + "\",\"usuario\":\"root\",\"clave\":\"" + EsclavaLocal.CLAVE_ROOT_POR_DEFECTO + "\"}')");
            EsclavaLocal.GuardarConexion(7, 3306, BASE, "root", EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
            Abrir();
            Esperar(() => Pagina().Contains("POS local, base " + BASE), "el POS local");
        }

        // antes: what the scene sets up just before the window opens.
        static DialogoConfiguracion AbrirConfiguracion(Action antes = null)
        {
            BaseLocalAbierta();
            Sql("insert into ent_esttrabajo_tags (codigo, tipo, valor) values (1, 'CUADRATURA_CORREO', 'cierre@almacen.example')");
            Terminal.GuardarRegistro(7, 1, "Caja 1", "Casa matriz", 1);
            Esperar(() => File.Exists(ConfiguracionModulos.Ruta()), "el mapa del central", true);
            if (antes != null) antes();
            AccionLocal("Configuracion del modulo");
            return Dialogo<DialogoConfiguracion>();
        }

        // The Aviso with the code BuscadorPos returned, then closed.
        static void Elegido(string que)
        {
            Aviso a = Dialogo<Aviso>("Buscar en el POS");
            Assert.Contains(En(() => Todos(a).Select(c => c.Text).ToArray()), t => t == "Elegido: " + que);
            ClicEn(a, "Entendido");
            Esperar(() => !a.Visible, "el aviso cerrado");
        }

        // An item of the window's own menu (beside the avatar), through its submenus.
        static void AccionLocal(params string[] ruta)
        {
            Hacer(() =>
            {
                ToolStripItemCollection items = ((ContextMenuStrip)typeof(VentanaCyroZo).GetField("_acciones", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_v)).Items;
                ToolStripMenuItem item = null;
                foreach (string t in ruta) { item = items.OfType<ToolStripMenuItem>().First(i => i.Text == t); items = item.DropDownItems; }
                item.PerformClick();
            });
        }

        static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // The scene's folder as the exe's: what stubs/entorno.sh puts beside the built exes.
        static void Instalacion(bool nodeSirve = true)
        {
            string bin = Path.GetDirectoryName(typeof(EscenaCyroZo).Assembly.Location), aqui = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(aqui, "src"));
            Directory.CreateDirectory(Path.Combine(aqui, "node"));
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("DPFP_LECTOR"));
            foreach (string n in new[] { "C:", @"src\crear-base-local.js", @"C:\Program Files\MariaDB 11.8\bin\mysql.exe", "src/server.js", "src/actualizacion-completa.js", "node/node.exe" })
                Shell("ln -sfn \"$1\" \"$2\"", Path.Combine(bin, n), Path.Combine(aqui, n));
            if (!nodeSirve) { File.Delete(Path.Combine(aqui, "node/node.exe")); File.WriteAllText(Path.Combine(aqui, "node/node.exe"), "no es un programa"); }
        }

        // The test company database, fresh: the POS schema and the sample data.
        static void BaseDePrueba()
        {
            string raiz = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(EscenaCyroZo).Assembly.Location), "../../../.."));
            Sql("drop database if exists " + BASE + "; create database " + BASE + " character set utf8mb4", "");
            Shell("mysql --protocol=TCP -h 127.0.0.1 -u root --password=\"$3\" \"$1\" < \"$2\"", BASE, Path.Combine(raiz, "Evvodex/src/esquema-pos.sql"), EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
            Shell("mysql --protocol=TCP -h 127.0.0.1 -u root --password=\"$3\" \"$1\" < \"$2\"", BASE, Path.Combine(raiz, "stubs/mariadb/datos-ejemplo.sql"), EsclavaLocal.CLAVE_ROOT_POR_DEFECTO);
        }

        static string Sql(string sql, string baseDatos = BASE)
        {
            return Shell("mysql --protocol=TCP -h 127.0.0.1 -u root --password=\"$2\" -N -B ${1:+-D \"$1\"} -e \"$3\"", baseDatos, EsclavaLocal.CLAVE_ROOT_POR_DEFECTO, sql).Trim();
        }

        // sh -c with its values as positional arguments ($1, $2...); its output, or an exception.
        static string Shell(string orden, params string[] valores)
        {
            var psi = new ProcessStartInfo("sh") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Arguments = "-c '" + orden.Replace("'", "'\\''") + "' sh" + string.Concat(valores.Select(v => " '" + v.Replace("'", "'\\''") + "'"));
            using (Process p = Process.Start(psi))
            {
                var salida = p.StandardOutput.ReadToEndAsync();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(orden + ": " + error);
                return salida.Result;
            }
        }
    }
}
