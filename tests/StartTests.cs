/*
 * Starts the CPF console through the Cpf helper, sends it commands, and reads the engineering log
 * written after a reboot. /SD/cpf.xml decides the float name: without it, the defaults are used
 * and written back to the file; with it, its name is read.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsWithItsConsoleLogAndSettings()
        {
            // Removing the settings file makes start-up use its defaults and write them back as
            // CPF003.
            File.Delete("/SD/cpf.xml");
            using (var cpf = new Cpf())
            {
                Assert.Contains("Coastal Profiling Float Console \r\nAssembly: CPF, Version=", cpf.Banner);
                // An empty command just gives a new prompt.
                Assert.Equal("\r\r\nCPF> ", cpf.Command(""));
                Assert.Contains("ERROR: Unknown CMD", cpf.Command("bogus"));
                Assert.Contains("READSTRINGPOT - Read the position of the bellows.", cpf.Command("help"));
                Assert.Contains("Recovery mode set true", cpf.Command("cpf recoverytrue"));

                string log = cpf.RebootAndReadLog();
                string[] lines = log.Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The column header and the first data row must both have 55 tab-separated fields,
                // counted after trailing tabs are trimmed.
                Assert.Equal(55, lines[0].TrimEnd('\t').Split('\t').Length);
                Assert.StartsWith("Date\tTime\tState\tNotes\t", lines[0]);
                Assert.Equal(55, lines[1].TrimEnd('\t').Split('\t').Length);
                Assert.Contains("Reset Controller Status Register Value = 0", log);
                Assert.Contains("File Name = \\SD\\data\\", log);
                Assert.Contains("Volume Total Size:", log);
                Assert.Contains("PlatVel PID K = 80", log);
                Assert.Contains("Engr Logger Initialized", log);
                Assert.Contains("[ERROR] LHEBoard", log);
                Assert.Contains("key=\"name\" value=\"CPF003\"", File.ReadAllText("/SD/cpf.xml"));
                // Only one new log directory may appear, holding a single .eng file named after
                // the float with the number 001.
                string eng = Directory.GetFiles(cpf.NewLogDirs.Single(), "*.eng").Single();
                Assert.Equal("CPF003.001.eng", Path.GetFileName(eng));
            }
        }

        [Fact]
        public void ReadsItsSettingsWhenPresent()
        {
            // The file sets only the name, T42, which must then appear in the log file name.
            File.WriteAllText("/SD/cpf.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><cpf><item key=\"name\" value=\"T42\" /></cpf>");
            try
            {
                using (var cpf = new Cpf())
                {
                    Assert.Equal("T42.001.eng", Path.GetFileName(Directory.GetFiles(cpf.NewLogDirs.Single(), "*.eng").Single()));
                }
            }
            finally { File.Delete("/SD/cpf.xml"); }
        }
    }
}
