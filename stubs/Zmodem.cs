// Stand-in for the NETMF ZMODEM library (namespace Zmodem: ZmodemSender, ZmodemReceiver,
// Zmodem.readline; and the namespace ZMODEM, which the firmware only imports). The transfer is run
// by Debian's lrzsz as a child process: the sender runs `sz <file>`, the receiver `rz -y` in
// filePrefix (it overwrites a file of the same name). NETMF paths `\SD\x` are the folder `/SD/x`.
// The child's standard output is written to the SerialPort and the port's incoming bytes go to its
// standard input only: DataReceived is held during the transfer, and the caller is blocked in its
// doTasks loop. doTasks returns 0 while the transfer runs, then 1 + lrzsz's exit status (1 is
// success, > 1 a failed transfer), or -1 when it could not start (no such file or folder, port
// closed, lrzsz missing). Bytes that arrive in the 300 ms after the child ends (the far end's "OO"
// and late retries) are dropped. Far end of a link for a test: `cd DIR && rz < COM4.dev > COM4.dev`
// to take what ZmodemSender sends, `sz FILE < COM4.dev > COM4.dev` to feed a ZmodemReceiver.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ZMODEM { internal static class Namespace { } }

namespace Zmodem
{
    public static class Zmodem
    {
        /// <summary>What readline returns when no byte came within its timeout (lrzsz's TIMEOUT).</summary>
        public const int TIMEOUT = -2;

        /// <summary>One byte (0..255) read within timeout tenths of a second (lrzsz's unit), TIMEOUT
        /// when none came, -1 when the port is not open.</summary>
        public static int readline(SerialPort port, int timeout)
        {
            if (port == null || !port.IsOpen) return -1;
            var b = new byte[1];
            return port.ReadWithin(b, 0, 1, Math.Max(0, timeout) * 100) == 1 ? b[0] : TIMEOUT;
        }
    }

    /// <summary>Runs one lrzsz child over the port; the subclasses say which.</summary>
    public abstract class ZmodemTransfer
    {
        public const int NotStarted = -1;
        protected readonly SerialPort port;
        private Process child;
        private Thread toPort, toChild;
        private volatile bool stopping;
        private int result;

        protected ZmodemTransfer(SerialPort port) { this.port = port; }

        /// <summary>null when the transfer can't start (the reason is printed).</summary>
        protected abstract ProcessStartInfo Command();

        protected static string LocalPath(string netmfPath)
        {
            return (netmfPath ?? "").Replace('\\', '/');
        }

        public int doTasks()
        {
            if (result != 0) return result;
            if (child == null && !Start()) return result = NotStarted;
            if (!child.WaitForExit(50)) return 0;
            toPort.Join(); // everything the child wrote is on the link
            Thread.Sleep(300);
            stopping = true;
            toChild.Join();
            port.DiscardInBuffer();
            port.HoldEvents = false;
            result = child.ExitCode + 1;
            child.Dispose();
            return result;
        }

        private bool Start()
        {
            if (port == null || !port.IsOpen) { Console.Error.WriteLine("ZMODEM: port not open"); return false; }
            ProcessStartInfo info = Command();
            if (info == null) return false;
            info.UseShellExecute = false;
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            port.HoldEvents = true; // from now on the port's bytes are the child's
            try { child = Process.Start(info); }
            catch (Exception e)
            {
                port.HoldEvents = false;
                Console.Error.WriteLine("ZMODEM: cannot run " + info.FileName + ": " + e.Message);
                return false;
            }
            child.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) Console.Error.WriteLine(info.FileName + ": " + e.Data); };
            child.BeginErrorReadLine();
            toPort = new Thread(PumpToPort) { IsBackground = true };
            toChild = new Thread(PumpToChild) { IsBackground = true };
            toPort.Start();
            toChild.Start();
            return true;
        }

        private void PumpToPort()
        {
            var buf = new byte[8192];
            try
            {
                Stream output = child.StandardOutput.BaseStream;
                int n;
                while ((n = output.Read(buf, 0, buf.Length)) > 0) port.Write(buf, 0, n);
            }
            catch (Exception) { } // child gone or port closed: the exit status tells
        }

        private void PumpToChild()
        {
            var buf = new byte[8192];
            try
            {
                Stream input = child.StandardInput.BaseStream;
                while (!stopping)
                {
                    int n = port.ReadWithin(buf, 0, buf.Length, 100);
                    if (n > 0 && !child.HasExited) { input.Write(buf, 0, n); input.Flush(); }
                }
            }
            catch (Exception) { } // child gone or port closed
        }
    }

    public class ZmodemSender : ZmodemTransfer
    {
        private readonly string path;

        public ZmodemSender(SerialPort port, string path) : base(port) { this.path = path; }

        protected override ProcessStartInfo Command()
        {
            string file = LocalPath(path);
            if (!File.Exists(file)) { Console.Error.WriteLine("ZMODEM: no such file " + path); return null; }
            return new ProcessStartInfo("sz", "\"" + Path.GetFullPath(file) + "\"");
        }
    }

    public class ZmodemReceiver : ZmodemTransfer
    {
        /// <summary>The folder the received file goes into (NETMF form allowed: "\SD\"); the
        /// working directory when empty.</summary>
        public string filePrefix;

        /// <summary>The library's flag (true from PosixSession, false from FactoryConsole) changes
        /// nothing here.</summary>
        public ZmodemReceiver(SerialPort port, bool flag) : base(port) { }

        protected override ProcessStartInfo Command()
        {
            string dir = string.IsNullOrEmpty(filePrefix) ? Directory.GetCurrentDirectory() : LocalPath(filePrefix);
            if (!Directory.Exists(dir)) { Console.Error.WriteLine("ZMODEM: no such folder " + filePrefix); return null; }
            return new ProcessStartInfo("rz", "-y") { WorkingDirectory = dir };
        }
    }
}
