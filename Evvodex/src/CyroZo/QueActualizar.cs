/*
 * Holds which data an update run brings, with catalogs and prices on and images off by default. It
 * turns that choice into command-line flags and a short readable summary.
 */
using System;

namespace Evvodex.CyroZo
{
    /// <summary>
    /// Lo que se trae en una actualizacion: catalogos, precios e imagenes.
    /// </summary>
    class QueActualizar
    {
        public bool Catalogos = true;
        public bool Precios = true;
        public bool Imagenes = false;
        public bool ForzarLocal = false;

        /// <summary>
        /// Appends a flag with a leading space for each option, then trims. The defaults give
        /// "--catalogos --precios", and no options give an empty string.
        /// </summary>
        public string Argumentos()
        {
            var s = new System.Text.StringBuilder();
            if (Catalogos) s.Append(" --catalogos");
            if (Precios) s.Append(" --precios");
            if (Imagenes) s.Append(" --imagenes");
            if (ForzarLocal) s.Append(" --forzar-local");
            return s.ToString().Trim();
        }

        /// <summary>
        /// ForzarLocal alone does not count as something to update.
        /// </summary>
        public bool Algo()
        {
            return Catalogos || Precios || Imagenes;
        }

        /// <summary>
        /// Joins the chosen names with " + ", for example "catalogos + imagenes"; when none is
        /// chosen it returns "nada".
        /// </summary>
        public string Resumen()
        {
            var s = new System.Text.StringBuilder();
            if (Catalogos) s.Append("catalogos");
            if (Precios) s.Append(s.Length > 0 ? " + precios" : "precios");
            if (Imagenes) s.Append(s.Length > 0 ? " + imagenes" : "imagenes");
            return s.Length > 0 ? s.ToString() : "nada";
        }
    }
}
