/*
 * Starts the Windows Forms app on an STA thread with visual styles and runs MainForm as the main
 * window. Any exception that escapes the message loop is shown in a message box before Main
 * returns.
 */
using System;
using System.Windows.Forms;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;

namespace CordonelPreadjustmentUi
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
    }


}
