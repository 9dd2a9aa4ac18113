/*
 * Tests the logger, mission settings, mission tables, error handler, saved state and SD-card check
 * on the host build that Firmware.Start brings up; the tests read the engineering log back through
 * Firmware.EngLog. Echo captures what a call writes to the console by subscribing to
 * EngrLogger.SendConsoleLine, and it can also point Console.Out at a writer. Static settings such
 * as SV.ProfileNum, MissionConfig values and SV.ForceRecoveryState outlive each test, so tests
 * that change them restore them in finally blocks. Files made under /SD are deleted the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HWModules;
using SWModules;
using Xunit;
using Col = SWModules.EngrLiterals.ColumnNums;

namespace Tests
{
    public class LibraryTests
    {
        /// <summary>Runs a call with the console lines and the debug output it makes.</summary>
        private static List<string> Echo(Action call, StringWriter debug = null)
        {
            var lines = new List<string>();
            // Keeps each console line as text, in order.
            SendLineDelegate take = sb => lines.Add(sb.ToString());
            TextWriter stdout = Console.Out;
            EngrLogger.SendConsoleLine += take;
            // Console.Out is replaced only when a writer is given, so other calls keep the real
            // console.
            if (debug != null) Console.SetOut(debug);
            // The finally runs even if the call throws, so no subscription is left behind to pick
            // up other tests' lines.
            try { call(); }
            finally { EngrLogger.SendConsoleLine -= take; Console.SetOut(stdout); }
            return lines;
        }

        [Fact]
        public void EngrLoggerWritesNotesColumnsAndEchoes()
        {
            Firmware.Start();
            // Captured first because every logged row carries the current state's name in its
            // state column.
            string state = EngrLogger.CurrentState.ToString();
            var echo = Echo(() =>
            {
                EngrLogger.writeToColumns("lib note");
                // Column 0 gives date and time, 1 the state, Notes text, Error bytes, 19 a double
                // ("f6"), 20 an int; columns 4..18 stay empty, 21..53 are dropped.
                EngrLogger.writeToColumns(Col.time, new DateTime(2020, 1, 2, 3, 4, 5, 6), Col.state, 0, Col.Notes, "n",
                    Col.Error, Encoding.ASCII.GetBytes("raw"), Col.pressure, 12.5, (Col)20, 7);
                // The string given to Error causes the [ERROR] line checked at 369.
                EngrLogger.writeToColumns(Col.Notes, "x", Col.Error, "a string"); // Error takes bytes only
            });
            string log = Firmware.EngLog;
            Assert.Matches(new Regex(@"\$\t\d\d-[A-Z][a-z]{2}-\d{4}\t\d\d:\d\d:\d\d\.\d{3}\t" + state + "\tlib note\r\n"), log);
            string row = "$\t02-Jan-2020\t03:04:05.006\t" + state + "\tn\traw" + new string('\t', 16) + "12.500000\t7\r\n";
            Assert.Contains(row, log);
            Assert.Contains("\t[ERROR] putting values in columns in EngrLogger.writeToColumns\r\n", log);
            // One console line per call; the second is the column row exactly as written to the
            // file.
            Assert.Equal(3, echo.Count);
            Assert.Equal(row, echo[1]);

            // Verbosity below the set point stays off the console; the debug output follows
            // DebuggerVerbosityLevel (> 3).
            int level = MissionConfig.DebuggerVerbosityLevel;
            var debug = new StringWriter();
            try
            {
                echo = Echo(() =>
                {
                    // Verbosity 0 is below the console's set point, so the line reaches only the
                    // log file and the debug writer.
                    EngrLogger.writeToColumns(0, "lib quiet");
                    EngrLogger.Comment(2, "lib loud");
                    MissionConfig.DebuggerVerbosityLevel = 3;
                    EngrLogger.Comment("lib hidden");
                }, debug);
            }
            finally { MissionConfig.DebuggerVerbosityLevel = level; }
            // Tab field 4 is the Notes text (after $, date, time and state), trimmed of its line
            // ending.
            Assert.Equal(new[] { "lib loud", "lib hidden" }, echo.Select(l => l.Split('\t')[4].TrimEnd()));
            Assert.Contains("lib quiet", debug.ToString());
            Assert.DoesNotContain("lib hidden", debug.ToString());
            Assert.Contains("lib quiet", Firmware.EngLog);
        }

        [Fact]
        public void EngrLoggerOpensClosesAndListsTheDataFolder()
        {
            Firmware.Start();
            // Saved so the finally can restore it after the loop has changed it.
            int profile = SV.ProfileNum;
            var names = new List<string>();
            try
            {
                // 21 logs in the run's folder, as the program writes them.
                for (SV.ProfileNum = 100; SV.ProfileNum <= 120; SV.ProfileNum++)
                {
                    // Each file is named after the current ProfileNum.
                    EngrLogger.openNewEngFile();
                    // Backslashes become slashes so the finally can delete the files by their host
                    // paths.
                    names.Add(EngrLogger.fileName.ToString().Replace('\\', '/'));
                }
                SV.ProfileNum = 6;
                // With no file open, a write only echoes an [ERROR] No File Open line holding the
                // row.
                EngrLogger.closeEngrLogFile();
                var echo = Echo(() => EngrLogger.writeToColumns("lib lost"));
                Assert.StartsWith("[ERROR] No File Open: $\t", echo.Single());

                EngrLogger.openNewEngFile();
                // ProfileNum 6 gives a file numbered 7, zero-padded to three digits: .007.eng.
                Assert.Equal(EngrLogger.dirName + MissionConfig.PlatformName + ".007.eng", EngrLogger.fileName.ToString());
                // A new file starts with a column-name row, a format row and then the open note.
                string[] lines = Firmware.EngLog.Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.StartsWith("Date\tTime\tState\tNotes\t", lines[0]);
                Assert.StartsWith("dd-MMM-yyyy\tHH:mm:ss.fff\ttext\t", lines[1]);
                Assert.EndsWith("Opened new engr log file: " + EngrLogger.fileName, lines[2]);

                // 22 files or more in the run's folder: the newest 20 (by list order) are sent, IDs 19..0.
                echo = Echo(EngrLogger.getDirectory);
                // Only the per-file lines count; other output of the listing is skipped.
                var ids = echo.Where(l => l.StartsWith("File ID = ")).ToList();
                Assert.Equal(20, ids.Count);
                Assert.Equal(20, ids.Count(l => Regex.IsMatch(l, @"File Name = \S+  Creation Date = .*  Length = \d+  FileNum = \d+")));
                // At least one of the files this test made, numbered 100 to 120, is among those
                // sent.
                Assert.Contains(ids, l => Regex.IsMatch(l, @"File Name = " + MissionConfig.PlatformName + @"\.1[0-2]\d\.eng  "));
                Assert.StartsWith("File ID = 19 ", ids[0]);
                Assert.StartsWith("File ID = 0 ", ids[19]);
            }
            finally
            {
                SV.ProfileNum = profile;
                foreach (string f in names) File.Delete(f);
            }
        }

        [Fact]
        public void MissionConfigLoadsKnownKeysInRangeAndWritesAMissingFile()
        {
            Firmware.Start();
            // Saved so the finally can restore the values the file below changes.
            int minutes = MissionConfig.MissionParkTimeMinutes, period = MissionConfig.SBE41CommandModeSamplePeriod, verb = MissionConfig.EngrLoggerVerbosityLevel;
            bool cp = MissionConfig.CPMode;
            double lower = MissionConfig.IBFillLowerLimit;
            try
            {
                // Known keys, one unknown key, and an engrlogverb value outside its range.
                File.WriteAllText("/SD/lib-cfg.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><cpf>" +
                    "<item key=\"ParkTimeMin\" value=\"7\" /><item key=\"SBECOMSAMPPERIOD\" value=\"2600\" />" +
                    "<item key=\"cpmode\" value=\"0\" /><item key=\"bellowslower\" value=\"12.125\" />" +
                    "<item key=\"engrlogverb\" value=\"6\" /><item key=\"nosuchkey\" value=\"1\" /></cpf>");
                Assert.True(MissionConfig.LoadConfig(@"\SD\lib-cfg.xml"));
                Assert.Equal(7, MissionConfig.MissionParkTimeMinutes);
                Assert.Equal(2600, MissionConfig.SBE41CommandModeSamplePeriod);
                // A value of 0 loads as false.
                Assert.False(MissionConfig.CPMode);
                Assert.Equal(12.125, MissionConfig.IBFillLowerLimit);
                Assert.Equal(verb, MissionConfig.EngrLoggerVerbosityLevel); // 6 is above 0..5
                Assert.Contains("Unknown item present in xml file: nosuchkey", Firmware.EngLog);
                string text = MissionConfig.ToString();
                Assert.Contains("MissionParkTimeMinutes:\t7\r\n", text);
                Assert.Contains("BellowsLowerLimit:\t12.125\r\n", text);
                Assert.Contains("CPMode:\tFalse\r\n", text);

                File.Delete("/SD/lib-cfg.xml");
                // With the file gone, LoadConfig still succeeds and writes the current values back
                // out under lowercase keys. These include the 7 and 12.125 just loaded and a
                // parkdepth of 150.
                Assert.True(MissionConfig.LoadConfig(@"\SD\lib-cfg.xml"));
                text = File.ReadAllText("/SD/lib-cfg.xml");
                Assert.Contains("<item key=\"parktimemin\" value=\"7\" />", text);
                Assert.Contains("<item key=\"bellowslower\" value=\"12.125\" />", text);
                Assert.Contains("<item key=\"parkdepth\" value=\"150\" />", text);
                Assert.Contains("<item key=\"cpmode\" value=\"0\" />", text);
            }
            finally
            {
                File.Delete("/SD/lib-cfg.xml");
                MissionConfig.MissionParkTimeMinutes = minutes;
                MissionConfig.SBE41CommandModeSamplePeriod = period;
                MissionConfig.CPMode = cp;
                MissionConfig.IBFillLowerLimit = lower;
            }
        }

        [Fact]
        public void MissionBuildsTheStandardAndPresetTables()
        {
            Firmware.Start();
            // Taken before the call so MissionStartTime can be checked to fall inside the call.
            DateTime before = DateTime.Now;
            Mission.createStandardMission(100);
            // 100..25 by 5 (16 rows), then 20..0 by 2 (11 rows).
            var expected = Enumerable.Range(0, 16).Select(i => 100f - 5 * i).Concat(Enumerable.Range(0, 11).Select(i => 20f - 2 * i));
            Assert.Equal(expected, Mission.ascendTable.Select(r => r.pressure));
            // One descend row at the target pressure; the call also turns on recovery mode and
            // sets 10 profiles and a one-day timeout.
            Assert.Equal(100f, Mission.descendTable.Single().pressure);
            Assert.Equal(TimeSpan.FromHours(1), Mission.descendTable[0].parkTime);
            Assert.True(SV.RecoveryMode);
            Assert.Equal(10, SV.MaxProfiles);
            Assert.Equal(TimeSpan.FromDays(1), SV.MissionTimeoutTS);
            Assert.InRange(SV.MissionStartTime, before, DateTime.Now);
            string log = Firmware.EngLog;
            // The logged table rows give index, pressure, PV, park time and sample list; index 26
            // is the 27th row, the surface.
            Assert.Contains("Descend table 0 Pressure, PV, Park Time, sample list: 100, -0.200, 01:00:00, 7\r\n", log);
            Assert.Contains("Ascend table 26 Pressure, PV, Park Time, sample list: 0, 0.100, 00:00:00, 7\r\n", log);
            // 72..22 by 5, then 17..1 by 2 and the surface.
            Mission.createStandardMission(72);
            // 72 to 22 takes rows 0 to 10 and 17 to 1 takes rows 11 to 19, so rows 18, 19 and 20
            // are 3, 1 and the surface.
            Assert.Equal(new[] { 3f, 1f, 0f }, Mission.ascendTable.Skip(18).Select(r => r.pressure));

            // Expected ascend-table length for each preset. Every preset ends at the surface with
            // no park, and the holds are checked for three of them.
            var rows = new Dictionary<Mission.Missions, int> {
                { Mission.Missions.mission60mHold8, 19 }, { Mission.Missions.missionHoldAt5m, 3 }, { Mission.Missions.mission60mNoHold, 19 },
                { Mission.Missions.mission150mNoHold, 37 }, { Mission.Missions.mission150m40mHold, 37 } };
            foreach (var preset in rows)
            {
                Mission.createMission(preset.Key);
                Assert.Equal(preset.Value, Mission.ascendTable.Length);
                Assert.Equal(0f, Mission.ascendTable.Last().pressure);
                Assert.Equal(TimeSpan.Zero, Mission.ascendTable.Last().parkTime);
                // Each row with a park time is written as pressure@park time.
                var holds = Mission.ascendTable.Where(r => r.parkTime != TimeSpan.Zero).Select(r => r.pressure + "@" + r.parkTime).ToArray();
                if (preset.Key == Mission.Missions.mission60mHold8) Assert.Equal(new[] { "8@00:01:00" }, holds);
                if (preset.Key == Mission.Missions.mission150m40mHold) Assert.Equal(new[] { "40@00:10:00" }, holds);
                if (preset.Key == Mission.Missions.missionHoldAt5m) Assert.Equal(new[] { "5@00:03:00" }, holds);
            }
        }

        [Fact]
        public void ErrorHandlerGoesCriticalOnceWithinItsWindow()
        {
            Firmware.Start();
            int calls = 0;
            var handler = new ErrorHandler(3, 5L, "lib burst", ErrorHandler.ErrorType.critical, (o, e, l) => calls++);
            // Four errors: the third reaches the limit of 3 and triggers the callback once; the
            // fourth adds no further count line.
            for (int i = 0; i < 4; i++) handler.logError();
            Assert.Equal(1, calls);
            Assert.True(handler.goneCritical);
            // The error lines are checked only after the queue is drained.
            MessageQueue.Instance.processQ();
            string log = Firmware.EngLog;
            Assert.Contains("\t[ERROR] lib burst count = 3 of 3\r\n", log);
            Assert.DoesNotContain("count = 4 of 3", log);

            // Two errors more than the 1 s window apart start the count again.
            var spread = new ErrorHandler(2, TimeSpan.FromSeconds(1), new StringBuilder("lib spread"), ErrorHandler.ErrorType.critical, (o, e, l) => calls++);
            spread.logError();
            System.Threading.Thread.Sleep(1200);
            spread.logError();
            Assert.False(spread.goneCritical);
            Assert.Equal(1, calls);

            try
            {
                // Logs the handler's current count and sets ForceRecoveryState with the given
                // reason; the finally clears it so later tests do not start in recovery.
                ErrorHandler.setRecoveryMode(spread, ErrorHandler.ErrorType.critical, new StringBuilder("lib reason"));
                Assert.True(SV.ForceRecoveryState);
                Assert.Equal("setRecoveryMode set SVForceRecoveryState = true because: lib reason", SV.ForceRecoveryReason.ToString());
                MessageQueue.Instance.processQ();
                Assert.Contains("\t[ERROR] lib spread count = 1 of 2\r\n", Firmware.EngLog);
                Assert.Contains("\tsetRecoveryMode set SVForceRecoveryState = true because: lib reason\r\n", Firmware.EngLog);
            }
            finally { SV.ForceRecoveryState = false; }
        }

        /// <summary>
        /// One program saves ProfileNum 41 and state park; CPF started afterwards in the same folder
        /// (flash entries in its hw/) continues from profile 42: its log is number 42 + 1 = 043 and
        /// its lines carry the state park.
        /// </summary>
        [Fact]
        public void ConfigurationMemoryKeepsProfileAndStateOverARestart()
        {
            string script = Path.Combine(Path.GetTempPath(), "save-" + Guid.NewGuid().ToString("N") + ".csx");
            File.WriteAllText(script, "SWModules.SV.ProfileNum = 41; SWModules.SV.CurrentState = SWModules.CPFStates.park; HWModules.ConfigurationMemory.Save();\n");
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                using (var cpf = new Cpf(dir =>
                {
                    // The script runs in a separate process inside the CPF's folder, with
                    // references to the built assemblies in this test's bin folder. It gets 60 s,
                    // and its output is shown on failure.
                    using (var save = new Child("/usr/lib/mono/4.5/csharp.exe", string.Join(" ", new[] { "CPF.exe", "SWModules.dll", "Stubs.dll" }.Select(f => "-r:" + Path.Combine(bin, f))) + " " + script, dir))
                        Assert.True(save.WaitForExit(60000), save.Output);
                }))
                {
                    // Exactly one new log folder holding exactly one .eng file is expected.
                    Assert.EndsWith(".043.eng", Directory.GetFiles(cpf.NewLogDirs.Single(), "*.eng").Single());
                    Assert.Contains("\tpark\tEngr Logger Initialized", cpf.RebootAndReadLog());
                }
            }
            finally { File.Delete(script); }
        }

        [Fact]
        public void FileSystemCheckWritesAndReadsBack()
        {
            // Recorded so the finally removes /SD/temp only if this test created it.
            bool hadTemp = Directory.Exists("/SD/temp");
            try
            {
                Assert.True(FileSystemCheck.CheckSDCard());
                Assert.Equal(10, new FileInfo("/SD/temp/fscheck").Length);
                FileSystemCheck.WriteManyBytes(3);
                // Three blocks of 65536 bytes, 196608 bytes in all.
                Assert.Equal(3 * 65536, new FileInfo("/SD/temp/blob").Length);
            }
            finally
            {
                File.Delete("/SD/temp/fscheck");
                File.Delete("/SD/temp/blob");
                if (!hadTemp) Directory.Delete("/SD/temp");
            }
        }
    }
}
