/*
 * Starts the configurator form on an STA thread and shows the message of any escaping exception.
 */
using System;
using System.Windows.Forms;

namespace _6450_0118_Configurator
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // That includes failures thrown by the form constructor's bridge initialization.
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Configuration Error");
            }
        }
    }
}
