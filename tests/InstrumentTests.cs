using System;
using System.Collections.Generic;
using System.Threading;
using HWModules;
using SensorModules;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The instruments' links in the test's folder. The drivers are singletons that open their port
    /// once, so each link is shared by the whole test run (Link.Shared).
    /// </summary>
    public static class InstrumentLinks
    {
        public static Link Get(string name)
        {
            return Link.Shared(name);
        }

        private static bool sciLoggerReady;

        /// <summary>
        /// The science logger's instruments exist (its CTD on COM1, MSC on COM5) and its .msg file is
        /// open; the optode is up, since writing a row asks it for another sample.
        /// </summary>
        public static void SciLoggerReady()
        {
            Firmware.Start();
            Get("COM1");
            Get("COM5");
            Get("COM6");
            if (sciLoggerReady) return;
            SciLogger.openNewMsgFile();
            Optode1.Instance.powerUp();
            sciLoggerReady = true;
        }

        /// <summary>
        /// Drains the message queue as the program's loop does until the engineering log, from
        /// position from on, holds text; returns that part of the log.
        /// </summary>
        public static string LogAfter(string text, int from, int ms = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            string log;
            while (!(log = Firmware.EngLog.Substring(from)).Contains(text) && DateTime.UtcNow < until)
            {
                MessageQueue.Instance.processQ();
                Thread.Sleep(200);
            }
            return log;
        }

        /// <summary>A file the firmware holds open (Mono refuses a second FileStream on it).</summary>
        public static string Cat(string path)
        {
            return Firmware.Read(path);
        }

        /// <summary>Starts a science sample cycle of one instrument, in a state that samples.</summary>
        public static void Sample(SciLogger.Instruments instrument)
        {
            CPFStates was = SV.CurrentState;
            SV.CurrentState = CPFStates.parkPt_holdPosition;
            SciLogger.startNewSampleCycle(instrument);
            SV.CurrentState = was;
        }
    }

    [CollectionDefinition("Instruments")]
    public class InstrumentsCollection { }

    [Collection("Instruments")]
    public class InstrumentTests
    {
        [Fact]
        public void OptodeInitSendsItsSettingsAndPostsA4330Line()
        {
            InstrumentLinks.SciLoggerReady();
            Link optode = InstrumentLinks.Get("COM6");
            Optode1.Instance.powerUp();
            optode.ReadUntil("Set Passkey(1000)\r\n"); // what came before is from earlier samples
            string sent = optode.ReadUntil("Do Sample\r\n");
            foreach (string cmd in new[] { "Set Enable Text(no)\r\n", "Set Enable AirSaturation(no)\r\n",
                                           "Set Comm TimeOut(Always On)\r\n", "Set Enable Sleep(no)\r\n", "get all\r\n", "Do Sample\r\n" })
                Assert.Contains(cmd, sent);
            Assert.True(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.OptodeChannel));
            Optode1.Instance.getConfigXML();
            Optode1.Instance.getDataXML();
            Assert.True(optode.WaitFor("get ConfigXML\r\nget DataXML\r\n"));

            int mark = Firmware.EngLog.Length;
            InstrumentLinks.Sample(SciLogger.Instruments.Optode);
            Assert.True(optode.WaitFor("Do Sample\r\n"));
            // A reply without the 4330 header in its first 8 bytes is logged, not posted.
            optode.Send("Enable Text\t4330\tNo\r\n");
            string log = InstrumentLinks.LogAfter("Enable Text,4330,No", mark);
            Assert.DoesNotContain("Optode post", log);
            // Tabs become commas; SciLogger takes fields 3, 5 and 7.
            optode.Send("4330\t1234\t301.25\t95.50\t18.75\t30.10\t32.20\t27.05\r\n");
            log = InstrumentLinks.LogAfter("Wrote to msg file", mark);
            Assert.Contains("Optode post: 4330,1234,301.25,95.50,18.75,30.10,32.20,27.05", log);
            Assert.Contains(",95.50,30.10,27.05,", log.Substring(log.IndexOf("Wrote to msg file")));
        }

        [Fact]
        public void FlbbInitThroughTheBridgeAndARunLineIsPosted()
        {
            InstrumentLinks.SciLoggerReady();
            Link flbb = InstrumentLinks.Get("COM9");
            FLBB1.Instance.powerUp();
            // AppendLine ends the commands with the host's new line ("\n" here, "\r\n" on NETMF).
            Assert.Contains("!!!!!!!!!!!!!!!$pkt 1" + Environment.NewLine + "$ave 1" + Environment.NewLine, flbb.Received);
            Assert.True(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.FLBBChannel));
            SciLogger.writeMsgHeader();
            Assert.Contains("# FLBB setup: Pkt = 1 Ave = 1\r\n# flbbmode(1)\r\n", InstrumentLinks.Cat(EngrLogger.fileNameBase + ".msg"));

            // Not sampling: a line is logged, not posted.
            int mark = Firmware.EngLog.Length;
            flbb.Send("/06/14/13\t11:59:00\t695\t1111\t700\t2222\t3333\r\n");
            string log = InstrumentLinks.LogAfter("/06/14/13,11:59:00,695,1111,700,2222,3333", mark);
            Assert.DoesNotContain("FLBB post", log);

            InstrumentLinks.Sample(SciLogger.Instruments.Flbb);
            Assert.True(flbb.WaitFor("$run\r\n"));
            // Bytes before the start byte '/' are dropped; SciLogger takes fields 3, 5 and 6.
            flbb.Send("99\t/06/15/13\t12:00:00\t695\t1234\t700\t567\t538\r\n");
            log = InstrumentLinks.LogAfter("FLBB post", mark);
            Assert.Contains("FLBB post: /06/15/13,12:00:00,695,1234,700,567,538", log);
            Assert.Contains(",1234,567,538,", log.Substring(log.IndexOf("Wrote to msg file")));
            FLBB1.Instance.sendStopCmd();
            Assert.True(flbb.WaitFor("!!!!!!!!!!!!!!!"));
        }

        [Fact]
        public void RadiometerInitPowerCyclesAndAPollReplyIsPosted()
        {
            InstrumentLinks.SciLoggerReady();
            Link ocr = InstrumentLinks.Get("COM8");
            int mark = Firmware.EngLog.Length;
            // A reply during init (not sampling) is logged, not posted.
            var device = new Thread(() => { if (ocr.WaitFor("\x03")) ocr.Send("OCR-504 free running\r\n"); });
            device.Start();
            Radiometer1.Instance.init();
            device.Join();
            Assert.Equal("set frametype short\r\nset usecal on\r\nshow all\r\nexit\r\ny\r\n ", ocr.Received);
            string log = Firmware.EngLog.Substring(mark);
            Assert.Contains("Powering down OCR504", log);
            Assert.Contains("OCR-504 free running", log);
            Assert.DoesNotContain("Radiometer post", log);
            Assert.True(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.RadiometerChannel));

            mark = Firmware.EngLog.Length;
            InstrumentLinks.Sample(SciLogger.Instruments.Radiometer);
            Assert.True(ocr.WaitFor(" "));
            // SciLogger takes the tab-separated fields 1 to 4.
            ocr.Send("SATOCR\t12.5\t13.25\t14.0\t15.75\r\n");
            log = InstrumentLinks.LogAfter("Radiometer post", mark);
            Assert.Contains("Radiometer post: SATOCR\t12.5\t13.25\t14.0\t15.75", log);
            Assert.Contains(",12.5,13.25,14.0,15.75", log.Substring(log.IndexOf("Wrote to msg file")));
        }
    }
}
