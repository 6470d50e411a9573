using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORNENIA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace swUpdateNORNENIA.Tests
{
    // Drives fwUpdateController in the order Form1 does, against the stand-in unit on 127.0.0.1.
    public class fwUpdateControllerTests : IDisposable
    {
        /// <summary>
        /// Setting the current directory makes the relative names fpga.flash, failsafe.flash and
        /// mainapp.flash resolve inside the temporary folder. The counts 3, 2 and 250 give 255
        /// records, which the size checks below rely on.
        /// </summary>
        public fwUpdateControllerTests()
        {
            Directory.CreateDirectory(m_folder);
            Environment.CurrentDirectory = m_folder;
            WriteSRecords("fpga.flash", 3);
            WriteSRecords("failsafe.flash", 2);
            WriteSRecords("mainapp.flash", 250);
        }

        public void Dispose()
        {
            StopUnits();
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void ConnectReadsTheOldVersions()
        {
            // No unit is listening yet, so connect fails. The dropping unit that follows answers
            // nothing and resets, so detection fails.
            Assert.False(new fwUpdateController().connect("127.0.0.1"));
            StartDroppingBaseUnit();
            fwUpdateController controller = new fwUpdateController();
            Assert.True(controller.connect("127.0.0.1"));
            Assert.False(controller.detectOldVersionsViaCmdFwUpdateStart());
            StartUnits("2.20", "1.05", 0, false);
            controller = Detect("2.30", "1.10");
            Assert.Equal("2.20", controller.GetOldSwVersion());
            Assert.Equal("1.05", controller.GetOldFpgaVersion());
            // An old FPGA of 1.05 against a new one of 1.10 needs the update, while 1.05 against
            // 1.05 does not.
            Assert.True(controller.IsFpgaUpdateNecessary());
            controller.disconnect();
            controller = Detect("2.30", "1.05");
            Assert.False(controller.IsFpgaUpdateNecessary());
            controller.disconnect();
        }

        [Fact]
        public void SwVersionsAcrossMajorVersion3AreIncompatible()
        {
            // An old 3.00 against a new 2.30 is incompatible, 3.00 against 3.10 is compatible, and
            // 2.20 against 3.00 is incompatible again.
            StartUnits("3.00", "1.10", 0, false);
            fwUpdateController controller = Detect("2.30", "1.10");
            Assert.True(controller.areSwVersionsIncompatible());
            controller.disconnect();
            controller = Detect("3.10", "1.10");
            Assert.False(controller.areSwVersionsIncompatible());
            controller.disconnect();
            StopUnits();
            StartUnits("2.20", "1.05", 0, false);
            controller = Detect("3.00", "1.10");
            Assert.True(controller.areSwVersionsIncompatible());
            controller.disconnect();
        }

        [Fact]
        public void UpdateWithFpgaReachesBaseAndSubUnits()
        {
            StartUnits("2.20", "1.05", 2, false);
            Update();
            string[] expected = { "FWUPDATE:START", "FWUPDATE:NEWVERSIONS SW:2.30,FPGA:1.10", "FWUPDATE:SECSTRING 234234",
                                  "FWUPDATE:FILELEN 00003060", "data: 3 records, 36 bytes", "data: 5 records, 60 bytes",
                                  "FWUPDATE:MAINAPP", "data: 203 records, 2436 bytes", "data: 250 records, 3000 bytes",
                                  "FWUPDATE:FLUSHDATA", "FWUPDATE:WRITESIGNATURE", "received 3060 bytes of FILELEN 00003060",
                                  "FWUPDATE:FPGARESET", "FWUPDATE:RESET" };
            foreach (int port in new int[] { 5023, 10104, 10204 })
            {
                Assert.Equal(expected, Received(port));
            }
        }

        [Fact]
        public void UpdateWithoutFpgaSendsOnlyTheMainApplicationAndNoNewVersionsBefore0220()
        {
            StartUnits("2.19", "1.10", 0, false);
            Update();
            // Here the old version is 2.19 with an equal FPGA. The log has no NEWVERSIONS and no
            // FPGA data, and only 3000 bytes arrive, although the computed size is still 3060.
            Assert.Equal(new string[] { "FWUPDATE:START", "FWUPDATE:SECSTRING 234234", "FWUPDATE:FILELEN 0003060",
                                        "FWUPDATE:MAINAPP", "data: 203 records, 2436 bytes", "data: 250 records, 3000 bytes",
                                        "FWUPDATE:FLUSHDATA", "FWUPDATE:WRITESIGNATURE", "received 3000 bytes of FILELEN 0003060",
                                        "FWUPDATE:RESET" }, Received(5023));
        }

        [Fact]
        public void OldUnitGetsForcedFpgaUpdateThroughTheOlderWorkflow()
        {
            StartUnits("1.02", "1.10", 0, false);
            Update();
            // For a 1.02 unit the FPGA, failsafe and main files each follow their own START,
            // SECSTRING and FILELEN.
            Assert.Equal(new string[] { "FWUPDATE:START", "FWUPDATE:SECSTRING 234234", "FWUPDATE:FILELEN 0003060", "data: 3 records, 36 bytes",
                                        "FWUPDATE:START", "FWUPDATE:SECSTRING 234234", "FWUPDATE:FILELEN 0003060", "data: 2 records, 24 bytes",
                                        "FWUPDATE:START", "FWUPDATE:SECSTRING 234234", "FWUPDATE:FILELEN 0003060", "data: 203 records, 2436 bytes",
                                        "data: 250 records, 3000 bytes", "FWUPDATE:FLUSHDATA", "FWUPDATE:WRITESIGNATURE",
                                        "received 3060 bytes of FILELEN 0003060", "FWUPDATE:FPGARESET", "FWUPDATE:RESET" }, Received(5023));
        }

        [Fact]
        public void UpdateFailsOnAnInvalidRecordOrALostUnit()
        {
            StartUnits("2.20", "1.10", 0, false);
            File.AppendAllLines("mainapp.flash", new string[] { "no S-record" });
            fwUpdateController controller = Prepare();
            controller.CalculateSizeOfFirmwarePackage();
            Assert.False(controller.TransferFirmware());
            controller.disconnect();
            StopUnits();
            // The three answers cover START, NEWVERSIONS and SECSTRING. The next message, FILELEN,
            // gets none, and the message after it triggers the reset.
            StartDroppingBaseUnit("SW:2.20,FPGA:1.10", "OK", "OK", null);
            // Adding the sub-unit to m_units lets StopUnits and Dispose stop it.
            m_units.Add(new Unit(10104, "2.20", "1.10", false, m_log));
            File.Delete("mainapp.flash"); // not overwritten: the controller left the bad file open
            WriteSRecords("mainapp.flash", 250);
            controller = Prepare();
            controller.CalculateSizeOfFirmwarePackage();
            Assert.False(controller.TransferFirmware());
            controller.disconnect();
        }

        [Fact]
        public void RefusalCancelAndKeepAlive()
        {
            // The refusing unit answers START with ERR, so detection fails, and the keep-alive
            // that follows fails as well.
            StartUnits("2.20", "1.05", 0, true);
            fwUpdateController controller = new fwUpdateController();
            controller.SetNewVersions("2.30", "1.10");
            Assert.True(controller.connect("127.0.0.1"));
            Assert.False(controller.detectOldVersionsViaCmdFwUpdateStart());
            Assert.False(controller.keepAlive());
            StopUnits();
            StartUnits("2.20", "1.05", 0, false);
            controller = Detect("2.30", "1.10");
            Assert.True(controller.keepAlive());
            controller.cancelUpdate();
            controller.disconnect();
            Assert.False(controller.keepAlive());
            // The two STARTs come from the refusing unit and the later one, which share port 5023
            // and the log. The keep-alive after disconnect adds no line.
            Assert.Equal(new string[] { "FWUPDATE:START", "FWUPDATE:START", "FWUPDATE:KEEPALIVE", "FWUPDATE:CANCEL" }, Received(5023));
        }

        /// <summary>
        /// Fails the test unless both connect and detection succeed.
        /// </summary>
        private static fwUpdateController Detect(string newSwVersion, string newFpgaVersion)
        {
            fwUpdateController controller = new fwUpdateController();
            controller.SetNewVersions(newSwVersion, newFpgaVersion);
            Assert.True(controller.connect("127.0.0.1"));
            Assert.True(controller.detectOldVersionsViaCmdFwUpdateStart());
            return controller;
        }

        // Connect and Update as Form1 runs them, up to the transfer.
        private static fwUpdateController Prepare()
        {
            fwUpdateController controller = Detect("2.30", "1.10");
            Assert.False(controller.areSwVersionsIncompatible());
            Assert.True(controller.sendNewSwVersionIfPossible());
            return controller;
        }

        // Then the transfer and its end.
        private static void Update()
        {
            fwUpdateController controller = Prepare();
            int size = controller.CalculateSizeOfFirmwarePackage();
            // 255 records of 12 bytes each gives 3060.
            Assert.Equal(3060, size);
            Assert.True(controller.TransferFirmware());
            // After a successful transfer, the transferred count must equal the computed size.
            Assert.Equal(size, controller.GetBytesTransferred());
            controller.FlushData();
            controller.WriteSignature();
            if (controller.IsFpgaUpdateNecessary())
                controller.FpgaReset();
            controller.SystemReset();
            controller.disconnect();
        }

        private void StartUnits(string swVersion, string fpgaVersion, int subUnits, bool refuse)
        {
            m_units.AddRange(Unit.StartAll(swVersion, fpgaVersion, subUnits, refuse, m_log));
        }

        // A base unit on 5023 that answers each message it gets with the next answer (null: none),
        // then drops the connection with a reset.
        private static void StartDroppingBaseUnit(params string[] answers)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5023);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                // Stopping the listener right after the first accept serves one client and frees
                // 5023 for later units.
                Socket socket = listener.AcceptSocket();
                listener.Stop();
                byte[] buffer = new byte[4000];
                foreach (string answer in answers)
                {
                    // Each Receive takes whatever has arrived, which can be more than one message.
                    socket.Receive(buffer);
                    if (answer != null)
                        socket.Send(Encoding.ASCII.GetBytes(answer + "\r\n"));
                }
                socket.Receive(buffer);
                // A zero-time linger makes Close send a reset instead of a normal close.
                socket.LingerState = new LingerOption(true, 0);
                socket.Close();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void StopUnits()
        {
            foreach (Unit unit in m_units)
            {
                unit.Stop();
            }
            m_units.Clear();
        }

        // What the unit on this port got, once all units have handled their connections.
        private List<string> Received(int port)
        {
            // Stop waits up to 3000 ms for each unit's serving thread, so lines from connections
            // that have closed are in the log before it is read.
            StopUnits();
            string prefix = port + " ";
            return m_log.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(line => line.StartsWith(prefix)).Select(line => line.Substring(prefix.Length)).ToList();
        }

        // Writes an S0 header, S3 records of 4 data bytes with right checksums and an S7 end.
        private static void WriteSRecords(string filename, int records)
        {
            List<string> lines = new List<string> { "S00600004844521B" };
            for (int i = 0; i < records; i++)
            {
                byte[] record = { 9, 0, 0, 0, (byte)i, 1, 2, 3, 4, 0 };
                record[9] = (byte)~record.Take(9).Sum(b => b);
                lines.Add("S3" + BitConverter.ToString(record).Replace("-", ""));
            }
            lines.Add("S70500000000FA");
            File.WriteAllLines(filename, lines);
        }

        /// <summary>
        /// A random name keeps each test's folder separate. It is deleted recursively in Dispose.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringWriter m_log = new StringWriter();
        private readonly List<Unit> m_units = new List<Unit>();
    }
}
