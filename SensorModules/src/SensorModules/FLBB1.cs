/*
 * Drives a serially attached FLBB sensor through an ExarUart whose received records are handed to
 * processMessage. powerUp switches on the motherboard channel, waits, then calls init, which opens
 * the port and sends stop, pkt and ave commands with pauses between them before writing the setup
 * to the science header. Each incoming record has tabs turned into commas, is logged to the
 * engineering log, and is posted to the science logger when FLBB sampling is active and nothing
 * has been posted yet. The command buffer, timestamp and error builder are static and so shared by
 * every instance. FLBB1 fixes the port settings and exposes one lazily created instance.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using HWModules;
using SWModules;

#region WetlabsFLBB2K
namespace SensorModules
{
    public class WetlabsFLBB2K
    {
        #region Constants
        private const int flbbPkt = 1;
        private const int flbbAve = 1;
        #endregion

        #region private static fields
        /// <summary>
        /// Shared buffer for pkt and ave commands; a command longer than its 64 bytes makes
        /// Array.Copy throw.
        /// </summary>
        private static byte[] txBytes = new byte[64];

        private static StringBuilder pktCmd = new StringBuilder("$pkt ");

        private static StringBuilder aveCmd = new StringBuilder("$ave ");

        private const String pktCmdHeader = "Sending FLBB pkt command";

        private const String aveCmdHeader = "Sending FLBB ave command";

        private const String stopCmdHeader = "Sending FLBB stop command";

        private const String runCmdHeader = "Sending FLBB run command";

        private static readonly byte[] stopCmd = Encoding.UTF8.GetBytes("!!!!!!!!!!!!!!!");

        private static readonly byte[] runCmd = Encoding.UTF8.GetBytes("$run\r\n");

        private static StringBuilder sbTemp2 = new StringBuilder(128);

        private static readonly StringBuilder FLBBHeader = new StringBuilder("FLBB Message");

        /// <summary>
        /// Stamped when each record arrives, so all columns logged for that record share one time.
        /// </summary>
        private static DateTime timeNow = DateTime.MinValue;
        #endregion

        #region private fields
        private ExarUart IOPort;

        /// <summary>
        /// sbTemp is reused by the command senders, init, powerUp and processMessage, so its
        /// contents last only until the next of these calls.
        /// </summary>
        private MotherBoard motherboard = MotherBoard.Instance;

        private StringBuilder sbTemp = new StringBuilder(256);
        #endregion

        #region Constructor
        public WetlabsFLBB2K(String id, String portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, Boolean useSTX, byte STX)
        {
            // Passing processMessage here makes it the handler for every raw binary record the
            // port delivers.
            IOPort = new ExarUart(
                id,
                QRecordType.RAW_BINARY,
                processMessage,
                portName,
                baudRate,
                parity,
                dataBits,
                stopBits,
                readTimeout,
                writeTimeout,
                useSTX,
                STX
                );
        } 
        #endregion

        #region init
        public void init()
        {
            // Opening only when closed lets init run again, as powerUp does after each power
            // cycle, without reopening an open port.
            if (!IOPort.IsOpen)
                IOPort.Open();

            // The stop command goes first, and the pause after it lets the sensor settle before
            // pkt and ave are sent.
            sendStopCmd();
            Thread.Sleep(1500);             // wait for FLBB to respond to stopCmd
            sendPktCmd(flbbPkt);            // sets the number of data groups per output record
            Thread.Sleep(1000);
            sendAveCmd(flbbAve);
            Thread.Sleep(1000);

            sbTemp.Clear();
            sbTemp.Append("FLBB setup: Pkt = ");
            sbTemp.Append(flbbPkt);
            sbTemp.Append(" Ave = ");
            sbTemp.Append(flbbAve);

            // The setup text goes to both the science header and the engineering log.
            SciLogger.appendToMsgHeader(sbTemp);
            
            EngrLogger.writeToColumns(1, sbTemp);
        } 
        #endregion

        #region powerUp
        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up FLBB");
            
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.FLBBChannel);
            
            // Gives the sensor time after power is applied before init starts sending commands.
            Thread.Sleep(1500);

            init();

            // logState is fixed to true here, so the header always receives flbbmode(1).
            bool logState = true;
            sbTemp.Clear();
            if (logState) sbTemp.Append("flbbmode(1)");
            else sbTemp.Append("flbbmode(0)");
            SciLogger.appendToMsgHeader(sbTemp);

        } 
        #endregion

        #region powerDown
        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down FLBB");
            
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.FLBBChannel);
        } 
        #endregion

        #region properties
        /// <summary>
        /// Reflects only whether the port is open, not whether the setup commands took effect.
        /// </summary>
        public Boolean Initialized
        {
            get { return IOPort.IsOpen; }
        } 
        #endregion

        #region send pkt command
        private void sendPktCmd(int numPkt)
        {
            // The first pass over sbTemp builds the log line and the second builds the bytes
            // actually sent.
            sbTemp.Clear();
            sbTemp.Append(pktCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            EngrLogger.writeToColumns(sbTemp);
            
            sbTemp.Clear();
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            Array.Clear(txBytes, 0, txBytes.Length);
            // sbTemp.Length counts characters and is used as the byte count. For numPkt 1 the text
            // is "$pkt 1" plus a newline, all single-byte in UTF-8, so the counts match.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);

            IOPort.Write(txBytes, 0, sbTemp.Length);
        } 
        #endregion

        #region send ave command
        private void sendAveCmd(int numAve)
        {
            sbTemp.Clear();
            sbTemp.Append(aveCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());
            EngrLogger.writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());
            Array.Clear(txBytes, 0, txBytes.Length);
            // Same build-and-send path as sendPktCmd, using the ave prefix.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);

            IOPort.Write(txBytes, 0, sbTemp.Length);
        }
        #endregion

        #region sendStopCmd
        public void sendStopCmd()
        {
            EngrLogger.writeToColumns(stopCmdHeader);
            // The stop string is written as is, with no line ending, unlike the pkt, ave and run
            // commands.
            IOPort.Write(stopCmd, 0, stopCmd.Length);
        } 
        #endregion

        #region sendRunCmd
        public void sendRunCmd()
        {
            EngrLogger.writeToColumns(runCmdHeader);
            IOPort.Write(runCmd, 0, runCmd.Length);
        } 
        #endregion

        #region FLBB process message
        public void processMessage(QRecord qRecord)
        {
            timeNow = DateTime.Now;

            // Rebuilding happens only when the record contains a tab; otherwise the bytes pass
            // through unchanged.
            if (Array.IndexOf(qRecord.byteArray, (byte)'\t', 0, qRecord.byteArray.Length) > -1)
            {
                sbTemp.Clear();
                sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                try
                {
                    sbTemp.Replace('\t', ',');
                }
                catch
                {
                    sbTemp2.Clear();
                    sbTemp2.Append("Program /t .Replace error location 1 string: ");
                    sbTemp2.Append(sbTemp);
                    EngrLogger.writeToColumns(sbTemp2);
                }
                // Clearing first leaves every byte past the rewritten text zero. Swapping a tab
                // for a comma keeps each character one byte long.
                Array.Clear(qRecord.byteArray, 0, qRecord.byteArray.Length);
                byte[] recordBytes = Encoding.UTF8.GetBytes(sbTemp.ToString());
                Array.Copy(recordBytes, qRecord.byteArray, recordBytes.Length);
            }

            // A NaN pressure means no reading is available, so the pressure column is left out
            // rather than filled with NaN.
            if (double.IsNaN(SV.Pressure))
            {
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.TIME_CLOCK, timeNow,
                    EngrLiterals.ColumnNums.MAIN_STATE, qRecord.state,
                    EngrLiterals.ColumnNums.REC_HEADER, FLBBHeader,
                        EngrLiterals.ColumnNums.MAIN_MESSAGE, qRecord.byteArray);
            }
            else
            {
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.TIME_CLOCK, timeNow,
                    EngrLiterals.ColumnNums.MAIN_STATE, qRecord.state,
                    EngrLiterals.ColumnNums.REC_HEADER, FLBBHeader,
                        EngrLiterals.ColumnNums.PRESSURE, SV.Pressure,
                            EngrLiterals.ColumnNums.MAIN_MESSAGE, qRecord.byteArray);
            }
            // At most one record is posted while the science logger reports FLBB sampling, because
            // posted stops any further records. The posted text is also echoed to the engineering
            // log.
            if (SciLogger.sampling(SciLogger.Instruments.Flbb) && !SciLogger.posted(SciLogger.Instruments.Flbb))
            {
                SciLogger.postSample(SciLogger.Instruments.Flbb, qRecord.byteArray);
                sbTemp.Clear();
                sbTemp.Append("FLBB post: ");
                sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
                EngrLogger.writeToColumns(sbTemp);
            }
        } 
        #endregion

    }
}
#endregion

#region FLBB1
namespace SensorModules
{
    public sealed class FLBB1 : WetlabsFLBB2K
    {
        #region Constructor
        /// <summary>
        /// The private constructor means the preset settings are reached only through Instance.
        /// </summary>
        private FLBB1()
            : base(
            "FLBB1",
            "COM9",
            19200,
            Parity.None,
            8,
            StopBits.One,
            5000,   // readTimeout
            20,     // writeTimeout
            true,   // useSTX
            0x2f    // STX = /
            ){}

        #region Singleton

        private static FLBB1 instance;

        public static FLBB1 Instance
        {
            // The instance is created on the first read of Instance and reused after that.
            get { return instance ?? (instance = new FLBB1()); }
        }
        #endregion Singleton
        #endregion Constructor
    }
}
#endregion FLBB1
