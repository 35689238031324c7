/*
 * Holds a replica setup result in public mutable fields, each starting empty, false or at a
 * default port.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Evvodex.Comun;

namespace Evvodex.CyroZo
{
    internal class ResultadoEsclava
    {
        /// <summary>
        /// Starts false, so a result left unfilled reads as a failure.
        /// </summary>
        public bool Ok = false;
        public string Error = "";
        public string Base = "";
        public string Usuario = "";
        public string Clave = "";
        public string ClaveRoot = "";
        public int Puerto = 3306;
        public string Motor = "";
        public bool InstaloMotor = false;
    }
}
