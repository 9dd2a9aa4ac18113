extern alias stubs;
using System;
using System.Threading;
using System.Threading.Tasks;
using GHI.Processor;
using HWModules;
using Microsoft.SPOT.Hardware;
using SWModules;
using Xunit;
using StubSerialPort = stubs::System.IO.Ports.SerialPort;

namespace Tests
{
    public class ConsoleCommandsTests
    {
        [Fact]
        public void HelpAndCpfActionsOnTheConsole()
        {
            using (var cpf = new Cpf())
            {
                Assert.Contains("SZ            - Send via ZMODEM", cpf.Command("help"));
                Assert.Contains("usage: cpf <action>", cpf.Command("cpf"));
                Assert.Contains("Recovery mode set true", cpf.Command("cpf recoverytrue"));
                Assert.Contains("Recovery mode set false", cpf.Command("cpf RecoveryFalse"));
                string fake = cpf.Command("cpf fakemtsbd");
                Assert.Contains("Park time minutes to: 00:05:00", fake);
                Assert.Contains("Setting Park Pressure to: 30", fake);
                Assert.Contains("ERROR: Unknown cpf action requested", cpf.Command("cpf fly"));
                Assert.Contains("Cannot enter USB Mass Storage Mode, SD Card has been initialized.", cpf.Command("pwd") + cpf.Command("usb"));
                string log = cpf.RebootAndReadLog();
                Assert.Contains("\tRecovery mode set true\r\n", log);
                Assert.Contains("\tRecovery mode set false\r\n", log);
                Assert.Contains("\tPark time minutes to: 00:05:00\r\n", log);
                Assert.Contains("\tSetting Park Pressure to: 30\r\n", log);
            }
        }

        /// <summary>
        /// In the test process, after Firmware.Start(), a FactoryConsole on a link polled as the
        /// start's loop polls it, so the state the commands set can be read.
        /// </summary>
        [Fact]
        public void DateCpfGoExitAndEnableSetTheBoardsState()
        {
            Firmware.Start();
            bool go = SV.SurfaceOpsGo;
            CPFStates state = SV.CurrentState;
            var link = new Link("COMFC");
            var port = new StubSerialPort(link.Path, 115200);
            var console = new FactoryConsole(port);
            EngrLogger.SendConsoleLine += console.SendLine;
            bool stop = false;
            Task loop = Task.Run(() => { while (!stop) { console.readUntilLN(); Thread.Sleep(10); } });
            Func<string, string> command = line => { link.Send(line + "\r"); return link.ReadUntil("CPF> "); };
            try
            {
                Assert.Contains("usage: date <year> <month> <day> <hour> <minute> <second>", command("date"));
                string reply = command("date 2030 1 2 3 4 5");
                Assert.Contains("Opened new engr log file: " + EngrLogger.fileName, reply);
                var set = new DateTime(2030, 1, 2, 3, 4, 5);
                Assert.InRange(Stubs.Board.LocalClock.Now, set, set.AddSeconds(10));
                Assert.InRange(RealTimeClock.GetDateTime(), set, set.AddSeconds(10));
                // a non-number: the command stops before any clock is set, and no prompt follows
                link.Send("date 2031 1 x 3 4 5\r");
                Assert.DoesNotContain("Opened", command(""));
                Assert.InRange(Stubs.Board.LocalClock.Now, set, set.AddSeconds(20));
                Assert.InRange(RealTimeClock.GetDateTime(), set, set.AddSeconds(20));

                command("cpf go");
                Assert.True(SV.SurfaceOpsGo);
                command("cpf exit");
                Assert.Equal(CPFStates.Fault, SV.CurrentState);
                EngrLogger.Comment("after exit");
                string log = Firmware.EngLog;
                Assert.Contains("\tFault\tafter exit", log);
                Assert.Contains("Reset Controller Status Register Value", log); // date's new file kept the old lines
                command("$$$");
                Assert.True(console.Enabled);
                command("exit");
                Assert.False(console.Enabled);
            }
            finally
            {
                stop = true;
                loop.Wait();
                EngrLogger.SendConsoleLine -= console.SendLine;
                port.Close();
                link.Dispose();
                Utility.SetLocalTime(DateTime.Now);
                RealTimeClock.SetDateTime(DateTime.Now);
                SV.SurfaceOpsGo = go;
                SV.CurrentState = state;
            }
        }

        [Fact]
        public void StartdogArmsTheWatchdogAndTheLoopKeepsItFed()
        {
            using (var cpf = new Cpf())
            {
                Assert.Contains("Starting watchdog", cpf.Command("cpf startdog"));
                // The handler feeds the 15 s hardware watchdog every 10 s while the loop reported
                // within 30 s (machine time); a loop that never reported would let it bite 35 s
                // after startdog at the latest.
                Thread.Sleep(37000);
                Assert.False(cpf.Program.HasExited, cpf.Program.Output);
                Assert.Contains("\\SD\r\n", cpf.Command("pwd"));
                Assert.DoesNotContain("Watchdog:", cpf.Program.Output);
            }
        }

        [Fact]
        public void UsbHandsTheCardToUsbAndServesNoMoreCommands()
        {
            using (var cpf = new Cpf())
            {
                cpf.Console.Send("usb\r");
                Assert.True(cpf.Console.WaitFor("Entering USB Mass Storage Mode, make sure the Mode pin is set on the bulkhead..."));
                Assert.True(cpf.Program.WaitFor("USB mass storage: logical unit 0 enabled"), cpf.Program.Output);
                Assert.Contains("USB mass storage: logical unit 0 = SD card \\SD", cpf.Program.Output);
                cpf.Console.Send("pwd\r");
                Assert.False(cpf.Console.WaitFor("CPF> ", 2000));
                Assert.False(cpf.Program.HasExited);
            }
        }
    }
}
