namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.flp_Slots = new System.Windows.Forms.FlowLayoutPanel();
            this.p_Buttons = new System.Windows.Forms.FlowLayoutPanel();
            this.btn_Start = new System.Windows.Forms.Button();
            this.btn_Stop = new System.Windows.Forms.Button();
            this.pb_Busy = new System.Windows.Forms.ProgressBar();
            this.tb_Log = new System.Windows.Forms.TextBox();
            this.ss_Status = new System.Windows.Forms.StatusStrip();
            this.sl_Status = new System.Windows.Forms.ToolStripStatusLabel();
            this.SuspendLayout();

            this.flp_Slots.Dock = System.Windows.Forms.DockStyle.Top;
            this.flp_Slots.AutoSize = true;
            this.flp_Slots.Name = "flp_Slots";

            this.btn_Start.Name = "btn_Start";
            this.btn_Start.Text = "Start";
            this.btn_Start.Click += new System.EventHandler(this.btn_Start_Click);
            this.btn_Stop.Name = "btn_Stop";
            this.btn_Stop.Text = "Stop";
            this.btn_Stop.Enabled = false;
            this.btn_Stop.Click += new System.EventHandler(this.btn_Stop_Click);
            this.pb_Busy.Name = "pb_Busy";
            this.pb_Busy.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.pb_Busy.Visible = false;
            this.p_Buttons.Dock = System.Windows.Forms.DockStyle.Top;
            this.p_Buttons.Height = 32;
            this.p_Buttons.Name = "p_Buttons";
            this.p_Buttons.Controls.Add(this.btn_Start);
            this.p_Buttons.Controls.Add(this.btn_Stop);
            this.p_Buttons.Controls.Add(this.pb_Busy);

            this.tb_Log.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb_Log.Multiline = true;
            this.tb_Log.ReadOnly = true;
            this.tb_Log.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tb_Log.Name = "tb_Log";

            this.ss_Status.Items.Add(this.sl_Status);
            this.ss_Status.Name = "ss_Status";
            this.sl_Status.Name = "sl_Status";

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1100, 700);
            this.Controls.Add(this.tb_Log);
            this.Controls.Add(this.p_Buttons);
            this.Controls.Add(this.flp_Slots);
            this.Controls.Add(this.ss_Status);
            this.Name = "MainForm";
            this.Text = "Cordonel pre-adjustment";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.FlowLayoutPanel flp_Slots;
        private System.Windows.Forms.FlowLayoutPanel p_Buttons;
        private System.Windows.Forms.Button btn_Start;
        private System.Windows.Forms.Button btn_Stop;
        private System.Windows.Forms.ProgressBar pb_Busy;
        private System.Windows.Forms.TextBox tb_Log;
        private System.Windows.Forms.StatusStrip ss_Status;
        private System.Windows.Forms.ToolStripStatusLabel sl_Status;
    }
}
