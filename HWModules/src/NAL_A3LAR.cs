/*
 * Drives a satellite SBD modem with AT commands over a native UART and checks the modem's reply
 * lines against an expected pattern. Received lines arrive through processMessage, which forwards
 * '$' lines to BTConsole, logs every line and, while a command is pending, hands it to
 * checkResponse. waitForResponse is polled: the first call stores the expected reply and sends the
 * command, and later calls report a match, keep waiting, or time out and allow a resend.
 * checkResponse sets the shared gotResponse flag and, for CSQ and SBDIX, parses signal quality or
 * session status into fields that callers read afterwards.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Utilities;
using SWModules;
using System.IO.Ports;

namespace HWModules
{
    /// <summary>
    /// Subclasses fix the port settings through the public constructor; the port itself is opened
    /// later by init or simpleInit.
    /// </summary>
    public class NAL_A3LAR
    {
        private const byte commaByte = 44;
        private const byte colonByte = 58;
        /// <summary>
        /// Each value is the numeric speed argument that SelectBearerServiceType writes into
        /// AT+CBST, so the numbers must match the modem's codes; e.g. BPS9600 sends 7.
        /// </summary>
        public enum CallSpeed
        {
            AUTO = 0,
            BPS300 = 1,
            BPS1200 = 2,
            BPS2400 = 3,
            BPS4800 = 6,
            BPS9600 = 7,
            BPS300V110 = 65,
            BPS1200V110 = 66,
            BPS2400V110 = 68,
            BPS4800V110 = 70,
            BPS9600V110 = 71
        }

        public enum ReturnCodes
        {
            none,
            CSQ,
            SBDWT,
            SBDIX
        }

        public enum SbdixMoStat
        {
            MOSuccess,
            MTInQueue,
        }

        public enum SbdixMtStat
        {
            NoneAvailable,
            SbdReceived,
            ErrorInRx
        }

        public int returnCode;
        /// <summary>
        /// Picks both the expected reply and the command sent in waitForResponse; none marks that
        /// nothing is pending. nocarrier and connected send nothing and only arm a watch for the
        /// modem's own report.
        /// </summary>
        public enum commands
        {
            none,
            d0,
            k0,
            sbdd2,
            creg,
            csq,
            sendSBDWT,
            loadSBDWTBuffer,
            sbdi,
            sbdix,
            papubx00,
            papubx04,
            nocarrier,
            connected,
            escapeSeq,
            ath0,
            chup,
            sbdrt
        }

        /// <summary>
        /// Set only by the parameterised constructor; the parameterless one leaves it null, so
        /// init, simpleInit and every send method need an instance built through the other
        /// constructor.
        /// </summary>
        public NativeUART IOPort;
        private string id;
        private MotherBoard motherboard = MotherBoard.Instance;
        private BTConsole btConsole;
        /// <summary>
        /// Header column text written with every logged received line.
        /// </summary>
        private static readonly StringBuilder IModemHeader = new StringBuilder("IModem Message");

        /// <summary>
        /// Fixed command bytes, each ending in CR, written unchanged by the send helpers.
        /// </summary>
        private static readonly byte[] a3laAT = Encoding.UTF8.GetBytes("AT\r");
        private static readonly byte[] a3laSBDC = Encoding.UTF8.GetBytes("AT+SBDC\r");
        private static readonly byte[] a3laGSN = Encoding.UTF8.GetBytes("AT+GSN\r");
        private static readonly byte[] a3laCSQ = Encoding.UTF8.GetBytes("AT+CSQ\r");
        private static readonly byte[] a3laD0 = Encoding.UTF8.GetBytes("AT&D0\r");
        private static readonly byte[] setFactoryDefault = Encoding.UTF8.GetBytes("AT&F0\r");
        private static readonly byte[] baEscapeSeq = Encoding.UTF8.GetBytes("+");
        private static readonly byte[] noEcho = Encoding.UTF8.GetBytes("ATE0\r");
        private static readonly byte[] a3laK0 = Encoding.UTF8.GetBytes("AT&K0\r");
        /// <summary>
        /// Static scratch builder reused by many methods for log text, so its content holds only
        /// until the next method clears it.
        /// </summary>
        private static readonly StringBuilder sbTemp = new StringBuilder(2000);

        /// <summary>
        /// Terminates the text written by loadSBDWTBuffer.
        /// </summary>
        private static byte[] baCR = { 0x0D };   // <CR> byte
        private readonly static byte[] baSBDWT = Encoding.UTF8.GetBytes("AT+SBDWT\r");
        private readonly static byte[] baSBDRT = Encoding.UTF8.GetBytes("AT+SBDRT\r");
        private readonly static byte[] baSBDD2 = Encoding.UTF8.GetBytes("AT+SBDD2\r");
        private readonly static byte[] baSBDI = Encoding.UTF8.GetBytes("AT+SBDI\r");
        private readonly static byte[] baSBDIX = Encoding.UTF8.GetBytes("AT+SBDIX\r");
        private readonly static byte[] baCREG = Encoding.UTF8.GetBytes("AT+CREG?\r");
        private readonly static byte[] baPAPUBX00 = Encoding.UTF8.GetBytes("AT+PA=A\r");
        private readonly static byte[] baCMEEVerbose = Encoding.UTF8.GetBytes("AT+CMEE=2\r");
        private readonly static byte[] baCMEE = Encoding.UTF8.GetBytes("AT+CMEE\r");
        private readonly static byte[] baCICCID = Encoding.UTF8.GetBytes("AT+CICCID\r");
        private readonly static byte[] baCIER11 = Encoding.UTF8.GetBytes("AT+CIER=1,1\r");
        private readonly static byte[] baPAPUBX04 = Encoding.UTF8.GetBytes("AT+PA=C\r");
        private readonly static byte[] baATH0 = Encoding.UTF8.GetBytes("ATH0\r");
        private readonly static byte[] baCHUP = Encoding.UTF8.GetBytes("AT+CHUP\r");

        /// <summary>
        /// Handed to NativeUART in the constructor together with the framing settings.
        /// </summary>
        private static byte LF = (byte)0x0A;
        private static byte[] bytesRead = new byte[2048];
        private static int bytesToRead;
        public static byte[] messageBytes = new byte[2048];
        private static int messageIndex = 0;
        /// <summary>
        /// -1 means unknown: the start value, and the value after a reply without a colon.
        /// </summary>
        private static int signalQuality = -1;

        // SBDIX vars
        public bool waitingForResponse = false;
        /// <summary>
        /// Status fields from the last decoded SBDIX reply; waitForResponse resets all three to -1
        /// before each SBDIX send, so -1 means no reply decoded yet.
        /// </summary>
        public int sbdixMTQueued = -1;
        public int sbdixMTStatus = -1;
        public int sbdixMOStatus = -1;

        public int sbdixResult;
        /// <summary>
        /// ASCII pattern of the pending command, zero-filled past expectedResponseLength; 64 bytes
        /// bounds the pattern length.
        /// </summary>
        private byte[] expectedResponse = new byte[64];
        private int expectedResponseLength = 0;
        /// <summary>
        /// Counts sends of the pending command; reset only on a match or when waitForResponse gives
        /// up.
        /// </summary>
        private int numRetries = 0;
        private readonly static int maxNumRetries = 3;
        private DateTime wfrStartTime = new DateTime();
        /// <summary>
        /// Forty seconds per attempt, measured from wfrStartTime, which is set on each send.
        /// </summary>
        private readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 40);
        /// <summary>
        /// Tells checkResponse whether to match plainly, also parse signal quality, or decode
        /// SBDIX; none when nothing is pending.
        /// </summary>
        private NAL_A3LAR.commands currentCommand = NAL_A3LAR.commands.none;
        private static readonly string wfrFail = "IModem waitingForResponse expended all retries";
        private static byte[] baATD = Encoding.UTF8.GetBytes("ATD");
        private static readonly byte[] baATDRUDICS = Encoding.UTF8.GetBytes("atd00881600000000\r");
        private static byte[] fakeMTSBDMessage = Encoding.UTF8.GetBytes("$PARKTIME,5;$PARKPRESSURE,30;\r\n");
        /// <summary>
        /// Static, so shared by every instance. Set by checkResponse on a match, cleared on each
        /// send and when retries run out.
        /// </summary>
        public static bool gotResponse = false;

        // SBDIX return codes
        // Mobile Originated Return Codes
        // < 0 - a fatal error
        //  0 - SBD message transfer is successful.
        //  1 - SBD message transferred but the MTQueued buffer has messages in it.
        //  2 - RING alert received but SBDIX is not called as instructed.
        //  3 – SBD message transfer is unsuccessful because originator-ID has not been provisioned for MO SBD service.
        //  4 – SBD message transfer is unsuccessful because optional IMEI number in MO message is different from SIM card IMEI.
        //      Mobile-terminated return codes
        //      0 – No SBD message to receive from the GSS.
        //      1 – SBD message successfully received from the GSS.
        //      2 – An error occurred while attempting to perform a mailbox check or receive a message from the GSS.
        // + SBDIX: indicates the status of the session. It is in the form:
        // + SBDIX: MO status, MOMSN, MT status, MTMSN, MT length, MT queued.

        private static System.Text.StringBuilder d0Response = new System.Text.StringBuilder("AT&D0");
        /// <summary>
        /// Expected reply patterns, matched anywhere within a received line; d0 and k0 match only
        /// if the command text itself comes back in a line.
        /// </summary>
        private static System.Text.StringBuilder k0Response = new System.Text.StringBuilder("AT&K0");
        private static System.Text.StringBuilder sbdd2Response = new System.Text.StringBuilder("OK");
        private static System.Text.StringBuilder cregResponse = new System.Text.StringBuilder("+CREG:");
        private static System.Text.StringBuilder csqResponse = new System.Text.StringBuilder("+CSQ:");
        private static System.Text.StringBuilder sendSBDWTResponse = new System.Text.StringBuilder("READY");
        private static System.Text.StringBuilder loadSBDWTResponse = new System.Text.StringBuilder("OK");
        private static System.Text.StringBuilder sbdiResponse = new System.Text.StringBuilder("+SBDI:");
        private static System.Text.StringBuilder sbdixResponse = new System.Text.StringBuilder("+SBDIX:");
        private static System.Text.StringBuilder sbdrtResponse = new System.Text.StringBuilder("+SBDRT:");
        private static System.Text.StringBuilder papubx00Response = new System.Text.StringBuilder("$PUBX,00");
        private static System.Text.StringBuilder papubx04Response = new System.Text.StringBuilder("$PUBX,04");
        private static System.Text.StringBuilder noCarrierResponse = new System.Text.StringBuilder("NO CARRIER");
        private static System.Text.StringBuilder connectedResponse = new System.Text.StringBuilder("CONNECT");
        private static System.Text.StringBuilder okResponse = new System.Text.StringBuilder("OK");

        /// <summary>
        /// Text written by loadSBDWTBuffer; holds the literal EMPTY until a caller sets SBDWTMsg.
        /// </summary>
        System.Text.StringBuilder sbdwtMsg = new System.Text.StringBuilder("EMPTY");

        /// <summary>
        /// Static, so one value is shared by every modem instance.
        /// </summary>
        public static int SignalQuality
        {
            get { return signalQuality; }
            set { signalQuality = value; }
        }


        /// <summary>
        /// NativeUART always receives the name IModem, whatever id is passed, and calls
        /// processMessage for each received record.
        /// </summary>
        public NAL_A3LAR(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            btConsole = BTConsole.Instance;
            id = "IModem";

            IOPort = new NativeUART(id, QRecordType.IModemChannel,
              new ProcessMessage(processMessage), portName, baudRate, parity, dataBits, stopBits,
              readTimeout, writeTimeout, useSTX, STX, LF);
        }
        public NAL_A3LAR()
        { }

        /// <summary>
        /// Opens the port and attaches the data handler only when it is closed, then flushes both
        /// buffers and sends D0, K0, SBDD2, GSN, SBDC, no-echo and CICCID without checking any
        /// reply.
        /// </summary>
        public void init()
        {
            if (!IOPort.IsOpen)
            {
                IOPort.Open();
                AttachDataHandler();
            }

            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            // Gives the modem 3 s before the first command; the later 1 s pauses space out the
            // unchecked commands.
            Thread.Sleep(3000);

            sendD0();
            Thread.Sleep(1000);
            sendK0();
            Thread.Sleep(1000);
            sendSBDD2();
            Thread.Sleep(1000);
            sendGSN();
            Thread.Sleep(1000);
            sendSBDC();
            Thread.Sleep(1000);
            sendNoEcho();
            Thread.Sleep(1000);
            sendCICCID();
        }

        /// <summary>
        /// Same port opening and flushing as init but sends nothing, leaving configuration to the
        /// caller.
        /// </summary>
        public void simpleInit()
        {
            if (!IOPort.IsOpen)
            {
                IOPort.Open();
                AttachDataHandler();
            }

            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
        }


        /// <summary>
        /// Power must be on before init, which writes to the modem right after its 3 s wait.
        /// </summary>
        public void powerUp()
        {
            EngrLogger.writeToColumns(new object[] {
                    "IModem Powering up" });

            motherboard.EnableChannelPower(MotherBoard.ChannelNames.IridiumChannel);

            init();
        }

        /// <summary>
        /// Cuts channel power only; the port and its data handler are left as they are.
        /// </summary>
        public void powerDown()
        {
            EngrLogger.writeToColumns(new object[] {
                    "IModem Powering down" });

            motherboard.DisableChannelPower(MotherBoard.ChannelNames.IridiumChannel);
        }

        /// <summary>
        /// Registered as the ProcessMessage delegate in the constructor, so it runs for each record
        /// NativeUART delivers.
        /// </summary>
        public void processMessage(SWModules.QRecord qRecord)
        {
            // Check for forwarding to BTConsole
            if (qRecord.byteArray[0] == (byte)'$')
            {
                EngrLogger.Comment("Sending $ Line to BTConsole.");
                btConsole.processConsoleCommand(qRecord.byteArray);
            } 

            // Every line is logged, whether or not it was forwarded.
            EngrLogger.writeToColumns(new object[] {
                    EngrLiterals.ColumnNums.time, qRecord.timeStamp,
                    EngrLiterals.ColumnNums.state, qRecord.state,
                    EngrLiterals.ColumnNums.hdr, IModemHeader,
                    EngrLiterals.ColumnNums.shortCol, qRecord.byteArray });

            // Once a line has matched, later lines are not checked until the next send clears
            // gotResponse.
            if ((waitingForResponse) && (!gotResponse))
            {
                checkResponse(qRecord.byteArray);
            }


        }

        // Start of communications commands 
        public int sendAT()
        {
            // Send helpers only write bytes and never wait; the 1 is returned unconditionally.
            WriteArray(a3laAT);
            return (1);

        }


        public int sendSBDC()
        {
            WriteArray(a3laSBDC);
            return (1);
        }

        public int sendGSN()
        {
            WriteArray(a3laGSN);
            IOPort.WriteByte(0x0D);

            return (1);
        }


        /// <summary>
        /// Sends only; parseSQ runs when waitForResponse(csq) is pending and a +CSQ: line arrives.
        /// </summary>
        public int sendCSQ()
        {
            WriteArray(a3laCSQ);
            return (1);
        }


        public void sendD0()
        {
            WriteArray(a3laD0);

        }

        public void sendFactoryDefault()
        {
            WriteArray(setFactoryDefault);
        }

        /// <summary>
        /// Writes three '+' with 150 ms and 250 ms gaps, 400 ms in all; waitForResponse(escapeSeq)
        /// then waits for OK.
        /// </summary>
        public void sendEscapeSequence()
        {
            WriteArray(baEscapeSeq);
            Thread.Sleep(150); // wait 150 ms
            WriteArray(baEscapeSeq);
            Thread.Sleep(250);
            WriteArray(baEscapeSeq); // total wait 400 ms
        }

        public void sendNoEcho()
        {
            WriteArray(noEcho);
        }

        public void sendK0()
        {
            WriteArray(a3laK0);
        }

        // SBDWT commands
        public StringBuilder SBDWTMsg
        {
            get { return sbdwtMsg; }
            set { sbdwtMsg = value; }
        }

        /// <summary>
        /// Writes the SBD text then CR. waitForResponse(sendSBDWT) waits for READY and
        /// waitForResponse(loadSBDWTBuffer) for OK after this text. Text over 1910 characters is
        /// logged as an error and only its first 1910 bytes are written; e.g. a 2000-character
        /// message sends 1910.
        /// </summary>
        public int loadSBDWTBuffer()
        {
            int length = 0;

            // Check to make sure the SBD message is not too long.
            if (sbdwtMsg.Length > 1910)
            {
                EngrLogger.Comment("[ERROR] SBDWT Buffer length exceeds 1910 characters");
                length = 1910;
            }
            else
            {
                length = sbdwtMsg.Length;
            }
            IOPort.Write(Encoding.UTF8.GetBytes(sbdwtMsg.ToString()), 0, length);

            // Send <CR> to indicate end of message
            IOPort.Write(baCR, 0, 1);
            // The log shows the whole message, including any part that was not written.
            sbTemp.Clear();
            sbTemp.Append("IModem Loaded SBDWT Buffer with->");
            sbTemp.Append(sbdwtMsg);
            sbTemp.Append("<-");
            EngrLogger.writeToColumns(new object[] {
                sbTemp
            });


            return (1);
        }

        public void sendSBDWTCommand()
        {
            WriteArray(baSBDWT);
            sbTemp.Clear();
            sbTemp.Append("Sent SBDWT Command");
            EngrLogger.writeToColumns(new object[] {sbTemp});
        }

        /// <summary>
        /// Writes the whole array in one call.
        /// </summary>
        private void WriteArray(byte[] ba)
        {
            IOPort.Write(ba, 0, ba.Length);

        }

        /// <summary>
        /// Sends only; waitForResponse(sbdrt) waits for a line containing +SBDRT:.
        /// </summary>
        public void sendSBDRT()
        {
            WriteArray(baSBDRT);
            sbTemp.Clear();
            sbTemp.Append("IModem Sent SBDRT Command");
            EngrLogger.writeToColumns(new object[] { sbTemp });
        }

        public int sendSBDD2()
        {
            WriteArray(baSBDD2);
            return (1);
        }

        public int sendSBDI()
        {
            WriteArray(baSBDI);
            return (1);
        }

        /// <summary>
        /// The session result arrives later as a +SBDIX: line, which is decoded only while
        /// waitForResponse(sbdix) is pending.
        /// </summary>
        public void sendSBDIX()
        {
            WriteArray(baSBDIX);
            sbTemp.Clear();
            sbTemp.Append("IModem Sent SBDIX Command");
            EngrLogger.writeToColumns(new object[] {sbTemp});
        }

        public void sendCREG()
        {
            WriteArray(baCREG);
        }

        public void sendPAPUBX00()
        {
            WriteArray(baPAPUBX00);
        }

        public void sendCMEE()
        {
            WriteArray(baCMEEVerbose);
            Thread.Sleep(1000);
            WriteArray(baCMEE);

        }

        public void sendCICCID()
        {
            WriteArray(baCICCID);
        }

        public void sendCIER11()
        {
            WriteArray(baCIER11);
        }

        public void sendPAPUBX04()
        {
            WriteArray(baPAPUBX04);
        }

        public void sendATH0()
        {
            WriteArray(baATH0);
        }

        public void sendCHUP()
        {
            WriteArray(baCHUP);
        }
       
        /// <summary>
        /// Reads one byte after the first colon as a single digit; e.g. +CSQ:4 gives 4. A line
        /// without a colon sets the quality to -1.
        /// </summary>
        public void parseSQ(byte[] inBytes)
        {
            int posIndex = -1;

            posIndex = Array.IndexOf(inBytes, colonByte);

            if (posIndex >= 0)
            {
                SignalQuality = inBytes[posIndex+1] - 0x30;
            }
            else
            {
                SignalQuality = -1;
            }
        }

        // for troubleshooting exploratory communications
        public int dialNumber(byte[] baNumber)
        {
            int result = 0;
            // An empty number returns -1 and writes nothing; otherwise the bytes are written and a
            // CR is added only if the last byte is not already CR, so ATD123 and ATD123 followed
            // by CR send the same line.
            if (baNumber.Length <= 0)
            {
                return -1;
            }
            WriteArray(baNumber);
            if (baNumber[baNumber.Length-1] != 0x0D)
            {
                IOPort.WriteByte((byte)0x0D);
            }
          return result;
        }

        /// <summary>
        /// Writes the fixed dial string and returns 0 at once; waitForResponse(connected) can then
        /// watch for CONNECT.
        /// </summary>
        public int dialDefaultRudics()
        {
            WriteArray(baATDRUDICS);
            return (0);
        }

        // Satcomm handles release and reaquiring the data handler
        public void ReleaseDataHandler()
        {
            IOPort.ReleaseDefaultDataHandler();
        }

        /// <summary>
        /// Also called by init and simpleInit right after they open the port.
        /// </summary>
        public void AttachDataHandler()
        {
            IOPort.AttachDefaultDataHandler();
        }

        /// <summary>
        /// Feeds a fixed message to BTConsole as if it had been received. Trim drops the trailing
        /// CR LF, and Split on ';' yields $PARKTIME,5, $PARKPRESSURE,30 and an empty piece that is
        /// skipped, so two commands, each with a CR added, are processed.
        /// </summary>
        public static void fakeMTSBD()
        {
            // Each ';'-separated command reaches the console as a received '$' line does.
            foreach (string command in new string(SafeEncoding.GetChars(fakeMTSBDMessage)).Trim().Split(';'))
                if (command.Length > 0) BTConsole.Instance.processConsoleCommand(Encoding.UTF8.GetBytes(command + "\r"));
        }

        /// <summary>
        /// Builds AT+CBST=&lt;speed&gt;,0,1 from the enum value; e.g. BPS4800V110 is 70 and sends
        /// AT+CBST=70,0,1 followed by CR.
        /// </summary>
        public void SelectBearerServiceType(CallSpeed speed)
        {
            int speedNum = (int)speed;
            // +CBST
            //  <speed>
            //   0 autobaud
            //   1 300 bps
            //   2 1200 bps
            //   3 2400 bps
            //   6 4800 bps
            //   7 9600 bps
            //   65 300 bps v110
            //   66 1200 bps
            //   68 2400 bps
            //   70 4800 bps
            //   71 9600 bps
            WriteArray(System.Text.Encoding.UTF8.GetBytes("AT+CBST=" + speedNum.ToString() + ",0,1\r"));

        }



        // wait for response from Iridium
        public int waitForResponse(commands commandNum)
        {
            // Poll until it returns nonzero. While a command is pending, commandNum is ignored and
            // the call returns 1 on a match, 0 while waiting, -2 after a 40 s timeout with tries
            // left, or -1 after the last try times out. -2 clears waitingForResponse, so the next
            // call sends commandNum again and counts one more try.
            if (waitingForResponse)
            {
                // A match wins even if the timeout has also passed.
                if (gotResponse)
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    currentCommand = NAL_A3LAR.commands.none;
                    return (1);
                }
                else if ((DateTime.Now - wfrStartTime) > wfrTimeout)
                {
                    // Trace: the sends set numRetries to 1, 2, 3 and 4; the timeouts after the
                    // first three return -2, and the one after the fourth sees 4 > 3 and returns
                    // -1, so a command is sent at most four times.
                    if (numRetries > maxNumRetries)
                    {
                        waitingForResponse = false;
                        numRetries = 0;
                        gotResponse = false;
                        currentCommand = NAL_A3LAR.commands.none;
                        EngrLogger.writeToColumns(new Object[] {wfrFail});
                        return (-1);
                    }
                    else
                    {
                        waitingForResponse = false;
                        return (-2);

                    }
                }
                return (0); // waiting
            }

            // Nothing pending: store the pattern for commandNum and send the command. The pattern
            // buffer is zeroed first so that a shorter pattern leaves no bytes of the previous
            // one.
            currentCommand = commandNum;
            Array.Clear(expectedResponse, 0, expectedResponse.Length);
            switch (commandNum)
            {
                case commands.d0:
                    Array.Copy(Encoding.UTF8.GetBytes(d0Response.ToString()), expectedResponse, d0Response.Length);
                    expectedResponseLength = d0Response.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending D0 cmd"});
                    sendD0();
                    break;
                case commands.k0:
                    Array.Copy(Encoding.UTF8.GetBytes(k0Response.ToString()), expectedResponse, k0Response.Length);
                    expectedResponseLength = k0Response.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending K0 cmd"});
                    sendK0();
                    break;
                case commands.sbdd2:
                    Array.Copy(Encoding.UTF8.GetBytes(sbdd2Response.ToString()), expectedResponse,
                               sbdd2Response.Length);
                    expectedResponseLength = sbdd2Response.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending SBDD2 cmd"});
                    sendSBDD2();
                    break;
                case commands.creg:
                    Array.Copy(Encoding.UTF8.GetBytes(cregResponse.ToString()), expectedResponse, cregResponse.Length);
                    expectedResponseLength = cregResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending CREG cmd"});
                    sendCREG();
                    break;

                case commands.csq:
                    Array.Copy(Encoding.UTF8.GetBytes(csqResponse.ToString()), expectedResponse, csqResponse.Length);
                    expectedResponseLength = csqResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending CSQ cmd"});
                    sendCSQ();
                    break;


                case commands.sendSBDWT:
                    Array.Copy(Encoding.UTF8.GetBytes(sendSBDWTResponse.ToString()), expectedResponse,
                            sendSBDWTResponse.Length);
                    expectedResponseLength = sendSBDWTResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending SBDWT cmd"});
                    sendSBDWTCommand();
                    break;

                case commands.loadSBDWTBuffer:
                    Array.Copy(Encoding.UTF8.GetBytes(loadSBDWTResponse.ToString()), expectedResponse,
                            loadSBDWTResponse.Length);
                    expectedResponseLength = loadSBDWTResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending loadSBDWT cmd"});
                    loadSBDWTBuffer();
                    break; 

                case commands.sbdi:
                    Array.Copy(Encoding.UTF8.GetBytes(sbdiResponse.ToString()), expectedResponse, sbdiResponse.Length);
                    expectedResponseLength = sbdiResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending SBDI cmd"});
                    sendSBDI();

                    break;

                // No pattern is stored here; the status fields go back to -1, and checkResponse
                // loads +SBDIX: itself.
                case commands.sbdix:
                    sbdixMTQueued = -1;
                    sbdixMOStatus = -1;
                    sbdixMTStatus = -1;
                    EngrLogger.writeToColumns(new Object[] { "IModem Sending SBDIX cmd" });
                    sendSBDIX();
                    break;

                case commands.sbdrt:
                    Array.Copy(Encoding.UTF8.GetBytes(sbdrtResponse.ToString()), expectedResponse, sbdrtResponse.Length);
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending SBDRT cmd"});
                    expectedResponseLength = sbdrtResponse.Length;
                    sendSBDRT();
                    break;

                case commands.papubx00:
                    Array.Copy(Encoding.UTF8.GetBytes(papubx00Response.ToString()), expectedResponse, papubx00Response.Length);
                    expectedResponseLength = papubx00Response.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending PAPUBX00 cmd"});
                    sendPAPUBX00();
                    break;

                case commands.papubx04:
                    Array.Copy(Encoding.UTF8.GetBytes(papubx04Response.ToString()), expectedResponse, papubx04Response.Length);
                    expectedResponseLength = papubx04Response.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending PAPUBX04 cmd"});
                    sendPAPUBX04();
                    break;
                // Nothing is sent; the call only waits for the modem to report the call state,
                // e.g. after dialNumber.
                case commands.nocarrier:

                    Array.Copy(Encoding.UTF8.GetBytes(noCarrierResponse.ToString()), expectedResponse, noCarrierResponse.Length);
                    expectedResponseLength = noCarrierResponse.Length;
                    break;
                case commands.connected:
                    Array.Copy(Encoding.UTF8.GetBytes(connectedResponse.ToString()), expectedResponse, connectedResponse.Length);
                    expectedResponseLength = connectedResponse.Length;
                    break;

                // ath0, chup and the escape sequence all expect OK.
                case commands.ath0:
                    Array.Copy(Encoding.UTF8.GetBytes(okResponse.ToString()), expectedResponse, okResponse.Length);
                    expectedResponseLength = okResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending ATH0 cmd"});
                    sendATH0();
                    break;

                case commands.chup:
                    Array.Copy(Encoding.UTF8.GetBytes(okResponse.ToString()), expectedResponse, okResponse.Length);
                    expectedResponseLength = okResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending CHUP cmd"});
                    sendCHUP();
                    break;

                case commands.escapeSeq:
                    Array.Copy(Encoding.UTF8.GetBytes(okResponse.ToString()),
                               expectedResponse, okResponse.Length);
                    expectedResponseLength = okResponse.Length;
                    EngrLogger.writeToColumns(new Object[] {"IModem Sending Escape sequence"});
                    sendEscapeSequence();
                    break;


            }
            // Timer, try count and flags are set after the write, so each 40 s window starts once
            // the bytes have been sent.
            wfrStartTime = DateTime.Now;
            numRetries++;
            gotResponse = false;
            waitingForResponse = true;
            return (0); // sent 1st time
        }

        /// <summary>
        /// The -1 set before each SBDIX send counts as failure until a reply is decoded.
        /// </summary>
        public bool MobileOriginationSuccess()
        {
            // MO status 0 to 4 indicates the mobile-originated SBD message was transferred.
            // Return codes less than 0 indicate an error in the SBD session.
            return (sbdixMOStatus >= 0 && sbdixMOStatus <= 4);
        }

        /// <summary>
        /// MT status -1 (nothing decoded) and 0 (no message) both count as empty; e.g. MO 0 with MT
        /// status 1 returns false because a message arrived.
        /// </summary>
        public bool MobileSuccessAndMtEmpty()
        {
            return(MobileOriginationSuccess() && sbdixMTStatus <= 0);
        }

        /// <summary>
        /// Reads zero-based comma fields: field 0, split at its colon, gives MO status, field 2
        /// gives MT status and field 5 gives MT queued. E.g. +SBDIX:0,12,1,5,30,2 yields MO 0, MT
        /// status 1 and MT queued 2. Each buffer is cleared first so that no bytes of a longer
        /// earlier field remain. Int32.Parse is not guarded, so a field it rejects throws to the
        /// caller.
        /// </summary>
        void DecodeSbdixResponse(byte[] response)
        {
            sbTemp.Clear();
            Array.Clear(returnField, 0, returnField.Length);
            Array.Clear(returnField2, 0, returnField2.Length);
            Utils.getField(response, commaByte, 0, ref returnField);
            Utils.getField(returnField, colonByte, 1, ref returnField2);
            sbTemp.Append(SafeEncoding.GetChars(returnField2));
            sbdixMOStatus = Int32.Parse(sbTemp.ToString());

            sbTemp.Clear();
            Array.Clear(returnField, 0, returnField.Length);
            Utils.getField(response, commaByte, 2, ref returnField);
            sbTemp.Append(SafeEncoding.GetChars(returnField));
            sbdixMTStatus = Int32.Parse(sbTemp.ToString());

            sbTemp.Clear();
            Array.Clear(returnField, 0, returnField.Length);
            Utils.getField(response, commaByte, 5, ref returnField);
            sbTemp.Append(SafeEncoding.GetChars(returnField));
            sbdixMTQueued = Int32.Parse(sbTemp.ToString());

            sbTemp.Clear();
            sbTemp.Append("IModem SBDIX Response: ");
            sbTemp.Append(SafeEncoding.GetChars(response));
            sbTemp.Append("   sbdixMOStatus = ");
            sbTemp.Append(sbdixMOStatus.ToString());
            sbTemp.Append("   sbdixMTStatus = ");
            sbTemp.Append(sbdixMTStatus.ToString());
            sbTemp.Append("   sbdixMTQueued = ");
            sbTemp.Append(sbdixMTQueued.ToString());
            EngrLogger.writeToColumns(new Object[] { sbTemp });
        }

        /// <summary>
        /// Static scratch shared by checkResponse and DecodeSbdixResponse; returnField2 receives
        /// the MO status split out of returnField.
        /// </summary>
        static StringBuilder sbResponse = new StringBuilder(512);
        static StringBuilder sbExpectedResponse = new StringBuilder(512);
        static byte[] returnField = new byte[16];
        static byte[] returnField2 = new byte[16];

        /// <summary>
        /// Acts only on lines longer than the current pattern; e.g. with OK (2 bytes), an OK CR LF
        /// line of 4 bytes is examined but a bare 2-byte OK is not. A non-matching line is logged
        /// as invalid and the wait goes on.
        /// </summary>
        public void checkResponse(byte[] response)
        {
            int responseLength = response.Length;

            if (waitingForResponse )
            {

                if (responseLength > expectedResponseLength)
                {
                    // Every command except SBDIX matches its stored pattern anywhere in the line.
                    if (currentCommand != NAL_A3LAR.commands.sbdix)
                    {
                        sbExpectedResponse.Clear();
                        sbExpectedResponse.Append("IModem Looking for IModem-->");
                        sbExpectedResponse.Append(SafeEncoding.GetChars(expectedResponse));
                        sbExpectedResponse.AppendLine("<--");
                        sbResponse.Clear();
                        sbResponse.Append("IModem Got-->");
                        sbResponse.Append(SafeEncoding.GetChars(response));
                        sbResponse.AppendLine("<--");

                        // Contains returns the match position or a negative value, so >= 0 means
                        // the pattern occurs somewhere in the line.
                        if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                        {
                            gotResponse = true;
                            sbTemp.Clear();
                            sbTemp.Append("IModem correct response: ");
                            sbTemp.Append(sbExpectedResponse);
                            sbTemp.Append(sbResponse);
                            EngrLogger.writeToColumns(new Object[] { sbTemp });

                            // Only CSQ replies carry a value that is kept after a match.
                            if (currentCommand == NAL_A3LAR.commands.csq)
                            {
                                parseSQ(response);
                            }
                        }
                        else
                        {
                            sbTemp.Clear();
                            sbTemp.Append("IModem invalid response: ");
                            sbTemp.Append(sbExpectedResponse);
                            sbTemp.Append(sbResponse);
                            EngrLogger.writeToColumns(new Object[] { sbTemp });
                        } 
                    }
                    else
                    {
                        // SBDIX loads its +SBDIX: pattern here, so only a session result line is
                        // decoded, not an echo or an OK.
                        Array.Copy(Encoding.UTF8.GetBytes(sbdixResponse.ToString()), expectedResponse, sbdixResponse.Length);
                        expectedResponseLength = sbdixResponse.Length;
                        if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                        {
                            gotResponse = true;
                            DecodeSbdixResponse(response);
                                
                        }
                        else
                        {
                            sbTemp.Clear();
                            sbTemp.Append("IModem got invalid SBDIX response: ");
                            sbTemp.Append(SafeEncoding.GetChars(response));
                            EngrLogger.writeToColumns(new Object[] { sbTemp });
                        }                    
                    } 
                }



            }
        }
    }
}
