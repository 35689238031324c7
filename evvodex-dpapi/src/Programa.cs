/*
 * Reads all of standard input, checks the mode argument, then either protects the UTF-8 bytes with
 * machine-scoped DPAPI and prints base64, or decodes base64 and unprotects back to UTF-8 text;
 * usage problems exit 2, thrown exceptions exit 3.
 */
using System;
using System.Security.Cryptography;
using System.Text;

// Cifrado DPAPI ligado a la máquina (DataProtectionScope.LocalMachine). Modos:
//   evvodex-dpapi protect    -> dato por stdin -> base64 por stdout
//   evvodex-dpapi unprotect  -> base64 por stdin -> dato por stdout
internal static class Programa {
    private static int Main(string[] args) {
        if (args.Length < 1) {
            Console.Error.WriteLine("uso: evvodex-dpapi protect|unprotect  (el dato va por stdin)");
            return 2;
        }
        // Matching ignores case and outer spaces, so " Protect " selects protect.
        string modo = (args[0] ?? string.Empty).Trim().ToLowerInvariant();
        if (modo != "protect" && modo != "unprotect") {
            Console.Error.WriteLine("modo desconocido: " + modo);
            return 2;
        }
        string entrada = Console.In.ReadToEnd().Trim();  // base64 admite espacios alrededor; el ruido interno lo rechaza el propio decode
        // Whitespace-only input counts as empty and exits before any crypto call.
        if (entrada.Length == 0) {
            Console.Error.WriteLine("sin datos en stdin");
            return 2;
        }
        try {
            if (modo == "protect") {
                byte[] claro = Encoding.UTF8.GetBytes(entrada);
                // With no extra entropy, anyone on this machine using LocalMachine scope can
                // unprotect the result.
                byte[] cifrado = ProtectedData.Protect(claro, null, DataProtectionScope.LocalMachine);
                // Write, not WriteLine, so output has no trailing newline.
                Console.Out.Write(Convert.ToBase64String(cifrado));
            } else {
                byte[] cifrado = Convert.FromBase64String(entrada);
                byte[] claro = ProtectedData.Unprotect(cifrado, null, DataProtectionScope.LocalMachine);
                Console.Out.Write(Encoding.UTF8.GetString(claro));
            }
            return 0;
        } catch (Exception ex) {
            // Bad base64 and ciphertext from another machine both end here.
            Console.Error.WriteLine("dpapi: " + ex.GetType().Name + ": " + ex.Message);
            return 3;
        }
    }
}
