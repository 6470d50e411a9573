/*
 * Drives one TCP connection to a device during a firmware update by sending plain ASCII commands
 * that start with FWUPDATE: and reading ASCII replies. Connecting takes two calls: one begins the
 * connect and a later one waits up to 3 s for it to finish, so a caller can start many connections
 * before waiting on any. The reply to the START command is parsed into the device's current
 * software and FPGA versions, which set the flags that decide whether an FPGA update is needed and
 * which command sequence the device gets. Firmware chunks are sent on a BackgroundWorker, and
 * callers poll volatile busy and error flags to wait for them. A null socket means not connected,
 * and the command methods check this first and return a fixed default.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace swUpdateNORNENIA
{
    public class fwUpdate
    {
        /// <summary>
        /// The handlers are attached once here, so every later RunWorkerAsync call reuses them.
        /// </summary>
        public fwUpdate(int port)
        {
            m_Port = port;
            m_BackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(BackgroundWorker_DoWork);
            m_BackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);
        }

        public int GetPort()
        {
            return m_Port;
        }

        /// <summary>
        /// Only the major part of the software version is parsed. For "3.05", IndexOf('.') gives 1
        /// and the major is 3. A version with no dot passes -1 to Substring and throws. The FPGA
        /// version is kept as given and later compared as a plain string.
        /// </summary>
        public void SetNewVersions(string swVersion, string fpgaVersion)
        {
            m_NewSwVersion = swVersion;
            m_NewFpgaVersion = fpgaVersion;
            int pointPos = m_NewSwVersion.IndexOf('.');
            m_newMajorSwVersion = Convert.ToInt32(m_NewSwVersion.Substring(0, pointPos));
        }

        public void SetSizeFirmwarePackage(int sizeFirmwarePackage)
        {
            m_sizeFirmwarePackage = sizeFirmwarePackage;
        }

        public bool IsFpgaUpdateNecessary()
        {
            return m_FpgaUpdateNecessary;
        }

        public bool IsFpgaUpdateRunning()
        {
            return m_FpgaUpdateRunning;
        }

        public string GetOldSwVersion()
        {
            return m_OldSwVersion;
        }

        public string GetOldFpgaVersion()
        {
            return m_OldFpgaVersion;
        }

        /// <summary>
        /// True only when the old and new majors lie on opposite sides of 3. Old 2 with new 3 is
        /// incompatible, while old 3 with new 4 is not. With no socket the versions count as
        /// compatible.
        /// </summary>
        public bool areSwVersionsIncompatible()
        {
            if (!IsConnected())
                return false;
            if ((m_oldMajorSwVersion < 3 && m_newMajorSwVersion >= 3) ||
                 (m_oldMajorSwVersion >= 3 && m_newMajorSwVersion < 3))
                return true;
            return false;
        }

        /// <summary>
        /// Passes for 2.20 and later: 2.19 fails, while 2.20 and 3.0 pass. The minor is compared as
        /// an integer, so "2.5" has minor 5 and fails. Returning true without a socket keeps
        /// unconnected entries from failing the controller's all-must-pass check.
        /// </summary>
        public bool isOldSwVersionAtLeast0220()
        {
            if (!IsConnected())
                return true;
            if (((m_oldMajorSwVersion == 2) && (m_oldMinorSwVersion >= 20)) ||
                 (m_oldMajorSwVersion > 2))
                return true;
            return false;
        }

        /// <summary>
        /// Busy is set and the old error cleared before the worker starts, so a poller never sees
        /// stale state. When there is no socket, no flag changes and a poller sees the send as
        /// already done. The previous send must have finished first, because BackgroundWorker will
        /// not start while it is busy.
        /// </summary>
        public void SendBytesASync(byte[] longBytes)
        {
            if (!IsConnected()) return;
            m_ASyncDataSendInProgress = true;
            m_ErrorDuringASyncDataSend = false;
            m_BackgroundWorker.RunWorkerAsync(longBytes);
        }

        private void BackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Runs on a worker thread. It sends the whole chunk, pauses 30 ms, then blocks for
                // one reply. The reply paces the transfer, and its text is not checked.
                m_Socket.Send((byte[])e.Argument);
                System.Threading.Thread.Sleep(30);
                getResponse();
            }
            catch (Exception)
            {
                // Any send or receive failure lands here, including the 20 s socket timeouts. The
                // error flag is set before busy clears, so a poller that sees the send finished
                // also sees the error.
                m_ErrorDuringASyncDataSend = true;
                m_ASyncDataSendInProgress = false;
            }
        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Raised after DoWork ends whether or not it failed, so this also clears busy after a
            // successful send.
            m_ASyncDataSendInProgress = false;
        }

        public bool IsASyncDataSendInProgress()
        {
            return m_ASyncDataSendInProgress;
        }

        public bool HasErrorDuringASyncDataSend()
        {
            return m_ErrorDuringASyncDataSend;
        }

        /// <summary>
        /// Example trace: "SW:2.21,FPGA:1.7\r\n" leaves "FPGA:1.7\r\n" after the comma and
        /// "1.7\r\n" after the colon. One \r and one \n are then removed, giving "1.7". The part
        /// before the comma, "SW:2.21", yields "2.21", which is major 2 and minor 21.
        /// </summary>
        private void detectFpgaUpdateNecessary(string oldVersion)
        {
            if (!IsConnected())
                return;
            try
            {
                int pos1 = oldVersion.IndexOf(',');
                string fpgaVStr = oldVersion.Substring(pos1 + 1, oldVersion.Length - pos1 - 1);
                int pos4 = fpgaVStr.IndexOf(':');
                string fpgaVerStr = fpgaVStr.Substring(pos4 + 1, fpgaVStr.Length - pos4 - 1);
                int pos5 = fpgaVerStr.IndexOf('\r');
                if (pos5 != -1)
                {
                    fpgaVerStr = fpgaVerStr.Remove(pos5, 1);
                }
                int pos6 = fpgaVerStr.IndexOf('\n');
                if (pos6 != -1)
                {
                    fpgaVerStr = fpgaVerStr.Remove(pos6, 1);
                }
                // Once set to true, nothing in this class resets the flag.
                if (fpgaVerStr != m_NewFpgaVersion)
                    m_FpgaUpdateNecessary = true;
                m_OldFpgaVersion = fpgaVerStr;
                int pos2 = oldVersion.IndexOf(',');
                string versionStr = oldVersion.Substring(0, pos2);
                int pos3 = versionStr.IndexOf(':');
                string oldSwVersStr = versionStr.Substring(pos3 + 1, versionStr.Length - pos3 - 1);
                int pos7 = oldSwVersStr.IndexOf('.');
                m_oldMajorSwVersion = Convert.ToInt32(oldSwVersStr.Substring(0, pos7));
                m_oldMinorSwVersion = Convert.ToInt32(oldSwVersStr.Substring(pos7 + 1, oldSwVersStr.Length - pos7 - 1));
                // The detailed command sequence applies from 1.12 upward: 1.11 does not qualify,
                // while 1.12 and 2.0 do.
                if (((m_oldMajorSwVersion == 1) && (m_oldMinorSwVersion > 11)) ||
                    (m_oldMajorSwVersion > 1))
                    m_OldSwSupportsDetailledUpdateWorkflow = true;
                m_OldSwVersion = oldSwVersStr;
                // Software 1.0 to 1.2 always forces the FPGA update, even if the FPGA version
                // matches.
                if ((m_oldMajorSwVersion == 1) && (m_oldMinorSwVersion <= 2))
                    m_FpgaUpdateNecessary = true;
            }
            catch (Exception)
            {
                // Any parse failure, such as a missing comma, colon or dot or a non-numeric part,
                // counts as needing the FPGA update. Fields assigned before the failure keep their
                // new values.
                m_FpgaUpdateNecessary = true;
            }
        }

        /// <summary>
        /// Reads with a single Receive into the 4000-byte buffer and decodes the bytes as ASCII. If
        /// zero bytes arrive, the previously stored reply is returned unchanged. Any receive
        /// failure is rethrown as a plain Exception. With no socket it returns an empty string.
        /// </summary>
        private string getResponse()
        {
            int bytesRec = 0;
            if (!IsConnected())
                return "";
            try
            {
                if ((bytesRec = m_Socket.Receive(m_RcvData)) > 0)
                {
                    System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                    m_Response = encoding.GetString(m_RcvData, 0, bytesRec);
                }
            }
            catch (Exception)
            {
                throw new Exception("Exception in Socket Receive");
            }
            return m_Response;
        }

        public bool StartConnect2NORNENIA(String ipAddressString)
        {
            try
            {
                // Uses the first address returned for the name, on an IPv4 TCP socket. The connect
                // is only begun here, and any failure leaves the socket null, which means not
                // connected.
                IPEndPoint endpoint = new IPEndPoint(Dns.GetHostAddresses(ipAddressString)[0], m_Port);
                m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_ConnectResult = m_Socket.BeginConnect(endpoint, null, null);
            }
            catch (Exception)
            {
                m_Socket = null;
                return false;
            }
            return true;
        }

        public bool FinishConnect2NORNENIA()
        {
            try
            {
                // Waits at most 3000 ms. On timeout the socket is closed and nulled, so later
                // commands on this entry do nothing.
                if (m_ConnectResult.AsyncWaitHandle.WaitOne(3000, true))
                {
                    m_Socket.EndConnect(m_ConnectResult);
                }
                else
                {
                    m_Socket.Close();
                    m_Socket = null;
                    return false;
                }
                // NoDelay sends the short commands at once. The 20 s timeouts make a silent device
                // surface as an exception instead of blocking forever.
                m_Socket.NoDelay = true;
                m_Socket.SendTimeout = 20000;
                m_Socket.ReceiveTimeout = 20000;
            }
            catch (Exception)
            {
                m_Socket.Close();
                m_Socket = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true if already disconnected. Nulling the socket turns every later command into
        /// a no-op.
        /// </summary>
        public bool disconnect()
        {
            if (!IsConnected())
                return true;
            try
            {
                m_Socket.Close();
                m_Socket = null;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Like the other single commands below, it sends one ASCII string, reads no reply and then
        /// pauses 20 ms. A send failure propagates to the caller.
        /// </summary>
        public void StartMainappUpdate()
        {
            if (!IsConnected())
                return;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:MAINAPP");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
        }
        
        public void FlushData()
        {
            if (!IsConnected())
                return;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:FLUSHDATA");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
        }

        public void FpgaReset()
        {
            if (!IsConnected())
                return;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:FPGARESET");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
        }

        public void SystemReset()
        {
            if (!IsConnected())
                return;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:RESET");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
        }

        public void WriteSignature()
        {
            if (!IsConnected())
                return;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:WRITESIGNATURE");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
        }

        public void cancelUpdate()
        {
            if (!IsConnected())
                return;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:CANCEL");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
        }

        /// <summary>
        /// Only switches the running flag on, and only when parsing the START reply found the FPGA
        /// update necessary.
        /// </summary>
        public void PrepareForFpgaUpdate()
        {
            if (!IsConnected())
                return;
            if (m_FpgaUpdateNecessary)
                m_FpgaUpdateRunning = true;
        }

        /// <summary>
        /// Acts only on devices that lack the detailed command sequence while in the FPGA phase. It
        /// re-sends START, which reparses the versions, and then repeats SECSTRING and FILELEN. The
        /// boolean result of the START step is ignored.
        /// </summary>
        public void PrepareForOrAfterFailsafeUpdate()
        {
            if (!IsConnected())
                return;
            if (m_FpgaUpdateNecessary && m_FpgaUpdateRunning && !m_OldSwSupportsDetailledUpdateWorkflow)
            {
                detectOldVersionsViaCmdFwUpdateStart();
                activateUpdateViaCmdsFwUpdateSecStringAndFileLen();
            }
        }
        
        /// <summary>
        /// Ends the FPGA phase. Only devices with the detailed command sequence then get the
        /// MAINAPP command, and older ones receive nothing here.
        /// </summary>
        public void PrepareForMainappUpdate()
        {
            if (!IsConnected())
                return;
            if (m_FpgaUpdateNecessary && m_FpgaUpdateRunning)
                m_FpgaUpdateRunning = false;
            if (m_OldSwSupportsDetailledUpdateWorkflow)
                StartMainappUpdate();
        }

        /// <summary>
        /// Not connected returns true. A receive failure, or a reply that starts with ERR either
        /// plain or after an escape sequence, disconnects this entry and returns false.
        /// </summary>
        public bool detectOldVersionsViaCmdFwUpdateStart()
        {
            if (!IsConnected())
                return true;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:START");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
            String response = "";
            try
            {
                response = getResponse();
            }
            catch (Exception)
            {
                disconnect();
                return false;
            } 
            if (response.StartsWith("ERR") || response.StartsWith("\x1b[1;31mERR"))
            {
                disconnect();
                return false;
            }
            detectFpgaUpdateNecessary(response);
            return true;
        }

        /// <summary>
        /// Only devices at 2.20 or later get NEWVERSIONS with both versions, and anything but an OK
        /// reply throws. Older devices are skipped with true. A receive failure disconnects this
        /// entry and returns false.
        /// </summary>
        public bool sendNewSwVersionIfPossible()
        {
            if (!IsConnected())
                return true;
            if (isOldSwVersionAtLeast0220())
            {
                m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:NEWVERSIONS SW:" + m_NewSwVersion + ",FPGA:" + m_NewFpgaVersion);
                m_Socket.Send(m_ClientData);
                System.Threading.Thread.Sleep(20);
                String response = "";
                try
                {
                    response = getResponse();
                }
                catch (Exception)
                {
                    disconnect();
                    return false;
                }
                if (!response.StartsWith("OK"))
                {
                    throw new Exception("New SW-Version is not accepted!");
                }
            }
            return true;
        }

        /// <summary>
        /// One reply to SECSTRING is read and discarded before FILELEN is sent. The size is
        /// zero-padded to 7 digits, or 8 for 2.20 and later, so 123456 becomes "0123456" or
        /// "00123456". SetSizeFirmwarePackage must run first, or the size sent is 0.
        /// </summary>
        public void activateUpdateViaCmdsFwUpdateSecStringAndFileLen()
        {
            if (!IsConnected())
                return;
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:SECSTRING 234234");
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
            getResponse();
            String noOfDigits = "0000000";
            if (isOldSwVersionAtLeast0220())
            {
                noOfDigits = "00000000";
            }
            m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:FILELEN " + m_sizeFirmwarePackage.ToString(noOfDigits));
            m_Socket.Send(m_ClientData);
            System.Threading.Thread.Sleep(20);
        }

        private bool IsConnected()
        {
            if (m_Socket == null)
                return false;
            return true;
        }

        /// <summary>
        /// Returns false without a socket or when the send fails. No reply is read.
        /// </summary>
        public bool keepAlive()
        {
            if (!IsConnected())
                return false;
            try
            {
                m_ClientData = m_ASCIIEncoding.GetBytes("FWUPDATE:KEEPALIVE");
                m_Socket.Send(m_ClientData);
                System.Threading.Thread.Sleep(20);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private byte[] m_ClientData;
        /// <summary>
        /// Filled by a single Receive, so a reply longer than 4000 bytes, or one split across
        /// packets, is cut to what that call returns.
        /// </summary>
        private byte[] m_RcvData = new byte[4000];
        private int m_sizeFirmwarePackage;
        private bool m_OldSwSupportsDetailledUpdateWorkflow = false;
        private bool m_FpgaUpdateNecessary = false;
        /// <summary>
        /// True from PrepareForFpgaUpdate until PrepareForMainappUpdate, and only for devices that
        /// need the FPGA update.
        /// </summary>
        private bool m_FpgaUpdateRunning = false;
        /// <summary>
        /// These stay 0 until a START reply has been parsed, which makes the version checks treat
        /// the device as major 0.
        /// </summary>
        private int m_oldMajorSwVersion;
        private int m_oldMinorSwVersion;
        private int m_newMajorSwVersion;
        private String m_Response = "";
        private String m_NewSwVersion = "";
        private String m_NewFpgaVersion = "";
        private String m_OldSwVersion = "";
        private String m_OldFpgaVersion = "";

        private System.Text.ASCIIEncoding m_ASCIIEncoding = new System.Text.ASCIIEncoding();
        private System.ComponentModel.BackgroundWorker m_BackgroundWorker = new System.ComponentModel.BackgroundWorker();
        private Socket m_Socket;
        private System.IAsyncResult m_ConnectResult;
        private int m_Port;
        /// <summary>
        /// Volatile because the worker thread writes these while the controller's thread polls
        /// them.
        /// </summary>
        private volatile bool m_ASyncDataSendInProgress = false;
        private volatile bool m_ErrorDuringASyncDataSend = false;
    }
}
