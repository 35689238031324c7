/*
 * Runs three console programs as child processes through Programas.Correr and checks their exit
 * codes, output and side effects. The uninstaller is run against a temporary folder while a node
 * process is running, the DPAPI tool is tested on round trips and on bad input, and the drawer
 * tool is run against a spool folder named by WINSPOOL_COLA. Tests that create a folder or a
 * process remove it in finally, so no state carries from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Evvodex.Tests
{
    public class ConsolaTests
    {
        // D1: the old files in the fixed folder and a running node servicio.js are listed; --ver
        // touches nothing, "n" cancels with 2, "s" stops the process and renames the files.
        [Fact]
        public void DesinstalarListaPreguntaYLimpia()
        {
            string exe = Programas.Exe("Desinstalar", "Desinstalar.exe");
            string aqui = Programas.CarpetaTemporal();
            string bin = Path.Combine(aqui, @"C:\Program Files (x86)\AlriRa\Bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "servicio.js"), "setInterval(function () {}, 1000);");
            File.WriteAllText(Path.Combine(bin, "balanza.js"), "");
            var node = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(bin, "servicio.js") + "\"") { UseShellExecute = false });
            try
            {
                // The pause gives node time to start, so the listing can show its process id and
                // command line.
                System.Threading.Thread.Sleep(300);
                string salida;
                // --ver must only report: exit 0, the process and both files listed, and the
                // process still alive afterwards.
                Assert.Equal(0, Programas.Correr(exe, "--ver", null, out salida, aqui));
                Assert.Contains(node.Id + "|node servicio.js", salida);
                Assert.Contains("- balanza.js", salida);
                Assert.Contains("--ver: no se toco nada", salida);
                Assert.False(node.HasExited);

                Assert.Equal(2, Programas.Correr(exe, "", "n\n", out salida, aqui));
                Assert.Contains("Cancelado", salida);
                Assert.True(File.Exists(Path.Combine(bin, "servicio.js")));

                // Surrounding spaces and an upper-case S still count as yes. The process is
                // stopped and both .js files are renamed to *.borrado-*, so two such files and no
                // .js remain.
                Assert.Equal(0, Programas.Correr(exe, "", " S \n", out salida, aqui));
                Assert.Contains("proceso " + node.Id + " detenido", salida);
                Assert.True(node.WaitForExit(5000));
                Assert.Equal(2, Directory.GetFiles(bin, "*.borrado-*").Length);
                Assert.Empty(Directory.GetFiles(bin, "*.js"));

                // --si answers without reading input, and with both files already renamed there is
                // nothing left to do.
                Assert.Equal(0, Programas.Correr(exe, "--si", null, out salida, aqui));
                Assert.Contains("No hay nada que limpiar", salida);
            }
            finally
            {
                // The process is still running here only when an assertion failed before the yes
                // run.
                if (!node.HasExited) node.Kill();
                Directory.Delete(aqui, true);
            }
        }

        // DP1: protect then unprotect gives the text back; usage errors exit 2, bad base64 exits 3.
        [Fact]
        public void DpapiProtegeYDevuelve()
        {
            string exe = Programas.Exe("evvodex-dpapi", "evvodex-dpapi.exe");
            string cifrado, claro, error;
            // Surrounding spaces and the newline are dropped, since the round trip gives back
            // "clave ñandú" without them. The command name is also matched ignoring case and
            // spaces.
            Assert.Equal(0, Programas.Correr(exe, "protect", "  clave ñandú \n", out cifrado));
            Assert.NotEqual("clave ñandú", cifrado);
            Assert.Equal(0, Programas.Correr(exe, " Unprotect ", cifrado, out claro));
            Assert.Equal("clave ñandú", claro);

            // Usage errors (no command, an unknown command, blank input) exit 2, and a decoding
            // failure exits 3 and names the exception.
            Assert.Equal(2, Programas.Correr(exe, "", "x", out error));
            Assert.Contains("uso:", error);
            Assert.Equal(2, Programas.Correr(exe, "cifrar", "x", out error));
            Assert.Equal(2, Programas.Correr(exe, "protect", " \n ", out error));
            Assert.Equal(3, Programas.Correr(exe, "unprotect", "no es base64!", out error));
            Assert.Contains("FormatException", error);
        }

        // G1: the default pulse and a given list reach the named printer's spool file; bad input exits 1.
        [Fact]
        public void GavetaMandaElPulsoALaImpresora()
        {
            string exe = Programas.Exe("TecGaveta", "TecGaveta.exe");
            string cola = Programas.CarpetaTemporal();
            var entorno = new Dictionary<string, string> { { "WINSPOOL_COLA", cola } };
            string salida;
            try
            {
                // With only a printer name, the default pulse is written to a file of that name in
                // the WINSPOOL_COLA folder.
                Assert.Equal(0, Programas.Correr(exe, "\"Caja 1\"", null, out salida, null, entorno));
                Assert.Contains("ok-cola", salida);
                Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, File.ReadAllBytes(Path.Combine(cola, "Caja 1")));

                Assert.Equal(0, Programas.Correr(exe, "Caja2 \"27, 112,1,50,300\"", null, out salida, null, entorno));
                // Each value is reduced to one byte, so 300 becomes 44 (300 - 256); spaces after
                // the commas are accepted.
                Assert.Equal(new byte[] { 27, 112, 1, 50, 44 }, File.ReadAllBytes(Path.Combine(cola, "Caja2")));

                Assert.Equal(1, Programas.Correr(exe, "Caja2 1,,3", null, out salida, null, entorno));
                Assert.Contains("el pulso no se entiende", salida);
                Assert.Equal(1, Programas.Correr(exe, "", null, out salida, null, entorno));
                Assert.Contains("falta el nombre de la impresora", salida);
                // Removing the spool folder makes opening the printer fail for the last case.
                Directory.Delete(cola, true);
                Assert.Equal(1, Programas.Correr(exe, "Caja2", null, out salida, null, entorno));
                Assert.Contains("no se pudo abrir la impresora", salida);
            }
            finally
            {
                // The folder is already gone when the test got as far as the last case.
                if (Directory.Exists(cola)) Directory.Delete(cola, true);
            }
        }
    }
}
