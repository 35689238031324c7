/*
 * Starts and watches a node process that runs servicio.js from the executable's folder.
 * Separately, it queries and controls the Windows service registered under a fixed name. Asegurar
 * is the entry point: it checks the health endpoint, waits on a process it already launched, or
 * launches a new one and polls until it answers. Parar kills only that launched process, and
 * Reiniciar chains Parar, a wait for the port to go quiet, and Asegurar. Asegurar and Parar share
 * _proceso under one lock, and each action appends a timestamped line to a shared log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Evvodex.Servicios
{
    /*
     * Aqui vive el motor: un node que corre servicio.js, lanzado y vigilado
     * desde este .exe. Aparte se consulta y controla el servicio de Windows.
     */
    internal static class Motor
    {
        const string SERVICIO = "EVVODEX-Servicios";

        /// <summary>
        /// Set by Asegurar when it launches node and cleared by Parar; Pid reads it. It stays null
        /// while node is served only by the Windows service or by a process started elsewhere.
        /// </summary>
        static Process _proceso;            // solo lo que este .exe LANZO, no el Windows Service
        static readonly object Candado = new object();
        /// <summary>
        /// Counts launches since this executable started and is never reset. From the second launch
        /// on, the log line is tagged as a restart with this number.
        /// </summary>
        static int _reinicios;

        static string Node()
        {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(carpeta, "node", "node.exe");
        }

        static string Script()
        {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            string s = Path.Combine(carpeta, "servicio.js");
            // Returns "" when the script is missing, and Asegurar uses that empty string as the
            // missing-script signal.
            return File.Exists(s) ? s : "";
        }

        // -------------------------------------------------------------
        // Servicio de Windows
        // -------------------------------------------------------------

        /*
         * El "Servicio de Windows" es independiente del motor:
         * puedes tener el motor corriendo y el Windows Service apagado.
         */
        public static bool ServicioInstalado()
        {
            try
            {
                using (ServiceController sc = new ServiceController(SERVICIO))
                {
                    // Constructing a ServiceController does not check that the service exists.
                    // Reading Status does, and it throws for an unknown name, which lands in the
                    // catch and returns false.
                    ServiceControllerStatus _ = sc.Status;   // forzar la consulta
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static string EstadoServicio()
        {
            try
            {
                using (ServiceController sc = new ServiceController(SERVICIO))
                {
                    return sc.Status.ToString();
                }
            }
            catch
            {
                return "no instalado";
            }
        }

        /// <summary>
        /// Prende o apaga el servicio de Windows.
        /// Devuelve "" si resulto, o el motivo si no.
        /// </summary>
        public static string ControlarServicio(bool prender)
        {
            if (!ServicioInstalado()) return "El servicio no está instalado en este equipo";

            try
            {
                using (ServiceController sc = new ServiceController(SERVICIO))
                {
                    if (prender)
                    {
                        // Start runs only when the service is not already running, so asking to
                        // start a running service returns "" without doing anything. WaitForStatus
                        // throws after 30 seconds, and that exception's message becomes the return
                        // value.
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                    }
                    else
                    {
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                    }

                    return "";
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        // -------------------------------------------------------------
        // Pulso del motor
        // -------------------------------------------------------------

        public static bool Vivo()
        {
            try
            {
                // Passes 3 as the timeout argument to the health request. Any exception counts as
                // not alive, so callers only ever see true or false.
                return Http.Get("/health", 3).Ok;
            }
            catch
            {
                return false;
            }
        }

        /*
         * Dejarlo respondiendo: si no responde, lo lanza.
         * Devuelve "" si quedo vivo, o el motivo si no.
         */
        public static string Asegurar()
        {
            // The lock is held for the whole method, including the poll of up to ten seconds
            // below. Concurrent callers and Parar wait rather than launching a second process or
            // killing one mid-start.
            lock (Candado)
            {
                if (Vivo()) return "";

                // Si el proceso que lanzamos sigue vivo pero el puerto no responde, dejarlo ser.
                if (_proceso != null)
                {
                    try
                    {
                        // A launched process that has not exited gets one more health check after
                        // 1.5 seconds and is never relaunched here. A slow start therefore reports
                        // "arrancando…" instead of spawning a duplicate. If HasExited throws,
                        // control falls through to a fresh launch.
                        if (!_proceso.HasExited)
                        {
                            System.Threading.Thread.Sleep(1500);
                            return Vivo() ? "" : "arrancando…";
                        }
                    }
                    catch { }
                }

                string exe    = Node();
                string script = Script();

                if (!File.Exists(exe))    return "Falta node: " + exe;
                if (script == "")         return "Falta servicio.js junto al .exe";

                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName         = exe;
                    // The script path is quoted so that a folder containing spaces is passed to
                    // node as one argument.
                    psi.Arguments        = "\"" + script + "\"";
                    psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    psi.UseShellExecute  = false;
                    psi.CreateNoWindow   = true;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError  = true;

                    _proceso = new Process();
                    _proceso.StartInfo = psi;
                    _proceso.EnableRaisingEvents = true;

                    // Output and error are read asynchronously and thrown away. This keeps both
                    // redirected pipes drained, so node never stalls on a full output buffer.
                    _proceso.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                    _proceso.ErrorDataReceived  += delegate(object s, DataReceivedEventArgs e) { };

                    _proceso.Start();
                    _proceso.BeginOutputReadLine();
                    _proceso.BeginErrorReadLine();

                    _reinicios++;

                    Anotar("motor: arrancado, pid " + _proceso.Id + (_reinicios > 1 ? "  (reinicio " + _reinicios + ")" : ""));

                    // Va dando tiempo a que escuche.
                    for (int i = 0; i < 20; i++)
                    {
                        Thread.Sleep(500);
                        if (Vivo()) return "";
                    }

                    return "arrancó pero no responde en el puerto";
                }
                catch (Exception e)
                {
                    Anotar("motor: no se pudo arrancar: " + e.Message);
                    return e.Message;
                }
            }
        }

        /*
         * Para cuando cambia la configuracion: se baja el motor y se vuelve a lanzar.
         */
        public static string Reiniciar()
        {
            Parar();
            // After the kill there is a fixed 2-second pause. Then up to ten more polls at 500 ms
            // (about five seconds) wait until the health check stops answering. If something still
            // answers after that, Asegurar sees it as alive and returns "" without launching.
            Thread.Sleep(2000);

            // Darle un respiro al puerto antes de volver a tomarlo
            for (int i = 0; i < 10; i++)
            {
                if (!Vivo()) break;
                Thread.Sleep(500);
            }

            return Asegurar();
        }

        /*
         * Se baja el proceso que este .exe LANZO (el Windows Service es independiente
         * y no se toca aqui). Los node que no fueron lanzados desde aqui se dejan quietos.
         */
        public static void Parar()
        {
            lock (Candado)
            {
                try
                {
                    // Only a process this executable launched, and only while it is still running,
                    // gets killed. Errors are swallowed and the field is cleared either way, so
                    // the next Asegurar starts clean.
                    if (_proceso != null && !_proceso.HasExited)
                    {
                        _proceso.Kill();
                        _proceso.WaitForExit(5000);
                        Anotar("motor: detenido");
                    }
                }
                catch { }

                _proceso = null;
            }
        }

        public static int Pid
        {
            get
            {
                // 0 when nothing was launched. Any exception while reading Id also gives 0, so
                // callers never see an exception from this property.
                try { return _proceso == null ? 0 : _proceso.Id; }
                catch { return 0; }
            }
        }

        // Deja una linea en el log de servicios
        static void Anotar(string que)
        {
            try
            {
                // Writes under the common application data folder, in UTF-8 without a byte-order
                // mark. Every failure is swallowed, so logging can never interrupt the caller.
                string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVVODEX", "logs");
                Directory.CreateDirectory(carpeta);
                File.AppendAllText(
                    Path.Combine(carpeta, "servicios.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + que + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }
}
