using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// CPF.exe started as the README starts it: in a folder of its own holding the COM4 link (and
    /// the hw/ files a test writes), with the console's far end played through COM4.dev. What the
    /// run adds to /SD (its log folder, a cpf.xml it wrote) is removed again.
    /// </summary>
    public sealed class Cpf : IDisposable
    {
        public readonly string Dir;
        public readonly Link Console;
        public Child Program;
        /// <summary>What the console showed up to its first prompt.</summary>
        public string Banner;
        private readonly HashSet<string> logDirsBefore;
        private readonly bool hadConfig;
        private readonly List<Link> links = new List<Link>();

        public Cpf(Action<string> prepare = null, bool start = true)
        {
            Dir = Path.Combine(Path.GetTempPath(), "cpf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "hw"));
            Directory.CreateDirectory("/SD/data");
            logDirsBefore = new HashSet<string>(Directory.GetDirectories("/SD/data"));
            hadConfig = File.Exists("/SD/cpf.xml");
            Console = new Link("COM4", Dir);
            if (prepare != null) prepare(Dir);
            if (start) Start();
        }

        public void Start()
        {
            Program = new Child(Child.Exe("CPF.exe"), "", Dir);
            try { Banner = Console.ReadUntil("CPF> ", 60000); }
            catch (TimeoutException e) { throw new TimeoutException(e.Message + "; output: " + Program.Output); }
        }

        /// <summary>Another serial link in the program's folder (COM1..COM12, GPS).</summary>
        public Link AddLink(string name)
        {
            var link = new Link(name, Dir);
            links.Add(link);
            return link;
        }

        public void Hw(string name, string content)
        {
            File.WriteAllText(Path.Combine(Dir, "hw", name), content);
        }

        /// <summary>Types a line on the console and returns what came back up to the next prompt.</summary>
        public string Command(string line, int ms = 20000)
        {
            Console.Send(line + "\r");
            return Console.ReadUntil("CPF> ", ms);
        }

        /// <summary>
        /// Reboots the board from the console (the process ends, and its open log file is written
        /// out), then returns the newest engineering log of the run.
        /// </summary>
        public string RebootAndReadLog()
        {
            Console.Send("reboot\r");
            if (!Program.WaitForExit(20000)) throw new TimeoutException("no reboot; output: " + Program.Output);
            return EngLog;
        }

        /// <summary>The log folders this run made.</summary>
        public IEnumerable<string> NewLogDirs
        {
            get { return Directory.GetDirectories("/SD/data").Where(d => !logDirsBefore.Contains(d)); }
        }

        public string EngLog
        {
            get
            {
                string file = NewLogDirs.SelectMany(d => Directory.GetFiles(d, "*.eng", SearchOption.AllDirectories)).OrderBy(f => File.GetLastWriteTimeUtc(f)).LastOrDefault();
                if (file == null) return "";
                using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }

        public void Dispose()
        {
            if (Program != null) Program.Dispose();
            foreach (var link in links) link.Dispose();
            Console.Dispose();
            Thread.Sleep(100);
            foreach (string d in NewLogDirs.ToList()) Directory.Delete(d, true);
            if (!hadConfig && File.Exists("/SD/cpf.xml")) File.Delete("/SD/cpf.xml");
            Directory.Delete(Dir, true);
        }
    }
}
