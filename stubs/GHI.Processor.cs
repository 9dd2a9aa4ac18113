// Stand-in for GHI.Processor: the watchdog (ends the process as a board reset when not fed in
// time), the real-time clock (its own offset from the machine clock, which it never changes),
// processor registers (a table, 0 at power-on) and the flash configuration entries (each a file
// hw/config-<name> in the working directory).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GHI.Processor
{
    public static class Watchdog
    {
        private static readonly Stopwatch sinceReset = new Stopwatch();
        private static int timeout;
        private static Thread watcher;

        public static void Enable(int timeoutMs)
        {
            lock (sinceReset)
            {
                timeout = timeoutMs;
                sinceReset.Restart();
                if (watcher != null) return;
                watcher = new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(50);
                        bool late;
                        lock (sinceReset) late = sinceReset.ElapsedMilliseconds > timeout;
                        if (!late) continue;
                        Microsoft.SPOT.Debug.Print("Watchdog: no ResetCounter within " + timeout + " ms; the watchdog resets the board");
                        Environment.Exit(1);
                    }
                });
                watcher.IsBackground = true;
                watcher.Start();
            }
        }

        public static void ResetCounter()
        {
            lock (sinceReset) sinceReset.Restart();
        }
    }

    public static class RealTimeClock
    {
        private static TimeSpan offset;

        public static DateTime GetDateTime() { return DateTime.Now + offset; }

        public static void SetDateTime(DateTime time) { offset = time - DateTime.Now; }
    }

    public class Register
    {
        private static readonly Dictionary<uint, uint> values = new Dictionary<uint, uint>();
        private readonly uint address;

        public Register(uint address) { this.address = address; }

        public uint Value
        {
            // An address that was never written reads 0 in this stub, whereas on the G120 Value
            // reads the processor register itself.
            get { lock (values) { uint v; return values.TryGetValue(address, out v) ? v : 0; } }
            set { lock (values) values[address] = value; }
        }
    }

    public static class Configuration
    {
        public static byte[] ReadEntry(string name)
        {
            string path = Path.Combine("hw", "config-" + name);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public static void WriteEntry(string name, byte[] data)
        {
            Directory.CreateDirectory("hw");
            File.WriteAllBytes(Path.Combine("hw", "config-" + name), data);
        }
    }
}
