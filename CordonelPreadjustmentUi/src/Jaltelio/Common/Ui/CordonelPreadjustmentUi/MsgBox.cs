/*
 * Shows a fixed-size dialog with a title, a multiline message, an icon and one button, and reports
 * button clicks through ButtonClicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi
{
    public partial class MsgBox : Form
    {
        public MsgBox(string Title, string Msg, string ButtonText = "Ok", Icon Icon = null)
        {
            InitializeComponent();
            if (Icon == null)
                Icon = SystemIcons.Information;

            this.Icon = Icon;
            this.Text = Title;
            this.txt.Text = Msg;
            this.btn.Text = ButtonText;
        }

        public event EventHandler ButtonClicked;
        void btn_Click(object sender, EventArgs e)
        {
            // Clicking does not close the form; the button is passed as the sender.
            this.ButtonClicked?.Invoke(sender, EventArgs.Empty);
        }
    }
}
