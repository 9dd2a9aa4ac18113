/*
 * Drives the MSC1 driver on COM5 from the far end of its serial link, with the test playing the
 * controller. Sent returns only the bytes the driver wrote since its last call, by keeping an
 * offset into the link's growing Received text. Run polls a sequence method, hands what arrived to
 * a controller lambda, sends back its reply and drains the message queue, until the sequence
 * returns non-zero or a minute passes. The constructor resets the sequencers, drains the queue and
 * sets the CTD snapshot, so every test starts from the same driver state. Tests in the
 * "Instruments" collection run one at a time under xUnit, so they never share the port at once.
 */
using System;
using System.IO;
using System.Threading;
using HWModules;
using SensorModules;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MSC1 on COM5: the test plays the controller, answering each command the driver sends while
    /// a sequence is polled and the message queue drained, as the program's loop does.
    /// </summary>
    [Collection("Instruments")]
    public class MSCTests
    {
        // Data records chosen here: the ISUS record's field 20 is the nitrate, the pH record's field 16 the pH.
        private const string IsusRecord = "0x01,ASUS,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,27.125\r\n";
        private const string PhRecord = "0x02,pH,2,3,4,5,6,7,8,9,10,11,12,13,14,15,7.8123\r\n";
        /// <summary>
        /// The text the driver writes for the snapshot set in the constructor: epoch, then each
        /// value with four decimals, so 33.5f gives 33.5000 and 20.25f gives 20.2500.
        /// </summary>
        private const string Ctd = "1700000000,12.3456,33.5000,20.2500";

        private readonly MSC msc;
        private readonly Link link;
        /// <summary>
        /// Offset into link.Received already handed out by Sent. It stays valid only while Received
        /// grows, which holds because nothing here calls WaitFor or ReadUntil on this link, as
        /// those remove text.
        /// </summary>
        private int seen;

        public MSCTests()
        {
            InstrumentLinks.SciLoggerReady();
            // Builds the driver's state afresh for each test: ready logger, COM5 link, reset
            // sequencers, an emptied queue and a known CTD snapshot that Ctd spells out.
            link = InstrumentLinks.Get("COM5");
            msc = MSC1.Instance;
            msc.ResetSequencers();
            MessageQueue.Instance.processQ();
            msc.SetCTDValues(1700000000, 12.3456f, 33.5f, 20.25f);
        }

        /// <summary>Everything sent to the controller since the last call.</summary>
        private string Sent()
        {
            string all = link.Received;
            string sent = all.Substring(seen);
            seen = all.Length;
            return sent;
        }

        /// <summary>
        /// Polls a sequence until it ends, draining the queue between polls; the controller answers
        /// what it received since its last answer, asked again as more comes (null: silence, or not
        /// all of the command yet). Returns the result and all that was sent.
        /// </summary>
        private int Run(Func<int> sequence, Func<string, string> controller, out string sent)
        {
            // Drops whatever the driver wrote before this sequence, so the controller and the
            // returned text see only this run.
            Sent();
            var all = new System.Text.StringBuilder();
            string pending = "";
            var until = DateTime.UtcNow.AddSeconds(60);
            int result;
            // A sequence returns 0 while it is still running; these tests expect 1 for success and
            // -1 for failure. If the 60 s cap passes first, 0 comes back.
            while ((result = sequence()) == 0 && DateTime.UtcNow < until)
            {
                // The first pause lets the driver's latest write reach the far end before it is
                // read.
                Thread.Sleep(50);
                string cmd = Sent();
                all.Append(cmd);
                // Text builds up across polls until the controller answers, so a command that
                // arrives in pieces still matches; on a null reply it is kept and offered again
                // with more.
                pending += cmd;
                // The controller is only asked when new bytes came, so silence never triggers a
                // second answer to the same command.
                string reply = cmd.Length > 0 ? controller(pending) : null;
                if (reply != null) { link.Send(reply); pending = ""; }
                Thread.Sleep(50);
                // Queued messages, such as the driver's posts, are handled between polls, as the
                // program's loop does.
                MessageQueue.Instance.processQ();
            }
            // Picks up the last bytes the sequence wrote as it ended, such as the final ACK after
            // a record.
            Thread.Sleep(100);
            sent = all.Append(Sent()).ToString();
            return result;
        }

        private static string FileOf(string ext)
        {
            // Backslashes in the logger's base name become slashes so the test host's File calls
            // reach the same files.
            return (EngrLogger.fileNameBase + ext).Replace('\\', '/');
        }

        [Fact]
        public void T1T2SequencePostsNitrateAndPhAndWritesTheirFiles()
        {
            // Removing and reopening both files leaves only this test's records in them, so
            // StartsWith can check the first record.
            File.Delete(FileOf(".isus"));
            File.Delete(FileOf(".dura"));
            SciLogger.openNewIsusFile();
            SciLogger.openNewDuraFile();
            // The log offset lets the asserts look only at what this test logged.
            int mark = Firmware.EngLog.Length;
            InstrumentLinks.Sample(SciLogger.Instruments.Ph | SciLogger.Instruments.NO3);
            msc.startT1T2SampleSequence();
            string sent;
            int result = Run(msc.SequenceT1T2Samples,
                cmd => cmd.EndsWith("W") ? "ACK\r\n" : cmd.StartsWith("T1,") ? IsusRecord : cmd.StartsWith("T2,") ? PhRecord : null, out sent);
            SciLogger.closeIsusFile();
            SciLogger.closeDuraFile();

            Assert.Equal(1, result);
            // pH and NO3 posted last, so their post wrote the row; the check still sees both.
            Assert.Equal(1, SciLogger.isPHandNO3Done());
            // The driver wakes before each of T1 and T2, sends the CTD snapshot with each, and
            // acknowledges each record with ACK and a newline.
            Assert.Equal("WT1," + Ctd + "ACK\nWT2," + Ctd + "ACK\n", sent);
            string log = Firmware.EngLog.Substring(mark);
            Assert.Contains("[MSC] Post NO3: 27.125", log);
            Assert.Contains("[MSC] Post pH: 7.8123", log);
            // The row written to the message file holds pH before nitrate.
            Assert.Contains(",7.8123,27.125,", log.Substring(log.IndexOf("Wrote to msg file")));
            Assert.StartsWith(IsusRecord, File.ReadAllText(FileOf(".isus")));
            Assert.StartsWith(PhRecord, File.ReadAllText(FileOf(".dura")));
        }

        [Fact]
        public void T1T2RetriesASilentWakeAndFailsOnASilentT1()
        {
            int mark = Firmware.EngLog.Length;
            int wakes = 0;
            msc.startT1T2SampleSequence();
            string sent;
            // The first W goes unanswered, forcing one wake retry, and the second is acknowledged.
            // T1 is never answered, so the sequence fails without sending T2.
            int result = Run(msc.SequenceT1T2Samples, cmd => cmd.EndsWith("W") && ++wakes == 2 ? "ACK\r\n" : null, out sent);

            Assert.Equal(-1, result);
            Assert.Equal("WWT1," + Ctd, sent);
            string log = Firmware.EngLog.Substring(mark);
            Assert.Contains("[MSC] Timeout for CommandWake", log);
            Assert.Contains("[MSC] Timeout for CommandSendT1", log);
            Assert.Contains("[MSC] [ERROR] Failed sample sequence, sequence value: 2", log);
        }

        [Fact]
        public void PhAndNitrateSequenceSendsTheCtdAndSkipsTheRecordAfterANak()
        {
            int mark = Firmware.EngLog.Length;
            InstrumentLinks.Sample(SciLogger.Instruments.Ph | SciLogger.Instruments.NO3);
            msc.startPHandNO3SampleSequence();
            string sent;
            // The CTD echo comes back rounded to two decimals and is still accepted. The NAK on TS
            // in ISUS mode means no record is asked for, so only the DuraFET side reaches SL.
            int result = Run(msc.SequencePHandNO3Samples, cmd =>
                cmd.EndsWith("W") ? "ACK\r\n" :
                cmd.StartsWith("CTD,") ? "ACK,CTD,1700000000,12.35,33.50,20.25\r\n" :   // echo within 0.1
                cmd.EndsWith("MODE,1") ? "ACK,MODE,1\r\n" :
                cmd.EndsWith("MODE,2") ? "ACK,MODE,2\r\n" :
                cmd.EndsWith("TS") && msc.CurrentMode == MSC.SampleMode.ISUS ? "NAK,TS,DAT\r\n" :
                cmd.EndsWith("TS") ? "ACK,TS,DAT\r\n" :
                cmd.EndsWith("SL") ? PhRecord : null, out sent);
            // The cycle is ended before the asserts, and the log is then expected to hold the
            // missed-NO3 error.
            SciLogger.endSampleCycle();

            Assert.Equal(1, result);
            // Traced: wake, CTD and its ACK, ISUS mode and its ACK, TS with no further request,
            // DuraFET mode and its ACK, TS, SL, and the ACK for the pH record.
            Assert.Equal("WCTD," + Ctd + "ACK\nMODE,1ACK\nTSMODE,2ACK\nTSSLACK\n", sent);
            string log = Firmware.EngLog.Substring(mark);
            Assert.Contains("[MSC] Post pH: 7.8123", log);
            Assert.DoesNotContain("Post NO3", log);
            Assert.Contains("[ERROR] Missed NO3 message", log);
        }

        [Fact]
        public void ConfigsAndErrorDownloadWriteCountsAndRecordsToTheSensorFiles()
        {
            File.Delete(FileOf(".isus"));
            File.Delete(FileOf(".dura"));
            SciLogger.openNewIsusFile();
            SciLogger.openNewDuraFile();
            // ISUS: its config line, 1 error, its record and EOF; DuraFET: its config line, no errors.
            Func<string, string> controller = cmd =>
                cmd.EndsWith("W") ? "ACK\r\n" :
                cmd.EndsWith("MODE,1") ? "ACK,MODE,1\r\n" :
                cmd.EndsWith("MODE,2") ? "ACK,MODE,2\r\n" :
                cmd.EndsWith("C") ? (msc.CurrentMode == MSC.SampleMode.ISUS ? "H,ISUS SN 0042\r\n" : "H,DURA SN 0077\r\n") :
                cmd.EndsWith("SE,?") ? (msc.CurrentMode == MSC.SampleMode.ISUS ? "ACK,SE,1\r\n" : "ACK,SE,0\r\n") :
                cmd.EndsWith("SE") ? "E,0001,lamp fault\r\nEOF\r\n" : null;
            msc.StartGetConfigsSequencer();
            string sent;
            int result = Run(() => msc.SequenceGetConfigs(), controller, out sent);
            Assert.Equal(1, result);
            // Only the ISUS side reports one error and so gets SE; the DuraFET side reports zero
            // and stops after SE,?. C and SE get no ACK back.
            Assert.Equal("WMODE,1ACK\nCSE,?SEWMODE,2ACK\nCSE,?", sent);

            // The download on its own, filed under the mode last set (DuraFET).
            result = Run(msc.SequenceDownloadErrors, controller, out sent);
            SciLogger.closeIsusFile();
            SciLogger.closeDuraFile();
            Assert.Equal(1, result);
            Assert.Equal("WSE", sent);
            Assert.Equal("H,ISUS SN 0042\r\nCount of ISUS errors: 1\r\nE,0001,lamp fault\r\n\r\n<EOT>\r\n\r\n", File.ReadAllText(FileOf(".isus")));
            // The DuraFET file shows the config line and the no-errors note from the config
            // sequence, then the record from the later download.
            Assert.Equal("H,DURA SN 0077\r\n# No error records to log.\r\nE,0001,lamp fault\r\n\r\n<EOT>\r\n\r\n", File.ReadAllText(FileOf(".dura")));
        }

        [Fact]
        public void SingleCommandsSendWhatTheCodeSays()
        {
            msc.powerUp();
            Assert.True(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.MSCChannel));
            Sent();
            uint before = Utils.SecondsSinceEpoch;
            // Reading the clock before and after SetRTC bounds the seconds it sends, so the assert
            // below cannot be racy.
            msc.SetRTC();
            uint after = Utils.SecondsSinceEpoch;
            msc.SetFitWindow(217, 240);
            msc.SetSpectra(210, 300);
            msc.SetBakeDuration(45);
            msc.CurrentMode = MSC.SampleMode.DuraFET;
            foreach (MSC.SendCommand cmd in new MSC.SendCommand[] { msc.Wake, msc.TakeSample, msc.ReqLastRecord, msc.Suspend, msc.Shutdown,
                msc.InitMsc, msc.ReqRTC, msc.SendCTD, msc.ReqCTD, msc.SendFitWindow, msc.ReqFitWindow, msc.SendSpectra, msc.ReqSpectra,
                msc.Bake, msc.ReqErrorMessage, msc.ReqSendErrorCount, msc.SendMode, msc.ReqMode, msc.SendT1, msc.SendT2, msc.SendT3,
                msc.ReqSensorConfig, msc.ReqErrorCount, msc.ReqPowerCount, msc.ReqMscSampleCount, msc.ReqSampleTime, msc.ReqMscConfig })
                cmd();
            msc.powerDown();
            Assert.False(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.MSCChannel));
            string sent = "";
            // TQ is the last command in the list, so the loop stops when it arrives, or after 20
            // s.
            for (var until = DateTime.UtcNow.AddSeconds(20); !sent.EndsWith("TQ") && DateTime.UtcNow < until; Thread.Sleep(20))
                sent += Sent();
            Assert.StartsWith("RTC,", sent);
            // The 10 digits after "RTC," are the epoch seconds, and Substring(14) below skips that
            // whole prefix.
            uint rtc = uint.Parse(sent.Substring(4, 10));
            Assert.InRange(rtc, before, after);
            // SendCTD and T1..T3 carry the snapshot of the last sequence, so they are checked by prefix only.
            Assert.Matches("^WTSSLSLPOFFINITRTC,\\?CTD,[^A-Z]*CTD,\\?FIT,217,240FIT,\\?SPECTRA,210,300SPECTRA,\\?BAKE,45SESE,\\?MODE,2MODE,\\?"
                + "T1,[^A-Z]*T2,[^A-Z]*T3,[^A-Z]*CEPSTQ$", sent.Substring(14));
        }

        [Fact]
        public void EchoesAreAcknowledgedOnlyWhenTheyMatch()
        {
            int mark = Firmware.EngLog.Length;
            string sent;
            Assert.Equal(1, Run(() => msc.SequenceSendSpectraValues(210, 300),
                cmd => cmd.EndsWith("W") ? "ACK\r\n" : cmd.EndsWith("SPECTRA,210,300") ? "ACK,SPECTRA,210,300\r\n" : null, out sent));
            Assert.Equal("WSPECTRA,210,300ACK\n", sent);
            // An echo that differs, or a NAK, still answers the command, but gets no ACK.
            Assert.Equal(1, Run(() => msc.SequenceSendFitValues(217, 240),
                cmd => cmd.EndsWith("W") ? "ACK\r\n" : cmd.EndsWith("FIT,217,240") ? "ACK,FIT,217,250\r\n" : null, out sent));
            Assert.Equal("WFIT,217,240", sent);
            msc.SetBakeDuration(45);
            Assert.Equal(1, Run(() => msc.SequenceSimple(msc.Bake),
                cmd => cmd.EndsWith("W") ? "ACK\r\n" : cmd.EndsWith("BAKE,45") ? "NAK,BAKE,too warm\r\n" : null, out sent));
            Assert.Equal("WBAKE,45", sent);
            Assert.Contains("[MSC] too warm", Firmware.EngLog.Substring(mark));
            // A query answered with a question mark is read, not checked.
            Assert.Equal(1, Run(() => msc.SequenceSimple(msc.ReqMode),
                cmd => cmd.EndsWith("W") ? "ACK\r\n" : cmd.EndsWith("MODE,?") ? "ACK,MODE,?\r\n" : null, out sent));
            Assert.Equal("WMODE,?", sent);
        }
    }
}
