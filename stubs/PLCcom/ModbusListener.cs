// Stand-in for the Modbus library's TCP listener, written from the window's calls: accepts several
// Modbus TCP masters at once and writes its slave's answer to each request frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PLCcomModbus.Slave;

namespace PLCcomModbus.DataAdapter
{
    public class ModbusListener
    {
        readonly TcpListener listener;
        readonly List<TcpClient> masters = new List<TcpClient>();
        readonly ModbusSlave slave;

        public string Name { get; }

        internal ModbusListener(string name, string ip, int port, ModbusSlave slave)
        {
            Name = name;
            this.slave = slave;
            listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            slave.Log("Listener " + Name + " opened");
            new Thread(Accept) { IsBackground = true }.Start();
        }

        internal void Close()
        {
            listener.Stop();
            lock (masters)
            {
                foreach (TcpClient master in masters)
                    master.Close();
                masters.Clear();
            }
            slave.Log("Listener " + Name + " closed");
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient master = listener.AcceptTcpClient();
                    lock (masters)
                        masters.Add(master);
                    slave.Log("Master " + master.Client.RemoteEndPoint + " connected to " + Name);
                    new Thread(() => Serve(master)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        // Each frame: a 7-byte MBAP header (transaction, protocol, length, unit id), then the PDU.
        void Serve(TcpClient master)
        {
            try
            {
                using (master)
                {
                    NetworkStream stream = master.GetStream();
                    byte[] header = new byte[7];
                    while (Read(stream, header))
                    {
                        byte[] pdu = new byte[(header[4] << 8 | header[5]) - 1];
                        if (!Read(stream, pdu))
                            break;
                        byte[] answer = slave.Answer(header[6], pdu);
                        if (answer == null)
                            continue;
                        byte[] frame = new byte[7 + answer.Length];
                        header.CopyTo(frame, 0);
                        frame[4] = (byte)((answer.Length + 1) >> 8);
                        frame[5] = (byte)(answer.Length + 1);
                        answer.CopyTo(frame, 7);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
            }
            catch (Exception) { } // the master left, sent a broken frame, or the listener closed
            lock (masters)
                masters.Remove(master);
        }

        static bool Read(Stream stream, byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
                if ((read = stream.Read(buffer, done, buffer.Length - done)) == 0)
                    return false;
            return true;
        }
    }
}
