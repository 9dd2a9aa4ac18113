/*
 * Drives a radiometer through an I2C serial port. init attaches the receive handler, opens the
 * port, power-cycles the radiometer channel and sends a fixed series of setup commands, pausing
 * one second after each. Bytes that arrive are only logged by port_DataReceived. processMessage
 * turns tabs in a queued record into commas in place, logs the record with time, state and
 * pressure, and passes it to the science logger while instruments are sampled. The static buffers
 * and commands are shared by every instance.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using System.IO.Ports;
using SWModules;

namespace HWModules
{
    public class SatlanticOCR504
    {
        MotherBoard motherboard = MotherBoard.Instance;
        I2CSerialPort IOPort;

        const int flbbPkt = 1;
        const int flbbAve = 20;

        /// <summary>
        /// Reused on each processMessage call, so its text only holds the latest record.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(256);
        static byte[] txBytes = new byte[64];

        static byte[] stopFreeRun = new byte[] { 0x13 };
        static byte[] pollSample = new byte[] { 0x20 };
        /// <summary>
        /// The text commands end in a carriage return and a line feed.
        /// </summary>
        static byte[] autoTelemetryOff = UTF8Encoding.UTF8.GetBytes("set initat off\r\n");
        static byte[] networkModeOff = UTF8Encoding.UTF8.GetBytes("set netmode off\r\n");
        static byte[] averageOff = UTF8Encoding.UTF8.GetBytes("set avg off\r\n");
        static byte[] frametypeShort = UTF8Encoding.UTF8.GetBytes("set frametype short\r\n");
        static byte[] calOn = UTF8Encoding.UTF8.GetBytes("set Cal On\r\n");

        static StringBuilder sbTemp2 = new StringBuilder(128);
        static readonly StringBuilder radiometerHeader = new StringBuilder("Radiometer Message");
        /// <summary>
        /// Set once at the start of processMessage, so the logged time matches that call.
        /// </summary>
        static DateTime timeNow;

        public SatlanticOCR504(string id, string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits,
            int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            IOPort = new I2CSerialPort(portName, baudRate, dataBits, parity, stopBits);
        }

       
        public void init()
        {
            // Subscribed before Open, so the handler is already attached when data starts
            // arriving.
            IOPort.DataReceived += new UartDataReceivedEventHandler(port_DataReceived);
            IOPort.Open();
            // Power-cycles the channel with one-second gaps, so the radiometer is powered before
            // the setup commands are sent.
            powerOff();
            Thread.Sleep(1000);
            powerOn();
            Thread.Sleep(1000);
            // Free-running output is stopped before the settings are sent; counting every pause,
            // init blocks for about eight seconds.
            sendStopFreeRun();
            Thread.Sleep(1000);
            sendAutoTelemetryOff();
            Thread.Sleep(1000);
            sendNetworkModeOff();
            Thread.Sleep(1000);
            sendAverageOff();
            Thread.Sleep(1000);
            sendFrametypeShort();
            Thread.Sleep(1000);
            sendCalOn();
            Thread.Sleep(1000);
        }

        void sendStopFreeRun()
        {
            EngrLogger.writeToColumns("Sending radiometer stopFreeRun");
            IOPort.Write(stopFreeRun, 0, stopFreeRun.Length);
        }

        public void sendPollSample()
        {
            EngrLogger.writeToColumns("Sending radiometer pollSample");
            IOPort.Write(pollSample, 0, pollSample.Length);
        }
        void sendAutoTelemetryOff()
        {
            EngrLogger.writeToColumns("Sending radiometer autoTelemetryOff");
            IOPort.Write(autoTelemetryOff, 0, autoTelemetryOff.Length);
        }

        void sendNetworkModeOff()
        {
            EngrLogger.writeToColumns("Sending radiometer networkModeOff");
            IOPort.Write(networkModeOff, 0, networkModeOff.Length);
        }

        void sendAverageOff()
        {
            EngrLogger.writeToColumns("Sending radiometer averageOff");
            IOPort.Write(averageOff, 0, averageOff.Length);
        }

        void sendFrametypeShort()
        {
            EngrLogger.writeToColumns("Sending radiometer frametypeShort");
            IOPort.Write(frametypeShort, 0, frametypeShort.Length);
        }

        void sendCalOn()
        {
            EngrLogger.writeToColumns("Sending radiometer calOn");
            IOPort.Write(calOn, 0, calOn.Length);
        } 

        public void powerOn()
        {
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.RadiometerChannel);
        }

        public void powerOff()
        {
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.RadiometerChannel);
        }

        public void processMessage(QRecord qRecord)
        {
            timeNow = DateTime.Now;
            //test to see if there is a tab <9> in the string
            if (Array.IndexOf(qRecord.byteArray, (byte)0x09) > -1)
            {
                sbTemp.Clear();
                sbTemp.Append(UTF8Encoding.UTF8.GetChars(qRecord.byteArray));
                // If Replace throws, the text and an error message are logged, and the unreplaced
                // text is still copied back.
                try { sbTemp.Replace('\t', ','); }
                catch
                {
                    sbTemp2.Clear();
                    sbTemp2.Append("Program /t .Replace error location 1 string: ");
                    sbTemp2.Append(sbTemp);
                    EngrLogger.writeToColumns(sbTemp2);
                }
                Array.Clear(qRecord.byteArray, 0, qRecord.byteArray.Length);
                // Tab and comma are one byte each, so for ASCII text sbTemp.Length equals the byte
                // count: "a\tb", 3 bytes, becomes "a,b", 3 bytes, written back at the start of the
                // cleared array.
                Array.Copy(System.Text.UTF8Encoding.UTF8.GetBytes(sbTemp.ToString()), qRecord.byteArray, sbTemp.Length);
            }
            // Writes the record to the FLBB column, with the fixed header as its comment.
            EngrLogger.writeToColumns(
                 EngrLogger.ColumnNums.dateTime, timeNow,
                 EngrLogger.ColumnNums.state, qRecord.state,
                 EngrLogger.ColumnNums.comment, radiometerHeader,
                 EngrLogger.ColumnNums.pressure, SV.Pressure,
                 EngrLogger.ColumnNums.FLBB, qRecord.byteArray);

            // Science logging is skipped unless instrument sampling is flagged.
            if (SciLogger.samplingInstruments) SciLogger.logSciSample(QRecordType.FLBB, qRecord.byteArray);
        }

        //handle incomming data from the SerialPort
        void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            // A new 1024-byte buffer is made for each event, and at most that many bytes are read.
            byte[] rxBytes = new byte[1024];
            I2CSerialPort SP = (I2CSerialPort)sender;
            int count = SP.BytesToRead;
            if (count > rxBytes.Length) count = rxBytes.Length;
            // When nothing is waiting, count stays 0 and an empty line is logged.
            if (count > 0) SP.Read(rxBytes, 0, count);
            // Only the bytes read in this event are decoded, into a local string, so sbTemp is
            // left to processMessage.
            string line = new string(SafeEncoding.GetChars(rxBytes, 0, count));
            // The received text goes only to the engineering log and the debug output; it is not
            // parsed or queued here.
            EngrLogger.writeToColumns("Got OCR504 Line: " + line);
            Debug.Print("Got OCR504 Line: " + line);
        }
    }
}
