/*
 * Finds what an older background-service install left behind (known Windows services, node
 * processes running servicio.js, and known script and exe files in a fixed bin folder), prints
 * them, and removes them after confirmation. Main calls the three Buscar methods first; each
 * returns display strings that Main later parses back, so their formats (pid before '|', service
 * name as first token, bare file name) are a contract between finding and cleaning. Cleanup runs
 * in a set order: kill processes, pause, stop and delete services, rename or delete files, then
 * check the registry. Correr runs every external tool and never throws. The exit code is 0 for
 * nothing to do, preview or a clean run, 2 for cancel, and 1 when any counted step failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Evvodex.Servicios
{
    /// <summary>
    /// Saca los servicios que dejo el EVVODEX Servicios viejo.
    /// </summary>
    internal static class Desinstalar
    {
        // El servicio viejo. Nombres conocidos.
        private static readonly string[] ServiciosViejos = new string[] {
            "tec_serapp_svc", "tec_servicios", "evvodex-servicios", "EVVODEX-Servicios"
        };

        // Intocables. EVVODEX-Respaldos es de respaldos de la base, sigue igual.
        private static readonly string[] Intocables = new string[] {
            "EVVODEX-Respaldos"
        };

        // Lo que deja la instalacion vieja.
        private static readonly string[] ArchivosViejos = new string[] {
            "servicio.js", "tec_serapp_svc.exe",
            "turnos-http.js", "consultor-http.js",
            "balanza.js", "balanza-config.js", "tec_balanza.exe"
        };

        private static int Main(string[] args)
        {
            // "ver" is a preview that lists and exits before any change, and "si" skips the
            // confirmation prompt.
            bool ver = false;
            bool si = false;
            // Flags must match exactly and are case-sensitive, unknown arguments are ignored, and
            // order does not matter.
            foreach (string a in args)
            {
                if (a == "--ver") ver = true;
                if (a == "--si" || a == "--silencioso") si = true;
            }

            Console.WriteLine("==========================================================================");
            Console.WriteLine("  EVVODEX Servicios  -  desinstalador");
            Console.WriteLine("==========================================================================");
            Console.WriteLine();

            var servicios = BuscarServicios();
            var procesos = BuscarProcesos();
            var archivos = BuscarArchivos();

            // With nothing found it returns 0 without even printing the protected list.
            if (servicios.Count == 0 && procesos.Count == 0 && archivos.Count == 0)
            {
                Console.WriteLine("  No hay nada que limpiar. Todo al dia.");
                Console.WriteLine();
                return 0;
            }

            if (servicios.Count > 0)
            {
                Console.WriteLine("  SERVICIOS A QUITAR");
                foreach (var s in servicios) Console.WriteLine("    - " + s);
                Console.WriteLine();
            }
            if (procesos.Count > 0)
            {
                Console.WriteLine("  PROCESOS COLGADOS");
                foreach (var p in procesos) Console.WriteLine("    - " + p);
                Console.WriteLine();
            }
            if (archivos.Count > 0)
            {
                Console.WriteLine("  ARCHIVOS DEL SERVICIO VIEJO");
                foreach (var a in archivos) Console.WriteLine("    - " + a);
                Console.WriteLine();
            }

            Console.WriteLine("  No se toca:");
            foreach (var i in Intocables)
                Console.WriteLine("    - " + i + "  (es de respaldos, sigue)");
            Console.WriteLine("    - la base de datos");
            Console.WriteLine("    - config.json (lo lee el servicio nuevo)");
            Console.WriteLine();

            // Preview returns before the prompt, so --ver wins over --si when both are given.
            if (ver)
            {
                Console.WriteLine("  (--ver: no se toco nada)");
                return 0;
            }

            if (!si)
            {
                Console.Write("  Limpiar todo esto? (s/n): ");
                string r = Console.ReadLine();
                // Only "s" counts after trimming and lowercasing, so " S " is accepted but "si" is
                // not, and closed input (null) also cancels with exit code 2.
                if (r == null || r.Trim().ToLowerInvariant() != "s")
                {
                    Console.WriteLine("  Cancelado. No se toco nada.");
                    return 2;
                }
            }

            Console.WriteLine();
            Console.WriteLine("==========================================================================");
            Console.WriteLine("  LIMPIANDO");
            Console.WriteLine("==========================================================================");
            Console.WriteLine();

            // Counts failures, which decides both the final message and exit code 1.
            int errores = 0;

            // 1) primero los procesos -- con el proceso vivo el borrado de archivos no anda
            foreach (var p in procesos)
            {
                try
                {
                    // Entries look like "1234|node servicio.js", so partes[0] is the pid; a
                    // process that already ended makes GetProcessById throw, which is counted as
                    // an error.
                    var partes = p.Split('|');
                    int pid = int.Parse(partes[0]);
                    var pr = Process.GetProcessById(pid);
                    pr.Kill();
                    // Waits up to 5 seconds, but the result is not checked, so the message prints
                    // even if the process is still exiting.
                    pr.WaitForExit(5000);
                    Console.WriteLine("  proceso " + pid + " detenido");
                }
                catch (Exception ex)
                {
                    errores++;
                    Console.WriteLine("  no se pudo detener " + p + ": " + ex.Message);
                }
            }

            // Gives killed processes a moment to release files before the services and files are
            // handled.
            Thread.Sleep(1000);

            // 2) los servicios -- los que detectamos, no una lista fija
            foreach (var linea in servicios)
            {
                // Entries are "name  (display, status)", and none of the known names contains a
                // space, so the first token is the service name.
                string nombre = linea.Split(' ')[0];
                try
                {
                    using (var sc = new ServiceController(nombre))
                    {
                        // Already stopped or stopping services are left alone; a failure to stop
                        // only prints and is not counted, because sc delete is still attempted.
                        if (sc.Status != ServiceControllerStatus.Stopped &&
                            sc.Status != ServiceControllerStatus.StopPending)
                        {
                            Console.WriteLine("  deteniendo " + nombre + "...");
                            sc.Stop();
                            // WaitForStatus throws if the service is not stopped within 25
                            // seconds, which lands in the catch below.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped,
                                             TimeSpan.FromSeconds(25));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  (no se pudo detener " + nombre + ": " + ex.Message + ")");
                }

                // The output is matched case-insensitively against English and Spanish success
                // words; anything else, including sc's "[SC] ... FAILED" or "ERROR" lines and
                // Correr's "ERROR: ..." text, is printed and counted.
                string sl = Correr("sc.exe", "delete \"" + nombre + "\"");
                if (sl.ToLowerInvariant().Contains("success") ||
                    sl.ToLowerInvariant().Contains("correctamente") ||
                    sl.ToLowerInvariant().Contains("[sc] deleteservice correcto"))
                {
                    Console.WriteLine("  servicio " + nombre + " borrado");
                }
                else
                {
                    errores++;
                    Console.WriteLine("  servicio " + nombre + ": " + sl.Trim());
                }
            }

            // 3) los archivos
            string bin = CarpetaBin();

            foreach (var a in archivos)
            {
                string camino = Path.Combine(bin, a);
                try
                {
                    if (!File.Exists(camino)) continue;
                    // The suffix is ".borrado-" plus the local date and time to the second, so
                    // repeated runs only collide within the same second.
                    string dest = camino + ".borrado-" +
                                  DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    // If the rename fails it deletes instead; if that also throws, the outer catch
                    // counts the error, and files gone since the scan are skipped silently.
                    try { File.Move(camino, dest); }
                    catch { File.Delete(camino); }
                    Console.WriteLine("  archivo " + a + " fuera");
                }
                catch (Exception ex)
                {
                    errores++;
                    Console.WriteLine("  no se pudo sacar " + a + ": " + ex.Message);
                }
            }

            // 4) el registro del servicio viejo -- sc delete suele borrarlo solo;
            // por las dudas miramos si quedo.
            try
            {
                // Only the key for tec_serapp_svc is checked, the outcome is just printed and
                // never counted, and read errors are swallowed.
                using (var k = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Services\tec_serapp_svc"))
                {
                    if (k == null)
                        Console.WriteLine("  registro del servicio viejo: ya no esta");
                    else
                        Console.WriteLine("  (el registro lo borra 'sc delete')");
                }
            }
            catch { }

            Console.WriteLine();
            Console.WriteLine("==========================================================================");
            if (errores == 0)
            {
                Console.WriteLine("  LISTO. Todo limpio.");
                Console.WriteLine("  Lo que queda es 'EVVODEX Servicios', que es el bueno.");
            }
            else
            {
                Console.WriteLine("  Termino con " + errores + " problema(s).");
                Console.WriteLine("  Si algo no se pudo borrar, cerra la app que lo tenga abierto");
                Console.WriteLine("  y volve a correr esto como administrador.");
            }
            Console.WriteLine("==========================================================================");

            // 1 only when at least one counted step failed, which lets a caller tell a partial
            // cleanup from a full one.
            return errores == 0 ? 0 : 1;
        }

        // ----------------------------------------------------------------

        private static System.Collections.Generic.List<string> BuscarServicios()
        {
            // Constructing a ServiceController does not check that the service exists, but reading
            // Status throws for a missing one, and the catch skips it.
            var lista = new System.Collections.Generic.List<string>();
            foreach (string s in ServiciosViejos)
            {
                try
                {
                    using (var sc = new ServiceController(s))
                    {
                        ServiceControllerStatus st = sc.Status;
                        bool intocable = false;
                        foreach (var i in Intocables)
                            if (string.Equals(i, s, StringComparison.OrdinalIgnoreCase))
                                intocable = true;
                        // Windows no distingue mayusculas en el nombre: el mismo servicio va una vez
                        if (!intocable && !lista.Exists(l => l.StartsWith(s + " ", StringComparison.OrdinalIgnoreCase)))
                            lista.Add(s + "  (" + sc.DisplayName + ", " + sc.Status + ")");
                    }
                }
                catch { }
            }
            return lista;
        }

        private static System.Collections.Generic.List<string> BuscarProcesos()
        {
            var lista = new System.Collections.Generic.List<string>();
            try
            {
                // Any node process whose command line contains servicio.js is listed; if the
                // command line can't be read, LineaDeComando gives "" and the process is skipped.
                foreach (var pr in Process.GetProcessesByName("node"))
                {
                    try
                    {
                        string cmd = LineaDeComando(pr.Id);
                        if (cmd.Contains("servicio.js"))
                        {
                            lista.Add(pr.Id + "|node servicio.js");
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return lista;
        }

        private static System.Collections.Generic.List<string> BuscarArchivos()
        {
            var lista = new System.Collections.Generic.List<string>();
            // The folder the cleanup uses; only existence is checked.
            string bin = CarpetaBin();
            foreach (string a in ArchivosViejos)
            {
                try
                {
                    if (File.Exists(Path.Combine(bin, a))) lista.Add(a);
                }
                catch { }
            }
            return lista;
        }

        // A server.js next to this exe marks its folder as the install folder; otherwise it is the
        // fixed folder.
        private static string CarpetaBin()
        {
            string bin = Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (!File.Exists(Path.Combine(bin, "server.js")))
                bin = @"C:\Program Files (x86)\AlriRa\Bin";
            return bin;
        }

        private static string LineaDeComando(int pid)
        {
            try
            {
                // With /value, wmic prints "CommandLine=..." lines, and Substring(12) strips that
                // 12-character prefix.
                var st = Correr("wmic.exe",
                    "process where processid=" + pid + " get commandline /value");
                foreach (string l in st.Split('\n'))
                {
                    string t = l.Trim();
                    if (t.StartsWith("CommandLine=")) return t.Substring(12);
                }
            }
            catch { }
            // "" means no match or failure, which callers treat as "not ours".
            return "";
        }

        private static string Correr(string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Stdout is read to the end before stderr, then it waits up to 15 seconds; it
                // returns both joined and trimmed, and any failure comes back as "ERROR: " plus
                // the message instead of an exception.
                using (var p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    return (o + " " + e).Trim();
                }
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }
    }
}
