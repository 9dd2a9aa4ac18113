using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ConsoleZmodemTests
    {
        /// <summary>The terminal hands its end of COM4 to an lrzsz command, then takes it back.</summary>
        private static void FarEndRuns(Cpf cpf, string command, string dir)
        {
            // The test's own end of the device is closed first, so the shell command has the
            // ".dev" path to itself; it is opened again only after the command ends.
            cpf.Console.Far.Close();
            var info = new ProcessStartInfo("sh", "-c \"" + command + " < '" + cpf.Console.Path + ".dev' > '" + cpf.Console.Path + ".dev'\"") { UseShellExecute = false, WorkingDirectory = dir };
            // A hung transfer fails the test after 60 s instead of blocking the run.
            using (Process p = Process.Start(info)) Assert.True(p.WaitForExit(60000));
            cpf.Console.Far.Open();
        }

        [Fact]
        public void SzSendsAFileFromTheCardToTheTerminal()
        {
            // A random name keeps runs apart in the shared /SD folder, which the finally block
            // cleans up.
            string name = "zs" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin";
            byte[] data = new byte[7000];
            // A fixed seed gives the same 7000 bytes on every run.
            new Random(3).NextBytes(data);
            File.WriteAllBytes("/SD/" + name, data);
            try
            {
                using (var cpf = new Cpf())
                {
                    Assert.Contains("ERROR: No such source file.", cpf.Command("sz nosuch.bin"));
                    cpf.Console.Send("sz " + name + "\r");
                    // The command's echo must be seen before the far end is handed to rz.
                    Assert.True(cpf.Console.WaitFor("sz " + name));
                    FarEndRuns(cpf, "rz", cpf.Dir);
                    Assert.Contains("Zmodem Finished... Result code: 1", cpf.Console.ReadUntil("CPF> "));
                    Assert.Equal(data, File.ReadAllBytes(Path.Combine(cpf.Dir, name)));
                }
            }
            finally { File.Delete("/SD/" + name); }
        }

        [Fact]
        public void RzReceivesAFileFromTheTerminalIntoTheCard()
        {
            string name = "zr" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin";
            byte[] data = new byte[9000];
            new Random(5).NextBytes(data);
            try
            {
                using (var cpf = new Cpf())
                {
                    File.WriteAllBytes(Path.Combine(cpf.Dir, name), data);
                    cpf.Console.Send("rz\r");
                    Assert.True(cpf.Console.WaitFor("Beginning Zmodem Receive."));
                    FarEndRuns(cpf, "sz " + name, cpf.Dir);
                    // sz flushes its tty as it ends, which on a pty can drop its closing "OO"; the
                    // firmware's rz then sends ZFIN twice more, 10 s apart, before it ends
                    cpf.Console.ReadUntil("CPF> ", 45000);
                    Assert.Equal(data, File.ReadAllBytes("/SD/" + name));
                    // After the receive, the working directory is still \SD.
                    Assert.Contains("\\SD\r\n", cpf.Command("pwd"));
                }
            }
            finally { File.Delete("/SD/" + name); }
        }
    }
}
