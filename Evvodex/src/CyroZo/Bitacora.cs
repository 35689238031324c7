/*
 * The program's log: appends one timestamped line to %TEMP%\cyrozo.log, the same file as
 * Pestana.Log. Callers run on worker threads and inside catch blocks, so it never throws.
 */
using System;
using System.IO;

namespace Evvodex.CyroZo
{
    internal static class Bitacora
    {
        static readonly object _cerrojo = new object();

        public static void Anotar(string texto)
        {
            try
            {
                string d = Path.Combine(Path.GetTempPath(), "cyrozo.log");
                lock (_cerrojo)
                {
                    File.AppendAllText(d,
                        DateTime.Now.ToString("HH:mm:ss") + "  " + texto + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
