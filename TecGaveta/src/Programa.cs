/*
 * Opens a cash drawer by sending a byte pulse to a named printer. The pulse is either the built-in
 * default or a comma-separated list of decimal values from the second argument. Main first asks
 * WMI for the printer's port and writes the bytes straight to that device. If no port is found or
 * the direct write fails in any way, it hands the same bytes to the Windows spooler as a RAW job.
 * Exit code is 0 on success and 1 on any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Management;

namespace TecGaveta
{
    internal static class Programa
    {
        /// <summary>
        /// Handle value CreateFile returns when it cannot open the device; checked in
        /// EscribirAlPuerto.
        /// </summary>
        private static readonly IntPtr INVALIDO = new IntPtr(-1);

        /// <summary>
        /// Pulse sent when the command line gives no second argument.
        /// </summary>
        private static readonly byte[] PULSO_ESTANDAR = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

        // De winspool.h.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            /// <summary>
            /// PorLaCola sets this to "RAW" so the spooler passes the bytes to the printer without
            /// processing them; pOutputFile stays null so the job goes to the printer rather than
            /// to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true,
                   CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr defaults);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr h);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true,
                   CharSet = CharSet.Unicode)]
        public static extern bool StartDocPrinter(IntPtr h, int nivel, DOC_INFO_1 info);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr h);

        /// <summary>
        /// Takes an unmanaged pointer rather than a byte array, which is why PorLaCola copies the
        /// pulse into CoTaskMem first.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr h, IntPtr bytes, int cuenta, out int escritos);

        // Para abrir el puerto y escribir directo.
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true,
                   CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(string nombre, uint acceso, uint compartir,
                                               IntPtr seguridad, uint creacion, uint atributos,
                                               IntPtr plantilla);

        /// <summary>
        /// A null overlapped pointer makes the write synchronous, so escritos is final when the
        /// call returns.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        public static extern bool WriteFile(IntPtr archivo, byte[] buffer, int cuenta,
                                            out int escritos, IntPtr solapado);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr h);

        private const uint GENERIC_WRITE        = 0x40000000;
        private const uint OPEN_EXISTING        = 3;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        private static int Main(string[] args)
        {
            // The printer name is required; a missing or empty first argument exits with 1 before
            // anything is opened.
            if (args.Length < 1 || string.IsNullOrEmpty(args[0]))
            {
                Console.WriteLine("falta el nombre de la impresora");
                return 1;
            }

            // Quotes and surrounding spaces are removed, so ` "Caja 1" ` becomes `Caja 1`.
            string impresora = args[0].Replace("\"", "").Trim();

            byte[] pulso = PULSO_ESTANDAR;
            if (args.Length >= 2 && !string.IsNullOrEmpty(args[1]))
            {
                try
                {
                    // Each comma-separated part becomes one byte, so "1, 2,3" gives {1,2,3}. An
                    // empty or non-numeric part, as in "1,,3", makes int.Parse throw and exits
                    // with 1. The cast keeps only the low 8 bits, so 300 becomes 44 and -1 becomes
                    // 255.
                    string[] partes = args[1].Split(',');
                    pulso = new byte[partes.Length];
                    for (int i = 0; i < partes.Length; i++)
                        pulso[i] = (byte)int.Parse(partes[i].Trim());
                }
                catch
                {
                    Console.WriteLine("el pulso no se entiende: " + args[1]);
                    return 1;
                }
            }

            // El puerto real sale primero y se intenta directo; si falla, se usa la cola.
            string puerto = BuscarPuerto(impresora);
            if (!string.IsNullOrEmpty(puerto))
            {
                string problema = EscribirAlPuerto(puerto, pulso);
                if (problema == null)
                {
                    Console.WriteLine("ok-directo " + puerto);
                    return 0;
                }
                // Goes to stderr so stdout carries only the final result line.
                Console.Error.WriteLine("directo fallo (" + problema + "), se usa la cola");
            }

            // Also reached when BuscarPuerto returned "", so the spooler is always the last
            // resort.
            return PorLaCola(impresora, pulso);
        }

        // El puerto de la impresora, tal y como Windows lo tiene anotado.
        private static string BuscarPuerto(string impresora)
        {
            try
            {
                // Backslashes are doubled and quotes escaped so names containing them still form a
                // valid WQL string literal.
                ManagementObjectSearcher busqueda = new ManagementObjectSearcher(
                    "SELECT PortName FROM Win32_Printer WHERE Name = '" +
                    impresora.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                // The first row with a non-empty PortName wins; any WMI exception ends the search
                // with "".
                foreach (ManagementObject fila in busqueda.Get())
                {
                    string puerto = Convert.ToString(fila["PortName"]);
                    if (!string.IsNullOrEmpty(puerto)) return puerto.Trim();
                }
            }
            catch
            {
                // sin WMI no hay puerto, se va por la cola
            }
            return "";
        }

        // Abre el recurso directo y manda los bytes.
        private static string EscribirAlPuerto(string puerto, byte[] datos)
        {
            // Prefixes the device namespace, turning "LPT1" into "\\.\LPT1". A port name that is
            // not a device name fails to open, and Main then falls back to the queue.
            string ruta = "\\\\.\\" + puerto;
            // Share mode 0 asks for exclusive access, so the open fails while another process
            // holds the port.
            IntPtr archivo = CreateFile(ruta, GENERIC_WRITE, 0, IntPtr.Zero,
                                        OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            if (archivo == INVALIDO)
                return "no se pudo abrir " + ruta + " (error " +
                       Marshal.GetLastWin32Error() + ")";

            try
            {
                int escritos;
                if (!WriteFile(archivo, datos, datos.Length, out escritos, IntPtr.Zero))
                    return "no se pudo escribir (error " + Marshal.GetLastWin32Error() + ")";
                // A short write counts as failure, so Main resends the whole pulse through the
                // queue.
                if (escritos != datos.Length)
                    return "se escribieron " + escritos + " de " + datos.Length;
                // Null is the success signal Main checks; every other return is a message
                // describing the failure.
                return null;
            }
            finally
            {
                // Runs on every return path after a successful open, including the failure returns
                // above.
                CloseHandle(archivo);
            }
        }

        // El camino de siempre: entregarlo a Windows y que él le hable a la impresora.
        private static int PorLaCola(string impresora, byte[] pulso)
        {
            IntPtr h;
            // The outer catch turns any exception, such as a failed P/Invoke load, into a printed
            // message and exit code 1.
            try
            {
                if (!OpenPrinter(impresora, out h, IntPtr.Zero))
                {
                    Console.WriteLine("no se pudo abrir la impresora " + impresora +
                                      " (error " + Marshal.GetLastWin32Error() + ")");
                    return 1;
                }

                try
                {
                    DOC_INFO_1 di = new DOC_INFO_1();
                    di.pDocName = "Gaveta";
                    di.pDataType = "RAW";

                    // Level 1 tells the spooler that di has the DOC_INFO_1 layout.
                    if (!StartDocPrinter(h, 1, di))
                    {
                        Console.WriteLine("no se pudo iniciar el trabajo (error " +
                                          Marshal.GetLastWin32Error() + ")");
                        return 1;
                    }

                    try
                    {
                        // Los bytes deben llegar tal cual a la impresora.
                        IntPtr buffer = Marshal.AllocCoTaskMem(pulso.Length);
                        try
                        {
                            Marshal.Copy(pulso, 0, buffer, pulso.Length);
                            int escritos;
                            // Only the return value is checked here; unlike the direct path,
                            // escritos is not compared with the pulse length.
                            if (!WritePrinter(h, buffer, pulso.Length, out escritos))
                            {
                                Console.WriteLine("no se pudo escribir (error " +
                                                  Marshal.GetLastWin32Error() + ")");
                                return 1;
                            }
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(buffer);
                        }
                    }
                    finally
                    {
                        // The nested finally blocks run in order: free the buffer, end the
                        // document, close the printer. This happens even when WritePrinter fails.
                        EndDocPrinter(h);
                    }
                }
                finally
                {
                    ClosePrinter(h);
                }

                // Reached only when every spooler call succeeded.
                Console.WriteLine("ok-cola");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }
    }
}
