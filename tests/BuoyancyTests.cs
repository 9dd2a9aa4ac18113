/*
 * Tests the bellows and buoyancy code at two levels. BuoyancyConsoleTests boots the whole program
 * through Cpf with hardware image files (the I2C register image and the pins) written into its
 * folder, then types console commands and reads the replies. WithCalibration puts a cpf.xml with a
 * fixed string-pot calibration in place for one run and then restores the previous file.
 * BuoyancyEngineTests shares one Bench across its tests: it starts the firmware once, keeps the
 * ADC's registers in memory, plays the motor drive on the COM2 link and collects the engineering
 * log lines. Because the engine and the ADC are shared, tests that change the sample or the PID
 * constants put them back before they end.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using HWModules;
using Microsoft.SPOT.Hardware;
using Stubs.Board;
using Xunit;

namespace Tests
{
    // Bellows ADC images: registers 4..7 hold the sample, big-endian; sample ^ 0x80000000 is the
    // signed reading, and position = reading / inverse slope + intercept.
    public class BuoyancyConsoleTests
    {
        /// <summary>Runs CPF with the string-pot calibration 1e6 counts per unit, intercept 2.5.</summary>
        private static void WithCalibration(Action<string> prepare, Action<Cpf> run)
        {
            // null means no file existed before, so the finally block deletes the file instead of
            // rewriting it.
            string saved = File.Exists("/SD/cpf.xml") ? File.ReadAllText("/SD/cpf.xml") : null;
            // Inverse slope 1000000 and intercept 2.5, so a reading of 16777216 gives 16.777216 +
            // 2.5 = 19.277216.
            File.WriteAllText("/SD/cpf.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><cpf><item key=\"stringpotinverseslope\" value=\"1000000\" /><item key=\"stringpotint\" value=\"2.5\" /></cpf>");
            // prepare receives the run's folder, so it can write the hw image files before the
            // program boots.
            try { using (var cpf = new Cpf(prepare)) run(cpf); }
            finally { if (saved == null) File.Delete("/SD/cpf.xml"); else File.WriteAllText("/SD/cpf.xml", saved); }
        }

        [Fact]
        public void ReadStringPotLogsThePositionFromTheAdc()
        {
            // 81 00 00 00 -> 0x01000000 = 16777216 -> 16.777216 + 2.5 = 19.277
            WithCalibration(dir => File.WriteAllText(Path.Combine(dir, "hw", "i2c-0x26"), "00 00 00 00 81 00 00 00"),
                cpf => Assert.Contains("Unit Test Bellows Position = 19.277 Volts = 16777216 Raw = 81000000", cpf.Command("readstringpot")));
        }

        [Fact]
        public void ValveWaitsUntilReadyAndLogsWhetherItMoved()
        {
            // Pin 3 starts at 1, which means not ready because the pin is active low, so "valve
            // open" has to wait.
            using (var cpf = new Cpf(dir => File.WriteAllText(Path.Combine(dir, "hw", "pin-3"), "1")))
            {
                cpf.Console.Send("valve open\r");
                Assert.True(cpf.Console.WaitFor("MV Not Ready"));
                // Pin 99 is set to the open reading before pin 3 turns ready, so once the wait
                // ends the valve already reads open and no ERROR is logged.
                cpf.Hw("pin-99", "0");  // opened (active low)
                cpf.Hw("pin-3", "0");   // ready (active low)
                string open = cpf.Console.ReadUntil("CPF> ");
                Assert.Contains("BE::openMV: Starting valve open", open);
                Assert.DoesNotContain("ERROR", open);
                // Pin 99 still reads open, so closing reports that the valve does not read closed.
                Assert.Contains("BE::closeMV: ERROR valve not reading closed", cpf.Command("valve close"));
                Assert.Contains("Please enter open or close", cpf.Command("valve shut"));
            }
        }

        [Fact]
        public void PumpInitialisesTheDriveAndJogsEitherWay()
        {
            // 82 00 00 00 -> 0x02000000 = 33554432 -> 33.554432 + 2.5 = 36.054432, inside the limits 3..97
            WithCalibration(dir =>
            {
                // Sample 82 00 00 00 gives a position inside the limits, so both jogs are allowed;
                // pin 99 at 0 makes the valve read open.
                File.WriteAllText(Path.Combine(dir, "hw", "i2c-0x26"), "00 00 00 00 82 00 00 00");
                File.WriteAllText(Path.Combine(dir, "hw", "pin-99"), "0");
            }, cpf =>
            {
                Link drive = cpf.AddLink("COM2");
                cpf.Console.Send("pump 5000\r");
                // The drive is stopped and queried before the jog; the answer 4.76 sent next comes
                // back as CL[1]=4.76 in the set-up on the following lines, and the log checked
                // after the reboot keeps it.
                Assert.True(drive.WaitFor("ST;MO=0;EO=0;SN;"));
                drive.Send("4.76;");
                Assert.Contains("Increasing buoyancy at 5000 bellows at 36.054432", cpf.Console.ReadUntil("CPF> "));
                Assert.True(drive.WaitFor("AC[1]=1e9;DC=1e9;CL[1]=4.76;PL[1]=13.5;PL[2]=2;VX;ID;IQ;SR;CL[1];PL[1];PL[2];AC;DC;"));
                // Increasing buoyancy jogs with a negative JV; the decrease below jogs with a
                // positive one.
                Assert.True(drive.WaitFor("MO=1;JV=-5000;BG;"));
                Assert.Contains("Decreasing buoyancy at 3000", cpf.Command("pump -3000"));
                Assert.True(drive.WaitFor("MO=1;JV=3000;BG;"));
                Assert.Contains("bad int value", cpf.Command("pump x"));
                // Reading the log after a reboot shows that the drive's reply was written to the
                // engineering log.
                Assert.Contains("Twitter msg\t4.76;", cpf.RebootAndReadLog());
            });
        }
    }

    // The engine's bellows: 40 00 00 00 -> -2^30 -> about -140 + intercept, below the lower limit 3;
    // BF FF FF FF -> 2^30 - 1 -> about 140 + intercept, above the upper limit 97; 80 00 00 00 -> 0.
    public class BuoyancyEngineTests : IClassFixture<BuoyancyEngineTests.Bench>
    {
        /// <summary>The engine started once, with its drive on the link COM2, ready valve and the bellows ADC.</summary>
        public sealed class Bench : IDisposable
        {
            public readonly Link Drive;
            public readonly RegisterChip Adc;
            private readonly StringBuilder log = new StringBuilder();

            /// <summary>The engineering log lines echoed since the start.</summary>
            public string Log { get { lock (log) return log.ToString(); } }

            private void Echo(StringBuilder line) { lock (log) log.Append(line); }

            public Bench()
            {
                Firmware.Start();
                EngrLogger.SendConsoleLine += Echo;
                // The empty image file exists only long enough to get the register chip at 0x26.
                // After that, the test writes the chip's registers directly, and the hw folder is
                // removed again if nothing else is in it.
                Directory.CreateDirectory("hw");
                File.WriteAllText("hw/i2c-0x26", "");
                Adc = (RegisterChip)I2CBus.Chip(0x26);
                File.Delete("hw/i2c-0x26");
                // Sample 80 00 00 00 gives reading 0, so init sees the position equal to the
                // intercept.
                Adc.Registers[4] = 0x80;
                if (Directory.GetFileSystemEntries("hw").Length == 0) Directory.Delete("hw");
                Drive = new Link("COM2");
                // Order matters: the valve must be ready and read closed while init runs, then
                // read open for the tests that follow.
                PinTable.Set(3, false);   // valve ready
                PinTable.Set(99, true);   // valve reads closed
                BuoyancyEngine.Instance.init();
                PinTable.Set(99, false);  // from here on the valve reads open
                // Blocks until the drive has received init's set-up and the stop that ends it, so
                // no test sees those commands.
                Drive.WaitFor("AC;DC;MO=1;JV=0;BG;ST;MO=0;"); // the drive's set-up, then the engine's stop
            }

            public void Bellows(params byte[] sample)
            {
                // Registers 4..7 hold the sample, most significant byte first.
                Array.Copy(sample, 0, Adc.Registers, 4, 4);
                Thread.Sleep(200); // past the ADC's 140 ms cache
            }

            public void Dispose()
            {
                // Unsubscribed so that log lines from later test classes are not appended to this
                // Bench.
                EngrLogger.SendConsoleLine -= Echo;
                Drive.Dispose();
            }
        }

        private readonly Bench bench;
        /// <summary>
        /// The engine is the same instance in every test, so constants and controller state carry
        /// over between them.
        /// </summary>
        private readonly BuoyancyEngine engine = BuoyancyEngine.Instance;

        public BuoyancyEngineTests(Bench bench) { this.bench = bench; }

        [Fact]
        public void InitThenMovesTheBellowsOnlyInsideTheirLimits()
        {
            // Reading 0 makes the logged bellows position equal to the configured intercept.
            Assert.True(bench.Log.Contains("Try 4 BP = " + MissionConfig.StringPotIntercept), bench.Log); // reading 0
            Assert.Equal(0.75, BuoyancyEngine.IB);

            // At the lower limit an increase is refused and the drive stopped, a decrease is
            // allowed, and moveBellowsInsideLimits returns 0 while jogging at 100000 away from the
            // limit.
            bench.Bellows(0x40, 0, 0, 0);
            Assert.False(engine.increaseBuoyancy(1000));
            Assert.True(bench.Drive.WaitFor("MO=1;JV=0;BG;ST;MO=0;"));
            Assert.Contains("[ERROR] Elmo.increasingBuoyancy: Bellows at lower limit", bench.Log);
            Assert.True(engine.decreaseBuoyancy(-1000));
            Assert.True(bench.Drive.WaitFor("MO=1;JV=1000;BG;"));
            Assert.Equal(0, engine.moveBellowsInsideLimits());
            Assert.True(bench.Drive.WaitFor("MO=1;JV=100000;BG;"));

            // The upper limit mirrors this: decrease refused, increase allowed, and the recovery
            // jog at -100000.
            bench.Bellows(0xBF, 0xFF, 0xFF, 0xFF);
            Assert.False(engine.decreaseBuoyancy(1000));
            Assert.Contains("[ERROR] Elmo.decreaseBuoyancy: Bellows at upper limit", bench.Log);
            Assert.True(engine.increaseBuoyancy(1000));
            Assert.True(bench.Drive.WaitFor("MO=1;JV=-1000;BG;"));
            Assert.Equal(0, engine.moveBellowsInsideLimits());
            Assert.True(bench.Drive.WaitFor("MO=1;JV=-100000;BG;"));

            bench.Bellows(0x80, 0, 0, 0);
            // Reading 0 is inside the limits: the method returns 1 and stops the drive.
            Assert.Equal(1, engine.moveBellowsInsideLimits());
            Assert.True(bench.Drive.WaitFor("MO=1;JV=0;BG;ST;MO=0;"));
            Assert.True(engine.motorStopped);

            // A bad read gives no position, so both moves are refused and the motor stays stopped.
            bench.Bellows(0xC0, 0, 0, 0); // a bad read: no position
            Assert.False(engine.increaseBuoyancy(1000));
            Assert.False(engine.decreaseBuoyancy(1000));
            Assert.True(engine.motorStopped);
            bench.Bellows(0x80, 0, 0, 0);
        }

        [Fact]
        public void VelocityPidDrivesThePumpClampedToFiftyRevsPerSecond()
        {
            bench.Bellows(0x80, 0, 0, 0);
            engine.calcPIDConstants(1000); // h = 1 s: p1 = 100/122, p2 = 2/122, p3 = 0.0016, p4 = 800, p5 = 0.01
            // v = 80 * (0.1 - 0) = 8 rev/s -> 65536 counts/s; I = 0.0016 * 0.1
            var step = engine.runPvPID(0.1, 0);
            // The drive gets 8192 counts per revolution and the opposite sign: 8 rev/s becomes
            // JV=-65536, and 50 rev/s becomes 409600.
            Assert.Equal(8.0, step.u, 9);
            Assert.True(bench.Drive.WaitFor("MO=1;JV=-65536;BG;"));
            // y2 = y1 = 0.05 * 2/122; v = 80 * (0.1 - y1) - 800 * y2 + 0.00016 = 7.2788485 -> 59628
            step = engine.runPvPID(0.1, 0.05);
            Assert.Equal(7.2788485, step.v, 1e-6);
            Assert.True(bench.Drive.WaitFor("MO=1;JV=-59628;BG;"));

            // The reset clears the integral and the past outputs, so the clamp case starts from
            // zero.
            engine.resetPVPID();
            // v = 80 is clamped to 50; the integral winds back: 0.0016 * 1 + 0.01 * (50 - 80)
            step = engine.runPvPID(1, 0);
            Assert.Equal(50, step.u);
            // 0.0016 * 1 = 0.0016, and 0.01 * (50 - 80) = -0.3, so the integral is -0.2984.
            Assert.Equal(-0.2984, step.I, 9);
            Assert.True(bench.Drive.WaitFor("MO=1;JV=-409600;BG;"));
            engine.resetPVPID();
            Assert.Equal(-50, engine.runPvPID(-1, 0).u);
            Assert.True(bench.Drive.WaitFor("MO=1;JV=409600;BG;"));
            // Puts the constants back for the other tests on the shared engine.
            engine.calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
        }

        [Fact]
        public void ReferenceGovernorStepsTheSetPointAndDualLeadClampsThePumpCommand()
        {
            engine.InitializeReferenceGovernor(10, 0);
            // Starting at 0 with target 10, each call moves the set point by 1.2.
            Assert.Equal(1.2, engine.ReferenceGovernor(10, 0), 9);
            Assert.Equal(2.4, engine.ReferenceGovernor(10, 0), 9);
            engine.InitializeReferenceGovernor(0, 9.5);
            // Heading down from 9.5 to 0, the first step gives 9.5 - 1.2 = 8.3.
            Assert.Equal(8.3, engine.ReferenceGovernor(0, 9.5), 9);
            engine.InitializeReferenceGovernor(10, 9.5);
            // 9.5 is within one step of 10, so the set point goes straight to the target.
            Assert.Equal(10, engine.ReferenceGovernor(10, 9.5));

            // e = 0.1: 29.07 * 0.1 = 2.907 rev/s -> 23814 counts/s; then
            // 29.07 * 0.1 - 56.78 * 0.1 + 1.238 * 2.907 = 0.827866 -> 6781; then 287.7 -> 50 -> 409600
            Assert.Equal(23814, engine.DualLeadDepthController(10, 9.9));
            Assert.Equal(6781, engine.DualLeadDepthController(10, 9.9));
            Assert.Equal(409600, engine.DualLeadDepthController(10, 0));
            // The log shows the command after the clamp, 50 rev/s, not 287.7.
            Assert.Contains("TARGET: 10; CURRENT DEPTH = 0; ERROR: 10; CMD = 50 [revs/sec];", bench.Log);
        }

        [Fact]
        public void AdcReadsEachNewSampleAndFlagsBadReads()
        {
            // The same chip address as the Bench, so it reads the samples written through Bellows.
            var adc = new ADC2485(new I2CDevice.Configuration(0x26, 20), 6);
            bench.Bellows(0x81, 0, 0, 0);
            // The raw 32-bit register value is returned as an int, so values with bit 31 set are
            // negative.
            Assert.Equal(unchecked((int)0x81000000), adc.readValue());
            bench.Bellows(0x82, 0, 0, 1);
            Assert.Equal(unchecked((int)0x82000001), adc.readValue());

            bench.Bellows(0xC0, 0, 0, 0);
            // 0xC0 samples count as out of range: readValue returns int.MaxValue and logs an
            // error.
            Assert.Equal(int.MaxValue, adc.readValue());
            Assert.Contains("[ERROR] 2485 Sample out of range", bench.Log);
            // No chip answers at 0x27, so the transaction fails and the same int.MaxValue comes
            // back.
            Assert.Equal(int.MaxValue, new ADC2485(new I2CDevice.Configuration(0x27, 20), 6).readValue());
            Assert.Contains("[ERROR] executing 2485 Transaction = 0", bench.Log);
            bench.Bellows(0x80, 0, 0, 0);

            // At debugger verbosity above 2 (4 is the default) every 1000th position is printed.
            Assert.True(MissionConfig.DebuggerVerbosityLevel > 2);
            // Runs the position read 1000 times so the every-1000th print path is reached; nothing
            // about it is asserted.
            for (int i = 0; i < 1000; i++) engine.getBellowsPositionStringPot();
        }
    }
}
