/*
 * Entry point: asks Seguridad whether the user may come in (the central decides) and, when it
 * lets them, opens the Configurador's window. Start, refusal and failures go to
 * tec_config-registro.log.
 */
using System;
using System.Windows.Forms;

namespace Evvodex.Configurador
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
                Conexion.Registrar("inicio del configurador en " + ApiCliente.Carpeta);
                if (!Seguridad.Pedir())
                {
                    Conexion.Registrar("seguridad: no se dejo entrar");
                    return;
                }
                Application.Run(new VentanaConfigurador());
            }
            catch (Exception ex)
            {
                Conexion.Registrar("error: " + ex);
                MessageBox.Show(ex.Message, "EVVODEX - Configurador", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
