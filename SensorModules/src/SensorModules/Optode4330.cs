using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Runtime.InteropServices;
using SWModules;
using HWModules;

namespace SensorModules
{
    /// <summary>
    /// Static fields hold state shared by all instances, including the expected-reply search state
    /// and the shared transmit buffer.
    /// </summary>
    public class Aandera4330Optode
    {
        const string doSampleCmd = "Do Sample\r\n";
        const string doSampleHeader = "Sending Optode Do Sample";

        const string getAllCmd = "get all\r\n";

        const string getConfigXMLCmd = "get ConfigXML\r\n";
        const string getDataXMLCmd = "get DataXML\r\n";

        private NativeUART IOPort;
        private MotherBoard motherboard = MotherBoard.Instance;

        // 7/15/13 Low passkey will not respond. Wakeup is sent while in high level.
        //         You may need a watchdog timer to send the device to low to save power.
        static byte[] txBytes = new byte[64];
        static byte[] setPasskeyLow = Encoding.UTF8.GetBytes("Set Passkey(1)\r\n");
        static byte[] setPasskeyHigh = Encoding.UTF8.GetBytes("Set Passkey(1000)\r\n");
        static byte[] disableText = Encoding.UTF8.GetBytes("Set Enable Text(no)\r\n");
        static byte[] enableText = Encoding.UTF8.GetBytes("Set Enable Text(yes)\r\n");
        static byte[] disableAirSat = Encoding.UTF8.GetBytes("Set Enable AirSaturation(no)\r\n");
        static byte[] disableRawdata = Encoding.UTF8.GetBytes("Set Enable Rawdata(no)\r\n");
        static byte[] disableCommTimeout = Encoding.UTF8.GetBytes("Set Comm TimeOut(Always On)\r\n");
        static byte[] disableSleep = Encoding.UTF8.GetBytes("Set Enable Sleep(no)\r\n");
        static byte[] save = Encoding.UTF8.GetBytes("Save\r\n");

        /// <summary>
        /// Set by the caller before a command. processMessage then clears gotResponse and sets it
        /// again if expectedResponse turns up in a reply.
        /// </summary>
        public static bool waitingForResponse = false;
        public static bool gotResponse = false;
        static readonly StringBuilder getAllResponse = new StringBuilder("#\r");

        /// <summary>
        /// Only the first expectedResponseLength bytes are compared; this must not be more than 64.
        /// </summary>
        public static byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;

        static StringBuilder sbTemp = new StringBuilder(128);
        static StringBuilder wakeUpCmd = new StringBuilder("\r");

        static int msgLength = 0;
        static readonly StringBuilder OptodeHeader = new StringBuilder("Optode Message");
        static readonly byte[] dataHeader = Encoding.UTF8.GetBytes("4330");

        public enum OptodeSampleFields
        {
            O2Conc = 0,
            AirSat = 1,
            TOpt = 2,
            CalPhase = 3,
            TCPhase = 4,
            C1RPh = 5,
            C2RPh = 6,
            C1Amp = 7,
            C2Amp = 8,
            RawTemp = 9,
        }

        public enum commands
        {
            none = 0,
            getAll = 1,
            doSample = 2,
        }

        public Aandera4330Optode(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            // Received records arrive through processMessage.
            IOPort = new NativeUART(id, QRecordType.Optode, new ProcessMessage(processMessage), portName, baudRate, parity,
                dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, 10);
        }

        /// <summary>
        /// Opens the port if needed and drops stale bytes in both directions, so replies from
        /// before this call are not mixed with replies to the commands that follow. Ends with one
        /// Do Sample request.
        /// </summary>
        public void init()
        {
            if (!IOPort.IsOpen)
                IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            setProperties();
            getConfig();
            doSample();
        }

        public void processMessage(QRecord qRecord)
        {
            // Note: DO Sample response indicates samples
            //       Get All response indicates setting configured

            // 7/15/13 OPTODE bytes are downloaded as comma-space separated: tabs must be replaced with commas
            //         Set Passkey(x) expect <txt>r<lf> response, not sure what x is
            //         Wakeup= 'r' is sent, response is #<lf>
            //         expected=get all, response is "\rOPTODE 3210SN:02070" plus more

            int i;
            // Bytes of 9 (tab) become 44 (comma) in place, so the columns log and the posted
            // science sample both see comma-separated fields.
            for (i = 0; i < qRecord.byteArray.Length; i++)
            {
                if (qRecord.byteArray[i] == 9)
                    qRecord.byteArray[i] = 44;
            }

            // log data to columns file.
            if (double.IsNaN(SV.Pressure))
            {
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.record_time, qRecord.timeStamp, EngrLiterals.ColumnNums.state, qRecord.state,
                    EngrLiterals.ColumnNums.label, OptodeHeader, EngrLiterals.ColumnNums.raw_record, qRecord.byteArray);
            }
            else
            {
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.record_time, qRecord.timeStamp, EngrLiterals.ColumnNums.state, qRecord.state,
                    EngrLiterals.ColumnNums.label, OptodeHeader, EngrLiterals.ColumnNums.pressure, SV.Pressure,
                    EngrLiterals.ColumnNums.raw_record, qRecord.byteArray);
            }

            msgLength = qRecord.byteArray.Length;

            if (waitingForResponse)
            {
                if (msgLength >= expectedResponseLength)
                {
                    int Ni;
                    int Nj;
                    gotResponse = false;
                    // Sliding search for expectedResponse anywhere in the reply. The bound stops
                    // the window at the end, e.g. a 20-byte reply and 5 expected bytes try start
                    // offsets 0..15. The loop ends at the first match.
                    for (Ni = 0; Ni <= (msgLength - expectedResponseLength) && !gotResponse; Ni++)
                    {
                        bool match = true;
                        for (Nj = 0; Nj < expectedResponseLength; Nj++)
                        {
                            if (qRecord.byteArray[Ni + Nj] != expectedResponse[Nj])
                            {
                                match = false;
                                break;
                            }
                        }
                        if (match)
                            gotResponse = true;
                    }
                }
            }

            // A sample is posted only while the science logger is sampling the optode and has no
            // sample posted for it yet, so at most one line per posting round reaches the science
            // log.
            if (SciLogger.sampling(SciLogger.Instruments.Optode))
            {
                if (!SciLogger.posted(SciLogger.Instruments.Optode))
                {
                    // Only a reply with the "4330" header within its first 8 bytes counts as a
                    // sample line; other replies, such as get all output, are logged to columns
                    // but never posted.
                    if (GHI.Utilities.Arrays.Contains(qRecord.byteArray, 0, 8, dataHeader, 0, dataHeader.Length) > -1)
                    {
                        SciLogger.postSample(SciLogger.Instruments.Optode, qRecord.byteArray);
                        sbTemp.Clear();
                        sbTemp.Append("Optode post: ");
                        sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                        EngrLogger.writeToColumns(sbTemp);
                    }
                }
            }
        }


        /// <summary>
        /// Sets the passkey high, then turns off text, air saturation, comm timeout and sleep. The
        /// order matters: later commands are only accepted once the passkey is high.
        /// </summary>
        private void setProperties()
        {
            MessageQueue msgQ = MessageQueue.Instance;

            // Line feed then carriage return go out before any command, so the first command
            // starts on a fresh line.
            IOPort.WriteByte(10);
            IOPort.WriteByte(13);

            // 7/17/2013 must set high passkey first to be able to process commands
            EngrLogger.Comment("Optode: Set passkey high");
            IOPort.Write(setPasskeyHigh, 0, setPasskeyHigh.Length);
            // Each command gets 250 ms to reply, and the queue is then processed so that reply is
            // handled before the next command goes out.
            Thread.Sleep(250);
            msgQ.processQ();

            // 7/17/2013 passkey is confirmed high, send disable text command
            EngrLogger.Comment("Optode: Disable text");
            IOPort.Write(disableText, 0, disableText.Length);
            Thread.Sleep(250);
            msgQ.processQ();

            EngrLogger.Comment("Optode: Disable air sat");
            IOPort.Write(disableAirSat, 0, disableAirSat.Length);
            Thread.Sleep(250);
            msgQ.processQ();

            EngrLogger.Comment("Optode: Disable comm timeout");
            IOPort.Write(disableCommTimeout, 0, disableCommTimeout.Length);
            Thread.Sleep(250);
            msgQ.processQ();

            EngrLogger.Comment("Optode: Disable sleep");
            IOPort.Write(disableSleep, 0, disableSleep.Length);
            Thread.Sleep(250);
            msgQ.processQ();
        }

        // 7/17/2013 Make passkey high, and refresh ATSAMCfg
        private void getConfig()
        {
            MessageQueue msgQ = MessageQueue.Instance;

            IOPort.WriteByte(10);
            IOPort.WriteByte(13);

            // 7/17/2013 must set high passkey first to be able to process commands
            EngrLogger.Comment("Optode: Set passkey high");
            IOPort.Write(setPasskeyHigh, 0, setPasskeyHigh.Length);
            Thread.Sleep(250);
            msgQ.processQ();

            // reload the ATSAMCfg from the Optode
            getAll();
            Thread.Sleep(250);
            msgQ.processQ();
        }


        // The pessimistic strategy on getting a sample for SCIENCE is to wake it up
        // before taking a sample.  The sleep/wake may turn off its ability to take
        // a sample in setup mode.  In normal mode it retains the sleep/wake setting.

        // 7/18/2013 - Init may be needed on every power up.
        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up 4330 Optode");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
            // The sensor gets 3 s after power is enabled before init writes to the port; init then
            // runs on every power up.
            Thread.Sleep(3000);
            init();
        }

        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down 4330 Optode");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.OptodeChannel);
        }

        // 7/15/13  If it is already awake, responds with #<lf>  seems to be that way in setup mode - we saw that in the 4330 (square box)
        //          Not sure what it does if sent while sampling.  Haven't been able to catch the device
        //          in 'sleep' mode, so can't get a log byte sequence.
        public void wakeUp()
        {
            EngrLogger.writeToColumns("Sending Optode Wakeup");
            // txBytes is shared by every send method; it is cleared and refilled on each call, so
            // two sends must not run at the same time.
            Array.Clear(txBytes, 0, txBytes.Length);
            // The copy and write lengths use the string length in chars. That equals the byte
            // count only while the command is plain ASCII.
            Array.Copy(Encoding.UTF8.GetBytes(wakeUpCmd.ToString()), txBytes, wakeUpCmd.Length);
            IOPort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        public void doSample()
        {
            EngrLogger.writeToColumns(doSampleHeader);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(doSampleCmd), txBytes, doSampleCmd.Length);
            IOPort.Write(txBytes, 0, doSampleCmd.Length);
        }


        public void getAll()
        {
            EngrLogger.writeToColumns("Sending Optode GetAll");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
            IOPort.Write(txBytes, 0, getAllCmd.Length);
        }


        public void getConfigXML()
        {
            EngrLogger.writeToColumns("Sending Optode Get ConfigXML");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getConfigXMLCmd), txBytes, getConfigXMLCmd.Length);
            IOPort.Write(txBytes, 0, getConfigXMLCmd.Length);
        }

        public void getDataXML()
        {
            EngrLogger.writeToColumns("Sending Optode Get DataXML");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getDataXMLCmd), txBytes, getDataXMLCmd.Length);
            IOPort.Write(txBytes, 0, getDataXMLCmd.Length);
        }

    }

    /// <summary>
    /// Optode on COM6 at 9600 baud, 8N1, with a 5000 ms read timeout and a 20 ms write timeout.
    /// </summary>
    public sealed class Optode1 : Aandera4330Optode
    {
        private static Optode1 instance;

        Optode1()
            : base("OPTODE1", "COM6", 9600, Parity.None, 8, StopBits.One, 5000, 20, false, 0x0A)
        {
        }

        public static Optode1 Instance
        {
            // Created on first use, without locking.
            get { return instance ?? (instance = new Optode1()); }
        }
    }
}
