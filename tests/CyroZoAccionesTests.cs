using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Evvodex.CyroZo;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Evvodex.Tests
{
    // Altiro Caja (issue 5): C7, C8, C10, C13 and a kept session the server no longer accepts, each a
    // scene of EscenaCyroZo (below) in its own process as in CyroZoTests, opened from the window's own
    // menu beside the avatar. Cards, PINs, clients and employees are in stubs/central/datos/caja.json.
    public class CyroZoAccionesTests
    {
        [Fact] public void C7_AutorizarConLicenciaTarjetaOHuella() { CyroZoTests.Escena("C7"); }
        [Fact] public void C8_BuscarPorRutYNombreYAbrirLaFicha() { CyroZoTests.Escena("C8"); }
        [Fact] public void C10_CambiarElPinYEntrarConLaTarjeta() { CyroZoTests.Escena("C10"); }
        [Fact] public void C13_EnrolarLaHuellaPropiaYLaDeUnCliente() { CyroZoTests.Escena("C13"); }
        [Fact] public void SesionQueElServidorYaNoAceptaVuelveALaEntrada() { CyroZoTests.Escena("SesionNoAceptada"); }
        [Fact] public void SinPermisoNoSeEnrolaAOtros() { CyroZoTests.Escena("SinPermiso"); }
    }

    public static partial class EscenaCyroZo
    {
        const string BETO = "beto@evvodex.example", TARJETA_ANA = "a1b2c3d4e5f60718293a4b5c6d7e8f90",
            TARJETA_BETO = "0f1e2d3c4b5a69788796a5b4c3d2e1f0";

        // C7: email and password go to the licence server, which refuses; Ana's card with a wrong PIN
        // is refused, with hers it authorises; her finger with a kept pass authorises and keeps a new
        // pass; without a pass the finger fills the email and asks for the password.
        static void C7()
        {
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("DPFP_LECTOR"));
            string token = SesionGuardada(7), dedo = "dedo de Ana " + Guid.NewGuid(), aviso, error;
            Tocar(dedo);
            Assert.True(ClienteLogin.Enrolar(token, new LectorHuella().Capturar(10), 3, out aviso), aviso);
            AlmacenPase.Guardar(ANA, ClientePase.Pedir(token, out error));
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");

            DialogoSeguridad d = Autorizar();
            Probar(d, ANA, CLAVE_ANA, "El servidor de licencias rechazo la autorizacion: no hay licencia vigente");
            Probar(d, TARJETA_ANA, "0000", "El PIN no es correcto");
            Probar(d, TARJETA_ANA, "4321", null);
            Autorizado();

            string pase = AlmacenPase.Leer(ANA);
            Autorizar();
            Tocar(dedo);
            Autorizado();
            Assert.NotEqual(pase, AlmacenPase.Leer(ANA));
            Assert.NotEqual("", AlmacenPase.Leer(ANA));

            AlmacenPase.Borrar(ANA);
            d = Autorizar();
            Tocar(dedo);
            Esperar(() => Campo<Label>(d, "_lblError").Text == "Huella reconocida. Escriba su clave una vez.", "que pida la clave");
            Assert.Equal(ANA, En(() => Campo<TextBox>(d, "_txtEmail").Text));
        }

        // C8: the employee search finds by RUT (check digit after a dash, with or without dots) and by
        // name, says when nothing matches, and opens the chosen person's record; the POS page's
        // request opens the client search.
        static void C8()
        {
            SesionGuardada(7);
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            AccionLocal("Buscar funcionario...");
            DialogoBuscar b = Dialogo<DialogoBuscar>();
            Assert.Equal("1 encontrado.", BuscarEn(b, "16.444.555-0"));
            Assert.Equal("1 encontrado.", BuscarEn(b, "16444555-0"));
            Assert.Equal("No se encontro nadie con \"Carla\".", BuscarEn(b, "Carla"));
            Assert.Equal("1 encontrado.", BuscarEn(b, "diego"));
            ClicEn(b, "Aceptar");
            DialogoFicha f = Dialogo<DialogoFicha>("Funcionario  -  Diego Fuentes Lagos");
            Esperar(() => Todos(f).OfType<WebView2>().First().Controls[0].Text.Contains("RUT: 16444555-0"), "la ficha");
            Hacer(() => { f.Close(); b.Close(); });
            Esperar(() => Application.OpenForms.Count == 1, "la busqueda cerrada");

            VentanaCyroZo.BusquedaPedida("cliente");
            Assert.Equal("1 encontrado.", BuscarEn(Dialogo<DialogoBuscar>("Busqueda de Clientes"), "15222333"));
        }

        // C10: a short PIN and two different ones are refused by the dialog; two equal ones are saved,
        // and Beto's card then signs in with the new PIN and no longer with the old one. Beto's PIN
        // is the README's 8765 again at the end.
        static void C10()
        {
            string antes = "8765", nuevo = new Random().Next(10000, 99999).ToString(), token = SesionDeBeto(), t, n, c, e;
            bool global, empresa;
            Assert.True(ClientePin.Cambiar(token, antes, 8, out global, out empresa, out e), e);
            try
            {
                Abrir();
                Esperar(() => Pagina().Contains("Ferreteria Sur"), "la empresa");
                AccionLocal("Cambiar PIN...");
                DialogoPin d = Dialogo<DialogoPin>();
                List<Empresa> l;
                Assert.Equal("El PIN debe tener entre 4 y 50 caracteres.", Pin(d, "123", "123"));
                Assert.Equal("Los dos PIN no son iguales.", Pin(d, nuevo, nuevo + "9"));
                Pin(d, nuevo, nuevo);
                Esperar(() => Application.OpenForms.Cast<Form>().Any(x => x.Text == "Cambiar mi PIN" && !(x is DialogoPin)), "el aviso del PIN");
                Assert.True(ClienteQR.Entrar(TARJETA_BETO, nuevo, out t, out n, out c, out l, out e), e);
                Assert.Equal(BETO, c);
                Assert.False(ClienteQR.Entrar(TARJETA_BETO, antes, out t, out n, out c, out l, out e));
                Assert.Equal("El PIN no es correcto", e);
            }
            finally { Assert.True(ClientePin.Cambiar(token, antes, 8, out global, out empresa, out e), e); }
        }

        // C13: Ana registers her own finger with one touch and then signs in with it (PorHuella); for
        // a client, four touches of different fingers restart as Enrolador reports and save nothing,
        // four of one finger save it (its md5 in Dedos), and the client shows tieneHuella.
        static void C13()
        {
            Directory.CreateDirectory(Environment.GetEnvironmentVariable("DPFP_LECTOR"));
            string token = SesionGuardada(7), mio = "dedo de Ana " + Guid.NewGuid(), suyo = "dedo de Elena " + Guid.NewGuid(), motivo, error;
            Abrir();
            Esperar(() => Pagina().Contains("Almacen Norte"), "la empresa");
            AccionLocal("Enrolar mi huella...");
            Form f = Dialogo<Form>("Enrolar mi huella");
            ClicEn(f, "Leer el dedo");
            TocarYEsperar(mio);
            Esperar(() => Todos(f).Any(x => x.Text == "Huella registrada: ya puede entrar con ella."), "la huella propia");
            ClicEn(f, "Cerrar");
            Tocar(mio);
            Assert.Equal(ANA, ClienteLogin.PorHuella(new LectorHuella().Capturar(10), out motivo));

            AccionLocal("Enrolar huella de otro...");
            f = Dialogo<Form>("Enrolar huella - Almacen Norte");
            Hacer(() => { Todos(f).OfType<TextBox>().First().Text = "elena"; Clic(Todos(f).First(x => x.Text == "Buscar")); });
            Hacer(() => { ListBox[] l = Todos(f).OfType<ListBox>().ToArray(); l[0].SelectedIndex = 0; l[1].SelectedIndex = 4; });
            Func<string> estado = () => Todos(f).OfType<Label>().Last().Text;
            ClicEn(f, "Enrolar (4 lecturas)");
            for (int i = 0; i < 4; i++) TocarYEsperar("otro dedo " + Guid.NewGuid());
            Esperar(() => estado() == "Las lecturas no coinciden: empiece de nuevo. Lecturas: 0 de 4", "el reinicio");
            ClicEn(f, "Cancelar lectura");
            Esperar(() => estado() == "No se leyo la huella (0 de 4)", "el motivo de Enrolador");

            ClicEn(f, "Enrolar (4 lecturas)");
            for (int i = 0; i < 4; i++) TocarYEsperar(suyo);
            Esperar(() => estado() == "Huella del dedo 5 de Elena Mora Paz registrada.", "la huella de la clienta");
            byte[] plantilla = Encoding.ASCII.GetBytes("DPFPT").Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(suyo))).ToArray();
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(plantilla)).Replace("-", "").ToLowerInvariant();
            Assert.Equal(md5, ClienteHuella.Dedos(token, 7, 17888999, out error).First(x => x.Dedo == 5).Md5);
            Assert.True(ClienteHuella.Buscar(token, 7, "cliente", "elena", out error).Single().TieneHuella);
        }

        // A kept session the server no longer accepts (SesionVigente): back to the sign-in with the
        // reason, the session forgotten, no tab opened.
        static void SesionNoAceptada()
        {
            ClientePase.Revocar(SesionGuardada(7));
            Abrir();
            Esperar(() => Muestra("sesion no valida, entre de nuevo"), "la entrada con el motivo");
            Assert.Null(Sesion.Leer());
            Assert.False(En(() => Todos(_v).OfType<WebView2>().Any()));
        }

        // An account without the wide permission (PuedeEnrolarAOtros) is told so instead of enrolling.
        static void SinPermiso()
        {
            SesionDeBeto();
            Abrir();
            Esperar(() => Pagina().Contains("Ferreteria Sur"), "la empresa");
            AccionLocal("Enrolar huella de otro...");
            Aviso a = Dialogo<Aviso>();
            Assert.Contains("Su cuenta no puede enrolar huellas de otros.", En(() => Todos(a).Select(x => x.Text).ToArray()));
        }

        static DialogoSeguridad Autorizar()
        {
            AccionLocal("Autorizar...");
            DialogoSeguridad d = Dialogo<DialogoSeguridad>();
            Esperar(() => Campo<Label>(d, "_lblHuella").Text.StartsWith("Huella activa"), "el lector del dialogo");
            return d;
        }

        // The proof typed in the dialog and "Autorizar": its error shows, or (null) nothing to wait for.
        static void Probar(DialogoSeguridad d, string quien, string clave, string error)
        {
            Hacer(() => { Campo<TextBox>(d, "_txtEmail").Text = quien; Campo<TextBox>(d, "_txtClave").Text = clave; Clic(Campo<Button>(d, "_btnOk")); });
            if (error != null) Esperar(() => Campo<Label>(d, "_lblError").Text == error, error);
        }

        static void Autorizado()
        {
            Aviso a = Dialogo<Aviso>();
            Assert.Contains("Autorizado.", En(() => Todos(a).Select(x => x.Text).ToArray()));
            ClicEn(a, "Entendido");
            Esperar(() => !a.Visible, "el aviso cerrado");
        }

        static string BuscarEn(DialogoBuscar b, string texto)
        {
            Hacer(() => { Campo<TextBox>(b, "_txt").Text = texto; Clic(Campo<Button>(b, "_btnBuscar")); });
            Esperar(() => !Campo<Label>(b, "_estado").Text.StartsWith("Buscando"), "la busqueda de " + texto);
            return En(() => Campo<Label>(b, "_estado").Text);
        }

        static string Pin(DialogoPin d, string uno, string dos)
        {
            Hacer(() => { Campo<TextBox>(d, "_txt1").Text = uno; Campo<TextBox>(d, "_txt2").Text = dos; Clic(Campo<Button>(d, "_btnGuardar")); });
            return En(() => Campo<Label>(d, "_lblError").Text);
        }

        static string SesionDeBeto()
        {
            string nombre, token; List<Empresa> empresas; int rut;
            Assert.Equal("", ClienteLogin.Entrar(BETO, "beto-2026", out nombre, out token, out empresas, out rut));
            Assert.True(Sesion.Guardar(token, BETO, nombre, rut, empresas));
            Sesion.GuardarUltima(8);
            return token;
        }

        // A touch, once the reader has taken it.
        static void TocarYEsperar(string dedo)
        {
            Tocar(dedo);
            Esperar(() => Directory.GetFiles(Environment.GetEnvironmentVariable("DPFP_LECTOR")).Length == 0, "el toque leido", true);
        }
    }
}
