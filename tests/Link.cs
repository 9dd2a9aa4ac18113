extern alias stubs;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using StubSerialPort = stubs::System.IO.Ports.SerialPort;

namespace Tests
{
    /// <summary>
    /// A serial cable made by socat: the program opens Name, the test plays the far end on
    /// Name.dev through the NETMF SerialPort stand-in.
    /// </summary>
    public sealed class Link : IDisposable
    {
        private readonly Process socat;
        private readonly StringBuilder received = new StringBuilder();
        public readonly string Name;
        public readonly string Path;
        public StubSerialPort Far;

        public Link(string name, string dir = null)
        {
            Name = name;
            Path = System.IO.Path.Combine(dir ?? Environment.CurrentDirectory, name);
            File.Delete(Path);
            File.Delete(Path + ".dev");
            socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + Path + ",raw,echo=0 pty,link=" + Path + ".dev,raw,echo=0") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Path) && File.Exists(Path + ".dev")); i++) Thread.Sleep(50);
            Far = new StubSerialPort(Path + ".dev", 9600);
            Far.ReadTimeout = 50;
            Far.Open();
        }

        private static readonly System.Collections.Generic.Dictionary<string, Link> shared = new System.Collections.Generic.Dictionary<string, Link>();

        /// <summary>
        /// One link per name for the whole test run, in the working directory, for the ports that a
        /// firmware singleton opens once and keeps (CTD1 on COM1, MSC1 on COM5...); removed when the
        /// tests' AppDomain unloads.
        /// </summary>
        public static Link Shared(string name)
        {
            lock (shared)
            {
                Link link;
                if (!shared.TryGetValue(name, out link))
                {
                    shared[name] = link = new Link(name);
                    AppDomain.CurrentDomain.DomainUnload += (s, e) => link.Dispose();
                }
                return link;
            }
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Far.Write(bytes, 0, bytes.Length);
        }

        public void Send(byte[] bytes)
        {
            Far.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Everything the far end has received so far.</summary>
        public string Received
        {
            get
            {
                byte[] buf = new byte[4096];
                int n;
                while (Far.BytesToRead > 0 && (n = Far.Read(buf, 0, buf.Length)) > 0)
                    received.Append(Encoding.GetEncoding(28591).GetString(buf, 0, n));
                return received.ToString();
            }
        }

        /// <summary>Waits until the far end has received text; forgets what came before it.</summary>
        public bool WaitFor(string text, int ms = 20000)
        {
            try { ReadUntil(text, ms); return true; }
            catch (TimeoutException) { return false; }
        }

        /// <summary>Waits for text and returns what came up to it (for asserting on lines).</summary>
        public string ReadUntil(string text, int ms = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                string all = Received;
                int at = all.IndexOf(text, StringComparison.Ordinal);
                if (at >= 0)
                {
                    received.Remove(0, at + text.Length);
                    return all.Substring(0, at + text.Length);
                }
                if (DateTime.UtcNow > until) throw new TimeoutException("'" + text + "' did not come; got: " + all);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            try { Far.Close(); } catch { }
            try { if (!socat.HasExited) socat.Kill(); socat.WaitForExit(2000); } catch { }
            File.Delete(Path);
            File.Delete(Path + ".dev");
        }
    }
}
