/*
 * Runs the service console end to end over link files: WithConsole starts the firmware, opens the
 * COM4 and COM3 links, and starts a 20 ms timer that drains the message queue. It then reopens the
 * console and modem ports on those links before the test body runs. Each test types '$' lines on
 * the far end of COM4, or of COM3 for the Iridium path, and waits for the console's reply text.
 * Only then does it check the SV values or console fields the command changed. After the body,
 * WithConsole powers the console down, and its finally block restores what the commands altered,
 * even when an assertion fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using HWModules;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service console powered up in the test process: its COM4 (and the Iridium modem's COM3)
    /// are links in the working directory, the test types on their far ends while a timer drains the
    /// message queue as the mission loop would.
    /// </summary>
    public class BTConsoleTests
    {
        /// <summary>
        /// run gets the far ends of COM4 and COM3. The finally block closes the ports before the
        /// using blocks dispose the timer, then COM3, then COM4, so no port is left open on a
        /// removed link.
        /// </summary>
        private static void WithConsole(Action<Link, Link> run)
        {
            Firmware.Start();
            MotherBoard board = MotherBoard.Instance;
            // Saved because $SURFACEOPS and $EXIT in the first test change CurrentState; the
            // finally block puts it back.
            CPFStates state = SV.CurrentState;
            using (var com4 = new Link("COM4"))
            using (var com3 = new Link("COM3"))
            using (new Timer(_ => MessageQueue.Instance.processQ(), null, 0, 20))
            {
                BTConsole console = BTConsole.Instance;
                try
                {
                    // Ports left open by an earlier test would still point at its removed links.
                    console.powerDown();
                    console.CloseConsolePort();
                    IridiumModem1.Instance.IOPort.Close();
                    // powerUp follows the close above so the console starts on this test's COM4.
                    // The assertions check that the Bluetooth channel is powered and that the
                    // power-up banner reached the link.
                    console.powerUp();
                    Assert.True(board.QueryChannelPower(MotherBoard.ChannelNames.BluetoothChannel));
                    Assert.True(com4.WaitFor("\tPowering up BT Module\r\n"));
                    // The modem's port was closed above; the '$' line sent on COM3 at the end of
                    // the first test relies on the modem being set up again here.
                    IridiumModem1.Instance.simpleInit();
                    run(com4, com3);

                    // After powerDown, a line written to the engineering log must not reach COM4
                    // within 300 ms, which shows the console no longer echoes the log.
                    console.powerDown();
                    Assert.False(board.QueryChannelPower(MotherBoard.ChannelNames.BluetoothChannel));
                    EngrLogger.writeToColumns("bt after power down");
                    Thread.Sleep(300);
                    Assert.DoesNotContain("bt after power down", com4.Received);
                }
                finally
                {
                    // Repeated here so that a failed assertion in run still leaves the console off
                    // and both ports closed for the next test.
                    console.powerDown();
                    console.CloseConsolePort();
                    IridiumModem1.Instance.IOPort.Close();
                    SV.CurrentState = state;
                    // Cleared because $RECOVERYTRUE sets it, and a later test would otherwise
                    // start in forced recovery.
                    SV.ForceRecoveryState = false;
                }
            }
        }

        [Fact]
        public void RunsTheCommandSetFromCom4AndFromIridium()
        {
            Firmware.Start();
            WithConsole((com4, com3) =>
            {
                BTConsole console = BTConsole.Instance;
                com4.Send("$MAXPROFILES,20\r\n");
                // ReadUntil returns what arrived up to the awaited reply, so Contains can check
                // the echo of the command that came before it.
                Assert.Contains("Processing Console Command: $MAXPROFILES,20\r\n", com4.ReadUntil("Setting Max Number of Profiles to: 20\r\n"));
                Assert.Equal(20, SV.MaxProfiles);
                // Set first so the assertion after $MISSIONTIMEOUT shows that the command clears
                // it; the reply prints 5 hours as 05:00:00.
                SV.MissionTimedOut = true;
                com4.Send("$MISSIONTIMEOUT,5\r\n");
                com4.ReadUntil("Set MissionTimeout hours to: 05:00:00\r\n");
                Assert.Equal(TimeSpan.FromHours(5), SV.MissionTimeoutTS);
                Assert.False(SV.MissionTimedOut);
                // Two commands in one send; the test waits only for the reply to the second one
                // before checking both values.
                com4.Send("$PARKTIME,90\r\n$PARKPRESSURE,50\r\n");
                com4.ReadUntil("Setting Park Pressure to: 50\r\n");
                Assert.Equal(TimeSpan.FromMinutes(90), console.DescendTable.parkTime);
                Assert.Equal(50f, console.DescendTable.pressure);
                com4.Send("$UPENGR,3\r\n$SIMP,12.5\r\n$GO\r\n");
                com4.ReadUntil("Processing Console Command: $GO\r\n");
                Assert.True(SV.UploadEngrFile);
                Assert.Equal(3, BTConsole.uploadEngrFileNum);
                // simPressure is a private static field, so it is read by reflection.
                Assert.Equal(12.5, typeof(BTConsole).GetField("simPressure", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
                Assert.True(SV.SurfaceOpsGo);

                // The run's folder holds the log being written.
                string log = EngrLogger.fileName.ToString();
                com4.Send("$GETDIR\r\n");
                // The log path uses backslashes, so the name after the last '\' is the one $GETDIR
                // must list.
                Assert.True(com4.WaitFor("File Name = " + log.Substring(log.LastIndexOf('\\') + 1) + "  Creation Date = "));
                com4.Send("$RECOVERYTRUE\r\n");
                com4.ReadUntil("\t[ERROR] RECOVERYTRUE cmd from console\r\n");
                Assert.True(SV.ForceRecoveryState);
                com4.Send("$RECOVERYFALSE\r\n");
                com4.ReadUntil("\tConsole set SV.ForceRecoveryState false\r\n");
                Assert.False(SV.ForceRecoveryState);
                com4.Send("$FAKEMTSBD\r\n");
                // The reply and the next assertion show that $FAKEMTSBD sets park pressure 30 and
                // park time 5 minutes.
                com4.ReadUntil("Setting Park Pressure to: 30\r\n");
                Assert.Equal(TimeSpan.FromMinutes(5), console.DescendTable.parkTime);

                // Cleared so the assertion after $SURFACEOPS shows that the command sets it.
                SV.DoStateEntry = false;
                com4.Send("$SURFACEOPS\r\n");
                com4.ReadUntil("Changing State to SurfaceOps\r\n");
                Assert.Equal(CPFStates.SurfaceOps, SV.CurrentState);
                Assert.True(SV.DoStateEntry);
                com4.Send("$EXIT\r\n");
                com4.ReadUntil("Console Exit Requested\r\n");
                Assert.Equal(CPFStates.Exiting, SV.CurrentState);

                // The Iridium modem's far end sends a '$' line: it reaches the same console.
                com3.Send("$MAXPROFILES,33\r\n");
                // A line from the modem is announced on COM4 before the command's own reply; 33
                // differs from the earlier 20, so the value can only come from this line.
                Assert.Contains("\tSending $ Line to BTConsole.\r\n", com4.ReadUntil("Setting Max Number of Profiles to: 33\r\n"));
                Assert.Equal(33, SV.MaxProfiles);
            });
        }

        [Fact]
        public void RejectsValuesOutOfRangeBadNumbersAndUnknownNames()
        {
            WithConsole((com4, com3) =>
            {
                BTConsole console = BTConsole.Instance;
                // Known starting values, so the final assertions show that none of the rejected
                // commands changed anything.
                SV.MaxProfiles = 7;
                console.DescendTable.pressure = 20f;
                console.DescendTable.parkTime = TimeSpan.FromMinutes(11);
                SV.MissionTimeoutTS = TimeSpan.FromHours(2);
                // Every argument is out of range: 200 and 0 profiles, 120 hours, 0 minutes, and 4
                // and 300 for park pressure.
                com4.Send("$MAXPROFILES,200\r\n$MAXPROFILES,0\r\n$MISSIONTIMEOUT,120\r\n$PARKTIME,0\r\n$PARKPRESSURE,4\r\n$PARKPRESSURE,300\r\n");
                // Both park-pressure commands answer with the same text, so two reads are needed
                // to get past the second one.
                string replies = com4.ReadUntil("ParkPressure value out of range\r\n") + com4.ReadUntil("ParkPressure value out of range\r\n");
                foreach (string text in new[] { "MaxProfiles value out of range\r\n", "MissionTimeout value out of range\r\n", "ParkTime value out of range\r\n" })
                    Assert.Contains(text, replies);
                // Splitting on the text and subtracting one counts its occurrences; both
                // $MAXPROFILES values must be rejected, giving 2.
                Assert.Equal(2, replies.Split(new[] { "MaxProfiles value out of range" }, StringSplitOptions.None).Length - 1);

                com4.Send("$MAXPROFILES,1x\r\n");
                com4.ReadUntil("\t[ERROR] parsing console command argument: $MAXPROFILES,1x\r\n");
                com4.Send("$BOGUS\r\n");
                com4.ReadUntil("Invalid command, try again\r\n");
                // A line ended by LF alone is reported as not CR-terminated rather than run.
                com4.Send("$GO\n");
                com4.ReadUntil("\tReceived non-CR terminated Console Command: $GO\r\n");
                Assert.Equal(7, SV.MaxProfiles);
                Assert.Equal(20f, console.DescendTable.pressure);
                Assert.Equal(TimeSpan.FromHours(2), SV.MissionTimeoutTS);
                Assert.Equal(TimeSpan.FromMinutes(11), console.DescendTable.parkTime);
            });
        }
    }
}
