/*
 * One engine process as the tray shows it: its name (also the prefix of its settings), what it
 * does, a detail line, whether it is switched on and whether it runs.
 */
namespace Evvodex.Servicios
{
    internal class Servicio
    {
        public string Nombre      = "";
        public string Descripcion = "";
        public string Detalle     = "";
        public bool   Activo;
        public bool   Corriendo;
        /// <summary>
        /// The switch's state while nothing is stored yet.
        /// </summary>
        public bool   PorDefecto;

        public Servicio(string nombre, string descripcion, bool porDefecto)
        {
            Nombre = nombre;
            Descripcion = descripcion;
            PorDefecto = porDefecto;
        }
    }
}
