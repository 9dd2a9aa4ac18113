/*
 * Sends setup commands to an FLBB instrument over a NativeUART and logs the records it sends back.
 * The constructor registers processMessage as the port's callback for received records. init must
 * run before any send, because it opens the port, clears both buffers, then sends the stop string,
 * the packet command and the averaging command, in that order. Each received record that contains
 * tabs is rewritten comma-separated in place. It is then logged through EngrLogger and, while
 * SciLogger is sampling, passed to the science log. The scratch buffers are static, so every
 * instance shares them.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using SWModules;


namespace HWModules
{
    public class WetlabsFLBB2K
    {
        /// <summary>
        /// These are the values init sends: 1 with $pkt and 20 with $ave.
        /// </summary>
        private const int flbbPkt = 1;
        private const int flbbAve = 20;

        private const string pktCmdHeader = "Sending FLBB pkt command";
        private const string aveCmdHeader = "Sending FLBB ave command";
        private const string stopCmdHeader = "Sending FLBB stop command";
        private const string runCmdHeader = "Sending FLBB run command";

        private NativeUART IOPort;


        /// <summary>
        /// Both command builders and processMessage reuse this buffer, so each use clears it first.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(256);

        /// <summary>
        /// The encoded command must fit in 64 bytes, for example "$pkt 1" plus its line terminator.
        /// </summary>
        private static byte[] txBytes = new byte[64];
        private static StringBuilder pktCmd = new StringBuilder("$pkt ");
        private static StringBuilder aveCmd = new StringBuilder("$ave ");

        private static readonly byte[] stopCmd = Encoding.UTF8.GetBytes ("!!!!!!!!!!!!!!!");
        private static readonly byte[] runCmd = Encoding.UTF8.GetBytes("$run\r\n");

        private static StringBuilder sbTemp2 = new StringBuilder(128);

        private static readonly StringBuilder FLBBHeader = new StringBuilder("FLBB Message");
        private static DateTime timeNow = new DateTime();

        
        public WetlabsFLBB2K(string id, string portName, int baudRate, Parity parity,
    int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            IOPort = new NativeUART(id, new ProcessMessage(processMessage), portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, 10); 
        }

        public void init()
        {
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
           
            sendStopCmd(); 
            // The stop string goes out before the configuration commands, with 1.5 s and then 1 s
            // pauses between the three sends.
            Thread.Sleep(1500);
            sendPktCmd(flbbPkt);
            Thread.Sleep(1000);
            sendAveCmd(flbbAve);
        }

        /// <summary>
        /// Builds the text twice, first with a header for the engineering log and then alone for
        /// transmission. It writes sbTemp.Length bytes, which matches the encoded byte count only
        /// for single-byte characters.
        /// </summary>
        private void sendPktCmd(int numPkt)
        {
            sbTemp.Clear();
            sbTemp.Append(pktCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
           EngrLogger.writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            // Zeroes any bytes left from a longer earlier command.
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
     
            IOPort.Write(txBytes , 0, sbTemp.Length);                                          
        }


        /// <summary>
        /// Works the same way as sendPktCmd; numAve 20 produces "$ave 20" plus a line terminator.
        /// </summary>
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
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
       
            IOPort.Write(txBytes , 0, sbTemp.Length);                                          
        }

      

        public void sendStopCmd()
        {
            EngrLogger.writeToColumns(stopCmdHeader);
            IOPort.Write(stopCmd, 0, stopCmd.Length);                                         
        }

        /// <summary>
        /// init does not call this, so callers send it separately when needed.
        /// </summary>
        public void sendRunCmd()
        {
            EngrLogger.writeToColumns(runCmdHeader);
            IOPort.Write(runCmd, 0, runCmd.Length); 
        }

       

        // Message processor for received FLBB messages
        public void processMessage(QRecord qRecord)
        {
            // The time is taken on entry so the log row carries the arrival time.
            timeNow = DateTime.Now;

            // Records without a tab skip the rewrite and are logged as received.
            if (Array.IndexOf(qRecord.byteArray, Convert.ToByte('\t')) > -1)
            {
                // Must copy / clear to make sure FLBB buffer doesn't include stray characters near end from previous messages
                sbTemp.Clear();
                sbTemp.Append(Encoding.UTF8.GetChars(qRecord.byteArray));
                try
                {
                    sbTemp.Replace('\t', ',' );
                }
                catch
                {
                    // On failure the unconverted text is logged and processing continues.
                    sbTemp2.Clear();
                    sbTemp2.Append("Program /t .Replace error location 1 string: " );
                    sbTemp2.Append(sbTemp);
                    EngrLogger.writeToColumns(sbTemp2);
                }

                Array.Clear(qRecord.byteArray, 0, qRecord.byteArray.Length);
                // Tab and comma are both one byte, so the rewritten text keeps the record's
                // length.
                Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qRecord.byteArray, sbTemp.Length);
            }

            EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, timeNow,
                                       EngrLogger.ColumnNums.state, qRecord.state,
                                       EngrLogger.ColumnNums.comment, FLBBHeader,
                                       EngrLogger.ColumnNums.pressure, SV.Pressure,
                                       EngrLogger.ColumnNums.FLBB, qRecord.byteArray);

            // Science logging happens only while samplingInstruments is set.
            if (SciLogger.samplingInstruments) SciLogger.logSciSample(QRecordType.FLBB, qRecord.byteArray);
        }
    }   // End class

} // End namespace
