/*
 * A Windows Forms front end that runs a firmware update of one unit through a fwUpdateController,
 * which is kept in m_controller and created anew on each Connect click. Connect sets the new
 * versions, connects, reads the old versions and checks compatibility. Update sends the new
 * version and starts a BackgroundWorker for TransferFirmware. When the transfer completes, the
 * form flushes the data, writes the signature, resets the FPGA if needed and resets the system.
 * One timer sends keep-alives while the form waits for Update and polls progress while the worker
 * runs. Every end or failure goes through SetStartState.
 */
using System;
using System.Windows.Forms;

namespace swUpdateNORNENIA
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// InitializeComponent must run first, because the labels are null until it creates them.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            m_labelNewSwVersion.Text = "New SW version: " + m_NEW_SW_VERSION;
            m_labelNewFpgaVersion.Text = "New FPGA version: " + m_NEW_FPGA_VERSION;
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            // Only an empty box is caught; any other text goes to connect unchanged.
            if (m_textBoxIpAddress.Text == "")
            {
                MessageBox.Show("Please enter the IP address of the NORNENIA unit.");
                return;
            }
            // The versions are set before connect and detection, in the same order the test helper
            // Detect uses.
            m_controller = new fwUpdateController();
            m_controller.SetNewVersions(m_NEW_SW_VERSION, m_NEW_FPGA_VERSION);
            if (!m_controller.connect(m_textBoxIpAddress.Text))
            {
                MessageBox.Show("connection failed");
                SetStartState();
                return;
            }
            if (!m_controller.detectOldVersionsViaCmdFwUpdateStart())
            {
                MessageBox.Show("The unit refused the update or did not answer.");
                SetStartState();
                return;
            }
            m_labelOldSwVersion.Text = "Old SW version: " + m_controller.GetOldSwVersion();
            m_labelOldFpgaVersion.Text = "Old FPGA version: " + m_controller.GetOldFpgaVersion();
            m_labelFpgaUpdateNecessary.Text = "FPGA update necessary: " + (m_controller.IsFpgaUpdateNecessary() ? "yes" : "no");
            // cancelUpdate comes before SetStartState because SetStartState disconnects.
            if (m_controller.areSwVersionsIncompatible())
            {
                MessageBox.Show("This tool cannot update from SW version " + m_controller.GetOldSwVersion() + ".");
                m_controller.cancelUpdate();
                SetStartState();
                return;
            }
            m_buttonConnect.Enabled = false;
            m_buttonUpdate.Enabled = true;
            m_buttonCancel.Enabled = true;
            m_labelStatus.Text = "connected";
            // With no worker busy, each 1000 ms tick sends a keep-alive.
            m_timer.Start();
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            // Stopping the timer first means no tick fires while a MessageBox below runs its modal
            // loop.
            m_timer.Stop();
            m_buttonUpdate.Enabled = false;
            m_buttonCancel.Enabled = false;
            if (!m_controller.sendNewSwVersionIfPossible())
            {
                MessageBox.Show("The unit did not accept the new SW version.");
                m_controller.cancelUpdate();
                SetStartState();
                return;
            }
            // The polled byte count must stay within 0..Maximum, or the ProgressBar throws. In the
            // tests both values end at 3060.
            m_progressBar.Maximum = m_controller.CalculateSizeOfFirmwarePackage();
            m_progressBar.Value = 0;
            // The worker is started before the timer, so the next tick sees IsBusy and polls
            // progress instead of sending a keep-alive.
            m_backgroundWorker.RunWorkerAsync();
            m_timer.Start();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            m_controller.cancelUpdate();
            SetStartState();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (m_backgroundWorker.IsBusy)
            {
                m_progressBar.Value = m_controller.GetBytesTransferred();
                m_labelStatus.Text = m_controller.IsFpgaUpdateRunning() ? "sending FPGA and failsafe" : "sending main application";
            }
            else if (!m_controller.keepAlive())
            {
                SetStartState();
                MessageBox.Show("connection lost");
            }
        }

        /// <summary>
        /// Runs on a worker thread; the bool result reaches backgroundWorker_RunWorkerCompleted
        /// through e.Result.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            e.Result = m_controller.TransferFirmware();
        }

        /// <summary>
        /// Runs back on the UI thread after the transfer. On success it follows the same order as
        /// the tests' Update helper.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (!(bool)e.Result)
            {
                try
                {
                    m_controller.cancelUpdate();
                }
                catch (Exception)
                {
                    // the cancel stops at a unit whose connection was lost
                }
                SetStartState();
                MessageBox.Show("update failed");
                return;
            }
            m_progressBar.Value = m_controller.GetBytesTransferred();
            m_controller.FlushData();
            m_controller.WriteSignature();
            if (m_controller.IsFpgaUpdateNecessary())
                m_controller.FpgaReset();
            m_controller.SystemReset();
            // The status is set after SetStartState, which would otherwise overwrite it with "not
            // connected".
            SetStartState();
            m_labelStatus.Text = "update finished";
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // m_controller stays null until the first Connect click with a non-empty address.
            if (m_controller != null)
                m_controller.disconnect();
        }

        /// <summary>
        /// Calls disconnect on m_controller, so it is reached only after a Connect click has
        /// created one.
        /// </summary>
        private void SetStartState()
        {
            m_timer.Stop();
            m_controller.disconnect();
            m_buttonConnect.Enabled = true;
            m_buttonUpdate.Enabled = false;
            m_buttonCancel.Enabled = false;
            m_labelStatus.Text = "not connected";
        }

        private const string m_NEW_SW_VERSION = "2.30";
        private const string m_NEW_FPGA_VERSION = "1.10";
        private fwUpdateController m_controller;
    }
}
