// Stand-in for the Modbus library's log entry, written from the window's calls: one log line.
using System;

namespace PLCcomShared
{
    public class LogEntry
    {
        public DateTime Time { get; } = DateTime.Now;
        public string Text { get; }

        public LogEntry(string text)
        {
            Text = text;
        }

        public override string ToString() => Time.ToString("HH:mm:ss.fff") + " " + Text;
    }
}
