/*
 * Holds a replica setup result in public mutable fields, each starting empty, false or at a
 * default port.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Evvodex.Comun;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Que devolvio la caja cuando se registro esta caja como esclava.
    /// </summary>
    internal class ResultadoEsclava
    {
        /// <summary>
        /// Starts false, so a result left unfilled reads as a failure.
        /// True si la caja respondio bien; en ese caso <see cref="Error"/> esta vacio.
        /// </summary>
        public bool Ok = false;
        /// <summary>Por que fallo la llamada a la caja. Vacio si <see cref="Ok"/> es true.</summary>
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
