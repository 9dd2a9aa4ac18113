/*
 * Talks to a serial device using short ASCII commands and parses its comma-separated replies.
 * Outgoing commands are built in a shared 128-byte buffer and written by WriteOutBuffer, and each
 * sending method also records the reply kind it waits for. The UART wrapper hands incoming records
 * to ProcessMessage. ProcessMessage classifies each record by its leading bytes, checks echoed
 * values and sets LastCommand; the LastCommand setter ends an open wait when the reply kind
 * matches. The public Sequence methods are step machines polled repeatedly: each returns 0 while
 * running, 1 when done and -1 on failure. They move forward through WaitForResponse, which sends a
 * command once, waits for the matching reply or a timeout, and sends an ACK back when the reply
 * was verified; one wait state serves all of them, so only one command is in flight at a time.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using SWModules;
using Microsoft.SPOT;

namespace HWModules
{
    /// <summary>
    /// The send buffer, parse buffer, wait state, attempt budget and step counters are all instance
    /// fields shared by every method. Running two sequences at once would therefore make them share
    /// one wait and one attempt count.
    /// </summary>
    public class MSC
    {
        #region Event Members
        /// <summary>
        /// Parameterless sender that WaitForResponse calls once per wait. Its Method.Name appears
        /// in the timeout log line, and each public command method below fits this signature.
        /// </summary>
        public delegate void SendCommand();
        #endregion

        #region Enumerations

        /// <summary>
        /// Sensor Configuration
        /// </summary>
        public enum SensorConfig
        {
            /// <summary>
            /// Values come from casting the number in the device's reply to the 'Q' request, so
            /// they must follow the device's numbering. A number outside 1-4 still casts without
            /// error and gives an unnamed value.
            /// </summary>
            NoSensors = 1,      //No ISUS or SUNA in Submersible
            IsusOnly = 2,       //Only ISUS in Submersible
            DuraFetOnly = 3,    //Only DuraFET in Submersible
            IsusAndDuraFet = 4  //ISUS & DuraFET in Submersible
        };

        public enum SampleMode
        {
            /// <summary>
            /// The numeric value is sent as the MODE field by SendMode and compared with the echoed
            /// field in ProcessMode; for example ISUS goes out as "MODE,1".
            /// </summary>
            NoSensor = 0,
            ISUS = 1,
            DuraFET = 2
        }

        /// <summary>
        /// Response Code - First Byte
        /// </summary>
        private enum ResponseCode
        {
            /// <summary>
            /// Kind of record, decided by GetResponseCode from its leading bytes. Sample stands for
            /// records starting "0x" and Config for records starting 'H'.
            /// </summary>
            Ack,
            Nak,
            Eof,
            Error,
            Sample,
            Config,
            Unknown
        }

        /// <summary>
        /// Response Type - First Four Bytes
        /// </summary>
        private enum ResponseCmd
        {
            /// <summary>
            /// Command a reply refers to, read from index 4 onwards by GetResponseCmd.
            /// SendLastData, TakeSampleCmd, TakeSampleDat, Eof and NoCmd are not command names on
            /// the wire; they are assigned when a record is classified so that a wait's
            /// _expectedResponse can be matched.
            /// </summary>
            IsusDuraConfig,
            ErrorCounter,
            PowerCounter,
            SampleCounter,
            TimeOfLastSample,
            MscSensorConfig,
            TakeSample,
            TakeSampleDat,
            TakeSampleCmd,
            SendLast,
            SendLastData,
            Sleep,
            Off,
            Init,
            Rtc,
            Ctd,
            Fit,
            Spectra,
            Bake,
            SendError,
            Mode,
            Unknown,
            Eof,
            NoCmd
        }

        #endregion

        #region Constants

        /// <summary>
        /// Single-byte commands are sent alone by WriteBytes, with no fields. GetResponseCmd
        /// compares the same bytes with index 4 of a reply, so a reply whose command field begins
        /// with 'S' and matched nothing longer is read as a sample-counter answer.
        /// </summary>
        const byte CmdWake = (byte) 'W';
        const byte CmdIsusDuraConfig   = (byte) 'C';
        const byte CmdError            = (byte) 'E';
        const byte CmdPower            = (byte) 'P';
        const byte CmdSample           = (byte) 'S';
        const byte CmdTime             = (byte) 'T';
        const byte CmdMscConfig        = (byte) 'Q';
        /// <summary>
        /// Reply prefixes compared at index 0 by GetResponseCode. CMD and DAT are compared at index
        /// 7 of a take-sample reply: in "ACK,TS,DAT" the 'D' sits at index 7.
        /// </summary>
        static readonly byte[] RespAck   = {(byte) 'A', (byte) 'C', (byte) 'K'};
        static readonly byte[] RespNak   = {(byte) 'N', (byte) 'A', (byte) 'K'};
        static readonly byte[] RespCmd   = {(byte) 'C', (byte) 'M', (byte) 'D'};
        static readonly byte[] RespDat   = {(byte) 'D', (byte) 'A', (byte) 'T'};
        static readonly byte[] RespE     = {(byte) 'E'};
        static readonly byte[] RespSamp  = {(byte) '0', (byte) 'x'};
        static readonly byte[] RespEof   = {(byte) 'E', (byte) 'O', (byte) 'F'};
        static readonly byte[] RespCfg   = {(byte) 'H'};
        /// <summary>
        /// Multi-byte command names. CopyCommand puts them at the start of the out buffer, and
        /// GetResponseCmd looks for the same bytes at index 4 of a reply, just after the
        /// three-letter code and its comma.
        /// </summary>
        static readonly byte[] CmdTakeSample = { (byte)'T', (byte)'S' };
        static readonly byte[] CmdSendLast   = {(byte) 'S', (byte) 'L'};
        static readonly byte[] CmdRtc        = {(byte) 'R', (byte) 'T', (byte) 'C'};
        static readonly byte[] CmdSleep      = {(byte) 'S', (byte) 'L', (byte) 'P'};
        static readonly byte[] CmdCtd        = {(byte) 'C', (byte) 'T', (byte) 'D'};
        static readonly byte[] CmdFit        = {(byte) 'F', (byte) 'I', (byte) 'T'};
        static readonly byte[] CmdBake       = {(byte) 'B', (byte) 'A', (byte) 'K', (byte) 'E'};
        static readonly byte[] CmdSendError  = { (byte)'S', (byte)'E' };
        static readonly byte[] CmdMode       = {(byte) 'M', (byte) 'O', (byte) 'D', (byte) 'E'};
        static readonly byte[] CmdSpectra    = {(byte) 'S', (byte) 'P', (byte) 'E', (byte) 'C', (byte) 'T', (byte) 'R', (byte) 'A'};
        static readonly byte[] CmdOff        = {(byte) 'O', (byte) 'F', (byte) 'F'};
        static readonly byte[] CmdInit       = {(byte) 'I', (byte) 'N', (byte) 'I', (byte) 'T'};
        /// <summary>
        /// Pacing and timeouts used by WaitForResponse and the sequences. After an ACK the next
        /// command waits 1.4 s, and after any other send it waits 250 ms. An ACK may go out within
        /// 1.6 s of a reply. Ordinary replies time out after 1 s and long operations after 45 s,
        /// and profile set-up pauses 5 s after each config reply.
        /// </summary>
        readonly TimeSpan  _cmdWaitSpanPostAck = new TimeSpan(0,0,0,1,400);
        readonly TimeSpan  _cmdWaitSpanReg     = new TimeSpan(0,0,0,0,250);
        readonly TimeSpan  _wfaTimeout         = new TimeSpan(0,0,0,1,600);
        readonly TimeSpan  _wfCfgTimeout       = new TimeSpan(0,0,0,5,0);
        readonly TimeSpan  _wfLongTimeout      = new TimeSpan(0,0,0,45,0);
        readonly TimeSpan  _wfrTimeout         = new TimeSpan(0,0,0,1,0);
        #endregion

        #region Static Members

        /// <summary>
        /// Largest absolute difference accepted between a sent CTD value and its echo. For example,
        /// 12.3456 sent and 12.40 echoed differ by 0.0544 and pass, while an echo of 12.50 differs
        /// by 0.1544 and fails.
        /// </summary>
        const double Tolerance = 0.1;

        /// <summary>
        /// Attempt budget for the wake steps. Only failures passed through CheckStateAndTryAgain
        /// count against it.
        /// </summary>
        const short MaxAttempts = 10;

        const string msgHeader = "MSC: ";

        #endregion

        #region Private Members

        /// <summary>
        /// UART wrapper built in the constructor, with ProcessMessage as its receive callback.
        /// </summary>
        readonly ExarUart         _port;
        /// <summary>
        /// Reused by UtfString for every conversion. Both the receive path and the send path
        /// convert through it, which is why UtfString is synchronized.
        /// </summary>
        readonly StringBuilder    _sbTemp;

        /// <summary>
        /// Set by SetBakeDuration, sent by Bake and compared with the echoed duration in
        /// ProcessBake.
        /// </summary>
        short                     _bakeDuration;
        /// <summary>
        /// Minimum time after _wfrStartTime before WaitForResponse may send the next command. It
        /// switches between the regular 250 ms and the 1.4 s used after an ACK.
        /// </summary>
        TimeSpan                  _cmdWaitSpan;
        /// <summary>
        /// The four CTD values are stored by SetCTD, sent by SendCTD and checked against the echo
        /// in ProcessCtd.
        /// </summary>
        float                     _ctdDepth;
        uint                      _ctdPosixTime;
        float                     _ctdSalinity;
        float                     _ctdTemperature;
        /// <summary>
        /// Filled from replies to the 'E' and 'P' requests by ProcessErrorCounterResponse and
        /// ProcessPowerCounterResponse.
        /// </summary>
        uint                      _errorCount;
        uint                      _errorLastTime;
        short                     _errorMessages;
        /// <summary>
        /// Text bytes of the last number formatted by AddField, which CopyField appends to
        /// _outBytes.
        /// </summary>
        byte[]                    _field;
        /// <summary>
        /// Fit window set by SetFitWindow, sent by SendFitWindow and compared field by field in
        /// ProcessFit.
        /// </summary>
        short                     _fitWlBegin;
        short                     _fitWlEnd;
        /// <summary>
        /// Backing field for LastCommand. Assign through the property so the wait state is updated.
        /// </summary>
        ResponseCmd               _lastCommand;
        /// <summary>
        /// Code of the most recent record. Sequences read it after a wait ends, and a timeout in
        /// WaitForResponse resets it to Unknown.
        /// </summary>
        ResponseCode              _lastResponse;
        /// <summary>
        /// Set by the receive path when a reply checked out, and cleared by WaitForResponse once
        /// the ACK is written. This is the only hand-off of the ACK duty between the two paths.
        /// </summary>
        bool                      _needToSendAck;
        /// <summary>
        /// Fixed 128-byte command buffer; only the first _outLength bytes are written to the port.
        /// </summary>
        byte[]                    _outBytes;

        int                       _outLength;
        /// <summary>
        /// Power-cycle figures taken from fields 2 to 4 of the reply to the 'P' request.
        /// </summary>
        uint                      _powerCycleCount;
        uint                      _powerLastResetTime;
        uint                      _powerResetCount;

        uint                      _rtcPosixTime;

        /// <summary>
        /// Sample count and last sample time taken from the reply to the 'S' request.
        /// </summary>
        uint                      _sampleCount;
        uint                      _sampleLastTime;
        /// <summary>
        /// Last configuration number reported for the 'Q' request.
        /// </summary>
        SensorConfig              _sensorConfig;
        short                     _spectraWlBegin;
        short                     _spectraWlEnd;

        /// <summary>
        /// Age in seconds parsed from the reply to the 'T' request.
        /// </summary>
        double                    _timeOfLastCollectionSecs;
        /// <summary>
        /// Step of SequenceSample. Starts at 0 by default, and a negative value is turned back into
        /// 0 on the next call.
        /// </summary>
        short                     _sampleSequence;


        /// <summary>
        /// Scratch buffer for one field pulled out by Utils.getField. Every Process method
        /// overwrites it, so its content is only valid right after the call that filled it.
        /// </summary>
        byte[] _parseBuff = new byte[128];

        /// <summary>
        /// Outer step of SequencePHandN3Samples, running from 0 to 4.
        /// </summary>
        private int PHandN3Sequence = 0;
        /// <summary>
        /// These counters start at -1, so the first call of each sequence takes its set-up path.
        /// Each of these sequences sets its counter back to -1 when it finishes or fails.
        /// </summary>
        private short _dlSequence = -1;
        private short _ctdSequence = -1;
        private short _spectraSequence = -1;
        private short _fitSequence = -1;
        /// <summary>
        /// Starts at 0 by default, the same step a negative value is mapped to.
        /// </summary>
        private short _initSequence;
        /// <summary>
        /// One attempt budget shared by every sequence. Each sequence resets it to MaxAttempts at
        /// step 0, and profile set-up resets it again at its clock step.
        /// </summary>
        private short _remainingAttempts;
        /// <summary>
        /// Time of the last step advanced through CheckStateAndAdvance. Profile set-up measures its
        /// 5 s pauses from this time.
        /// </summary>
        private DateTime _timeLastSeqSuccess;
        /// <summary>
        /// Reply kind that ends the current wait. Each command method sets it right after writing.
        /// </summary>
        private ResponseCmd _expectedResponse;
        /// <summary>
        /// Single wait state shared by all commands. IdleNoState means free to send,
        /// WaitForResponse means sent and waiting, and IdleGotResponse means a matching reply
        /// arrived; the receive path sets IdleGotResponse via LastCommand. Error is only ever
        /// returned, never stored.
        /// </summary>
        private WfrState _wfrState = WfrState.IdleNoState;
        /// <summary>
        /// Time of the last send or ACK. It drives both the reply timeout and the pacing gap before
        /// the next send.
        /// </summary>
        private DateTime _wfrStartTime;
        /// <summary>
        /// True while an ACK window is open in WaitForResponse.
        /// </summary>
        private bool _wfaRunning;

        /// <summary>
        /// Field initializers such as _parseBuff run before this body, so they already exist when
        /// records start arriving after Open.
        /// </summary>
        public MSC(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,int readTimeout, int writeTimeout, bool useSTX, byte inSTX)
        {

            // STEP 2: Initialize UART shell
            _port = new ExarUart(id, ProcessMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, inSTX);

            // Created before the port opens, as ProcessMessage logs each record through it.
            _sbTemp   = new StringBuilder();

            // STEP 3: Open communications port & start receiving
            _port.Open();

            // Initialize OutBuffer
            _outBytes  = new byte[128];
            // Zero means nothing is pending. CopyCommand or WriteBytes sets the length before
            // every write.
            _outLength = 0;
            // Start with the regular 250 ms pacing gap.
            _cmdWaitSpan = _cmdWaitSpanReg;
            
        }
        /// <summary>
        /// Setting this property is how the receive path ends a wait; WaitForResponse sees the new
        /// state on its next poll. A NAK that names the expected command also matches, because
        /// ProcessMessage sets the command for ACK and NAK alike.
        /// </summary>
        private ResponseCmd LastCommand
        {
            get { return _lastCommand; }
            set
            {
                _lastCommand = value;
                // The idea here is to detect a RESPONSE (which may include an ACK or may be DATA)
                if (_wfrState == WfrState.WaitForResponse &&
                    value == _expectedResponse)
                    _wfrState = WfrState.IdleGotResponse;
            }
        }

        #endregion Private Members

        #region Public Utility Methods

        /// <summary>
        /// Writes a bare "ACK" with no fields, replacing whatever command was in the buffer.
        /// </summary>
        void SendAck()
        {
            // Send Ack
            CopyCommand(RespAck);
            WriteOutBuffer();
        }

        // Make this thread safe...

        [MethodImpl(MethodImplOptions.Synchronized)]
        void WriteOutBuffer()
        {
            // Synchronized so the shared buffer is not logged or written by two threads at once.
            // The log line decodes the whole 128-byte buffer, and a closed port skips the write
            // without error.
            EngrLogger.Comment(msgHeader + "OUT: " + UtfString(_outBytes));
            if (_port.IsOpen)
                _port.Write(_outBytes, 0, _outLength);
        }
        #endregion

        #region Destructor

        /// <summary>
        /// Closes the port at finalization if it is still open.
        /// </summary>
        ~MSC()
        {
            if (_port.IsOpen)
                _port.Close();
        }

        #endregion

        #region Response Members

        /// <summary>
        /// GetResponseCode - look at 1st byte to Get Response
        /// </summary>
        /// <param name="inBytes"></param>
        /// <returns></returns>
        private ResponseCode GetResponseCode(byte[] inBytes)
        {
            // Checks run in order and the first match wins. "EOF" must be tested before the lone
            // 'E' of an error record, because it also starts with 'E'. Comparing "ACK" at index 0
            // means the record starts with the code itself.
            if (Utils.CompareArray(inBytes, 0, RespAck, 0, 3))
                return ResponseCode.Ack;

            if (Utils.CompareArray(inBytes, 0, RespNak, 0, 3))
                return ResponseCode.Nak;

            if (Utils.CompareArray(inBytes, 0, RespEof, 0, 3))
                return ResponseCode.Eof;

            if (Utils.CompareArray(inBytes, 0, RespE, 0, 1))
                return ResponseCode.Error;

            if (Utils.CompareArray(inBytes, 0, RespSamp, 0, RespSamp.Length))
                return ResponseCode.Sample;

            if (Utils.CompareArray(inBytes, 0, RespCfg, 0, 1))
                return ResponseCode.Config;

            return ResponseCode.Unknown;
        }

        /// <summary>
        /// Get Response - by looking at the first n bytes
        /// </summary>
        /// <param name="inBytes"></param>
        /// <returns></returns>
        private ResponseCmd GetResponseCmd(byte[] inBytes)
        {
            // A '\r' at index 3 marks a bare reply such as "ACK\r" with no command name, which is
            // what Wake waits for.
            if (inBytes[3] == (byte) '\r')
                return ResponseCmd.NoCmd;

            // Longer names are tested before shorter ones with the same prefix: SLP before SL, and
            // every multi-byte name before the single-byte checks. That is why "ACK,SPECTRA" is
            // not read as the 'S' counter and "ACK,CTD" is not read as 'C'.
            if (Utils.CompareArray(inBytes, 4, CmdSpectra, 0, CmdSpectra.Length))
                return ResponseCmd.Spectra;

            if (Utils.CompareArray(inBytes, 4, CmdMode, 0, CmdMode.Length))
                return ResponseCmd.Mode;

            if (Utils.CompareArray(inBytes, 4, CmdBake, 0, CmdBake.Length))
                return ResponseCmd.Bake;

            if (Utils.CompareArray(inBytes, 4, CmdFit, 0, CmdFit.Length))
                return ResponseCmd.Fit;

            if (Utils.CompareArray(inBytes, 4, CmdCtd, 0, CmdCtd.Length))
                return ResponseCmd.Ctd;

            if (Utils.CompareArray(inBytes, 4, CmdRtc, 0, CmdRtc.Length))
                return ResponseCmd.Rtc;

            if (Utils.CompareArray(inBytes, 4, CmdInit, 0, CmdInit.Length))
                return ResponseCmd.Init;

            if (Utils.CompareArray(inBytes, 4, CmdOff, 0, CmdOff.Length))
                return ResponseCmd.Off;

            if (Utils.CompareArray(inBytes, 4, CmdSleep, 0, CmdSleep.Length))
                return ResponseCmd.Sleep;

            if (Utils.CompareArray(inBytes, 4, CmdSendLast, 0, CmdSendLast.Length))
                return ResponseCmd.SendLast;

            if (Utils.CompareArray(inBytes, 4, CmdSendError, 0, CmdSendError.Length))
                return ResponseCmd.SendError;

            // Check for REPLY to TAKE SAMPLE
            if (Utils.CompareArray(inBytes, 4, CmdTakeSample, 0, CmdTakeSample.Length))
            {
                // Index 7 is just past "TS,", so "ACK,TS,CMD" and "ACK,TS,DAT" can be told apart.
                // Any other suffix counts as a plain TakeSample.
                if (Utils.CompareArray(inBytes, 7, RespCmd, 0, 3))
                    return ResponseCmd.TakeSampleCmd;

                if (Utils.CompareArray(inBytes, 7, RespDat, 0, 3))
                    return ResponseCmd.TakeSampleDat;

                return ResponseCmd.TakeSample;
            }

            // From here on only index 4 is compared, so any command field starting with Q, T, S,
            // P, E or C that matched nothing above lands in these checks.
            if (inBytes[4] == CmdMscConfig)
                return ResponseCmd.MscSensorConfig;

            if (inBytes[4] == CmdTime)
                return ResponseCmd.TimeOfLastSample;

            if (inBytes[4] == CmdSample)
                return ResponseCmd.SampleCounter;

            if (inBytes[4] == CmdPower)
                return ResponseCmd.PowerCounter;

            if (inBytes[4] == CmdError)
                return ResponseCmd.ErrorCounter;

            if (inBytes[4] == CmdIsusDuraConfig)
                return ResponseCmd.IsusDuraConfig;

            // Unknown makes ProcessMessage return without processing the reply.
            return ResponseCmd.Unknown;
        }

        /// <summary>
        /// Receive callback: classifies the record, logs it and sets LastCommand, which may end the
        /// current wait. Verified ACK/NAK replies and sample data set _needToSendAck, so
        /// WaitForResponse answers with an ACK. Error, config and EOF records never ask for an ACK.
        /// </summary>
        protected void ProcessMessage(QRecord record)
        {
            _lastResponse = GetResponseCode(record.byteArray);

            // Log received message
            EngrLogger.Comment(msgHeader + "RX: " + UtfString(record.byteArray));

            switch (_lastResponse)
            {
                case ResponseCode.Ack:
                case ResponseCode.Nak:

                    LastCommand = GetResponseCmd(record.byteArray);

                    // A bare ACK or NAK. LastCommand is already NoCmd at this point, so a Wake
                    // wait ends here with no further checks.
                    if (LastCommand == ResponseCmd.NoCmd)
                    {
                        EngrLogger.Comment("MSC: Got ACK");
                        break;
                    }
                    else if (LastCommand == ResponseCmd.Unknown)
                        return;
                    // ProcessResponse returns true only when the echoed values match what was sent
                    // (or always for sample data), and that is the condition for acknowledging.
                    if (ProcessResponse(record.byteArray, _lastResponse, LastCommand))
                        _needToSendAck = true;
                    break;

                case ResponseCode.Sample:

                    // Records starting "0x" carry sample data. They map to SendLastData, the kind
                    // ReqLastRecord waits for, and always ask for an ACK.
                    LastCommand = ResponseCmd.SendLastData;

                    if (ProcessResponse(record.byteArray, _lastResponse, LastCommand))
                        _needToSendAck = true;
                    break;

                case ResponseCode.Error:

                    // An error record ends a SendError wait, which lets SequenceDownloadErrors ask
                    // for the next one. No ACK is requested.
                    LastCommand = ResponseCmd.SendError;

                    ProcessErrorRecord(record.byteArray, _lastResponse);
                    break;

                case ResponseCode.Config:

                    // A config record ('H') ends the ReqSensorConfig wait.
                    LastCommand = ResponseCmd.IsusDuraConfig;

                    // No ACK or NAK...
                    break;

                case ResponseCode.Eof:

                    // No command method sets Eof as its expected kind, so this never ends a wait.
                    // SequenceDownloadErrors checks _lastResponse for it instead.
                    LastCommand = ResponseCmd.Eof;
                    break;

                case ResponseCode.Unknown:

                    break;
            }
        }

        /// <summary>
        /// Sends the reply to the check for its command. True means "acknowledge this reply".
        /// Commands without a case, such as TakeSampleDat, Init, Off and Sleep, return false and
        /// get no ACK.
        /// </summary>
        private bool ProcessResponse(byte[] bytes, ResponseCode code, ResponseCmd command)
        {
            switch (command)
            {
                case ResponseCmd.ErrorCounter:
                    return ProcessErrorCounterResponse(bytes, code);

                case ResponseCmd.PowerCounter:
                    return ProcessPowerCounterResponse(bytes, code);

                case ResponseCmd.SampleCounter:
                    return ProcessSampleCounterResponse(bytes, code);

                case ResponseCmd.TimeOfLastSample:
                    return ProcessTimeOfLastSampleCollection(bytes, code);

                case ResponseCmd.MscSensorConfig:
                    return ProcessMscSensorConfiguration(bytes, code);

                case ResponseCmd.TakeSample:
                    return ProcessTakeSample(bytes, code);

                case ResponseCmd.SendLast:
                    return ProcessSendLast(bytes, code);

                case ResponseCmd.SendLastData:
                      return ProcessSendLastData(bytes, code);

                case ResponseCmd.Rtc:
                    return ProcessRtc(bytes, code);

                case ResponseCmd.Ctd:
                    return ProcessCtd(bytes, code);

                case ResponseCmd.Fit:
                    return ProcessFit(bytes, code);

                case ResponseCmd.Spectra:
                    return ProcessSpectra(bytes, code);

                case ResponseCmd.Bake:
                    return ProcessBake(bytes, code);

                case ResponseCmd.SendError:
                    return ProcessSendError(bytes, code);

                case ResponseCmd.Mode:
                    return ProcessMode(bytes, code);

                default:
                    return false;
            }
        }



        /// <summary>
        /// Logs the data record and always asks for an ACK.
        /// </summary>
        private bool ProcessSendLastData(byte[] bytes, ResponseCode code)
        {
            
            EngrLogger.Comment(msgHeader + "Data: " + UtfString(bytes));
            return true;
        }
        /// <summary>
        /// Acknowledges only when the echoed mode equals CurrentMode. After SendMode with ISUS, for
        /// example, a mode field of 1 passes and 2 does not. A '?' at index 9 ("ACK,MODE,?") is an
        /// empty answer and is rejected.
        /// </summary>
        private bool ProcessMode(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,MODE,0,0*ID\r
                    // Check for NULL response
                    if (bytes[9] == (byte)'?') return false;

                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                    {
                        // int.Parse throws on text that is not a number, and nothing on this path
                        // catches it.
                        if ((int)CurrentMode != int.Parse(UtfString(_parseBuff))) return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                // The reason is logged and the reply is not acknowledged. It still ends a Mode
                // wait, because LastCommand was set to Mode before this check.
                case ResponseCode.Nak: // $NAK,MODE,reason*ID\r
                    // We just get errors...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false on every path, so SE replies that reach here are never acknowledged.
        /// </summary>
        private bool ProcessSendError(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,SE,#Errors,<age>*ID\r
                    
                    // Check for error count matching up...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                    {
                        if (_errorMessages != short.Parse(UtfString(_parseBuff))) return false;
                    }

                    return false;

                case ResponseCode.Nak: // $NAK,SE,reason*ID\r
                    // We just get errors...
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Acknowledges when the echoed duration parses to _bakeDuration; Bake sent with 300 needs
        /// 300 in that field. A missing field or a different number is not acknowledged.
        /// </summary>
        private bool ProcessBake(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,BAKE,Duration,NumBakes*ID\r
                    // Check for Bake Duration matching up...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                    {
                        if (_bakeDuration != short.Parse(UtfString(_parseBuff))) return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak: // $NAK,BAKE,0-12000*ID\r
                    // We just get errors...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Here the '?' sits at index 12, just past "ACK,SPECTRA,". Both window ends must equal the
        /// values stored by SetSpectra for the reply to be acknowledged.
        /// </summary>
        private bool ProcessSpectra(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,SPECTRA,wl_begin,wl_end*ID\r
                    // Check for NULL response
                    if (bytes[12] == (byte)'?') return false;

                    // Check for WHptStart matching up...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                    {
                        if (_spectraWlBegin != short.Parse(UtfString(_parseBuff))) return false;
                    }
                    else
                    {
                        return false;
                    }

                    // Check for WHptEnd matching up...
                    if (Utils.getField(bytes, (byte)',', 3, ref _parseBuff) > 0)
                    {
                        if (_spectraWlEnd != short.Parse(UtfString(_parseBuff))) return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak: // $NAK,SPECTRA,LambdaStart,LambdaStop*ID\r
                    // We just get errors...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Here the '?' sits at index 8, just past "ACK,FIT,". Only the two window ends are
        /// compared; the later fields of the reply are not read.
        /// </summary>
        private bool ProcessFit(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,FIT,wl_begin,wl_end,1,292.1800,g*ID\r
                    // Check for NULL response
                    if (bytes[8] == (byte)'?') return false;

                    // Check for WHptStart matching up...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                    {
                        if (_fitWlBegin != short.Parse(UtfString(_parseBuff))) return false;
                    }
                    else
                    {
                        return false;
                    }

                    // Check for WHptEnd matching up...
                    if (Utils.getField(bytes, (byte)',', 3, ref _parseBuff) > 0)
                    {
                        if (_fitWlEnd != short.Parse(UtfString(_parseBuff))) return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak: // $NAK,FIT,LambdaStart,LambdaStop*ID\r
                    // We just get errors...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The timestamp must match exactly. Temperature, salinity and depth may each differ from
        /// the sent value by up to Tolerance, since they went out as four-decimal text. Any missing
        /// field rejects the reply.
        /// </summary>
        private bool ProcessCtd(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,CTD,timestamp,temp,sal,depth*ID\r
                    // Check for NULL response
                    if (bytes[8] == (byte)'?') return false;

                    // Check for Time matching up...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                    {
                        if (_ctdPosixTime != uint.Parse(UtfString(_parseBuff))) return false;
                    }
                    else
                    {
                        return false;
                    }

                    // Check for Temp matching up...
                    if (Utils.getField(bytes, (byte)',', 3, ref _parseBuff) > 0)
                    {
                        if (Math.Abs(_ctdTemperature - double.Parse(UtfString(_parseBuff))) > Tolerance) return false;
                    }
                    else
                    {
                        return false;
                    }

                    // Check for Salinity matching up...
                    if (Utils.getField(bytes, (byte)',', 4, ref _parseBuff) > 0)
                    {
                        if (Math.Abs(_ctdSalinity - double.Parse(UtfString(_parseBuff))) > Tolerance) return false;
                    }
                    else
                    {
                        return false;
                    }

                    // Check for Depth matching up...
                    if (Utils.getField(bytes, (byte)',', 5, ref _parseBuff) > 0)
                    {
                        if (Math.Abs(_ctdDepth - double.Parse(UtfString(_parseBuff))) > Tolerance) return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak: // $NAK,CTD,timestamp,temp,sal,depth*ID\r
                    // We just get errors...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Acknowledges only when the echoed time equals the value SetRTC last stored. A ReqRTC
        /// reply is acknowledged only if it happens to carry that same number.
        /// </summary>
        private bool ProcessRtc(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,RTC,posix_time,wl_begin,wl_end) ...*ID\r
                    // Check for NULL response
                    if (bytes[8] == (byte)'?') return false;

                    // Check for Time matching up...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                    {
                        uint value = uint.Parse(UtfString(_parseBuff));
                        if (value == _rtcPosixTime) return true;
                    }

                    return false;

                case ResponseCode.Nak: // $NAK,RTC,posix_time,wl_begin,wl_end) ...*ID\r
                    // We just get errors...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + UtfString(_parseBuff));

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false for every code. The sample data itself arrives as a "0x" record, which
        /// ProcessSendLastData handles.
        /// </summary>
        private bool ProcessSendLast(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // Device Sends DATA, not ACK - so no Ack for #SL

                    return false;

                case ResponseCode.Nak:

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Every branch returns false, so take-sample replies are never answered with an ACK.
        /// </summary>
        private bool ProcessTakeSample(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // Device Sends DATA, not ACK - but single response ACK to TS
                    if (Utils.CompareArray(bytes, 7, RespCmd, 0, 3))
                    {
                        // Ignore - this happens immediately
                        return false;
                    }
                    else if (Utils.CompareArray(bytes, 7, RespDat, 0, 3))
                    {
                        // Max response ACK from device
                        return false;
                    }
                    return false;

                case ResponseCode.Nak:
                    if (Utils.CompareArray(bytes, 7, RespDat, 0, 3))
                    {
                        // Max response ACK from device
                        return false;
                    }

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Stores the number in field 2 as the sensor configuration; a 4 there gives
        /// IsusAndDuraFet. byte.Parse throws on non-digits or values above 255. No ACK is
        /// requested.
        /// </summary>
        private bool ProcessMscSensorConfiguration(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,MscConfig,#*ID\r
                    // Take 3rd byte and Parse it...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        _sensorConfig = (SensorConfig) byte.Parse(UtfString(_parseBuff));

                    return false;

                case ResponseCode.Nak: // Device Sends NAK with bad response
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));

                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Stores the age in seconds from field 2. No ACK is requested.
        /// </summary>
        private bool ProcessTimeOfLastSampleCollection(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack: // $ACK,TIME,<age>*ID\r

                    // Take 3rd byte (sec_since_sample) and Parse it...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        _timeOfLastCollectionSecs = double.Parse(UtfString(_parseBuff));

                    return false;

                case ResponseCode.Nak: // Device Sends NAK with bad response
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                        
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Decodes every byte of the array through the shared builder and returns a new string. The
        /// result therefore stays valid after the next call reuses _sbTemp.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private string UtfString(byte[] bytes)
        {
            _sbTemp.Clear().Append(Encoding.UTF8.GetChars(bytes));
            return _sbTemp.ToString();
        }

        /// <summary>
        /// Process Response to Sample Count Request
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        private bool ProcessSampleCounterResponse(byte[] bytes, ResponseCode code)
        {
            // Each field is parsed only if it is present, so a short reply leaves the other stored
            // value unchanged. No ACK is requested.
            switch (code)
            {
                case ResponseCode.Ack:
                    // Take 3rd byte (SampleCounter) and Parse it...
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        _sampleCount = uint.Parse(UtfString(_parseBuff));

                    // Take 4rd byte (SampleTime) and Parse it...
                    if (Utils.getField(bytes, (byte)',', 3, ref _parseBuff) > 0)
                        _sampleLastTime = uint.Parse(UtfString(_parseBuff));

                    return false;

                case ResponseCode.Nak: // Device Sends NAK with bad response
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Process Response to Power Count Request
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        private bool ProcessPowerCounterResponse(byte[] bytes, ResponseCode code)
        {
            // Fields 2, 3 and 4 hold the cycle count, reset count and last reset time. Each is
            // stored only if present, and no ACK is requested.
            switch (code)
            {
                case ResponseCode.Ack:
                    // Take 3rd byte (CycleCount) & Parse; 4th byte (ResetCount) & Parse; 5th byte (ResetTime) & Parse
                    
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        _powerCycleCount = uint.Parse(UtfString(_parseBuff));

                    if (Utils.getField(bytes, (byte)',', 3, ref _parseBuff) > 0)
                        _powerResetCount = uint.Parse(UtfString(_parseBuff));
                        
                    if (Utils.getField(bytes, (byte)',', 4, ref _parseBuff) > 0)
                        _powerLastResetTime = uint.Parse(UtfString(_parseBuff));
                        
                    return false;

                case ResponseCode.Nak: // Device Sends NAK with bad response
                    if(Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Process Response to Error Count Request
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        private bool ProcessErrorCounterResponse(byte[] bytes, ResponseCode code)
        {
            // Fields 2 and 3 hold the error count and the time of the last error. No ACK is
            // requested.
            switch (code)
            {
                case ResponseCode.Ack:
                    // Take 3rd byte (ErrorCounter) & Parse, 4th byte (ErrorTime)
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        _errorCount = uint.Parse(UtfString(_parseBuff));

                    if (Utils.getField(bytes, (byte)',', 3, ref _parseBuff) > 0)
                        _errorLastTime = uint.Parse(UtfString(_parseBuff));

                    return false;

                case ResponseCode.Nak: // Device Sends NAK with bad response
                    if (Utils.getField(bytes, (byte)',', 2, ref _parseBuff) > 0)
                        EngrLogger.Comment(msgHeader + "NAK RXD: " + UtfString(_parseBuff));
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Process Response (Error  Message Response)
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        private bool ProcessErrorRecord(byte[] bytes, ResponseCode code)
        {
            // Parse Response
            if (code != ResponseCode.Error)
                return false;

            // Write Out Message...
            EngrLogger.Comment(msgHeader + UtfString(bytes));

            // ProcessMessage ignores this result, so no ACK follows an error record.
            return true;
        }
        #endregion

        #region Responding to Commands

        /// <summary>
        /// Request Take Sample
        /// </summary>
        public void TakeSample()
        {
            // Waits for the "TS,DAT" reply. The earlier "TS,CMD" reply maps to TakeSampleCmd and
            // does not end the wait.
            CopyCommand(CmdTakeSample);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.TakeSampleDat;
        }

        /// <summary>
        /// Request Send Last Record
        /// </summary>
        public void ReqLastRecord()
        {
            CopyCommand(CmdSendLast);
            WriteOutBuffer();
            // Both sensor modes wait for a "0x" data record. For NoSensor, _expectedResponse keeps
            // whatever the previous command set.
            switch (CurrentMode)
            {
                case SampleMode.ISUS:
                    _expectedResponse = ResponseCmd.SendLastData;
                    break;
                case SampleMode.DuraFET:
                    _expectedResponse = ResponseCmd.SendLastData;
                    break;
                case SampleMode.NoSensor:
                    break;
            }
            
        }

        /// <summary>
        /// Request Sleep
        /// </summary>
        public void Suspend()
        {
            // Sleep, Off and Init replies end their waits, but ProcessResponse has no case for
            // them, so they are never acknowledged.
            CopyCommand(CmdSleep);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Sleep;
        }

        public void Shutdown()
        {
            CopyCommand(CmdOff);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Off;
        }

        public void InitMsc()
        {
            CopyCommand(CmdInit);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Init;
        }

        public void SetRTC()
        {
            // Set Time
            _rtcPosixTime = Utils.SecondsSinceEpoch;

            // Builds "RTC,<seconds>". The value stays in _rtcPosixTime so ProcessRtc can compare
            // the echo.
            CopyCommand(CmdRtc);
            AddComma();
            AddField(_rtcPosixTime);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        public void ReqRTC()
        {
            CopyCommand(CmdRtc);
            // Appends ",?" to make a query, giving "RTC,?".
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        /// <summary>
        /// Only stores the values. SendCTD sends them and ProcessCtd checks the echo against them,
        /// so they must stay the same between the send and the reply.
        /// </summary>
        public void SetCTD(uint posixTime, float temperature, float salinity, float depth)
        {
            _ctdPosixTime = posixTime;
            _ctdTemperature = temperature;
            _ctdSalinity = salinity;
            _ctdDepth = depth;
        }
        public void SendCTD()
        {
            // Builds, for example, "CTD,1000,12.3456,35.1000,100.0000": the time as an integer and
            // each float with four decimals.
            CopyCommand(CmdCtd);
            AddComma();
            AddField(_ctdPosixTime);
            AddComma();
            AddField(_ctdTemperature);
            AddComma();
            AddField(_ctdSalinity);
            AddComma();
            AddField(_ctdDepth);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Ctd;
        }

        public void ReqCTD()
        {
            CopyCommand(CmdCtd);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Ctd;
        }

        /// <summary>
        /// Only stores the window. SendFitWindow sends it and ProcessFit compares the echo with it.
        /// </summary>
        public void SetFitWindow(short wlBegin, short wlEnd)
        {
            _fitWlBegin = wlBegin;
            _fitWlEnd = wlEnd;
        }

        public void SendFitWindow()
        {
            // Builds "FIT,<begin>,<end>", for example "FIT,217,240".
            CopyCommand(CmdFit);
            AddComma();
            AddField(_fitWlBegin);
            AddComma();
            AddField(_fitWlEnd);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Fit;
        }

        public void ReqFitWindow()
        {
            CopyCommand(CmdFit);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Fit;
        }

        public void SetSpectra(short wlBegin, short wlEnd)
        {
            _spectraWlBegin = wlBegin;
            _spectraWlEnd = wlEnd;
        }

        public void SendSpectra()
        {
            // Builds "SPECTRA,<begin>,<end>" from the values stored by SetSpectra.
            CopyCommand(CmdSpectra);
            AddComma();
            AddField(_spectraWlBegin);
            AddComma();
            AddField(_spectraWlEnd);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Spectra;
        }

        public void ReqSpectra()
        {
            CopyCommand(CmdSpectra);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Spectra;
        }

        public void SetBakeDuration(short duration)
        {
            _bakeDuration = duration;
        }

        public void Bake()
        {
            // Builds "BAKE,<duration>" from the value stored by SetBakeDuration.
            CopyCommand(CmdBake);
            AddComma();
            AddField(_bakeDuration);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Bake;
        }

        /// <summary>
        /// Each SE reply is either one error record or EOF. SequenceDownloadErrors repeats this
        /// request until EOF arrives.
        /// </summary>
        public void ReqErrorMessage()
        {
            CopyCommand(CmdSendError);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.SendError;
        }

        /// <summary>
        /// Set by the sequences before SendMode. ProcessMode also reads it to check the echo, and
        /// ReqLastRecord reads it to choose its expected reply.
        /// </summary>
        public SampleMode CurrentMode { get; set; }

        public void SendMode()
        {
            CopyCommand(CmdMode);
            AddComma();
            // The SampleMode value goes out as an unsigned number; DuraFET gives "MODE,2".
            AddField((uint)CurrentMode);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Mode;
        }

        public void ReqMode()
        {
            CopyCommand(CmdMode);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Mode;
        }

        /// <summary>
        /// Sends the single byte 'W' and waits for a bare ACK (NoCmd).
        /// </summary>
        public void Wake()
        {
            WriteBytes(CmdWake);
            _expectedResponse = ResponseCmd.NoCmd;
        }

        public void ReqSensorConfig()
        {
            // Ended by the 'H' config record, which maps to IsusDuraConfig. A reply whose command
            // field starts with 'C' and matched nothing longer maps to the same kind and also ends
            // the wait.
            WriteBytes(CmdIsusDuraConfig);
            _expectedResponse = ResponseCmd.IsusDuraConfig;
        }

        public void ReqErrorCount()
        {
            WriteBytes(CmdError);
            _expectedResponse = ResponseCmd.ErrorCounter;
        }

        public void ReqPowerCount()
        {
            WriteBytes(CmdPower);
            _expectedResponse = ResponseCmd.PowerCounter;
        }

        public void ReqMscSampleCount()
        {
            WriteBytes(CmdSample);
            _expectedResponse = ResponseCmd.SampleCounter;
        }

        public void ReqSampleTime()
        {
            WriteBytes(CmdTime);
            _expectedResponse = ResponseCmd.TimeOfLastSample;
        }

        public void ReqMscConfig()
        {
            WriteBytes(CmdMscConfig);
            _expectedResponse = ResponseCmd.MscSensorConfig;
        }

        #endregion

        #region Command Sending Members
        void ClearOutBuffer()
        {
            ClearBuffer(ref _outBytes);
        }

        static void ClearBuffer(ref byte[] inBytes)
        {
            Array.Clear(inBytes, 0, inBytes.Length);
        }

        private void AddRequest()
        {
            AddComma();
            // The built command must fit in the 128 bytes of _outBytes. These appends do not check
            // the length, and writing past the end throws.
            _outBytes[_outLength++] = (byte)'?';
        }

        private void AddComma()
        {
            _outBytes[_outLength++] = (byte)',';
        }

        void AddField(short value)
        {
            // Formats the value in plain decimal, so -5 becomes "-5", and appends it at
            // _outLength.
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        void CopyField()
        {
            // Appends _field and moves _outLength past it.
            Array.Copy(_field, 0, _outBytes, _outLength, _field.Length);
            _outLength += _field.Length;
        }

        void AddField(uint value)
        {
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        void AddField(float value)
        {
            // "F4" always gives four decimals, so 7.5f becomes "7.5000". ProcessCtd's Tolerance
            // absorbs any rounding in the echo.
            _field = Encoding.UTF8.GetBytes(value.ToString("F4"));
            CopyField();
        }

        void CopyCommand(byte[] cmd)
        {
            // Clears the whole buffer first, so bytes from a longer earlier command do not remain
            // after the new one. The length restarts at the command's own length.
            Array.Clear(_outBytes, 0, _outBytes.Length);
            Array.Copy(cmd, _outBytes, cmd.Length);
            _outLength = cmd.Length;
        }

        void WriteBytes(byte inByte)
        {
            // Sends one byte and nothing else, after clearing the buffer the same way CopyCommand
            // does.
            Array.Clear(_outBytes, 0, _outBytes.Length);
            _outBytes[0] = inByte;
            _outLength = 1;
            WriteOutBuffer();
        }
        #endregion

        #region Automated Sequences



        /// <summary>
        /// Returns 0 while running, 1 when done and -1 on an unexpected state or an exception.
        /// PHandN3Sequence carries the step between calls and is reset to 0 when the run completes.
        /// </summary>
        public int SequencePHandN3Samples()
        {

            try
            {
                switch (PHandN3Sequence)
                {
                    case 0:
                        EngrLogger.writeToColumns("Starting ISUS sample");
                        PHandN3Sequence = 1;
                        // Starts the ISUS sample in this same call.
                        goto case 1;
                    case 1:
                        // A -1 from SequenceSample is not passed on. This step stays at 1, and the
                        // next call restarts the sample from its wake step, because SequenceSample
                        // turns a negative counter back into 0.
                        if (SequenceSample(SampleMode.ISUS) == 1)
                        {
                            PHandN3Sequence = 2;
                        }
                        return 0;
                    case 2:
                        EngrLogger.writeToColumns("Starting pH sample");
                        PHandN3Sequence = 3;
                        goto case 3;
                    case 3:
                        if (SequenceSample(SampleMode.DuraFET) == 1)
                        {
                            PHandN3Sequence = 4;
                        }
                        return 0;
                    case 4:
                        // Reset so the next call starts a fresh pair of samples.
                        PHandN3Sequence= 0;
                        EngrLogger.Comment(msgHeader+"Done Sampling.");
                         return 1;
                    default:
                        return -1;
                }


            }
            catch (Exception ex)
            {
                // Handle any unexpected errors by stopping the sequence.
                _sampleSequence = 0;
                // Only the inner sample counter is reset. PHandN3Sequence keeps its step, so the
                // next call restarts the current sample.
                EngrLogger.Comment(msgHeader + "Sample():" + ex);
                return -1;
            }
        }

        /// <summary>
        /// One sample, in order: wake (retried up to MaxAttempts), set the mode, read it back, take
        /// the sample, then fetch the data. A step whose wait is still open returns 0 and runs
        /// again on the next call.
        /// </summary>
        public int SequenceSample(SampleMode mode)
        {
            if ( _sampleSequence < 0 ) _sampleSequence = 0;

            try
            {
                switch (_sampleSequence)
                {

                    case 0:

                        // Fresh attempt budget for the wake step.
                        _remainingAttempts = MaxAttempts;
                        _sampleSequence++;

                        goto case 1;

                    case 1:

                        // Respective State until Wake
                        var state = WaitForResponse(Wake, _wfrTimeout);
                        // This step repeats until Wake gets its bare ACK or the attempts run out.
                        return CheckStateAndTryAgain(state, ref _sampleSequence, ref _remainingAttempts);

                    case 2:
                        // CurrentMode must be set before SendMode runs, and it stays set for the
                        // checks in ProcessMode and ReqLastRecord.
                        CurrentMode = mode;
                        state = WaitForResponse(SendMode, _wfrTimeout);
                        return CheckStateAndAdvance(state, ref _sampleSequence);

                    case 3:
                        // Reads the mode back. Any Mode reply ends the wait, including a NAK or a
                        // mismatch; only a matching echo is acknowledged.
                        state = WaitForResponse(ReqMode, _wfrTimeout);
                        return CheckStateAndAdvance(state, ref _sampleSequence);

                    case 4:

                        // Take a Sample
                        state = WaitForResponse(TakeSample, _wfLongTimeout);
                        // Uses the 45 s timeout. CheckGoodSampleState skips the data request when
                        // the TS,DAT reply is not an ACK.
                        return CheckGoodSampleState(state, ref _sampleSequence);

                    case 5:
                        // Request the Last Sample
                        state = WaitForResponse(ReqLastRecord, _wfrTimeout);
                        return CheckStateAndAdvance(state, ref _sampleSequence);

                    case 6:
                        // -1 makes the next call start over from step 0.
                        _sampleSequence = -1;
                        EngrLogger.Comment(msgHeader+"Done Sampling.");
                        return 1;

                    default:
                        _sampleSequence = -1;
                        return -1;

                }


            }
            catch (Exception ex)
            {
                // Handle any unexpected errors by stopping the sequence.
                _sampleSequence = 0;
                EngrLogger.Comment(msgHeader+"Sample():" + ex);
                return -1;
            }
        }

        /// <summary>
        /// Sets up both sensors in turn: wake, set the clock, select ISUS, read its config and
        /// pause 5 s. Then wake again, select DuraFET, read its config and pause again.
        /// </summary>
        public int SequenceInitializeProfile()
        {
            if (_initSequence < 0 ) _initSequence = 0;

            WfrState state;

            switch (_initSequence)
            {

                case 0:
                    
                    _remainingAttempts = MaxAttempts;
                    _initSequence++;
                    goto case 1;

                case 1:
                    
                    // Wake for ISUS
                    state = WaitForResponse(Wake, _wfrTimeout);
                    // First wake, using the budget set at step 0.
                    return CheckStateAndTryAgain(state, ref _initSequence, ref _remainingAttempts);

                case 2:

                    // Set Date/Time
                    _remainingAttempts = MaxAttempts;
                    // The clock gets the 45 s timeout. Any RTC reply ends the wait, whether or not
                    // its echo matched.
                    state = WaitForResponse(SetRTC, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _initSequence);

                case 3:

                    // Set ISUS Mode
                    CurrentMode = SampleMode.ISUS;
                    state = WaitForResponse(SendMode, _wfrTimeout);
                    return CheckStateAndAdvance(state, ref _initSequence);

                case 4:
                    
                    // Get Sensor Config
                    state = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    // Ended by the 'H' config record. CheckStateAndAdvance then records
                    // _timeLastSeqSuccess, from which step 5 counts its pause.
                    return CheckStateAndAdvance(state, ref _initSequence);

                // Returns 0 until 5 s have passed since step 4 advanced. The second wake then
                // starts in the same call.
                case 5:

                    // Wait before continuing
                    if (System.DateTime.Now - _timeLastSeqSuccess < _wfCfgTimeout)
                    { 
                        return 0; 
                    }

                    _initSequence++;
                    goto case 6;

                case 6:

                    // Wake for DuraFET
                    state = WaitForResponse(Wake, _wfrTimeout);
                    // Uses the budget reset at step 2; no step between then and here decrements
                    // it.
                    return CheckStateAndTryAgain(state, ref _initSequence, ref _remainingAttempts);

                case 7:

                    // Set DuraFET Mode
                    CurrentMode = SampleMode.DuraFET;
                    state = WaitForResponse(SendMode, _wfrTimeout);
                    // On failure CheckStateAndAdvance has already set the counter to -1. goto
                    // default returns -1 with the same outcome as the direct return in earlier
                    // steps.
                    if (CheckStateAndAdvance(state, ref _initSequence) < 0) goto default;
                    return 0;

                case 8:

                    // Get Sensor Config
                    state = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    if (CheckStateAndAdvance(state, ref _initSequence) < 0) goto default;
                    return 0;

                // Same 5 s pause as step 5, measured from the step 8 advance, before reporting
                // done.
                case 9:

                    // Wait before finishing
                    if(System.DateTime.Now - _timeLastSeqSuccess < _wfCfgTimeout)
                    { 
                        return 0;
                    }

                    _initSequence = -1;
                    EngrLogger.Comment(msgHeader+"Done Profile Initialization" );
                    return 1;

                default:
                    
                    _initSequence = -1;
                    return -1;

            }

        }

        /// <summary>
        /// Wakes the device, then requests error records one wait at a time until an EOF record
        /// arrives. Returns 1 on EOF, and -1 on a timeout or a failed wake.
        /// </summary>
        public int SequenceDownloadErrors()
        {
            if (_dlSequence < 0) _dlSequence = 0;

            WfrState state;

            switch (_dlSequence)
            {

                case 0:
                    
                    _remainingAttempts = MaxAttempts;
                    _dlSequence++;

                    goto case 1;

                case 1:

                    // Wake
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _dlSequence, ref _remainingAttempts);

                case 2:

                    // Get Error Response...
                    state = WaitForResponse(ReqErrorMessage, _wfrTimeout);
                    // An error record ended the wait. Returning 0 with the step still at 2 makes
                    // the next call send SE again for the next record.
                    if (state == WfrState.IdleGotResponse)
                    {
                        if (_lastResponse == ResponseCode.Eof)
                        {
                            _dlSequence = -1;
                            return 1;
                        }

                        Debug.Print("Got Response" + _lastResponse);
                        return 0;
                    }
                    else if (state == WfrState.Error)
                    {
                        // A timeout: WaitForResponse has already freed the wait state.
                        goto default;
                    }
                    else
                    {
                        // EOF may arrive while the wait is still open, because EOF does not match
                        // the expected SendError. It is therefore also checked here so the
                        // download can finish, and the open wait is closed.
                        if (_lastResponse == ResponseCode.Eof)
                        {
                            _wfrState = WfrState.IdleNoState;
                            _dlSequence = -1;
                            return 1;
                        }

                        return 0;
                    }

                default:
                    
                    _dlSequence = -1;
                    return -1;
            }
        }

        /// <summary>
        /// The parameters are used only while the counter is negative, that is on the first call of
        /// a run. Later calls in the same run reuse the stored values whatever is passed.
        /// </summary>
        public int SequenceSendCtdValues(uint utcSeconds, float temperatureDegC, float salinityPss, float depthDBar)
        {
            if (_ctdSequence < 0)
            {
                // First time - Setup Values...
                SetCTD(utcSeconds, temperatureDegC, salinityPss, depthDBar);
                _ctdSequence = 0;
            }

            WfrState state;

            switch (_ctdSequence)
            {
                case 0:

                    _remainingAttempts = MaxAttempts;
                    _ctdSequence++;

                    goto case 1;

                case 1:

                    // Wake
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _ctdSequence, ref _remainingAttempts);

                case 2:

                    // Send Values...
                    state = WaitForResponse(SendCTD, _wfLongTimeout);
                    // Ends on any CTD reply. An ACK back follows only if ProcessCtd matched the
                    // echo.
                    return CheckStateAndAdvance(state, ref _ctdSequence);

                case 3:

                    _ctdSequence = -1;

                    return 1;

                default:

                    _ctdSequence = -1;
                    return -1;
            }


        }

        /// <summary>
        /// Same pattern as the CTD sequence: the window is taken on the first call of a run, then
        /// wake and send.
        /// </summary>
        public int SequenceSendSpectraValues(short wlBegin, short wlEnd)
        {
            if (_spectraSequence < 0)
            {
                // First time - Setup Values...
                SetSpectra(wlBegin, wlEnd);
                _spectraSequence = 0;
            }

            WfrState state;

            switch (_spectraSequence)
            {
                case 0:

                    _remainingAttempts = MaxAttempts;
                    _spectraSequence++;

                    goto case 1;

                case 1:

                    // Wake
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _spectraSequence, ref _remainingAttempts);

                case 2:

                    // Send Values...
                    state = WaitForResponse(SendSpectra, _wfLongTimeout);
                    // Ends on any SPECTRA reply. Only a matching echo gets an ACK.
                    return CheckStateAndAdvance(state, ref _spectraSequence);

                case 3:

                    _spectraSequence = -1;

                    return 1;

                default:

                    _spectraSequence = -1;
                    return -1;
            }


        }

        /// <summary>
        /// Same pattern again for the fit window: stored on the first call, then wake and send.
        /// </summary>
        public int SequenceSendFitValues(short wlBegin, short wlEnd)
      {
          if (_fitSequence < 0)
          {
            // First time - Setup Values...
            SetFitWindow(wlBegin, wlEnd);
            _fitSequence=0;
          }

          WfrState state;

          switch (_fitSequence)
          {
              case 0:

                  _remainingAttempts = MaxAttempts;
                  _fitSequence++;

                  goto case 1;

              case 1:

                  // Wake
                  state = WaitForResponse(Wake, _wfrTimeout);
                  return CheckStateAndTryAgain(state, ref _fitSequence, ref _remainingAttempts);

              case 2:

                  // Send Values...
                  state = WaitForResponse(SendFitWindow, _wfLongTimeout);
                  // Ends on any FIT reply. Only a matching echo gets an ACK.
                  return CheckStateAndAdvance(state, ref _fitSequence);

              case 3:

                  _fitSequence = -1;

                  return 1;

              default:

                  _fitSequence = -1;
                  return -1;
          }
      }

        /// <summary>
        /// Turns a wait result into a step result. A reply advances the step and records the
        /// success time. An open wait returns 0 with no change. An error is logged, sets the step
        /// to -1 and returns -1.
        /// </summary>
        public short CheckStateAndAdvance(WfrState state, ref short sequence)
        {
            switch (state)
            {

                case WfrState.Error:
                    EngrLogger.Comment(msgHeader + "ERROR Failed Sample on Sequence #" + sequence);
                    sequence = -1;
                    return -1;

                case WfrState.WaitForResponse:
                    break;

                case WfrState.IdleGotResponse:
                    sequence++;
                    _timeLastSeqSuccess = DateTime.Now;
                    return 0;
            }

            return 0;
        }

        /// <summary>
        /// Counts a failed wait against the attempt budget instead of failing at once. The step is
        /// left unchanged, so the next call sends the command again, since WaitForResponse already
        /// reset the state to idle. With MaxAttempts 10 and the 1 s reply timeout, a silent device
        /// fails the wake after about 10 s.
        /// </summary>
        public short CheckStateAndTryAgain(WfrState state, ref short sequence, ref short remainingAttempts)
        {
            if (state == WfrState.IdleGotResponse) return CheckStateAndAdvance(state, ref sequence);

            // Only Error gets this far, because WaitForResponse never returns IdleNoState.
            if( state != WfrState.WaitForResponse)
                remainingAttempts--;

            // The test is for exactly zero, so the budget must already be positive here; each
            // sequence makes sure of that at its step 0.
            if (remainingAttempts == 0)
            {
                sequence = -1;
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Like CheckStateAndAdvance, but on error it sets the step to 0, and on a reply it picks
        /// the next step by code. An ACK leads to step 5 to fetch the data; anything else, such as
        /// "NAK,TS,DAT", jumps to step 6 and finishes without fetching. _timeLastSeqSuccess is not
        /// updated here.
        /// </summary>
        int CheckGoodSampleState(WfrState state, ref short sequence)
        {
            switch (state)
            {
                case WfrState.Error:
                    EngrLogger.Comment(msgHeader + "ERROR Failed Sample on Sequence #" + _sampleSequence);
                    sequence = 0;
                    return -1;

                case WfrState.WaitForResponse:
                    break;
                    
                case WfrState.IdleGotResponse:
                    if (_lastResponse == ResponseCode.Ack)
                    { 
                        sequence++;
                        return 0;
                    }
                    sequence += 2;
                    return 0;
            }

            return 0;
        }

        /// <summary>
        /// True while less than _cmdWaitSpan has passed since the last send or ACK. For example, an
        /// ACK at 10.0 s holds the next command until 11.4 s.
        /// </summary>
        bool NeedToWait
        {
            get
            {
                return (DateTime.Now - _wfrStartTime) < _cmdWaitSpan;
            }
        }

        /// <summary>
        /// Polled once per sequence call. In the idle state it sends the command after the pacing
        /// gap and starts the timer. Later polls report waiting until the receive path marks a
        /// matching reply or the timeout passes. On a reply it sends any pending ACK, then returns
        /// to idle so the next step can send.
        /// </summary>
        public WfrState WaitForResponse(SendCommand sendCommand, TimeSpan timeOut)
        {
            switch (_wfrState)
            {
                case WfrState.IdleNoState:
                    if (NeedToWait)
                    {
                        return WfrState.WaitForResponse;
                    }
                    // Start a counter
                    _wfrStartTime = DateTime.Now;
                    // Send the command
                    sendCommand();
                    // A regular send needs only the 250 ms gap. An ACK later in this wait raises
                    // it to 1.4 s.
                    _cmdWaitSpan = _cmdWaitSpanReg;

                    _wfrState = WfrState.WaitForResponse;
                    return WfrState.WaitForResponse;
      
                case WfrState.WaitForResponse:

                    // The timeout runs from the send and uses the caller's limit, such as 45 s for
                    // TakeSample.
                    if( (DateTime.Now - _wfrStartTime) > timeOut )
                    { 
                       EngrLogger.Comment(msgHeader + "Timeout for Command" + sendCommand.Method.Name);
                    }
                    else
                    {
                        return WfrState.WaitForResponse;
                    }

                    // Falls into default, which frees the wait state and clears _lastResponse.
                    goto default;

                case WfrState.IdleGotResponse:
                    // Send ACK if NECESSARY
                    if (_needToSendAck)
                    {
                        // The ACK window opens at the first poll after the reply. On that same
                        // poll almost no time has passed, so the ACK goes out at once.
                        if (!_wfaRunning)
                        {
                            _wfrStartTime = DateTime.Now;
                            _wfaRunning = true;
                        }

                        if ((DateTime.Now - _wfrStartTime) <= _wfaTimeout)
                        {
                            SendAck();
                            // Restarting the timer here makes the 1.4 s post-ACK gap count from
                            // the ACK rather than from the original send.
                            _wfrStartTime = DateTime.Now;
                            _cmdWaitSpan = _cmdWaitSpanPostAck;
                            _needToSendAck = false;
                            _wfaRunning = false;
                        }
                        else
                        {
                            return WfrState.WaitForResponse;
                        }
                    }
                    
                    // The state is freed before returning, so the next step's call to
                    // WaitForResponse sends its own command.
                    _wfrState = WfrState.IdleNoState;
                    return WfrState.IdleGotResponse;

                default:
                    // Error is returned but never stored. The state goes back to idle so a retry
                    // can send again.
                    _wfrState = WfrState.IdleNoState;
                    _lastResponse = ResponseCode.Unknown;
                    return WfrState.Error;

            }
        }
        #endregion
    }
}
