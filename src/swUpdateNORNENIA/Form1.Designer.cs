namespace swUpdateNORNENIA
{
    partial class Form1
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
            this.components = new System.ComponentModel.Container();
            this.m_labelIpAddress = new System.Windows.Forms.Label();
            this.m_textBoxIpAddress = new System.Windows.Forms.TextBox();
            this.m_buttonConnect = new System.Windows.Forms.Button();
            this.m_labelOldSwVersion = new System.Windows.Forms.Label();
            this.m_labelOldFpgaVersion = new System.Windows.Forms.Label();
            this.m_labelNewSwVersion = new System.Windows.Forms.Label();
            this.m_labelNewFpgaVersion = new System.Windows.Forms.Label();
            this.m_labelFpgaUpdateNecessary = new System.Windows.Forms.Label();
            this.m_buttonUpdate = new System.Windows.Forms.Button();
            this.m_buttonCancel = new System.Windows.Forms.Button();
            this.m_progressBar = new System.Windows.Forms.ProgressBar();
            this.m_labelStatus = new System.Windows.Forms.Label();
            this.m_timer = new System.Windows.Forms.Timer(this.components);
            this.m_backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // m_labelIpAddress
            // 
            this.m_labelIpAddress.AutoSize = true;
            this.m_labelIpAddress.Location = new System.Drawing.Point(12, 15);
            this.m_labelIpAddress.Text = "IP address:";
            // 
            // m_textBoxIpAddress
            // 
            this.m_textBoxIpAddress.Location = new System.Drawing.Point(100, 12);
            this.m_textBoxIpAddress.Size = new System.Drawing.Size(160, 20);
            // 
            // m_buttonConnect
            // 
            this.m_buttonConnect.Location = new System.Drawing.Point(272, 10);
            this.m_buttonConnect.Size = new System.Drawing.Size(90, 23);
            this.m_buttonConnect.Text = "Connect";
            this.m_buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // m_labelOldSwVersion
            // 
            this.m_labelOldSwVersion.AutoSize = true;
            this.m_labelOldSwVersion.Location = new System.Drawing.Point(12, 50);
            this.m_labelOldSwVersion.Text = "Old SW version:";
            // 
            // m_labelOldFpgaVersion
            // 
            this.m_labelOldFpgaVersion.AutoSize = true;
            this.m_labelOldFpgaVersion.Location = new System.Drawing.Point(12, 75);
            this.m_labelOldFpgaVersion.Text = "Old FPGA version:";
            // 
            // m_labelNewSwVersion
            // 
            this.m_labelNewSwVersion.AutoSize = true;
            this.m_labelNewSwVersion.Location = new System.Drawing.Point(200, 50);
            // 
            // m_labelNewFpgaVersion
            // 
            this.m_labelNewFpgaVersion.AutoSize = true;
            this.m_labelNewFpgaVersion.Location = new System.Drawing.Point(200, 75);
            // 
            // m_labelFpgaUpdateNecessary
            // 
            this.m_labelFpgaUpdateNecessary.AutoSize = true;
            this.m_labelFpgaUpdateNecessary.Location = new System.Drawing.Point(12, 100);
            this.m_labelFpgaUpdateNecessary.Text = "FPGA update necessary:";
            // 
            // m_buttonUpdate
            // 
            this.m_buttonUpdate.Enabled = false;
            this.m_buttonUpdate.Location = new System.Drawing.Point(12, 130);
            this.m_buttonUpdate.Size = new System.Drawing.Size(90, 23);
            this.m_buttonUpdate.Text = "Update";
            this.m_buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // m_buttonCancel
            // 
            this.m_buttonCancel.Enabled = false;
            this.m_buttonCancel.Location = new System.Drawing.Point(112, 130);
            this.m_buttonCancel.Size = new System.Drawing.Size(90, 23);
            this.m_buttonCancel.Text = "Cancel";
            this.m_buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // m_progressBar
            // 
            this.m_progressBar.Location = new System.Drawing.Point(12, 165);
            this.m_progressBar.Size = new System.Drawing.Size(350, 23);
            // 
            // m_labelStatus
            // 
            this.m_labelStatus.AutoSize = true;
            this.m_labelStatus.Location = new System.Drawing.Point(12, 200);
            // 
            // m_timer
            // 
            this.m_timer.Interval = 1000;
            this.m_timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // m_backgroundWorker
            // 
            this.m_backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.m_backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(376, 230);
            this.Controls.Add(this.m_labelIpAddress);
            this.Controls.Add(this.m_textBoxIpAddress);
            this.Controls.Add(this.m_buttonConnect);
            this.Controls.Add(this.m_labelOldSwVersion);
            this.Controls.Add(this.m_labelOldFpgaVersion);
            this.Controls.Add(this.m_labelNewSwVersion);
            this.Controls.Add(this.m_labelNewFpgaVersion);
            this.Controls.Add(this.m_labelFpgaUpdateNecessary);
            this.Controls.Add(this.m_buttonUpdate);
            this.Controls.Add(this.m_buttonCancel);
            this.Controls.Add(this.m_progressBar);
            this.Controls.Add(this.m_labelStatus);
            this.Text = "swUpdateNORNENIA";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label m_labelIpAddress;
        private System.Windows.Forms.TextBox m_textBoxIpAddress;
        private System.Windows.Forms.Button m_buttonConnect;
        private System.Windows.Forms.Label m_labelOldSwVersion;
        private System.Windows.Forms.Label m_labelOldFpgaVersion;
        private System.Windows.Forms.Label m_labelNewSwVersion;
        private System.Windows.Forms.Label m_labelNewFpgaVersion;
        private System.Windows.Forms.Label m_labelFpgaUpdateNecessary;
        private System.Windows.Forms.Button m_buttonUpdate;
        private System.Windows.Forms.Button m_buttonCancel;
        private System.Windows.Forms.ProgressBar m_progressBar;
        private System.Windows.Forms.Label m_labelStatus;
        private System.Windows.Forms.Timer m_timer;
        private System.ComponentModel.BackgroundWorker m_backgroundWorker;
    }
}
