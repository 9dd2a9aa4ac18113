using System;
using Xunit;

namespace Tests
{
    public class ComPassthroughTests
    {
        /// <summary>Bytes typed on the console reach the port's far end and back, until Ctrl-C.</summary>
        private static void PassBothWays(Cpf cpf, Link port, string typed, string answered)
        {
            cpf.Console.Send(typed);
            Assert.True(port.WaitFor(typed), port.Received);
            port.Send(answered);
            Assert.True(cpf.Console.WaitFor(answered));
            cpf.Console.Send("\x03");
            Assert.True(cpf.Console.WaitFor("CTRL-C Received, exiting program...\r\n\r\n"));
            Assert.Equal("\r\r\nCPF> ", cpf.Command(""));
        }

        [Fact]
        public void NativePortPassesBytesBothWaysUntilCtrlCUnlessToldToKeepIt()
        {
            using (var cpf = new Cpf())
            {
                Link com6 = cpf.AddLink("COM6");
                Assert.Contains("Serial Port Connected, press CTRL-C to exit program...", cpf.Command("com 6 9600"));
                PassBothWays(cpf, com6, "ls\r", "OK\r\n");

                Assert.Contains("Serial Port Connected, reboot to exit...", cpf.Command("com 6 9600 8 n 1 0"));
                cpf.Console.Send("\x03");
                Assert.True(com6.WaitFor("\x03"));
            }
        }

        [Fact]
        public void BridgedPortPassesBytesBothWaysAgainAfterReopening()
        {
            using (var cpf = new Cpf())
            {
                Link com8 = cpf.AddLink("COM8");
                Assert.Contains("Serial Port Connected, press CTRL-C to exit program...", cpf.Command("com 8 9600 8 n 1 1"));
                PassBothWays(cpf, com8, "$get\r", "FLBB 1.0\r\n");
                Assert.Contains("Serial Port Connected", cpf.Command("com 8 19200 8 e 2"));
                PassBothWays(cpf, com8, "run\r", "data\r\n");
            }
        }

        [Fact]
        public void WrongArgumentsGiveTheirMessages()
        {
            using (var cpf = new Cpf())
            {
                Assert.Contains("usage: com <portnum", cpf.Command("com"));
                Assert.Contains("Invalid Portnum Specified 4", cpf.Command("com 4"));
                Assert.Contains("Invalid Portnum Specified 13", cpf.Command("com 13"));
                Assert.Contains("Invalid Baud Rate Specified: fast", cpf.Command("com 6 fast"));
                Assert.Contains("Invalid Databits Specified: 9", cpf.Command("com 6 9600 9"));
                Assert.Contains("Invalid Parity Specified: x", cpf.Command("com 6 9600 8 x"));
                Assert.Contains("Invalid Stopbits Specified: 3", cpf.Command("com 6 9600 8 n 3"));
                Assert.Contains("Invalid CloseOnEtx Specified, use a 0 or 1", cpf.Command("com 6 9600 8 n 1 2"));
            }
        }
    }
}
