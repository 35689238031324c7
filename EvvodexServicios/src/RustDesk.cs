/*
 * Drives RustDesk, the remote-support program, through its own command line: rustdesk.exe where
 * its installer leaves it (Program Files\RustDesk) or else the one on the PATH. --version and
 * --get-id print, --option NAME [VALUE] reads or sets an option (custom-rendezvous-server is the
 * server, stop-service Y/N stops or starts its service), --password [CLAVE] sets the permanent
 * key or, with no value, prints it. Results follow the tray's rule: "" or "andando" mean done, and
 * every failure starts with "no se pudo".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Evvodex.Servicios
{
    // El asistente remoto, manejado por su propia línea de comandos.
    internal static class RustDesk
    {
        static string Exe()
        {
            string ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
            if (File.Exists(ruta)) return ruta;
            foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                try
                {
                    ruta = Path.Combine(d, "rustdesk.exe");
                    if (d != "" && File.Exists(ruta)) return ruta;
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Runs rustdesk.exe with the arguments and returns what it printed, trimmed; "" when it
        /// is missing, fails to start or takes more than ten seconds.
        /// </summary>
        static string Correr(string argumentos)
        {
            string exe = Exe();
            if (exe == "") return "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, argumentos);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string salida = p.StandardOutput.ReadToEndAsync().Result + p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } return ""; }
                    return salida.Trim();
                }
            }
            catch { return ""; }
        }

        public static bool Instalado() { return Exe() != ""; }

        // Su servicio anda mientras la opción stop-service no diga Y.
        public static bool Corriendo() { return Instalado() && Correr("--option stop-service") != "Y"; }

        public static string Servidor() { return Correr("--option custom-rendezvous-server"); }

        public static string Version() { return Correr("--version"); }

        public static string Clave() { return Correr("--password"); }

        /// <summary>
        /// A new permanent key of 12 characters, from a crypto random source and an alphabet with
        /// no look-alike letters. It is only made here; PonerClave sets it.
        /// </summary>
        public static string ClaveNueva()
        {
            const string LETRAS = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] azar = new byte[12];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(azar);
            char[] clave = new char[azar.Length];
            for (int i = 0; i < azar.Length; i++) clave[i] = LETRAS[azar[i] % LETRAS.Length];
            return new string(clave);
        }

        /// <summary>
        /// Sets the permanent key and restarts RustDesk so it takes it: "andando" when done.
        /// </summary>
        public static string PonerClave(string clave)
        {
            if (string.IsNullOrEmpty(clave)) return "no se pudo: la clave viene vacia";
            string r = Correr("--password \"" + clave + "\"");
            if (Clave() != clave) return "no se pudo poner la clave" + (r != "" ? ": " + r : "");
            Prender(false);
            return Prender(true);
        }

        /// <summary>
        /// Starts or stops RustDesk's service and checks that it took: "andando" or "detenido",
        /// else "no se pudo ..." with what RustDesk said.
        /// </summary>
        public static string Prender(bool prender)
        {
            if (!Instalado()) return "no se pudo: RustDesk no esta instalado";
            string r = Correr("--option stop-service " + (prender ? "N" : "Y"));
            if (Corriendo() == prender) return prender ? "andando" : "detenido";
            return "no se pudo " + (prender ? "prender" : "detener") + " RustDesk" + (r != "" ? ": " + r : "");
        }
    }
}
