/*
 * Enumerates four notice kinds, where Info is zero and therefore the default value.
 */
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    internal enum TipoAviso { Info, Pregunta, Alerta, Error }

}
