/*
 * Holds the reply from registering this till as a secondary till, starting as a failed, empty
 * result.
 */
namespace Evvodex.CyroZo
{
    /// <summary>
    /// Que devolvio la caja cuando se registro esta caja como esclava.
    /// </summary>
    internal class ResultadoEsclava
    {
        /// <summary>True si la caja respondio bien; en ese caso <see cref="Error"/> esta vacio.</summary>
        public bool Ok = false;
        /// <summary>Por que fallo la llamada a la caja. Vacio si <see cref="Ok"/> es true.</summary>
        public string Error = "";

        /// <summary>
        /// The remaining fields start empty, false or at the port value shown until the reply fills
        /// them.
        /// </summary>
        public string Base = "";
        public string Usuario = "";
        public string Clave = "";
        public string ClaveRoot = "";
        public int Puerto = 3306;
        public string Motor = "";
        public bool InstaloMotor = false;
    }
}
