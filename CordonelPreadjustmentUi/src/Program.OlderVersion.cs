/*
 * Runs MainForm as a WinForms app on an STA thread; an exception escaping the message loop is
 * shown in a message box, and then Main returns.
 */
using System;
using System.Windows.Forms;

namespace CordonelPreadjustmentUi
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
    }
}
