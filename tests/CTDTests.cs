using System;
using System.Threading;
using HWModules;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SBE41 CTD driver (CTD1 on COM1) in the test process; the test plays the CTD on COM1.dev.
    /// MSC1 (COM5), which init reaches, gets its link too.
    /// </summary>
    public class CTDTests
    {
        internal static Link Com1;

        internal static CTD1 Start()
        {
            Firmware.Start();
            Com1 = Link.Shared("COM1");
            Link.Shared("COM5");
            return CTD1.Instance;
        }

        /// <summary>Drains the message queue as the program's loop does until the condition holds.</summary>
        internal static bool Drain(Func<bool> until, int ms = 10000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(50))
            {
                MessageQueue.Instance.processQ();
                if (until()) return true;
            }
            return false;
        }

        [Fact]
        public void FastPressureAndPtsRepliesSetPressureAndFilter()
        {
            CTD1 ctd = Start();
            SV.CurrentState = CPFStates.SMNotRunning;
            ctd.powerUp();
            Assert.True(MotherBoard.Instance.QueryChannelPower(1), "power");
            ctd.setCommandMode();
            Assert.True(Stubs.Board.PinTable.Get((int)CPUPins.CTD_DR), "dr");
            Assert.False(Stubs.Board.PinTable.Get((int)CPUPins.CTD_MODE));

            // The filter starts from 10 dbar; the CTD then answers fp with 12 dbar, 2 s apart.
            ctd.LPFPressure(10.0, DateTime.Now.Ticks / 1e7 - 2, 2000, true);
            DateTime before = SV.PressureTimeStamp;
            ctd.startCommandModeTimer(2000);
            try
            {
                Assert.True(Com1.WaitFor("fp\r", 5000));
                Com1.Send("  12.000\r\n");
                Assert.True(Drain(() => SV.PressureTimeStamp != before));
                Assert.Equal(12.0, SV.Pressure);
                var lpf = ctd.lpfResults;
                Assert.Equal(12.0, lpf.RawPressure);
                // LPF = c0*12 + (sum c - c0)*10 with c0 = 8.81131298055604e-06, sum c = 1:
                // 10 + 2*c0 = 10.0000176226
                Assert.Equal(10.0000176226, lpf.LPFPressure, 9);
                // (previous - newest) / 2 s, and over two steps / 4 s
                Assert.Equal(-1.0, lpf.DiffVelocity, 9);
                Assert.Equal(-0.5, lpf.Diff2Velocity, 9);
                // -(v0 * (LPF - 10)) / 2 s with v0 = -0.035538709937166: 3.1314e-7
                Assert.Equal(3.1314e-7, lpf.LPFVelocity, 10);
                // the slope regresses on absolute tick seconds (~6e10): its rounding outweighs this step
                Assert.False(double.IsNaN(lpf.slope));

                // the next request is a pts; its p, t, s reply sets the pressure
                ctd.OnNextRequest(true);
                Assert.True(Com1.WaitFor("pts\r", 5000));
                Com1.Send("12.5000, 15.1234, 33.4560\r\n");
                Assert.True(Drain(() => SV.Pressure == 12.5));
            }
            finally { ctd.stopCommandModeTimer(); }
            Assert.False(ctd.CommandModeTimerEnabled);
            // each reply is logged raw, then with pressure and filter values in their columns
            Assert.Matches("SBE41 Message\t12.5000, 15.1234, 33.4560 *(\t)+12.500000\t", Firmware.EngLog);
            ctd.exitCommandMode();
            Assert.Contains("qsr\r", Com1.Received);
            Assert.False(Stubs.Board.PinTable.Get((int)CPUPins.CTD_DR));
            Assert.True(Stubs.Board.PinTable.Get((int)CPUPins.CTD_MODE));
        }

        [Fact]
        public void MoreThanTwentyEqualPressuresPowerCycleAndInitTheCtd()
        {
            CTD1 ctd = Start();
            SV.CurrentState = CPFStates.Idle;
            try
            {
                int cycles = ctd.powerCycleCount;
                Com1.Send("19.000\r\n");
                for (int i = 0; i < 21; i++) Com1.Send("20.000\r\n");
                // the first 20.000 differs from 19.000; the next 20 equal it: count 20, not yet over
                Assert.True(Drain(() => ctd.getStuckPressureCount() == 20));
                Assert.Equal(cycles, ctd.powerCycleCount);
                Assert.Equal(20.0, SV.Pressure);
                int before = Com1.Received.Length;
                Com1.Send("20.000\r\n");
                Assert.True(Drain(() => ctd.powerCycleCount == cycles + 1, 40000));
                Assert.Equal(0, ctd.getStuckPressureCount());
                Assert.True(MotherBoard.Instance.QueryChannelPower(1));
                // init after the power cycle: wake, stopprofile, cutoff from cpf.xml (1 dbar), bins
                string sent = Com1.Received.Substring(before);
                foreach (string command in new[] { "\n\r", "stopprofile\r", "pcutoff=" + MissionConfig.CpPressureCutoff + "\r", "outputpts=y\r", "tswait=2\r", "autobinavg=n\r", "includenbin=y\r" })
                    Assert.Contains(command, sent);
                string log = Firmware.EngLog;
                Assert.Contains("stuck pressure count = 20   power cycle count = " + cycles, log);
                Assert.Contains("[ERROR]: Stuck pressure limit exceeded, power cycling CTD", log);
                Assert.Contains("Powering Down CTD", log);
            }
            finally { SV.CurrentState = CPFStates.SMNotRunning; }
        }

        [Fact]
        public void RepliesThatDoNotParseLeaveThePressure()
        {
            CTD1 ctd = Start();
            SV.CurrentState = CPFStates.OnSurface;
            SBE41CTD.maxPressureThisProfile = double.NaN;
            Com1.Send("7.500\r\n");
            Assert.True(Drain(() => SV.Pressure == 7.5));
            Assert.Equal(7.5, SBE41CTD.maxPressureThisProfile); // the profile's first pressure
            SV.CurrentState = CPFStates.SMNotRunning;
            // an fp echo and a sign-on are skipped; a bad bare number and a bad first of three fields are errors
            Com1.Send("S>fp8.000\r\nSBE 41CP V 2.0\r\n7.5.1\r\nx8, 15.1234, 33.4560\r\n");
            Assert.True(Drain(() => Firmware.EngLog.Contains("[ERROR] parsing pressure in SBE41CTD.parse2 2 commas")));
            Assert.Contains("[ERROR] parsing pressure only in SBE41CTD.parse2", Firmware.EngLog);
            Assert.Equal(7.5, SV.Pressure);
        }

        [Fact]
        public void WaitForResponseFindsTheReplyOrGivesUpAfterItsRetries()
        {
            CTD1 ctd = Start();
            Assert.Equal(0, ctd.waitForResponse(SBE41CTD.commands.ds));
            Assert.True(Com1.WaitFor("ds\r", 5000));
            Com1.Send("SBE 41CP V 2.0  SERIAL NO. 4711\r\nreal-time output is PTS\r\n");
            Assert.True(Drain(() => ctd.waitForResponse(SBE41CTD.commands.ds) == 1));

            // no reply to dc: sent, 1 s timeout, sent again (1 retry), timeout, -1
            int result = 0;
            Assert.True(Drain(() => (result = ctd.waitForResponse(SBE41CTD.commands.dc, 1, 1)) != 0));
            Assert.Equal(-1, result);
            Assert.Equal(2, Com1.Received.Split(new[] { "dc\r" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("[ERROR] exceeded number of retries in SBE41CTD", Firmware.EngLog);
        }
    }
}
