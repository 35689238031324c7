/*
 * Entry point: runs the tray (an ApplicationContext with no window) on the STA thread, and shows
 * the reason instead of crashing if startup or the message loop throws.
 */
using System;
using System.Windows.Forms;

namespace Evvodex.Servicios
{
    static class Programa
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                // Must run before any window is created, or Windows Forms throws.
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Tray());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo abrir EVVODEX Servicios",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
