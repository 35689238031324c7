using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Evvodex.CyroZo;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Evvodex.Tests
{
    // Altiro Caja (CyroZo), C1-C5. Each test runs a scene (EscenaCyroZo, below) in a Mono process
    // of its own: Mono's csharp.exe copied into a fresh folder that stands for the exe's folder, with
    // its own HOME (session files, pass, HKCU), registry (MONO_REGISTRY_PATH), TEMP and fingerprint
    // reader (DPFP_LECTOR). The scene starts Programa.Main as the exe does and drives the window
    // against the central stand-in (stubs/central, users and companies in datos/caja.json).
    public class CyroZoTests
    {
        [Fact] public void C1_AbreConElNombreYLosColoresDelModulo() { Escena("C1"); }
        [Fact] public void C1_CerrarMientrasEsperaLaHuellaTerminaElPrograma() { Escena("CerrarEsperandoLaHuella"); }

        [Fact]
        public void C2_EntraConCorreoYClaveYLaProximaVezEntraSola()
        {
            string dir = Programas.CarpetaTemporal();
            Escena("C2", dir);
            Escena("C2Otra", dir);
        }

        [Fact] public void C3_EntraConLaHuellaYElPaseGuardado() { Escena("C3"); }
        [Fact] public void C4_PestanasDeEmpresas() { Escena("C4"); }
        [Fact] public void C5_MenuDelAvatar() { Escena("C5"); }
        [Fact] public void C5_MenuConMuchasEmpresasCabeEnLaPantalla() { Escena("MenuConMuchasEmpresas"); }
        [Fact] public void CambiarTerminalConSesionVencidaMuestraElMotivo() { Escena("SesionVencida"); }

        // A local POS gets a free port between 3301 and 3399, never one already handed out.
        [Fact]
        public void PuertoDelPosLocalNoRepiteNiTomaUnoOcupado()
        {
            int a = VentanaCyroZo.PuertoDelPosLocal();
            TcpListener ocupado = new TcpListener(IPAddress.Loopback, a + 1);
            ocupado.Start();
            try
            {
                int b = VentanaCyroZo.PuertoDelPosLocal();
                Assert.InRange(a, 3301, 3399);
                Assert.True(b > a + 1, a + " y luego " + b);
            }
            finally { ocupado.Stop(); }
        }

        internal static void Escena(string nombre, string dir = null)
        {
            bool propia = dir == null;
            if (propia) dir = Programas.CarpetaTemporal();
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "tmp"));
                Programas.Escena("EscenaCyroZo", nombre, dir, new Dictionary<string, string> {
                    { "HOME", dir }, { "XDG_CONFIG_HOME", null }, { "TMPDIR", Path.Combine(dir, "tmp") },
                    { "DPFP_LECTOR", Path.Combine(dir, "lector") } }, 120000);
            }
            finally { if (propia) Directory.Delete(dir, true); }
        }
    }

    // The scenes, each in its own process (see CyroZoTests): the window runs on its own thread as
    // Programa.Main runs it, and the scene drives it from the main thread like a user; BIEN when all
    // its checks pass.
    public static partial class EscenaCyroZo
    {
        const string ANA = "ana@evvodex.example", CLAVE_ANA = "ana-2026";
        static VentanaCyroZo _v;
        static Thread _hilo;

        public static void Correr(string nombre)
        {
            try
            {
                typeof(EscenaCyroZo).GetMethod(nombre, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Console.WriteLine("BIEN");
            }
            catch (Exception e) { Console.WriteLine("FALLA: " + (e is TargetInvocationException ? e.InnerException : e)); }
            Environment.Exit(0);
        }

        // C1: the window opens with the module's name and colours, on the sign-in view when there
        // is no kept session (no reader here: it says so).
        static void C1()
        {
            Abrir();
            Esperar(() => Muestra("Huella: sin lector en este equipo"), "la entrada");
            Assert.Equal(Modulo.Actual.Nombre, En(() => _v.Text));
            Assert.Equal(Modulo.Actual.Color.ToArgb(), En(() => Todos(_v).First(c => c.Text == Modulo.Actual.Nombre && c.Parent.Dock == DockStyle.Top).Parent.BackColor.ToArgb()));
        }

        // C1, closed while the sign-in waits for a finger (inside the reader's DoEvents): Programa.Main
        // still ends.
        static void CerrarEsperandoLaHuella()
        {
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("DPFP_LECTOR"));
            Abrir();
            Esperar(() => Muestra("Huella: apoye el dedo en el lector"), "el lector escuchando");
            Hacer(() => _v.Close());
            Assert.True(_hilo.Join(10000), "Programa.Main sigue corriendo");
        }

        // C2: a wrong password shows the server's error and stays; the right one lists the
        // companies, keeps the session, the RUT and a one-use pass for the fingerprint.
        static void C2()
        {
            Abrir();
            Entrar(ANA, "mala");
            Esperar(() => Muestra("El correo o la clave no son correctos"), "el error del servidor");
            Assert.Null(Sesion.Leer());

            Entrar(ANA, CLAVE_ANA);
            ElegirEmpresa("Ferreteria Sur");
            Esperar(() => Pagina().Contains("Ferreteria Sur") && Pagina().Contains("Usuario: Ana Rojas"), "el POS de la empresa");
            SesionGuardada s = Sesion.Leer();
            Assert.Equal(12345678, s.Rut);
            Assert.Equal(new[] { 7, 8, 9 }, s.Empresas.Select(e => e.Id));
            Assert.Equal(12345678, Sesion.LeerRut());
            Assert.NotEqual("", AlmacenPase.Leer(ANA));
        }

        // C2, next start: straight into the last company, without asking for the account.
        static void C2Otra()
        {
            Abrir();
            Esperar(() => Pagina().Contains("Ferreteria Sur"), "la ultima empresa");
            Assert.False(En(() => Application.OpenForms.OfType<DialogoEmpresas>().Any()));
        }

        // C3: with a reader, an unknown finger shows the reason; a registered finger with a kept
        // pass signs in (PorHuella -> pase -> Canjear) and leaves a new pass.
        static void C3()
        {
            string lector = Environment.GetEnvironmentVariable("DPFP_LECTOR");
            Directory.CreateDirectory(lector);
            string dedo = "dedo de Ana " + Guid.NewGuid();
            string token = SesionGuardada(0);
            Sesion.Borrar();
            Tocar(dedo);
            byte[] muestra = new LectorHuella().Capturar(10);
            string aviso, error;
            Assert.True(ClienteLogin.Enrolar(token, muestra, 2, out aviso), aviso);
            string pase = ClientePase.Pedir(token, out error);
            Assert.True(AlmacenPase.Guardar(ANA, pase), error);

            Abrir();
            Esperar(() => Muestra("Huella: apoye el dedo en el lector"), "el lector escuchando");
            Tocar("dedo de nadie " + Guid.NewGuid());
            Esperar(() => Muestra("Huella: Esa huella no esta registrada"), "el motivo");
            Tocar(dedo);
            ElegirEmpresa("Almacen Norte");
            Esperar(() => Pagina().Contains("Usuario: Ana Rojas"), "el POS con la usuaria de la huella");
            Assert.Equal(ANA, Sesion.Leer().Email);
            Assert.NotEqual(pase, AlmacenPase.Leer(ANA));
            Assert.False(ClientePase.Canjear(pase).Ok);
        }

        // C4: the last company opens in a tab, "+" opens another through DialogoEmpresas, the tab
        // buttons switch, the page's search request opens DialogoBuscar, closing closes every tab.
        static void C4()
        {
            SesionGuardada(7);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la ultima empresa");
            ClicEn(_v, "+");
            ElegirEmpresa("Panaderia Centro");
            Esperar(() => Pagina().Contains("Panaderia Centro"), "la segunda pestana");
            WebView2[] navegadores = En(() => Todos(_v).OfType<WebView2>().ToArray());
            Assert.Equal(2, navegadores.Length);

            ClicEn(_v, "Almacen Norte");
            Esperar(() => Pagina().Contains("Almacen Norte"), "volver a la primera");
            Assert.Equal(7, Sesion.LeerUltima());

            Hacer(() => navegadores.First(w => w.Visible).CoreWebView2.RecibirMensaje("{\"accion\":\"buscar\",\"tipo\":\"funcionario\"}"));
            Form buscar = Dialogo<DialogoBuscar>();
            Assert.Equal("Busqueda de Funcionarios", En(() => buscar.Text));
            Assert.Contains("Almacen Norte", En(() => Todos(buscar).Select(c => c.Text).ToArray()));
            Hacer(() => buscar.Close());

            Esperar(() => Application.OpenForms.Count == 1, "la busqueda cerrada");
            Hacer(() => _v.Close());
            Esperar(() => navegadores.All(w => w.IsDisposed), "las pestanas cerradas", true);
        }

        // C5: the avatar menu changes the terminal (Listar, Asignar, registry) and reopens the tab
        // with it, opens another company, and signs out back to the sign-in view.
        static void C5()
        {
            string token = SesionGuardada(7);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            ClicEn(Menu(), "Cambiar el terminal de esta empresa");
            Form f = Dialogo<Form>("Terminal de Almacen Norte");
            Assert.Equal(new[] { "Caja 1", "Caja 2" }, En(() => Todos(f).OfType<ListBox>().First().Items.Cast<object>().Select(o => o.ToString()).ToArray()));
            Hacer(() => { Todos(f).OfType<ListBox>().First().SelectedIndex = 1; Clic(Todos(f).First(c => c.Text == "Usar este terminal")); });
            Esperar(() => Pagina().Contains("Terminal: Caja 2"), "la pestana con el terminal nuevo");
            Assert.Equal(2, Terminal.LeerRegistro(7));
            Assert.Equal("Caja 2", Terminal.LeerNombre(7));

            ClicEn(Menu(), "Ferreteria Sur");
            Esperar(() => Pagina().Contains("Ferreteria Sur"), "otra empresa desde el menu");

            ClicEn(Menu(), "Cerrar sesion");
            Esperar(() => Muestra("Entrar") && !Todos(_v).OfType<WebView2>().Any(), "de vuelta a la entrada");
            Assert.Null(Sesion.Leer());
            string error;
            Terminal.Listar(token, 7, out error);
            Assert.Equal("La sesion no es valida", error);
        }

        // C5 with more companies than the screen holds: the list scrolls, and the menu with its three
        // action rows (sign-out last) is no taller than the working area.
        static void MenuConMuchasEmpresas()
        {
            string nombre, token; List<Empresa> empresas; int rut;
            Assert.Equal("", ClienteLogin.Entrar(ANA, CLAVE_ANA, out nombre, out token, out empresas, out rut));
            for (int i = 1; i <= 40; i++) empresas.Add(new Empresa { Id = 1000 + i, Nombre = "Empresa " + i });
            Assert.True(Sesion.Guardar(token, ANA, nombre, rut, empresas));
            Sesion.GuardarUltima(7);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            MenuAvatar m = Menu();
            int alto = En(() => m.Height), pantalla = En(() => Screen.FromControl(m).WorkingArea.Height);
            Assert.True(alto <= pantalla, "menu de " + alto + " px en " + pantalla);
        }

        // A session the server no longer accepts: changing the terminal shows the server's reason
        // in an Aviso whose message label is tall enough for the line (the mended Aviso slip).
        static void SesionVencida()
        {
            string token = SesionGuardada(7);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            ClientePase.Revocar(token);
            ClicEn(Menu(), "Cambiar el terminal de esta empresa");
            Aviso a = Dialogo<Aviso>();
            Label l = En(() => Todos(a).OfType<Label>().First(x => x.Text == "La sesion no es valida"));
            Assert.True(En(() => l.Height >= l.PreferredHeight), "el mensaje no se ve: " + En(() => l.Height));
        }

        // ---- the window, driven from the scene's main thread ----

        static void Abrir()
        {
            MethodInfo main = typeof(VentanaCyroZo).Assembly.GetType("Evvodex.CyroZo.Programa").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            _hilo = new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            _hilo.SetApartmentState(ApartmentState.STA);
            _hilo.Start();
            for (int i = 0; i < 200 && _v == null; i++)
            {
                Thread.Sleep(100);
                try { _v = Application.OpenForms.OfType<VentanaCyroZo>().FirstOrDefault(x => x.IsHandleCreated); } catch { }
            }
        }

        static T En<T>(Func<T> f) { return (T)_v.Invoke(f); }
        static void Hacer(Action a) { _v.BeginInvoke(a); }

        static void Esperar(Func<bool> condicion, string que, bool fuera = false)
        {
            for (int i = 0; i < 200; i++) { if (fuera ? condicion() : En(condicion)) return; Thread.Sleep(100); }
            Assert.True(false, "no paso: " + que);
        }

        static F Dialogo<F>(string titulo = null) where F : Form
        {
            Func<F, bool> si = f => f.Visible && (titulo == null || f.Text == titulo);
            Esperar(() => Application.OpenForms.OfType<F>().Any(si), typeof(F).Name + " " + titulo + " abierto");
            return En(() => Application.OpenForms.OfType<F>().First(si));
        }

        static IEnumerable<Control> Todos(Control c)
        {
            foreach (Control h in c.Controls) { yield return h; foreach (Control n in Todos(h)) yield return n; }
        }

        // A user's click: the control's own OnClick (buttons also set their DialogResult there).
        static void Clic(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        static void ClicEn(Control raiz, string texto) { Hacer(() => Clic(Todos(raiz).First(c => c.Text == texto))); }

        static bool Muestra(string texto) { return Todos(_v).Any(c => c.Visible && c.Text.Contains(texto)); }

        // The page the visible tab's browser shows (the WebView2 stand-in shows it as text).
        static string Pagina()
        {
            return Todos(_v).OfType<WebView2>().Where(w => w.Visible && !w.IsDisposed).Select(w => w.Controls[0].Text).FirstOrDefault() ?? "";
        }

        static void Entrar(string email, string clave)
        {
            Hacer(() =>
            {
                Control caja = Todos(_v).First(c => c.Text == "Entrar").Parent;
                caja.Controls.OfType<TextBox>().First(t => !t.UseSystemPasswordChar).Text = email;
                caja.Controls.OfType<TextBox>().First(t => t.UseSystemPasswordChar).Text = clave;
                Clic(caja.Controls.OfType<Button>().First());
            });
        }

        static void ElegirEmpresa(string nombre)
        {
            DialogoEmpresas d = Dialogo<DialogoEmpresas>();
            Hacer(() =>
            {
                ListBox l = Todos(d).OfType<ListBox>().First();
                l.SelectedItem = l.Items.Cast<Empresa>().First(e => e.Nombre == nombre);
                Clic(Todos(d).First(c => c.Text == "Abrir en pestana nueva"));
            });
        }

        static MenuAvatar Menu()
        {
            Hacer(() => Clic(Todos(_v).OfType<Button>().First(b => b.Text == "A")));
            return Dialogo<MenuAvatar>();
        }

        // A session kept on disk as a sign-in leaves it, and the company to reopen.
        static string SesionGuardada(int ultima)
        {
            string nombre, token; List<Empresa> empresas; int rut;
            Assert.Equal("", ClienteLogin.Entrar(ANA, CLAVE_ANA, out nombre, out token, out empresas, out rut));
            Assert.True(Sesion.Guardar(token, ANA, nombre, rut, empresas));
            Sesion.GuardarUltima(ultima);
            return token;
        }

        // A touch on the reader.
        static void Tocar(string dedo)
        {
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("DPFP_LECTOR"), Guid.NewGuid() + ".dedo"), dedo);
        }
    }
}
