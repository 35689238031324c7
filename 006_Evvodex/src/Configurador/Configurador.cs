/*
 * Three field-only records whose ToString overrides give their display text, with string fields
 * starting empty rather than null.
 */
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Evvodex.Comun;

namespace Evvodex.Configurador
{
    internal class TerminalDto
    {
        public int Codigo;
        public string Nombre = "";
        /// <summary>
        /// Starts at 1, so a new terminal counts as active unless set otherwise.
        /// </summary>
        public int Activo = 1;
        public bool TieneSerie;
        /// <summary>
        /// Codigo 7, Nombre "Entrada", TieneSerie true yields "7 · Entrada   (con licencia)".
        /// </summary>
        public override string ToString() { return Codigo + " · " + Nombre + (TieneSerie ? "   (con licencia)" : ""); }
    }

    internal class ItemDto
    {
        public int Codigo;
        public string Nombre = "";
        public override string ToString() { return Nombre; }
    }

    internal class Respuesta
    {
        public bool Ok;
        public string Motivo = "";
        public string Json = "";
    }
}
