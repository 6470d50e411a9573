// Stand-in for the NORNENIA unit, a device that is not at hand. It is no copy of the unit's firmware:
// it answers only what fwUpdate.cs sends and reads, on 127.0.0.1, so that swUpdateNORNENIA and its tests
// run against it. Start: NORNENIA.exe [SW version] [FPGA version] [sub-units] [--refuse]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NORNENIA
{
    public class Unit
    {
        public static void Main(string[] args)
        {
            List<string> values = new List<string>(args);
            bool refuse = values.Remove("--refuse");
            string swVersion = values.Count > 0 ? values[0] : "2.20";
            string fpgaVersion = values.Count > 1 ? values[1] : "1.05";
            int subUnits = values.Count > 2 ? Convert.ToInt32(values[2]) : 0;
            StartAll(swVersion, fpgaVersion, subUnits, refuse, Console.Out);
            Console.WriteLine("NORNENIA stand-in: SW:" + swVersion + ",FPGA:" + fpgaVersion + ", " + subUnits +
                              " sub-units" + (refuse ? ", refusing the update" : "") + ", listening on 127.0.0.1");
            Thread.Sleep(Timeout.Infinite);
        }

        public static List<Unit> StartAll(string swVersion, string fpgaVersion, int subUnits, bool refuse, TextWriter log)
        {
            List<Unit> units = new List<Unit>();
            log = TextWriter.Synchronized(log);
            for (int i = 0; i <= subUnits; i++)
            {
                units.Add(new Unit(i == 0 ? 5023 : 10004 + 100 * i, swVersion, fpgaVersion, refuse, log));
            }
            return units;
        }

        public Unit(int port, string swVersion, string fpgaVersion, bool refuse, TextWriter log)
        {
            m_Port = port;
            m_SwVersion = swVersion;
            m_FpgaVersion = fpgaVersion;
            m_Refuse = refuse;
            m_Log = log;
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_Listener.Start();
            m_Thread = new Thread(Serve);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        public void Stop()
        {
            m_Listener.Stop();
            m_Thread.Join(3000);
        }

        private void Serve()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = m_Listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Talk(socket);
                }
                catch (SocketException)
                {
                }
                socket.Close();
            }
        }

        private void Talk(Socket socket)
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[65536];
            m_AnswerDue = false;
            while (true)
            {
                if (!socket.Poll(50000, SelectMode.SelectRead))
                {
                    if (m_AnswerDue && pending.Count == 0)
                    {
                        Print("data: " + m_Records + " records, " + m_Bytes + " bytes");
                        socket.Send(Encoding.ASCII.GetBytes("OK\r\n"));
                        m_AnswerDue = false;
                    }
                    continue;
                }
                int count = socket.Receive(buffer);
                if (count == 0)
                    return;
                pending.AddRange(new ArraySegment<byte>(buffer, 0, count));
                Parse(pending, socket);
            }
        }

        private void Parse(List<byte> pending, Socket socket)
        {
            while (pending.Count > 0)
            {
                int length;
                if (IsRecordStart(pending, 0))
                {
                    if (pending.Count < 3 || pending.Count < 3 + pending[2])
                        return;
                    length = 3 + pending[2];
                    int sum = 0;
                    for (int i = 2; i < length; i++)
                        sum += pending[i];
                    m_Records++;
                    m_Bytes += length;
                    m_Received += length;
                    m_AnswerDue = true;
                    if ((sum & 0xFF) != 0xFF)
                        Print("bad checksum in record " + m_Records);
                }
                else
                {
                    if (pending.Count == 1 && pending[0] == 'S')
                        return;
                    length = 1;
                    while (length < pending.Count && !IsRecordStart(pending, length) && !IsCommandStart(pending, length))
                        length++;
                    Command(Encoding.ASCII.GetString(pending.GetRange(0, length).ToArray()), socket);
                }
                pending.RemoveRange(0, length);
            }
        }

        private static bool IsRecordStart(List<byte> pending, int pos)
        {
            return pending[pos] == 'S' && pos + 1 < pending.Count && pending[pos + 1] >= '1' && pending[pos + 1] <= '3';
        }

        private static bool IsCommandStart(List<byte> pending, int pos)
        {
            return pos + 9 <= pending.Count && Encoding.ASCII.GetString(pending.GetRange(pos, 9).ToArray()) == "FWUPDATE:";
        }

        private void Command(string command, Socket socket)
        {
            Print(command);
            m_Records = 0;
            m_Bytes = 0;
            m_AnswerDue = false;
            string answer = null;
            if (command == "FWUPDATE:START")
                answer = m_Refuse ? "ERR" : "SW:" + m_SwVersion + ",FPGA:" + m_FpgaVersion;
            else if (command.StartsWith("FWUPDATE:NEWVERSIONS SW:"))
            {
                int pos = command.IndexOf(",FPGA:");
                m_NewSwVersion = command.Substring(24, pos - 24);
                m_NewFpgaVersion = command.Substring(pos + 6);
                answer = "OK";
            }
            else if (command.StartsWith("FWUPDATE:SECSTRING"))
                answer = "OK";
            else if (command.StartsWith("FWUPDATE:FILELEN "))
                m_FileLen = command.Substring(17);
            else if (command == "FWUPDATE:WRITESIGNATURE")
            {
                Print("received " + m_Received + " bytes of FILELEN " + m_FileLen);
                if (m_NewSwVersion != null)
                {
                    m_SwVersion = m_NewSwVersion;
                    m_FpgaVersion = m_NewFpgaVersion;
                }
            }
            else if (command == "FWUPDATE:CANCEL" || command == "FWUPDATE:RESET")
            {
                m_Received = 0;
                m_NewSwVersion = null;
            }
            if (answer != null)
                socket.Send(Encoding.ASCII.GetBytes(answer + "\r\n"));
        }

        private void Print(string text)
        {
            m_Log.WriteLine(m_Port + " " + text);
        }

        private int m_Port;
        private string m_SwVersion;
        private string m_FpgaVersion;
        private string m_NewSwVersion;
        private string m_NewFpgaVersion;
        private string m_FileLen = "";
        private bool m_Refuse;
        private int m_Records;
        private int m_Bytes;
        private int m_Received;
        private bool m_AnswerDue;
        private TextWriter m_Log;
        private TcpListener m_Listener;
        private Thread m_Thread;
    }
}
