/*
 * Tests SciLogger's science files (.msg, .log, .isus, .dura), which are named from
 * EngrLogger.fileNameBase. CTD replies are sent on CTDTests.Com1 and Optode replies on a shared
 * COM6 link. Each test calls Open, which starts the CTD side, sets up the Optode once per process,
 * removes stale files and opens new ones. Each test ends in Close, which closes the files, leaves
 * SV in SMNotRunning and deletes the files, so later tests start from nothing. SV.CurrentState
 * chooses whether a sample cycle may start and which label its row gets.
 */
using System;
using System.IO;
using System.Text;
using HWModules;
using SensorModules;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SciLogger's science files beside the engineering log, with the CTD (COM1) and the Optode
    /// (COM6) played by the test; MSC1 (COM5), which openNewMsgFile makes, gets its link too.
    /// </summary>
    public class SciLoggerTests
    {
        /// <summary>
        /// Static and set up only once, since Optode1.Instance.init is run just for the first test
        /// that opens.
        /// </summary>
        private static Link optode;

        /// <summary>
        /// The logger's base name uses backslashes; swapping them for slashes gives a path that
        /// File can open on this host.
        /// </summary>
        private static string Base { get { return EngrLogger.fileNameBase.ToString().Replace('\\', '/'); } }

        private static void Open()
        {
            CTDTests.Start();
            if (optode == null)
            {
                optode = Link.Shared("COM6");
                Optode1.Instance.init();
            }
            DeleteFiles(); // science files other tests left at the same name
            SciLogger.openNewFiles();
        }

        private static void DeleteFiles()
        {
            foreach (string ext in new[] { ".msg", ".log", ".isus", ".dura" }) File.Delete(Base + ext);
        }

        private static void Close()
        {
            SciLogger.closeFiles();
            // The state is reset so no later test starts inside a sample state.
            SV.CurrentState = CPFStates.SMNotRunning;
            DeleteFiles();
        }

        [Fact]
        public void CtdAndOptodeSamplesMakeOneRow()
        {
            Open();
            try
            {
                SciLogger.appendToMsgHeader(new StringBuilder("Float CPF003"));
                SciLogger.writeMsgHeader();
                SV.CurrentState = CPFStates.parkPt_holdPosition;
                optode.WaitFor("Do Sample\r\n", 1000);
                // In parkPt_holdPosition both instruments are asked, and the row is labelled
                // ParkPt.
                SciLogger.startNewSampleCycle(SciLogger.Instruments.Ctd | SciLogger.Instruments.Optode);
                Assert.True(CTDTests.Com1.WaitFor("pts\r", 5000));
                CTDTests.Com1.Send("12.5000, 15.1234, 33.4560\r\n");
                Assert.True(optode.WaitFor("Do Sample\r\n", 5000));
                // 4330, serial, O2, Topt, CalPhase, TCPhase, C1RPh, C2RPh: Topt, TCPhase and C2RPh go in the row
                optode.Send("4330\t1234\t250.500\t12.345\t30.123\t28.456\t32.789\t2.100\r\n");
                string msg = null;
                // Drain polls until the row has reached the file, reading the .msg file again on
                // each try.
                Assert.True(CTDTests.Drain(() => (msg = Firmware.Read(Base + ".msg")).Contains("ParkPt:")));
                // The header line gets a "# " prefix and a blank line, then the column names.
                Assert.StartsWith("# Float CPF003\r\n\r\nComment\tDateTime\tpres_dBar\t", msg);
                // CTD as p f2, t f4, s f3; the instruments not asked for are NaN
                Assert.Matches("\r\nParkPt:\t\\d{4}-\\w{3}-\\d\\dT\\d\\d:\\d\\d:\\d\\dZ\t12.50\t15.1234\t33.456\t12.345\t28.456\t2.100(\tNaN){9}\r\n$", msg);
                // The engineering log records the CTD values as posted, comma-separated with the
                // same rounding.
                Assert.Contains("CTD pts post: 12.50,15.1234,33.456", Firmware.EngLog);
            }
            finally { Close(); }
        }

        [Fact]
        public void CycleStartsOnlyInSampleStatesAndEndWritesWhatCame()
        {
            Open();
            try
            {
                // descending_timed is not a sampling state.
                SV.CurrentState = CPFStates.descending_timed;
                int sent = CTDTests.Com1.Received.Length;
                SciLogger.startNewSampleCycle(SciLogger.Instruments.Ctd);
                Assert.Contains("Tried to startNewSampleCycle in wrong state", Firmware.EngLog);
                // The request must be refused before anything is sent, so the CTD port's received
                // text keeps its length.
                Assert.Equal(sent, CTDTests.Com1.Received.Length);

                // anchored: CTD and Optode asked, only the Optode answers; the end writes the row
                SV.CurrentState = CPFStates.anchorPt_holdPosition;
                SciLogger.startNewSampleCycle(SciLogger.Instruments.Ctd | SciLogger.Instruments.Optode);
                Assert.True(optode.WaitFor("Do Sample\r\n", 5000));
                optode.Send("4330\t1234\t250.500\t11.000\t30.123\t27.000\t32.789\t3.000\r\n");
                Assert.True(CTDTests.Drain(() => SciLogger.posted(SciLogger.Instruments.Optode)));
                // Ending the cycle writes a row with what came: the CTD columns are NaN, and the
                // engineering log gets an error for the missing CTD.
                SciLogger.endSampleCycle();
                Assert.Matches("^AnchorPt:\t[^\t]+\tNaN\tNaN\tNaN\t11.000\t27.000\t3.000(\tNaN){9}\r\n$", Firmware.Read(Base + ".msg"));
                Assert.Contains("[ERROR] Missed CTD message", Firmware.EngLog);
                Assert.False(SciLogger.sampling(SciLogger.Instruments.Optode));

                // printing closes the file (fix and footer), shows it, and reopens it to go on after it
                var shown = new StringWriter();
                TextWriter stdout = Console.Out;
                // Console output is captured only for the print call and is restored in finally,
                // even if printing throws.
                Console.SetOut(shown);
                try { SciLogger.printLastMsgFile(); } finally { Console.SetOut(stdout); }
                Assert.Contains(Environment.NewLine + "AnchorPt:\t", shown.ToString());
                Assert.Contains(Environment.NewLine + "Profile details" + Environment.NewLine, shown.ToString());
                SciLogger.writeMsgComment(new StringBuilder("after print"));
                string msg = Firmware.Read(Base + ".msg");
                // After reopening, the file starts with the row, not a header, and a comment gets
                // a "$ " prefix after the footer.
                Assert.StartsWith("AnchorPt:\t", msg);
                Assert.EndsWith("Bus Cur (mA)\r\n$ after print\r\n", msg);
            }
            finally { Close(); }
        }

        [Fact]
        public void CloseWritesCpDataFixFooterAndEotAndQueuesTheFiles()
        {
            Open();
            try
            {
                // CP flush: the binaverage counts, then what follows S>dah up to "upload complete"
                SV.CurrentState = CPFStates.CPFlush;
                // "samples = 3052, nbins = 140" is kept with its comma replaced by a space, hence
                // two spaces. The "done" line is not kept, and the hex line between S>dah and
                // "upload complete" is kept as data.
                CTDTests.Com1.Send("samples = 3052, nbins = 140\r\ndone, nbins = 140\r\nS>dah\r\n00C80F3A21C4000C\r\nupload complete\r\n");
                Assert.True(CTDTests.Drain(() => Firmware.Read(Base + ".msg").Contains("End of CP data")));
                var fix = new gpsUBlox.GPSPosition
                {
                    latSB = new StringBuilder("3646.21831\tN"), lonSB = new StringBuilder("12152.28182\tW"), numSats = 9,
                    gpsTimeOfFix = new StringBuilder("204419.00"), cpfDateTimeOfFix = new DateTime(2024, 5, 1, 20, 44, 19), gpsTTFF = TimeSpan.FromSeconds(35),
                };
                // gpsTTFF of 35 s is written as 00:00:35, and cpfDateTimeOfFix gives the date and
                // time columns of the Fix line.
                SciLogger.updateLatLon(fix);
                SciLogger.appendToMsgFooter(new StringBuilder("Surfaced"));
                SciLogger.writeToIsusFile(Encoding.ASCII.GetBytes("ISUS 1\r\n\0\0"));
                // Trailing zero bytes of the ISUS data and the leading zero byte of the 9-byte
                // DuRA data are not written.
                SciLogger.writeToDuraFile(Encoding.ASCII.GetBytes("\0DURA 1\r\n"), 9);
                // A count of 0 writes "# No error records to log." instead of a count line.
                SciLogger.WriteErrorCount(0, MSC.SampleMode.DuraFET);
                SciLogger.WriteErrorCount(3, MSC.SampleMode.ISUS);
                SciLogger.writeErrorRecord(Encoding.ASCII.GetBytes("E 7\r\n"), MSC.SampleMode.ISUS);
                // Closing adds <EOT> to the ISUS and DuRA files and queues the four files for
                // sending.
                SciLogger.closeFiles();

                // lon 121 + 52.28182/60, lat 36 + 46.21831/60
                Assert.EndsWith("\r\nCP Data\r\nsamples = 3052  nbins = 140\r\n00C80F3A21C4000C\r\nEnd of CP data\r\n\r\n\r\n# GPS fix obtained in (seconds) \t00:00:35\r\n"
                    + "#Fix: \tLon\tLat\tmm/dd/yyyy\tHH:mm:sssZ\tnumSats\tnmeaLon\t\tnmeaLat\t\tgpsTimeOfFix\r\n"
                    + "Fix:\t-121.87136367\t36.77030517\t05/01/2024\t20:44:19\t9\t12152.28182\tW\t3646.21831\tN\t204419.00\r\n"
                    + "Profile details\r\nDate Time\tComment\tPres (dBar)\tBel Pos (mm)\tBus Volt\tBus Cur (mA)\r\n# Surfaced\r\n", File.ReadAllText(Base + ".msg"));
                Assert.Equal("ISUS 1\r\nCount of ISUS errors: 3\r\nE 7\r\n\r\n<EOT>\r\n\r\n", File.ReadAllText(Base + ".isus"));
                Assert.Equal("DURA 1\r\n# No error records to log.\r\n\r\n<EOT>\r\n\r\n", File.ReadAllText(Base + ".dura"));
                // Each read of DequeueFileName takes the next name, in the order .isus, .msg,
                // .dura, .log, with backslashes as fileNameBase has them; after four reads the
                // queue is empty.
                foreach (string ext in new[] { ".isus", ".msg", ".dura", ".log" })
                    Assert.Equal(EngrLogger.fileNameBase + ext, Encoding.UTF8.GetString(SciLogger.DequeueFileName.byteArray));
                Assert.Null(SciLogger.DequeueFileName);
            }
            finally { Close(); }
        }
    }
}
