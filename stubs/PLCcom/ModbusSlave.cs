// Stand-in for the Modbus library's slave, written from the window's calls: 65536 coils and
// 65536 holding registers, served to Modbus TCP masters with function codes 01, 03 and 05.
using System;
using System.Collections.Generic;
using PLCcomModbus.DataAdapter;
using PLCcomShared;

namespace PLCcomModbus.Core
{
    public enum eModbusRegion { eCoils, hRegisters }
}

namespace PLCcomModbus.Slave
{
    using PLCcomModbus.Core;

    public class ModbusSlave : IDisposable
    {
        readonly bool[] coils = new bool[65536];
        readonly ushort[] registers = new ushort[65536];
        readonly object sync = new object();
        readonly int unitId;

        public event Action<LogEntry[]> OnIncomingLogEntry;

        public Dictionary<string, ModbusListener> Listener { get; } = new Dictionary<string, ModbusListener>();

        // The address strings keep the callers' form only; listeners are opened by AddOrReplaceListener_TCP.
        public ModbusSlave(string localAddress, string remoteAddress, int unitId)
        {
            this.unitId = unitId;
        }

        public void AddOrReplaceListener_TCP(string ip, int port)
        {
            string name = ip + ":" + port;
            RemoveListener(name);
            Listener[name] = new ModbusListener(name, ip, port, this);
        }

        public void RemoveListener(string name)
        {
            if (Listener.TryGetValue(name, out ModbusListener listener))
            {
                listener.Close();
                Listener.Remove(name);
            }
        }

        // A bool for a coil, a UInt16 for a holding register.
        public void SetValue(int address, eModbusRegion region, object value)
        {
            lock (sync)
            {
                if (region == eModbusRegion.eCoils)
                    coils[address] = (bool)value;
                else
                    registers[address] = (ushort)value;
            }
        }

        public void Dispose()
        {
            foreach (ModbusListener listener in Listener.Values)
                listener.Close();
            Listener.Clear();
        }

        internal void Log(string text)
        {
            OnIncomingLogEntry?.Invoke(new[] { new LogEntry(text) });
        }

        // The answer PDU to a request PDU, or null when the request is for another unit.
        internal byte[] Answer(byte unit, byte[] pdu)
        {
            if (unit != unitId)
                return null;
            int function = pdu[0], address = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
            if (function != 1 && function != 3 && function != 5)
                return new byte[] { (byte)(function | 0x80), 1 };
            // Unlike the Modbus standard, no count limit here: it allows 1–2000 coils or 1–125
            // registers, else exception 03.
            if (function != 5 && address + count > 65536)
                return new byte[] { (byte)(function | 0x80), 2 };
            lock (sync)
            {
                if (function == 5)
                {
                    // Values other than 0xFF00 clear the coil; the standard answers them, save
                    // 0x0000, with exception 03.
                    coils[address] = count == 0xFF00;
                    return pdu;
                }
                byte[] answer = new byte[2 + (function == 1 ? (count + 7) / 8 : 2 * count)];
                answer[0] = (byte)function;
                answer[1] = (byte)(answer.Length - 2);
                for (int i = 0; i < count; i++)
                {
                    if (function == 1)
                        answer[2 + i / 8] |= (byte)(coils[address + i] ? 1 << i % 8 : 0);
                    else
                    {
                        answer[2 + 2 * i] = (byte)(registers[address + i] >> 8);
                        answer[3 + 2 * i] = (byte)registers[address + i];
                    }
                }
                return answer;
            }
        }
    }
}
