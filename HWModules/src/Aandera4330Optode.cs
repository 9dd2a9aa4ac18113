/*
 * Drives an oxygen optode over a serial line through a NativeUART that calls processMessage for
 * each received record. init opens the port, clears both buffers, wakes the sensor and sends three
 * setup commands one second apart, while doSample and getAll wake it and send their command after
 * a half-second pause. Every write goes through the one static txBytes buffer. Callers arm a
 * response check by filling expectedResponse and expectedResponseLength and setting
 * waitingForResponse, and processMessage then sets gotResponse from each incoming record.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using SWModules;

namespace HWModules
{
    public class Aandera4330Optode
    {
        /// <summary>
        /// Shared by every instance. Each command is copied into the first bytes and only that many
        /// bytes are written; the longest setup command is 30 bytes, so 64 leaves room.
        /// </summary>
        private static byte[] txBytes = new byte[64];
        public static bool waitingForResponse = false;
        /// <summary>
        /// Written only by processMessage, and only while waitingForResponse is true.
        /// </summary>
        public static bool gotResponse = false;
        private static readonly StringBuilder getAllResponse = new StringBuilder("#\r");
        /// <summary>
        /// Only the first expectedResponseLength bytes are compared, so those bytes must already
        /// hold the sequence to look for.
        /// </summary>
        public static byte[] expectedResponse = new byte[64];
        public static int expectedResponseLength = 0;
        private static StringBuilder sbTemp = new StringBuilder(128);

        public enum commands
        {
            none = 0,
            getAll = 1,
            doSample = 2
        }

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
            RawTemp = 9
        }

        private static StringBuilder wakeUpCmd = new StringBuilder("\r");
        private const string doSampleCmd = "Do Sample\r\n";
        private const string getAllCmd = "get all\r\n";

        private NativeUART IOPort;
        public Aandera4330Optode(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            IOPort = new NativeUART(id, new ProcessMessage(processMessage),
                                            portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout,
                                            useSTX, STX, 10);
        }

        public void init()
        {
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            wakeUp();
            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            // Copying the string's length works because these commands are ASCII, so one character
            // encodes to one UTF-8 byte.
            Array.Copy(Encoding.UTF8.GetBytes("Set Passkey(1)\r\n"), txBytes, "Set Passkey(1)\r\n".Length);
            IOPort.Write(txBytes, 0, "Set Passkey(1)\r\n".Length);

            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes("Set Enable Text(no)\r\n"), txBytes, "Set Enable Text(no)\r\n".Length);
            IOPort.Write(txBytes, 0, "Set Enable Text(no)\r\n".Length);
            Thread.Sleep(1000);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes("Set Enable AirSaturation(no)\r\n"), txBytes, "Set Enable AirSaturation(no)\r\n".Length);
            IOPort.Write(txBytes, 0, "Set Enable AirSaturation(no)\r\n".Length);
            Thread.Sleep(1000);
        }

        public void wakeUp()
        {
            EngrLogger.writeToColumns("Sending Optode Wakeup");
            Array.Clear(txBytes, 0, txBytes.Length);
            // The wake-up is a single carriage return, sent before each command.
            Array.Copy(Encoding.UTF8.GetBytes(wakeUpCmd.ToString()), txBytes, wakeUpCmd.Length);
            IOPort.Write(txBytes, 0, wakeUpCmd.Length);
        }
        private const string doSampleHeader = "Sending Optode Do Sample";
        public void doSample()
        {
            EngrLogger.writeToColumns(doSampleHeader);
            wakeUp();
            // Gives the sensor half a second after the wake-up before the command arrives.
            Thread.Sleep(500);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(doSampleCmd), txBytes, doSampleCmd.Length);
            IOPort.Write(txBytes, 0, doSampleCmd.Length);
        }

        public void getAll()
        {
            EngrLogger.writeToColumns("Sending Optode GetAll");
            wakeUp();
            Thread.Sleep(500);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(getAllCmd), txBytes, getAllCmd.Length);
            IOPort.Write(txBytes, 0, getAllCmd.Length);
        }

        private static int msgLength = 0;
        private static readonly StringBuilder OptodeHeader = new StringBuilder("Optode Message");
        public void processMessage(QRecord qRecord)
        {
            // Change HT to comma in what is typically a comma-delimited response.
            for (int b = 0; b < qRecord.byteArray.Length; b++)
            {
                // Tabs are replaced in the record's own bytes, so the log, the response search and
                // SciLogger all see commas, and an expected response containing a tab will not
                // match.
                if (qRecord.byteArray[b] == '\t') qRecord.byteArray[b] = (byte)',';
            }
            EngrLogger.writeToColumns(
                 EngrLogger.ColumnNums.dateTime, qRecord.timeStamp,
                 EngrLogger.ColumnNums.state, qRecord.state,
                 EngrLogger.ColumnNums.comment, OptodeHeader,
                 EngrLogger.ColumnNums.pressure, SV.Pressure,
                 EngrLogger.ColumnNums.TOpt, qRecord.byteArray);
            msgLength = qRecord.byteArray.Length;
            if (waitingForResponse)
            {
                // A record shorter than the expected bytes cannot contain them, and gotResponse
                // then keeps its earlier value.
                if (msgLength >= expectedResponseLength)
                {
                    // Cleared before each search, so a later record without the bytes turns an
                    // earlier true back to false.
                    gotResponse = false;
                    // Tries each start where the whole pattern still fits, stopping at the first
                    // match; with 10 bytes and a 3-byte pattern, starts 0 through 7 are tried.
                    for (int bytePos = 0; bytePos <= msgLength - expectedResponseLength && !gotResponse; bytePos++)
                    {
                        bool match = true;
                        for (int j = 0; j < expectedResponseLength; j++)
                        {
                            if (qRecord.byteArray[bytePos + j] != expectedResponse[j])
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
            // Send to SCILOGGER if the instruments are on
            if (SciLogger.samplingInstruments)
                SciLogger.logSciSample(QRecordType.SciCommand, qRecord.byteArray);
        }
    }
}
