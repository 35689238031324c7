/*
 * Entry point that starts the cash-desk window and shows an error notice instead of crashing if
 * startup or the message loop throws.
 */
using System;
using System.Windows.Forms;

namespace Evvodex.CyroZo
{
    static class Programa
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                // Must run before any window is created, or Windows Forms throws.
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                System.Windows.Forms.Application.Run(new VentanaCyroZo());
            }
            catch (Exception ex)
            {
                Aviso.Mostrar(null, "No se pudo abrir Altiro Caja", ex.Message, TipoAviso.Error);
            }
        }
    }
}
