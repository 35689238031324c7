// Test helper: runs one of the built programs as its own process under Mono, as a user would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvodex.Tests
{
    internal static class Programas
    {
        /// <summary>The checkout's root folder (the one holding Evvodex.slnx).</summary>
        public static string Raiz
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(d, "Evvodex.slnx"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        /// <summary>A built exe, in its own project's output folder (same configuration as the tests).</summary>
        public static string Exe(string proyecto, string nombre)
        {
            string conf = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;
            return Path.Combine(Raiz, proyecto, "bin", conf, "net48", nombre);
        }

        public static int Correr(string exe, string args, string entrada, out string salida,
                                 string carpeta = null, IDictionary<string, string> entorno = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = carpeta ?? Path.GetDirectoryName(exe)
            };
            psi.EnvironmentVariables["PATH"] = Path.Combine(Raiz, "stubs", "bin") + ":" + psi.EnvironmentVariables["PATH"];
            if (entorno != null) foreach (var kv in entorno) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                if (entrada != null) p.StandardInput.Write(entrada);
                p.StandardInput.Close();
                salida = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Runs the scene nombre of the static class clase in a Mono process of its own: Mono's
        /// csharp.exe copied into dir, which then stands for the exe's folder, with a registry of its
        /// own there and the environment given (a null value removes a variable). The scene prints
        /// BIEN when all its checks pass.
        /// </summary>
        public static void Escena(string clase, string nombre, string dir, IDictionary<string, string> entorno, int espera)
        {
            File.Copy("/usr/lib/mono/4.5/csharp.exe", Path.Combine(dir, "csharp.exe"), true);
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "csharp.exe") + "\" -r:\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvodex.Tests.dll")
                + "\" -e \"Evvodex.Tests." + clase + ".Correr(\\\"" + nombre + "\\\");\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registro");
            foreach (var kv in entorno)
                if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key); else psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(psi))
            {
                var salida = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(espera)) p.Kill();
                Assert.True(salida.Result.Contains("BIEN"), nombre + ":\n" + salida.Result + error.Result);
            }
        }

        public static string CarpetaTemporal()
        {
            string d = Path.Combine(Path.GetTempPath(), "evvodex-prueba-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
