/*
 * Runs one firmware update across a fixed set of 32 connections to the same host, one per port,
 * sending each command to all of them and combining their results. The entry on port 5023 is the
 * base unit: a failure there aborts connect, version detection and version sending, while failures
 * on other ports are ignored. The firmware comes from three S-record files, fpga.flash,
 * failsafe.flash and mainapp.flash, read from the working directory. Each file is turned into
 * binary chunks that go to all connections in lockstep. SetNewVersions must run before
 * detectOldVersionsViaCmdFwUpdateStart, because parsing compares against the new FPGA version.
 * CalculateSizeOfFirmwarePackage must run before TransferFirmware, because FILELEN and the
 * progress counter use the sizes it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace swUpdateNORNENIA
{
    public class fwUpdateController
    {
        public void SetNewVersions(string swVersion, string fpgaVersion)
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                connection.SetNewVersions(swVersion, fpgaVersion);
            }
        }

        /// <summary>
        /// True if any connection needs the FPGA update. This sends the FPGA files to every
        /// connected device whenever a single one needs them.
        /// </summary>
        public bool IsFpgaUpdateNecessary()
        {
            bool result = false;
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (connection.IsFpgaUpdateNecessary())
                    result = true;
            }
            return result;
        }

        /// <summary>
        /// True if any connection is in the FPGA phase. TransferFirmware uses this to decide
        /// whether to send the FPGA and failsafe files.
        /// </summary>
        public bool IsFpgaUpdateRunning()
        {
            bool result = false;
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (connection.IsFpgaUpdateRunning())
                    result = true;
            }
            return result;
        }

        public int GetBytesTransferred()
        {
            return m_bytesTransferred;
        }

        /// <summary>
        /// Reads only the first entry, the base unit on port 5023.
        /// </summary>
        public string GetOldSwVersion()
        {
            return m_fwUpdates[0].GetOldSwVersion();
        }

        public string GetOldFpgaVersion()
        {
            return m_fwUpdates[0].GetOldFpgaVersion();
        }

        public void FlushData()
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                connection.FlushData();
            }
        }

        public void FpgaReset()
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                connection.FpgaReset();
            }
        }

        public void SystemReset()
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                connection.SystemReset();
            }
        }

        /// <summary>
        /// Waits 1 s before sending the command to every connection, then resets the progress
        /// counter so the next run starts from zero.
        /// </summary>
        public void WriteSignature()
        {
            System.Threading.Thread.Sleep(1000);
            foreach (fwUpdate connection in m_fwUpdates)
            {
                connection.WriteSignature();
            }
            m_bytesTransferred = 0;
        }

        public void cancelUpdate()
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                connection.cancelUpdate();
            }
        }

        /// <summary>
        /// Maps pairs of uppercase hex digits to bytes through a lookup of "00" to "FF". For
        /// example, "1A2B" becomes 0x1A, 0x2B. Lowercase digits or an odd length throw.
        /// </summary>
        private Byte[] StrToByteArray(String str)
        {
            Dictionary<String, byte> hexIndex = new Dictionary<String, byte>();
            byte j = 0x00;
            for (int i = 0; i <= 0xFF; i++)
            {
                hexIndex.Add(j.ToString("X2"), j);
                j++;
            }
            List<byte> hexRes = new List<byte>();
            for (int i = 0; i < str.Length; i += 2)
                hexRes.Add(hexIndex[str.Substring(i, 2)]);
            return hexRes.ToArray();
        }

        /// <summary>
        /// With sizeTest true, the file is only converted and counted, and nothing is sent. size
        /// returns the total converted bytes.
        /// </summary>
        private bool downloadFile2Bytes(String filename, bool sizeTest, out int size)
        {
            String completeLineStr;
            byte[] startByte = new Byte[0];
            byte[] completeLine = new Byte[0];
            size = 0;
            int pos;
            System.IO.StreamReader file;
            try
            {
                file = new System.IO.StreamReader(filename);
            }
            catch (System.Exception exp)
            {
                MessageBox.Show(exp.Message);
                return false;
            }
            String strLine;
            bool eof = false;
            while (eof == false)
            {
                pos = 0;
                completeLine = new Byte[0];
                // Reads up to 204 lines per chunk. Skipped records still count toward the 204, so
                // a chunk can hold fewer data lines.
                for (int j = 0; j < m_NO_OF_LINES_PER_SEND; j++)
                {
                    strLine = file.ReadLine();
                    if (strLine != null)
                    {
                        if (strLine[0] != 'S')
                        {
                            Console.WriteLine("Error in SREC-File (no 'S') !");
                            return false;
                        }
                        switch (strLine[1])
                        {
                            // continue inside the switch moves on to the next line of the for
                            // loop, skipping S0, S7, S8 and S9 records. Any type other than these
                            // or S1 to S3 aborts with false.
                            case '0':
                                completeLineStr = "S0";
                                continue;
                            case '1':
                                completeLineStr = "S1";
                                break;
                            case '2':
                                completeLineStr = "S2";
                                break;
                            case '3':
                                completeLineStr = "S3";
                                break;
                            case '7':
                                continue;
                            case '8':
                                continue;
                            case '9':
                                continue;
                            default:
                                return false;
                        }
                        // Each kept line becomes the two ASCII record-type bytes followed by the
                        // rest of the line as binary. For example, "S1" plus 38 hex digits gives 2
                        // + 19 = 21 bytes.
                        startByte = m_ASCIIEncoding.GetBytes(completeLineStr);
                        String dataStr = strLine.Substring(2);
                        Byte[] dataBytes = StrToByteArray(dataStr);
                        Byte[] lineBytes = new Byte[startByte.Length + dataBytes.Length];
                        startByte.CopyTo(lineBytes, 0);
                        dataBytes.CopyTo(lineBytes, 2);
                        System.Array.Resize(ref completeLine, completeLine.Length + lineBytes.Length);
                        lineBytes.CopyTo(completeLine, pos);
                        pos = pos + lineBytes.Length;
                    }
                    else
                    {
                        eof = true;
                        break;
                    }
                }
                // An empty chunk is never sent. This happens when the file ends exactly at a batch
                // boundary or a batch held only skipped records.
                if (sizeTest == false && completeLine.Length > 0)
                {
                    foreach (fwUpdate connection in m_fwUpdates)
                    {
                        // Starts the chunk on every connection before waiting on any, so the sends
                        // overlap. No connection gets the next chunk until all workers are idle.
                        // Unconnected entries never set busy and pass straight through.
                        connection.SendBytesASync(completeLine);
                    }
                    foreach (fwUpdate connection in m_fwUpdates)
                    {
                        while (connection.IsASyncDataSendInProgress())
                        {
                            System.Threading.Thread.Sleep(0);
                        }
                    }
                    foreach (fwUpdate connection in m_fwUpdates)
                    {
                        if (connection.HasErrorDuringASyncDataSend())
                        {
                            // The first connection with an error aborts the whole file.
                            // TransferFirmware catches this and returns false.
                            throw new Exception("Exception in Socket Receive");
                        }
                    }
                }
                // The progress counter also grows during size-only passes, which is why
                // CalculateSizeOfFirmwarePackage resets it afterwards.
                size = size + completeLine.Length;
                m_bytesTransferred = m_bytesTransferred + completeLine.Length;
            }
            file.Close();
            return true;
        }

        /// <summary>
        /// Counts all three files without sending. It stores the FPGA-plus-failsafe subtotal and
        /// the total, and gives the total to each connection for FILELEN.
        /// </summary>
        public int CalculateSizeOfFirmwarePackage()
        {
            int result = 0;
            int fileSize;
            downloadFile2Bytes("fpga.flash", true, out fileSize);
            result = result + fileSize;
            downloadFile2Bytes("failsafe.flash", true, out fileSize);
            result = result + fileSize;
            m_sizeFpgaAndFailsafe = result;
            downloadFile2Bytes("mainapp.flash", true, out fileSize);
            result = result + fileSize;
            m_sizeFirmwarePackage = result;
            foreach (fwUpdate connection in m_fwUpdates)
            {
                connection.SetSizeFirmwarePackage(m_sizeFirmwarePackage);
            }
            // Reset because the three counting passes above already advanced it.
            m_bytesTransferred = 0;
            return result;
        }

        /// <summary>
        /// A false result matters only on the base unit's port. An exception from any connection
        /// returns false.
        /// </summary>
        public bool detectOldVersionsViaCmdFwUpdateStart()
        {
            try
            {
                foreach (fwUpdate connection in m_fwUpdates)
                {
                    if (!connection.detectOldVersionsViaCmdFwUpdateStart())
                    {
                        if (connection.GetPort() == m_PORT_OF_BASE_UNIT)
                            return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True if any connected device would cross the major-3 boundary.
        /// </summary>
        public bool areSwVersionsIncompatible()
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (connection.areSwVersionsIncompatible())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// All entries must pass, and unconnected ones count as passing.
        /// </summary>
        public bool isOldSwVersionAtLeast0220()
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (!connection.isOldSwVersionAtLeast0220())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A refused version on any port throws and returns false here. A receive failure only
        /// matters on the base unit's port.
        /// </summary>
        public bool sendNewSwVersionIfPossible()
        {
            try
            {
                foreach (fwUpdate connection in m_fwUpdates)
                {
                    if (!connection.sendNewSwVersionIfPossible())
                    {
                        if (connection.GetPort() == m_PORT_OF_BASE_UNIT)
                            return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool TransferFirmware()
        {
            try
            {
                int fileSize = 0;
                // FILELEN reaches every device before any data, using the size stored by
                // CalculateSizeOfFirmwarePackage.
                foreach (fwUpdate connection in m_fwUpdates)
                {
                    connection.activateUpdateViaCmdsFwUpdateSecStringAndFileLen();
                }
                foreach (fwUpdate connection in m_fwUpdates)
                {
                    connection.PrepareForFpgaUpdate();
                }
                // The FPGA and failsafe files are sent only when at least one device entered the
                // FPGA phase.
                if (IsFpgaUpdateRunning() && !downloadFile2Bytes("fpga.flash", false, out fileSize))
                    return false;
                foreach (fwUpdate connection in m_fwUpdates)
                {
                    connection.PrepareForOrAfterFailsafeUpdate();
                }
                if (IsFpgaUpdateRunning() && !downloadFile2Bytes("failsafe.flash", false, out fileSize))
                    return false;
                // Called a second time after the failsafe file, so devices without the detailed
                // command sequence repeat START, SECSTRING and FILELEN once more.
                foreach (fwUpdate connection in m_fwUpdates)
                {
                    connection.PrepareForOrAfterFailsafeUpdate();
                }
                // If the FPGA phase ran, the code waits 4 s. Otherwise progress jumps to the
                // FPGA-plus-failsafe size so it still reaches the total. For example, with 100000
                // + 50000, progress becomes 150000 and the mainapp file adds the rest.
                if (IsFpgaUpdateRunning())
                    System.Threading.Thread.Sleep(4000);
                else
                    m_bytesTransferred = m_sizeFpgaAndFailsafe;

                foreach (fwUpdate connection in m_fwUpdates)
                {
                    connection.PrepareForMainappUpdate();
                }
                // The mainapp file is always sent, with or without the FPGA phase.
                if (!downloadFile2Bytes("mainapp.flash", false, out fileSize))
                    return false;
                System.Threading.Thread.Sleep(4000);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Begins every connect first and then waits on each one for up to 3 s. A base unit failure
        /// returns at once and leaves the remaining entries unstarted or unfinished. Failures on
        /// other ports leave those entries disconnected, and later commands skip them.
        /// </summary>
        public bool connect(String ipAddressString)
        {
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (!connection.StartConnect2NORNENIA(ipAddressString))
                {
                    if (connection.GetPort() == m_PORT_OF_BASE_UNIT)
                        return false;
                }
            }
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (!connection.FinishConnect2NORNENIA())
                {
                    if (connection.GetPort() == m_PORT_OF_BASE_UNIT)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries every connection and returns false if any close failed.
        /// </summary>
        public bool disconnect()
        {
            bool result = true;
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (!connection.disconnect())
                    result = false;
            }
            return result;
        }

        /// <summary>
        /// True if at least one connection sent the command.
        /// </summary>
        public bool keepAlive()
        {
            bool result = false;
            foreach (fwUpdate connection in m_fwUpdates)
            {
                if (connection.keepAlive())
                    result = true;
            }
            return result;
        }

        /// <summary>
        /// The base unit comes first, which GetOldSwVersion relies on. It is followed by 31 ports
        /// from 10104 to 13104 in steps of 100.
        /// </summary>
        private fwUpdate[] m_fwUpdates = new fwUpdate[] { new fwUpdate(m_PORT_OF_BASE_UNIT),
                                                    new fwUpdate(10104),
                                                    new fwUpdate(10204),
                                                    new fwUpdate(10304),
                                                    new fwUpdate(10404),
                                                    new fwUpdate(10504),
                                                    new fwUpdate(10604),
                                                    new fwUpdate(10704),
                                                    new fwUpdate(10804),
                                                    new fwUpdate(10904),
                                                    new fwUpdate(11004),
                                                    new fwUpdate(11104),
                                                    new fwUpdate(11204),
                                                    new fwUpdate(11304),
                                                    new fwUpdate(11404),
                                                    new fwUpdate(11504),
                                                    new fwUpdate(11604),
                                                    new fwUpdate(11704),
                                                    new fwUpdate(11804),
                                                    new fwUpdate(11904),
                                                    new fwUpdate(12004),
                                                    new fwUpdate(12104),
                                                    new fwUpdate(12204),
                                                    new fwUpdate(12304),
                                                    new fwUpdate(12404),
                                                    new fwUpdate(12504),
                                                    new fwUpdate(12604),
                                                    new fwUpdate(12704),
                                                    new fwUpdate(12804),
                                                    new fwUpdate(12904),
                                                    new fwUpdate(13004),
                                                    new fwUpdate(13104)
                                                  };


        private System.Text.ASCIIEncoding m_ASCIIEncoding = new System.Text.ASCIIEncoding();
        private const int m_PORT_OF_BASE_UNIT = 5023;
        /// <summary>
        /// The number of S-record lines read into each chunk sent by downloadFile2Bytes.
        /// </summary>
        private const int m_NO_OF_LINES_PER_SEND = 204;
        private int m_bytesTransferred = 0;
        private int m_sizeFirmwarePackage;
        private int m_sizeFpgaAndFailsafe;
    }
}
