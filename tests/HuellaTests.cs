using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DPFP;
using DPFP.Capture;
using DPFP.Processing;
using Evvodex.Comun;
using Xunit;

namespace Evvodex.Tests
{
    // Evvodex.Comun's Huella and VentanaDedo over the fingerprint reader stand-in: the reader is a
    // folder of the test's own (DPFP_LECTOR) and a file dropped in it is one touch.
    public class HuellaTests : IDisposable
    {
        private readonly string _lector = Programas.CarpetaTemporal();
        private readonly string _antes = Environment.GetEnvironmentVariable("DPFP_LECTOR");

        public HuellaTests() { Environment.SetEnvironmentVariable("DPFP_LECTOR", _lector); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DPFP_LECTOR", _antes);
            if (Directory.Exists(_lector)) Directory.Delete(_lector, true);
        }

        // The finger touches the reader a moment after the window opened.
        private Task Tocar(string dedo)
        {
            return Task.Run(() => { Thread.Sleep(300); File.WriteAllText(Path.Combine(_lector, Guid.NewGuid() + ".dedo"), dedo); });
        }

        // A raw sample as the program reads it, and a template enrolled from it.
        private byte[] Muestra(string dedo)
        {
            Tocar(dedo);
            return new LectorHuella().Capturar();
        }

        private static byte[] Plantilla(byte[] muestra)
        {
            Sample s = new Sample(); s.DeSerialize(muestra);
            Enrollment e = new Enrollment();
            while (e.TemplateStatus != Enrollment.Status.Ready)
            {
                FeatureSet f = new FeatureSet(); CaptureFeedback c = CaptureFeedback.None;
                new FeatureExtraction().CreateFeatureSet(s, DataPurpose.Enrollment, ref c, ref f);
                e.AddFeatures(f);
            }
            MemoryStream ms = new MemoryStream(); e.Template.Serialize(ms);
            return ms.ToArray();
        }

        // Issue 3: one touch in VentanaDedo finds the person whose stored huella (a template, or a
        // raw sample converted on the fly) verifies; any other finger is not recognised.
        [Fact]
        public void PedirReconoceLaHuellaDeLaLista()
        {
            string json = "[{\"codent\":7,\"nombre\":\"Ana\",\"huella\":\"" + Convert.ToBase64String(Plantilla(Muestra("dedo de Ana"))) + "\"},"
                        + "{\"codent\":9,\"nombre\":\"Beto\",\"huella\":\"" + Convert.ToBase64String(Muestra("dedo de Beto")) + "\"}]";
            int codent; string nombre, error;

            Tocar("dedo de Beto");
            Assert.True(Huella.Pedir("Configurador", json, out codent, out nombre, out error), error);
            Assert.Equal(9, codent); Assert.Equal("Beto", nombre);

            Tocar("dedo de Ana");
            Assert.True(Huella.Pedir("Configurador", json, out codent, out nombre, out error), error);
            Assert.Equal(7, codent); Assert.Equal("Ana", nombre);

            Tocar("dedo de Carla");
            Assert.False(Huella.Pedir("Configurador", json, out codent, out nombre, out error));
            Assert.Equal("Huella no reconocida (se probaron 2).", error);
            Assert.Equal(0, codent);
        }

        // "Usar la clave", or closing the window, ends the wait without a touch; Disponible follows
        // the reader's presence.
        [Fact]
        public void UsarLaClaveOCerrarLaVentanaCancelaYDisponibleSigueAlLector()
        {
            foreach (bool cerrar in new[] { false, true })
            {
                Task.Run(() =>
                {
                    Form f = null;
                    for (int i = 0; i < 100 && f == null; i++)
                    {
                        Thread.Sleep(100);
                        try { f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.GetType().Name == "VentanaDedo"); } catch { }
                    }
                    if (f == null) { Tocar("sin ventana: la prueba no se cuelga"); return; }
                    if (!cerrar) { f.BeginInvoke((Action)(() => f.Controls.OfType<Button>().First(b => b.Text == "Usar la clave").PerformClick())); return; }
                    f.BeginInvoke((Action)f.Close);
                    Thread.Sleep(3000);
                    // A wait that outlives its window would hang Pedir: a touch ends it, and the check fails.
                    if (!f.IsDisposed) Tocar("la espera siguio");
                });
                int codent; string nombre, error;
                Assert.False(Huella.Pedir("Configurador", "[]", out codent, out nombre, out error));
                Assert.Equal("Cancelado por el usuario", error);
            }

            Assert.True(Huella.Disponible());
            Directory.Delete(_lector);
            Assert.False(Huella.Disponible());
        }
    }
}
