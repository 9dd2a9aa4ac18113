using System;
using System.Threading;
using System.Text;
using System.IO.Ports;
using SWModules;
using HWModules;

namespace SensorModules
{
    public class SatlanticOCR504
    {
        static StringBuilder sbTemp = new StringBuilder(256);

        /// <summary>
        /// flbbPkt must stay nonzero because flbbAve divides by it; with 1 point per packet,
        /// flbbAve is 20 / 1 = 20.
        /// </summary>
        const int flbbPkt = 1;   // points per packet; depends on our "set frametype short" setting
        const int flbbAve = 20 / flbbPkt; // set to 1 for "short frame" mode.

        ExarUart IOPort;
        static byte[] txBytes = new byte[64];
        static byte[] stopFreeRun = {0x13};  //stop free run = 13h from Satlantic OCR manual
        static byte[] startCommandMode = {0x03};  //ctrl-C = 03H from Satlantic OCR manual
        public static byte[] pollSample = {0x20};  //space = 20h from Satlantic OCR manual
        static byte[] autoTelemetryOff = Encoding.UTF8.GetBytes("set initat off\r\n");
        static byte[] networkModeOff = Encoding.UTF8.GetBytes("set netmode off\r\n");
        static byte[] averageOff = Encoding.UTF8.GetBytes("set avg off\r\n");
        static byte[] averageOn = Encoding.UTF8.GetBytes("set avg on\r\n");
        static byte[] help = Encoding.UTF8.GetBytes("help\r\n");
        static byte[] frameRate1 = Encoding.UTF8.GetBytes("set framerate 1\r\n");
        static byte[] frametypeShort = Encoding.UTF8.GetBytes("set frametype short\r\n");
        static byte[] calOn = Encoding.UTF8.GetBytes("set usecal on\r\n");
        static byte[] calOff = Encoding.UTF8.GetBytes("set usecal off\r\n");
        static byte[] showAll = Encoding.UTF8.GetBytes("show all\r\n");
        static byte[] exit = Encoding.UTF8.GetBytes("exit\r\n");
        static byte[] ctrlC = {0x03}; // CTRL+C 
        static byte[] enter = {0x0D}; // CTRL+M enter 
        static StringBuilder sbTemp2 = new StringBuilder(128);
        static readonly StringBuilder radiometerHeader = new StringBuilder("Radiometer Message");
        static DateTime timeNow = new DateTime();
        MotherBoard motherboard = MotherBoard.Instance;
        private MessageQueue messageQ = MessageQueue.Instance;
        int delay = 25;  // ms

        public SatlanticOCR504(string id, string portName,
            int baudRate, Parity parity, int dataBits,
            StopBits stopBits, int readTimeout, int writeTimeout,
            bool useSTX, byte STX)
        {
            // The constructor's useSTX and STX arguments are not forwarded; the port is always
            // built with false and 0, and replies come back through processMessage as
            // RADIOMETER_MESSAGE records.
            IOPort = new ExarUart(id, QRecordType.RADIOMETER_MESSAGE,
            new ProcessMessage(processMessage), portName,
            baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, false, 0);
        }

        /// <summary>
        /// init blocks for roughly 40 s: two 5 s power waits, seven 2.5 s drains, two 1 s pauses
        /// and the byte-by-byte writes. It can be called again, since the port is opened only when
        /// closed.
        /// </summary>
        public void init()
        {
            if (!IOPort.IsOpen)
                IOPort.Open();

            // Wake-up OCR 504, this is the only way to stop it free running, if it's just coming out
            // of a sleep then it will free run and waste power.
            EngrLogger.writeToColumns("Powering down OCR504");
            // Power is cut and restored so the sensor restarts from a known state; each 5 s wait
            // gives the channel time to settle before the next step.
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.RadiometerChannel);
            Thread.Sleep(5000);
            EngrLogger.writeToColumns("Powering up OCR504");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.RadiometerChannel);
            Thread.Sleep(5000);

            // Clear serial port buffer in OCR 504
            for (int i = 0; i < 5; i++)
            {
                // processQ is drained five times at 500 ms intervals, about 2.5 s, so frames
                // already sent by the sensor are handled through processMessage before the next
                // command is written.
                messageQ.processQ();
                Thread.Sleep(500);
            }

            EngrLogger.Comment("Sending OCR504 ctrl-c");
            // Ctrl-C is sent before any "set" command so the sensor accepts the text commands that
            // follow.
            sendCtrlC();

            Thread.Sleep(1000);

            // Clear serial port buffer in OCR 504
            for (int i = 0; i < 5; i++)
            {
                messageQ.processQ();
                Thread.Sleep(500);
            }

            // Set short frame 
            EngrLogger.Comment("Sending OCR504 frametype short");
            // Commands in init are written one byte at a time with 100 ms gaps; a 21-byte command
            // such as "set frametype short\r\n" takes about 2.1 s to send.
            for (int i = 0; i < frametypeShort.Length; i++)
            {
                IOPort.WriteByte(frametypeShort[i]);
                Thread.Sleep(100);
            }

            // Read in any hi speed frames and clear the port.
            for (int i = 0; i < 5; i++)
            {
                messageQ.processQ();
                Thread.Sleep(500);
            }

            // Set calibration on 
            EngrLogger.Comment("Sending OCR504 cal on");
            for (int i = 0; i < calOn.Length; i++)
            {
                IOPort.WriteByte(calOn[i]);
                Thread.Sleep(100);
            }

            // Read in any lo speed frames and clear the port.
            for (int i = 0; i < 5; i++)
            {
                messageQ.processQ();
                Thread.Sleep(500);
            }

            // Check settings 
            EngrLogger.Comment("Sending OCR504 show all");
            for (int i = 0; i < showAll.Length; i++)
            {
                IOPort.WriteByte(showAll[i]);
                Thread.Sleep(100);
            }

            // Read in any lo speed frames and clear the port.
            for (int i = 0; i < 5; i++)
            {
                messageQ.processQ();
                Thread.Sleep(500);
            }

            // Should not need to exit command mode, and maybe shouldn't. 
            EngrLogger.Comment("Sending OCR504 exit");
            for (int i = 0; i < exit.Length; i++)
            {
                IOPort.WriteByte(exit[i]);
                Thread.Sleep(100);
            }

            // Read in any lo speed frames and clear the port.
            for (int i = 0; i < 5; i++)
            {
                messageQ.processQ();
                Thread.Sleep(500);
            }

            // The "y\r\n" reply follows "exit" and answers the save prompt, so these settings
            // persist across the power cycles done by this driver.
            byte[] yResponse = Encoding.UTF8.GetBytes("y\r\n");
            EngrLogger.Comment("Sending OCR504 y to save");
            for (int i = 0; i < yResponse.Length; i++)
            {
                IOPort.WriteByte(yResponse[i]);
                Thread.Sleep(100);
            }

            // Read in any lo speed frames and clear the port.
            for (int i = 0; i < 5; i++)
            {
                messageQ.processQ();
                Thread.Sleep(500);
            }

            EngrLogger.Comment("Sending OCR504 poll sample");
            // One poll after setup checks that the sensor replies; its frame is logged through
            // processMessage during the drain that follows.
            sendPollSample();

            Thread.Sleep(1000);

            // Read in any lo speed frames and clear the port.
            for (int i = 0; i < 5; i++)
            {
                messageQ.processQ();
                Thread.Sleep(500);
            }
        }

        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up OCR504");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.RadiometerChannel);
        }

        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down OCR504");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.RadiometerChannel);
        }

        private void sendStopFreeRun()
        {
            EngrLogger.writeToColumns("Sending radiometer stopFreeRun");
            IOPort.Write(stopFreeRun,  0,  stopFreeRun.Length);
        }

        public void sendStartCommandMode()
        {
            EngrLogger.writeToColumns("Sending start command mode");
            IOPort.Write(startCommandMode,  0,  startCommandMode.Length);
        }

        public void sendPollSample()
        {
            EngrLogger.writeToColumns("Sending radiometer pollSample");
            IOPort.Write(pollSample, 0, pollSample.Length);
        }

        // cmd for the instrument to stop auto sampling
        private void sendAutoTelemetryOff()
        {
            EngrLogger.writeToColumns("Sending radiometer autoTelemetryOff");
            IOPort.Write(autoTelemetryOff, 0, autoTelemetryOff.Length);
        }

        //  cmd for the instrument to turn off network mode
        private void sendNetworkModeOff()
        {
            EngrLogger.writeToColumns("Sending radiometer networkModeOff");
            IOPort.Write(networkModeOff, 0, networkModeOff.Length);
        }

        // Need avg set to zero in case we want to compare the hi sampling rate against the low sampling speed for
        // the no thrust cast
        private void sendAverageOff()
        {
            EngrLogger.writeToColumns("Sending radiometer averageOff");
            IOPort.Write(averageOff, 0, averageOff.Length);
        }

        private void sendAverageOn()
        {
            EngrLogger.writeToColumns("Sending radiometer averageOn");
            IOPort.Write(averageOn, 0, averageOn.Length);
        }

        private void sendHelp()
        {
            EngrLogger.writeToColumns("Sending radiometer help");
            IOPort.Write(help, 0, help.Length);
        }

        private void sendFrameRate1()
        {
            EngrLogger.writeToColumns("Sending framerate 1");
            IOPort.Write(frameRate1, 0, frameRate1.Length);
        }

        // Short frame -  Unit: t Device(0) Avg( 10) Samples(10) Uptime(7795068): DC:(8.4f 8.4f 8.4f 8.4f)
        // Long frame -  Unit: t Device(0) Avg( 10) Samples(10) Uptime(7796552) Tint(5) Gain(15): DC:(8.4f 8.4f 8.4f 8.4f)
        private void sendFrametypeShort()
        {
            EngrLogger.writeToColumns("Sending radiometer frametype short");
            IOPort.Write(frametypeShort,0,  frametypeShort.Length);
        }

        private void sendCalOn()
        {
            EngrLogger.writeToColumns("Sending radiometer use cal on");
            IOPort.Write(calOn, 0, calOn.Length);
        }

        private void sendCalOff()
        {
            EngrLogger.writeToColumns("Sending radiometer calOff");
            IOPort.Write(calOff,0,calOff.Length);
        }

        public void sendShowAll()
        {
            EngrLogger.writeToColumns("Sending show all");
            IOPort.Write(showAll, 0, showAll.Length);
        }

        /// <summary>
        /// Only exit is sent byte by byte; the other send methods write the whole command in a
        /// single Write call.
        /// </summary>
        private void sendExit()
        {
            EngrLogger.writeToColumns("Sending exit");
            for (int i = 0; i < exit.Length; i++)
            {
                // Here the pause comes before each byte and lasts delay (25 ms), unlike the 100 ms
                // gap after each byte in init.
                Thread.Sleep(delay);
                IOPort.WriteByte(exit[i]);
            }
        }

        private void sendCtrlC()
        {
            EngrLogger.writeToColumns("Sending ctrl-C character");
            IOPort.Write(ctrlC, 0, ctrlC.Length);
        }

        public void sendEnter()
        {
            EngrLogger.writeToColumns("Sending enter character");
            IOPort.Write(enter, 0, enter.Length);
        }

        public void processMessage(QRecord qRecord)
        {
            // timeNow and sbTemp are static, so every instance shares them; processMessage is not
            // reentrant across instances.
            timeNow = DateTime.Now;

            // The pressure column (COL_19) is left out while SV.Pressure is NaN, so the log never
            // holds a NaN pressure value.
            if (Double.IsNaN(SV.Pressure))
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.COL_0, timeNow, EngrLiterals.ColumnNums.COL_1, qRecord.state,
                    EngrLiterals.ColumnNums.COL_2, radiometerHeader, EngrLiterals.ColumnNums.COL_46, qRecord.byteArray);
            else
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.COL_0, timeNow, EngrLiterals.ColumnNums.COL_1, qRecord.state,
                    EngrLiterals.ColumnNums.COL_2, radiometerHeader, EngrLiterals.ColumnNums.COL_19, SV.Pressure,
                EngrLiterals.ColumnNums.COL_46, qRecord.byteArray);

            // Only the first reply after sampling starts is posted to the science log; later
            // replies are still written to the engineering log until posted is reset.
            if (SciLogger.sampling(SciLogger.Instruments.Radiometer) && !SciLogger.posted(SciLogger.Instruments.Radiometer))
            {
                SciLogger.postSample(SciLogger.Instruments.Radiometer, qRecord.byteArray);
                sbTemp.Clear();
                sbTemp.Append("Radiometer post: ");
                // The posted bytes are echoed as characters so the engineering log shows exactly
                // what the science log received.
                sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                EngrLogger.writeToColumns(sbTemp);
            }

        }

    }


    /// <summary>
    /// SatlanticOCR504 is not sealed, so Radiometer1 can derive from it; this class fixes the port
    /// settings at COM8, 9600 8N1, a 5000 ms read timeout and a 20 ms write timeout.
    /// </summary>
    public sealed class Radiometer1 : SatlanticOCR504
    {
        static Radiometer1 instance = null;
        private Radiometer1()
            : base("Radiometer 1", "COM8", 
            9600, Parity.None, 8, StopBits.One,
            5000, 20, 
            false, 0)
        {
        }

        public static Radiometer1 Instance
        {
            get
            {
                // The null check has no lock, so the first call to Instance must not race with
                // another thread or two instances, each with its own port, could be created.
                if (instance == null)
                    instance = new Radiometer1();
                return instance;
            }
        }
    }



}
