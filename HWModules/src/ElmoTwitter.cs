/*
 * Sends commands to a motor controller over a serial port and logs its replies. Each command is a
 * fixed ASCII string ending in ';', and every method only writes bytes and returns. Replies come
 * back through processMessage, which is passed to NativeUART as the handler for received records.
 * init runs the startup sequence: open the port, power the controller channel, stop the motor,
 * turn echo off, query the serial number, apply the limits, then request the status values. The
 * static buffers TXBytes and sbTemp are shared by all instances and by processMessage.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.IO;
using GHI.IO.Storage;
using SWModules;

namespace HWModules
{
    public class ElmoTwitter
    {
        const string curLimit65 = "CL[1]=6.5;";
        /// <summary>
        /// Used as text in setAccDeacc1e9, so the commands written there are "AC[1]=1e9;" and
        /// "DC=1e9;".
        /// </summary>
        const string accelLimit = "1e9";

        /// <summary>
        /// Commands are pre-encoded so each write can pass the array with its full length. ElmoJV
        /// is the one prefix without a terminator; sendJV writes the number and the ';' after it.
        /// </summary>
        private static byte[] ElmoStop = Encoding.UTF8.GetBytes("ST;");
        private static byte[] ElmoMotorOn = Encoding.UTF8.GetBytes("MO=1;");
        private static byte[] ElmoMotorOff = Encoding.UTF8.GetBytes("MO=0;");
        private static byte[] setEchoOff = Encoding.UTF8.GetBytes("EO=0;");
        private static byte[] setEchoOn = Encoding.UTF8.GetBytes("EO=1;");
        private static byte[] ElmoJV = Encoding.UTF8.GetBytes("JV=");
        private static byte[] ElmoJV0 = Encoding.UTF8.GetBytes("JV=0;");
        private static byte[] ElmoBegin = Encoding.UTF8.GetBytes("BG;");
        private static byte[] ElmoVelocityMode = Encoding.UTF8.GetBytes("UM=2;");
        private static byte[] ElmoStatusRegister = Encoding.UTF8.GetBytes("SR;");
        private static byte[] semicolon = Encoding.UTF8.GetBytes(";");
        /// <summary>
        /// Scratch space for the jog velocity digits. sendJV replaces the array on every call, so
        /// the initial 16 bytes do not cap the length, and TXBytesLength records how many bytes to
        /// write.
        /// </summary>
        private static byte[] TXBytes = new byte[16];
        private static int TXBytesLength = 0;
        private static byte[] getCL1Cmd = Encoding.UTF8.GetBytes("CL[1];");
        private static byte[] getPL1Cmd = Encoding.UTF8.GetBytes("PL[1];");
        private static byte[] getPL2Cmd = Encoding.UTF8.GetBytes("PL[2];");
        private static byte[] activeCurrent = Encoding.UTF8.GetBytes("ID;");
        private static byte[] reactiveCurrent = Encoding.UTF8.GetBytes("IQ;");
        private static byte[] velocity = Encoding.UTF8.GetBytes("VX;");
        private static byte[] getUM = Encoding.UTF8.GetBytes("UM;");
        private static byte[] setUMSpeed = Encoding.UTF8.GetBytes("UM = 2;");
        private static byte[] getAcc = Encoding.UTF8.GetBytes("AC;");
        private static byte[] getDeacc = Encoding.UTF8.GetBytes("DC;");
        private static byte[] cl1 = Encoding.UTF8.GetBytes("CL[1];");
        private static byte[] pl1 = Encoding.UTF8.GetBytes("PL[1];");
        private static byte[] pl2 = Encoding.UTF8.GetBytes("PL[2];");
        private static byte[] cl1_47 = Encoding.UTF8.GetBytes("CL[1]=4.7;");
        private static byte[] cl1_65 = Encoding.UTF8.GetBytes("CL[1]=6.5;");
        private static byte[] cl1_476 = Encoding.UTF8.GetBytes("CL[1]=4.76;");
        private static byte[] pl1_135 = Encoding.UTF8.GetBytes("PL[1]=13.5;");
        private static byte[] pl2_2 = Encoding.UTF8.GetBytes("PL[2]=2;");
        private static byte[] snCmd = Encoding.UTF8.GetBytes("SN;");
        /// <summary>
        /// Static, so every instance shares it. setAccDeacc1e9 builds command text in it and
        /// processMessage builds log text in it.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(128);

        private NativeUART IOPort;
        private MotherBoard mb;
        /// <summary>
        /// Per-instance builder for the log lines written by setAccDeacc1e9.
        /// </summary>
        private StringBuilder sbTemp2 = new StringBuilder(64);

        public ElmoTwitter(string id, string portName, int baudRate, Parity parity,
            int dataBits, StopBits stopBits, int readTimeout, int writeTimeout,
            Boolean useSTX, byte STX, byte ETX)
        {
            // Received records are tagged ELMO_TWITTER and handed to processMessage.
            IOPort = new NativeUART(id, QRecordType.ELMO_TWITTER, processMessage,
                            portName, baudRate, parity, dataBits, stopBits, 
                            readTimeout, writeTimeout, useSTX, STX, ETX);
            // The motherboard singleton switches power on the controller's channel.
            mb = MotherBoard.Instance;
        }        

        /// <summary>
        /// Always returns 0, whether or not the controller answered. Stale bytes are discarded
        /// before power is enabled, so earlier traffic does not mix with the replies to this
        /// sequence.
        /// </summary>
        public int init()
        {
            if (!IOPort.IsOpen)
            {
                IOPort.Open();
            }
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            mb.EnableChannelPower(MotherBoard.ChannelNames.PumpMotorControllerElexChannel);

            // Waits one second after power-on before the first command. Later steps are spaced the
            // same way.
            Thread.Sleep(1000);
            stopMotor();
            sendEchoOff();
            Thread.Sleep(1000);
            getSerialNumber();
            Thread.Sleep(1000);
            EngrLogger.Comment("Setting Elmo current and acc limits");
            // Power was enabled above, so setCurrentAndAcLimits takes its already-powered branch
            // and leaves the channel on.
            setCurrentAndAcLimits();
            Thread.Sleep(1000);
            getStats();
            return 0;
        }

        /// <summary>
        /// For 1500 the port receives "MO=1;JV=1500;BG;". A negative value is written with its
        /// sign, for example "JV=-1500;". Always returns true after a 100 ms pause.
        /// </summary>
        public bool sendJV(int jogVelocityCPS)
        {
            EngrLogger.Comment("BE::sendJV: " + jogVelocityCPS);
            IOPort.DiscardOutBuffer();
            IOPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            IOPort.Write(ElmoJV, 0, ElmoJV.Length);

            // The clear acts on the previous array, which the next line replaces with a new one
            // sized to the digits.
            Array.Clear(TXBytes, 0, TXBytes.Length);
            TXBytes = Encoding.UTF8.GetBytes(jogVelocityCPS.ToString());
            TXBytesLength = TXBytes.Length;

            IOPort.Write(TXBytes, 0, TXBytesLength);
            IOPort.Write(semicolon, 0, semicolon.Length);

            IOPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            Thread.Sleep(100);
            return true;
        }

        /// <summary>
        /// Writes "MO=1;JV=0;BG;ST;MO=0;": jog velocity zero and begin, then stop and motor off.
        /// Returns 0.
        /// </summary>
        public int stopMotor()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            
            IOPort.Write(ElmoJV0, 0, ElmoJV0.Length);
            IOPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            IOPort.Write(ElmoStop, 0, ElmoStop.Length);
            IOPort.Write(ElmoMotorOff, 0, ElmoMotorOff.Length);
            return 0;
        }

        /// <summary>
        /// Writes nine queries in total: VX, ID, IQ, SR, CL[1], PL[1], PL[2], then AC and DC
        /// through getAccDeacc. There are 200 ms gaps between groups, and the answers arrive only
        /// through processMessage.
        /// </summary>
        public void getStats()
        {
            getVelocity();
            Thread.Sleep(200);
            getActiveCurrent();
            Thread.Sleep(200);
            getReactiveCurrent();
            Thread.Sleep(200);
            getSR();
            Thread.Sleep(200);
            getCL1();
            Thread.Sleep(200);
            getPL1();
            Thread.Sleep(200);
            getPL2();
            Thread.Sleep(200);
            getAccDeacc();
            return;
        }

        /// <summary>
        /// Like the other query helpers, it discards pending output, writes one query and returns
        /// 0. The 0 means only that the write was issued.
        /// </summary>
        private int getCL1()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(getCL1Cmd, 0, getCL1Cmd.Length);
            return 0;
        }

        private int getPL1()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(getPL1Cmd, 0, getPL1Cmd.Length);
            return 0;
        }

        private int getPL2()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(getPL2Cmd, 0, getPL2Cmd.Length);
            return 0;
        }

        private int getSR()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(ElmoStatusRegister, 0, ElmoStatusRegister.Length);
            return 0;
        }

        private int getActiveCurrent()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(activeCurrent, 0, activeCurrent.Length);
            return 0;
        }

        private int getReactiveCurrent()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(reactiveCurrent, 0, reactiveCurrent.Length);
            return 0;
        }

        private int getVelocity()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(velocity, 0, velocity.Length);
            return 0;
        }

        /// <summary>
        /// Unlike the other queries, this one also discards received bytes that have not been read,
        /// before writing "UM;".
        /// </summary>
        public int getUnitMode()
        {
            IOPort.DiscardOutBuffer();
            IOPort.DiscardInBuffer();
            IOPort.Write(getUM, 0, getUM.Length);
            return 0;
        }
      
        public int setUnitModeSpeed()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(setUMSpeed, 0, setUMSpeed.Length);
            return 0;
        }

        /// <summary>
        /// Writes "AC;" then "DC;" back to back with no pause, logging a line before each write.
        /// </summary>
        public int getAccDeacc()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("getting Elmo acceleration limit");
            IOPort.Write(getAcc, 0, getAcc.Length);
            EngrLogger.writeToColumns("getting Elmo deacceleration limit");
            IOPort.Write(getDeacc, 0, getDeacc.Length);
            return 0;
        }


        /// <summary>
        /// Sends the same three queries as getCL1, getPL1 and getPL2, with 100 ms between writes
        /// and a log line before each.
        /// </summary>
        public int readCurrentLimits()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Sending Elmo CL[1] command");
            IOPort.Write(cl1, 0, cl1.Length);
            Thread.Sleep(100);
            EngrLogger.writeToColumns("Sending Elmo PL[1] command");
            IOPort.Write(pl1, 0, pl1.Length);
            Thread.Sleep(100);
            EngrLogger.writeToColumns("Sending Elmo PL[2] command");
            IOPort.Write(pl2, 0, pl2.Length);
            return 0;
        }

        public int setCurrentLimit47()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Sending Elmo CL[1]=4.7 command");
            IOPort.Write(cl1_47, 0, cl1_47.Length);
            return 0;
        }

        public int setCurrentLimit65()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Sending Elmo CL[1]=6.5 command");
            IOPort.Write(cl1_65, 0, cl1_65.Length);
            return 0;
        }

        public int setCurrentLimit476()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Sending Elmo CL[1]=4.76 command");
            IOPort.Write(cl1_476, 0, cl1_476.Length);
            return 0;
        }

        /// <summary>
        /// Writes "CL[1]=4.76;", "PL[1]=13.5;" and "PL[2]=2;" in that order, one second apart.
        /// Output is discarded only before the first write.
        /// </summary>
        public int setCurrentLimits476_135()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Sending Elmo CL[1]=4.76 command");
            IOPort.Write(cl1_476, 0, cl1_476.Length);
            Thread.Sleep(1000);
            EngrLogger.writeToColumns("Sending Elmo PL1[1]=13.5 command");
            IOPort.Write(pl1_135, 0, pl1_135.Length);
            Thread.Sleep(1000);
            EngrLogger.writeToColumns("Sending Elmo PL2[1]=2 command");
            IOPort.Write(pl2_2, 0, pl2_2.Length);
            return 0;
        }  

        /// <summary>
        /// Leaves the channel's power as it found it. If the channel is already on, it applies the
        /// limits and queries the stats. If it is off, it powers it, waits one second, does the
        /// same work, then powers it off again.
        /// </summary>
        public void setCurrentAndAcLimits()
        {
            if (mb.QueryChannelPower(MotherBoard.ChannelNames.PumpMotorControllerElexChannel))
            {
                setAccDeacc1e9();
                setCurrentLimits476_135();
                getStats();
            }
            else
            {
                mb.EnableChannelPower(MotherBoard.ChannelNames.PumpMotorControllerElexChannel);
                Thread.Sleep(1000);
                setAccDeacc1e9();
                setCurrentLimits476_135();
                getStats();
                mb.DisableChannelPower(MotherBoard.ChannelNames.PumpMotorControllerElexChannel);
            }
        }

        public int getSerialNumber()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(snCmd, 0, snCmd.Length);
            return 0;
        }

        /// <summary>
        /// Builds and writes "AC[1]=1e9;" and then "DC=1e9;" in sbTemp, logging each command text
        /// through sbTemp2. Returns 0.
        /// </summary>
        public int setAccDeacc1e9()
        {
            IOPort.DiscardOutBuffer();
            sbTemp.Clear();
            sbTemp.Append("AC[1]=");
            sbTemp.Append(accelLimit);
            sbTemp.Append(";");
            // sbTemp.Length equals the encoded byte count because every character is ASCII and
            // takes one UTF-8 byte. "AC[1]=1e9;" is 10 bytes.
            IOPort.Write(Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
            sbTemp2.Clear();
            sbTemp2.Append("Setting Elmo Acceleration limit = ");
            sbTemp2.Append(sbTemp);
            EngrLogger.writeToColumns(sbTemp2);
            
            // sbTemp is reused for the deceleration command, so the log line for the acceleration
            // command is written before the builder is cleared.
            sbTemp.Clear();
            sbTemp.Append("DC=");
            sbTemp.Append(accelLimit);
            sbTemp.Append(";");
            IOPort.Write(Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
            sbTemp2.Clear();
            sbTemp2.Append("Setting Elmo Deacceleration limit = ");
            sbTemp2.Append(sbTemp);
            EngrLogger.writeToColumns(sbTemp2);

            return 0;
        }

        public int sendEchoOff()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Sending Elmo Echo Off command");
            IOPort.Write(setEchoOff, 0, setEchoOff.Length);
            return 0;
        }

        public int sendEchoOn()
        {
            IOPort.DiscardOutBuffer();
            EngrLogger.writeToColumns("Sending Elmo Echo On command");
            IOPort.Write(setEchoOn, 0, setEchoOn.Length);
            return 0;
        }

        /// <summary>
        /// Handles one received record. Bytes above 127 are overwritten in place, so the record's
        /// own array, which is what gets logged, carries the replacements.
        /// </summary>
        void processMessage(QRecord qRecord)
        {
            sbTemp.Clear();
            sbTemp.Append("Processing Twitter message: ");
            // Bounded by qRecord.length, so bytes past the record length keep their values even
            // though GetChars below converts the whole array.
            for (int i = 0; i < qRecord.length; i++)
                if (qRecord.byteArray[i] > 127) qRecord.byteArray[i] = 126;/* if not ASCII, replace with '~' */
            sbTemp.Append(SafeEncoding.GetChars(qRecord.byteArray));
            // Writes the record's timestamp, state, the event label "Twitter msg" and the raw byte
            // array to log columns 0 to 3.
            EngrLogger.writeToColumns(0, EngrLiterals.ColumnNums.COL0_TIMESTAMP, qRecord.timeStamp, EngrLiterals.ColumnNums.COL1_STATE, qRecord.state, EngrLiterals.ColumnNums.COL2_EVENT, "Twitter msg", EngrLiterals.ColumnNums.COL3_DATA, qRecord.byteArray);
        }
    }
}
