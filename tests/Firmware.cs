using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HWModules;
using SWModules;

namespace Tests
{
    /// <summary>
    /// The firmware's library jobs run in the test process, joined as CPF.Program.Main joins them:
    /// the board, the saved state, the mission settings and the engineering log, once per process.
    /// The log folder it makes on /SD is removed when the process ends.
    /// </summary>
    public static class Firmware
    {
        private static readonly object startLock = new object();
        private static bool started;

        public static void Start()
        {
            lock (startLock)
            {
                if (started) return;
                Directory.CreateDirectory("/SD/data");
                var before = Directory.GetDirectories("/SD/data");
                bool hadConfig = File.Exists("/SD/cpf.xml");
                MotherBoard board = MotherBoard.Instance;
                ConfigurationMemory.Load();
                MissionConfig.LoadConfig(@"\SD\cpf.xml");
                EngrLogger.init(new StringBuilder(SV.CurrentState.ToString()));
                var made = Directory.GetDirectories("/SD/data").Except(before).ToList();
                // xunit runs the tests in an AppDomain of their own: its unload, not ProcessExit, comes.
                AppDomain.CurrentDomain.DomainUnload += (s, e) =>
                {
                    EngrLogger.closeEngrLogFile();
                    foreach (string d in made) try { Directory.Delete(d, true); } catch (IOException) { }
                    if (!hadConfig) File.Delete("/SD/cpf.xml");
                };
                started = true;
            }
        }

        /// <summary>The engineering log file open now, as far as written (it is flushed first).</summary>
        public static string EngLog
        {
            get
            {
                var file = (FileStream)typeof(EngrLogger).GetField("engrLogFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                file.Flush();
                // Mono refuses a second FileStream on a file open for writing, so cat reads it.
                using (var cat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cat", EngrLogger.fileName.ToString().Replace('\\', '/')) { UseShellExecute = false, RedirectStandardOutput = true }))
                    return cat.StandardOutput.ReadToEnd();
            }
        }
    }
}
