/*
 * Holds a company's display name, legal name, tax identifier and database connection details, and
 * builds the label shown for it.
 */
namespace Evvodex.CyroZo
{
    class Empresa
    {
        /// <summary>
        /// Falls back in order: name plus Rut, name alone, legal name, then the database name; e.g.
        /// Nombre "A" with empty Rut yields "A".
        /// </summary>
        public string Titulo
        {
            get
            {
                if (Nombre != "" && Rut != "") return Nombre + "  ·  " + Rut;
                if (Nombre != "") return Nombre;
                if (Rsocial != "") return Rsocial;
                return Base;
            }
        }
        public string Detalle
        {
            get
            {
                if (Rsocial != "" && Rsocial != Nombre) return Rsocial;
                return "";
            }
        }
        public override string ToString() { return Titulo; }
        public int Id = 0;
        public string Nombre = "";
        public string Rsocial = "";
        public string Rut = "";
        public string Base = "";
        public string Host = "";
        public string Usuario = "";
        public string Clave = "";
        public int Puerto = 0;
        public int Codigo = 0;
    }
}
