using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class WatchDogTests
    {
        /// <summary>
        /// In a child process (the C# script host of Mono): the watchdog is armed and fed while the
        /// main loop reports, past the 15 s hardware timeout; once the loop stops reporting for
        /// 30 s, the feeding stops and the board (the process) is reset.
        /// </summary>
        [Fact]
        public void KeepsTheBoardAliveWhileFedAndResetsItWhenTheLoopStops()
        {
            string script = Path.Combine(Path.GetTempPath(), "watchdog-" + Guid.NewGuid().ToString("N") + ".csx");
            File.WriteAllText(script,
                "SWModules.WatchDog.startWatchdog();\n" +
                "for (int i = 0; i < 10; i++) { SWModules.WatchDog.setLastCycleTime(); System.Threading.Thread.Sleep(2000); }\n" +
                "System.Console.WriteLine(\"fed for 20 s\");\n" +
                "System.Threading.Thread.Sleep(120000);\n" +
                "System.Console.WriteLine(\"still running\");\n");
            try
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                using (var child = new Child("/usr/lib/mono/4.5/csharp.exe", "-r:" + Path.Combine(bin, "Stubs.dll") + " -r:" + Path.Combine(bin, "SWModules.dll") + " " + script))
                {
                    Assert.True(child.WaitFor("fed for 20 s", 40000), child.Output);
                    Assert.True(child.WaitForExit(90000), child.Output);
                    Assert.Contains("Watchdog", child.Output);
                    Assert.DoesNotContain("still running", child.Output);
                }
            }
            finally { File.Delete(script); }
        }
    }
}
