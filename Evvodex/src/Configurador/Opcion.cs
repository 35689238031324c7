/*
 * Holds one selectable option that pairs an internal key, Clave, with the text users see, Texto.
 */
using System.Windows.Forms;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace Evvodex.Configurador
{
    internal class Opcion
    {
        public string Clave;
        public string Texto;
        public Opcion(string clave, string texto)
        {
            Clave = clave;
            Texto = texto;
        }
        /// <summary>
        /// List controls display items through ToString, so users see Texto while code reads Clave.
        /// </summary>
        public override string ToString()
        {
            return Texto;
        }
    }
}
