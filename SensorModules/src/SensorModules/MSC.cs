/*
 * Drives a serial-attached module by writing short commands and reading back line replies. Each
 * command is built in one shared 128-byte output buffer and written to the port. Replies come back
 * through the port's callback into ProcessMessage. ProcessMessage classifies a reply first by its
 * leading bytes and then by the command name that starts at offset 4. A per-command parser then
 * checks the echoed values against what was sent and decides whether to acknowledge.
 * WaitForResponse and the _wfrState field join sending to receiving: a command is sent from Start,
 * the wait stays Pending, and the LastCommand setter flips it to Success when a reply names the
 * expected command. The Sequence methods are polled step machines that return 0 while running, 1
 * when done and -1 on failure. They share _wfrState, _remainingAttempts, _lastResponse and the
 * scratch buffers, so only one should be driven at a time.
 */
using System;
using System.Text;
using HWModules;
using SWModules;
using System.IO.Ports;
using Microsoft.SPOT;
using System.Threading;
using System.Runtime.CompilerServices;

namespace SensorModules
{
    /// <summary>
    /// An instance owns one opened port and the state of one conversation. Commands and replies are
    /// matched through _expectedResponse, so only one command can be awaited at a time.
    /// </summary>
    public class MSC
    {
        /// <summary>
        /// Used only by ProcessCtd as the largest allowed absolute difference between a sent float
        /// and its echoed value. For example, a sent 12.3456 and an echoed 12.40 differ by 0.0544
        /// and pass, while 12.50 differs by 0.1544 and fails.
        /// </summary>
        private const double Tolerance = 0.1;
        /// <summary>
        /// Loaded into _remainingAttempts at the start of most sequences. CheckStateAndTryAgain
        /// lowers it only on a Fail, so pending polls do not use up attempts.
        /// </summary>
        private const short MaxAttempts = 10;

        /// <summary>
        /// Opened in the constructor and closed in the finalizer. WriteOutBuffer silently drops
        /// output while the port is not open.
        /// </summary>
        private readonly NativeUART _port;
        private MotherBoard motherboard = MotherBoard.Instance;

        #region Serial_Return_Code_Parsers
        /// <summary>
        /// Only the first three bytes are compared when classifying replies, but SendAck transmits
        /// all four bytes as the outgoing acknowledgement.
        /// </summary>
        private static readonly byte[] RespAck = new byte[] { 65, 67, 75, 10 };
        private static readonly byte[] RespNak = new byte[] { 78, 65, 75 };
        private static readonly byte[] RespCmd = new byte[] { 67, 77, 68 };
        private static readonly byte[] RespDat = new byte[] { 68, 65, 84 };
        /// <summary>
        /// RespEof begins with the same byte as RespE, which is why GetResponseCode tests the
        /// three-byte Eof pattern before this one-byte pattern.
        /// </summary>
        private static readonly byte[] RespE = new byte[] { 69 };
        /// <summary>
        /// Same bytes as CmdSendError. GetResponseCode tests this pattern only after the one-byte
        /// RespE check, which it cannot match because the first bytes differ.
        /// </summary>
        private static readonly byte[] RespSE = new byte[] { 83, 69 };
        /// <summary>
        /// Any reply that starts with these two bytes is treated as a posted sample line and routed
        /// to ProcessSendLastData.
        /// </summary>
        private static readonly byte[] RespSamp = new byte[] { 48, 120 };
        private static readonly byte[] RespEof = { 69, 79, 70 };
        /// <summary>
        /// A single leading byte marks a configuration line, which ProcessMessage writes to the
        /// file for the current mode.
        /// </summary>
        private static readonly byte[] RespCfg = { 72 };
        #endregion

        #region Serial_Port_Commands
        /// <summary>
        /// These names are sent through CopyCommand and also looked for at offset 4 of replies by
        /// GetResponseCmd. The same bytes therefore identify a command in both directions.
        /// </summary>
        private static readonly byte[] CmdTakeSample = new byte[] { 84, 83 };
        private static readonly byte[] CmdSendLast = new byte[] { 83, 76 };
        private static readonly byte[] CmdRtc = new byte[] { 82, 84, 67 };
        /// <summary>
        /// CmdSendLast is a prefix of this name, so GetResponseCmd has to test Sleep before
        /// SendLast, or a Sleep echo would be read as SendLast.
        /// </summary>
        private static readonly byte[] CmdSleep = new byte[] { 83, 76, 80 };
        private static readonly byte[] CmdCtd = new byte[] { 67, 84, 68 };
        private static readonly byte[] CmdFit = new byte[] { 70, 73, 84 };
        private static readonly byte[] CmdBake = new byte[] { 66, 65, 75, 69 };
        private static readonly byte[] CmdSendError = new byte[] { 83, 69 };
        private static readonly byte[] CmdMode = new byte[] { 77, 79, 68, 69 };
        private static readonly byte[] CmdSpectra = new byte[] { 83, 80, 69, 67, 84, 82, 65 };
        private static readonly byte[] CmdOff = new byte[] { 79, 70, 70 };
        private static readonly byte[] CmdInit = new byte[] { 73, 78, 73, 84 };
        /// <summary>
        /// The T1, T2 and T3 names are only ever sent, through SendCtdT1T2. Their replies are
        /// recognised as sample lines, not by name.
        /// </summary>
        private static readonly byte[] CmdT1 = new byte[] { 84, 49 };
        private static readonly byte[] CmdT2 = new byte[] { 84, 50 };
        private static readonly byte[] CmdT3 = new byte[] { 84, 51 };
        private static readonly byte[] LF = new byte[] { 0x0a };

        /// <summary>
        /// Single-byte commands are written alone by WriteBytes, and their replies are identified
        /// by the single byte at offset 4.
        /// </summary>
        private const byte CmdWake = 87;
        /// <summary>
        /// Equal to the first byte of CmdCtd. GetResponseCmd therefore checks the multi-byte names
        /// before these single bytes.
        /// </summary>
        private const byte CmdIsusDuraConfig = 67;
        private const byte CmdError = 69;
        private const byte CmdPower = 80;
        private const byte CmdSample = 83;
        /// <summary>
        /// Equal to the first byte of CmdTakeSample, which GetResponseCmd tests first.
        /// </summary>
        private const byte CmdTime = 84;
        private const byte CmdMscConfig = 81;
        #endregion

        #region Timing_Constants
        /// <summary>
        /// After an ack is sent, _cmdWaitSpan becomes this zero span, so the next command may go
        /// out at once. Otherwise the regular 250 ms gap applies, measured from _wfrStartTime.
        /// </summary>
        private readonly TimeSpan _cmdWaitSpanPostAck = new TimeSpan(0, 0, 0, 0, 0);
        private readonly TimeSpan _cmdWaitSpanReg = new TimeSpan(0, 0, 0, 0, 250);

        /// <summary>
        /// Used as the ack delay in the Success branch of WaitForResponse. At zero, the ack goes
        /// out on the first Success poll once any time has passed since _wfrStartTime.
        /// </summary>
        private readonly TimeSpan _wfaTimeout = new TimeSpan(0, 0, 0, 0, 0);
        /// <summary>
        /// Also used as a settling delay: config steps 6 and 13 wait this long after the last
        /// successful step before asking for the error count.
        /// </summary>
        private readonly TimeSpan _wfCfgTimeout = new TimeSpan(0, 0, 0, 10, 0);
        /// <summary>
        /// Given to steps that can take long, such as TakeSample, SendCTD, SetRTC, the
        /// sensor-config requests and any SequenceSimple command.
        /// </summary>
        private readonly TimeSpan _wfLongTimeout = new TimeSpan(0, 0, 0, 60, 0);
        private readonly TimeSpan _wfT1T2Timeout = new TimeSpan(0, 0, 0, 10, 0);
        /// <summary>
        /// The timeout for Wake, SendMode, ReqLastRecord and ReqErrorMessage. Each failed Wake
        /// costs at least this long before CheckStateAndTryAgain counts an attempt.
        /// </summary>
        private readonly TimeSpan _wfrTimeout = new TimeSpan(0, 0, 0, 3, 0);

        private static int _msAckSleep = 1000;
        #endregion

        #region Variables
        /// <summary>
        /// A scratch field buffer shared by every reply parser. Its contents hold only until the
        /// next getField call that writes into it.
        /// </summary>
        private byte[] _parseBuff = new byte[128];
        private readonly string msgHeader = "[MSC] ";

        /// <summary>
        /// The field separator for both outgoing fields (AddComma) and incoming fields (getField).
        /// </summary>
        private static readonly byte comma = (byte)',';

        // Temporary Variables
        private int _pHandN3Sequence = -1;
        /// <summary>
        /// -1 means idle. startT1T2SampleState sets it to 0 and SequenceT1T2Samples moves it
        /// through steps 0 to 5.
        /// </summary>
        private int _T1T2SampleState = -1;
        private short _dlSequence = -1;
        private short _sampleSequence;
        private short _sampleT1T2Sequence;
        private short _configSequence;
        /// <summary>
        /// One counter serves every sequencer, and each reloads it at its first step. Two
        /// interleaved sequencers would draw on the same count.
        /// </summary>
        private short _remainingAttempts;
        private short _ctdSequence = -1;
        private short _simpleSequence = -1;
        /// <summary>
        /// Stamped by CheckStateAndAdvance on every successful step. SequenceGetConfigs measures
        /// its settle delay from it.
        /// </summary>
        private DateTime _timeLastSeqSuccess;
        private short _spectraSequence = -1;
        private short _fitSequence = -1;

        // MSC command response tracking
        private ResponseCmd _expectedResponse;
        /// <summary>
        /// Read by SendMode, which sends its numeric value, and by ProcessMode, which checks the
        /// echo against it. ProcessMessage also uses it to pick the file for config lines, and the
        /// error loggers record it.
        /// </summary>
        private SampleMode _currentMode;
        /// <summary>
        /// Written by WaitForResponse and also by the LastCommand setter on the receive path. It is
        /// the single point where a reply completes a wait.
        /// </summary>
        private WfrState _wfrState = WfrState.Start;
        #endregion

        #region Properties_Fields
        /// <summary>
        /// Set when a command is sent, when an ack is sent, and to the reply's timestamp when
        /// ProcessMessage accepts an echo. Both the timeout and the inter-command gap are measured
        /// from it.
        /// </summary>
        private DateTime _wfrStartTime;

        /// <summary>
        /// Shared by logging code and UtfString. Because UtfString clears it, code that is still
        /// building a message in it must not call UtfString part-way through.
        /// </summary>
        private readonly StringBuilder _sbTemp;
        private short _bakeDuration;
        /// <summary>
        /// Holds the text encoding of the last field. CopyField appends it to _outBytes.
        /// </summary>
        private byte[] _field;

        /// <summary>
        /// The minimum time since _wfrStartTime before WaitForResponse may send again. It is reset
        /// to the regular span after every send and set to zero after an ack.
        /// </summary>
        private TimeSpan _cmdWaitSpan;
        private byte[] _fieldBytes;
        /// <summary>
        /// The command is built from index 0 and only the first _outLength bytes are written.
        /// Indexing past 127 throws.
        /// </summary>
        private byte[] _outBytes;
        private int _outLength;
        private ResponseCmd _lastCommand;
        /// <summary>
        /// Read by the sequencers to spot an Eof line and by CheckGoodSampleState to tell an Ack
        /// from a Nak. WaitForResponse resets it to Unknown on Fail.
        /// </summary>
        private ResponseCode _lastResponse;
        /// <summary>
        /// Set by ProcessMessage when a parser accepts a reply. The Success branch of
        /// WaitForResponse sends the ack and clears it.
        /// </summary>
        private bool _needToSendAck;

        // MSC command response parsed variables
        private uint _errorCount;
        private uint _errorLastTime;
        private short _errorMessages;
        private uint _powerCycleCount;
        private uint _powerLastResetTime;
        private uint _powerResetCount;
        private uint _rtcPosixTime;
        private uint _sampleCount;
        private uint _sampleLastTime;
        private SensorConfig _sensorConfig;
        private short _spectraWlBegin;
        private short _spectraWlEnd;
        private double _timeOfLastCollectionSecs;

        #region CTD_Variables
        /// <summary>
        /// These are static, so every instance of the class shares the same CTD values.
        /// SetCTDValues writes the live set, and SetLastSentCTDValues copies it into the _lastSent
        /// set that is transmitted and used to check echoes.
        /// </summary>
        private static uint _ctdPosixTime;
        private static float _ctdTemperature;
        private static float _ctdSalinity;
        private static float _ctdDepth;

        private static uint _lastSentCtdPosixTime;
        private static float _lastSentCtdTemperature;
        private static float _lastSentCtdSalinity;
        private static float _lastSentCtdDepth;
        #endregion

        #region SpectralFit_Variables
        private short _fitWlBegin;
        private short _fitWlEnd;
        #endregion
        #endregion

        /// <summary>
        /// The signature of the command methods that WaitForResponse and SequenceSimple call to
        /// send something.
        /// </summary>
        public delegate void SendCommand();

        public MSC(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout,
                       int writeTimeout, bool useSTX, byte inSTX)
        {
            // ProcessMessage is handed to the port as its message callback, so every received
            // record enters this class there.
            _port = new NativeUART(id, QRecordType.MSC, new SWModules.ProcessMessage(ProcessMessage), portName, baudRate, parity,
                                   dataBits, stopBits, readTimeout, writeTimeout, useSTX, inSTX, (byte)0x0a);

            _port.Open();
            // Clears stale bytes in both directions before the first command is sent.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();

            _outBytes = new byte[128];
            _outLength = 0;

            _fieldBytes = new byte[128];
            _sbTemp = new StringBuilder();
            // _wfrStartTime starts at its default value, so NeedToWait is false and the first
            // command can go out immediately.
            _cmdWaitSpan = _cmdWaitSpanReg;
        }

        #region Public_Properties
        /// <summary>
        /// Setting this is what completes a wait. While Pending, a value equal to _expectedResponse
        /// turns the state to Success. Only the command is compared, not the response code.
        /// ProcessMessage sets it before calling ProcessResponse, so the parser's verdict decides
        /// only whether an ack follows.
        /// </summary>
        private ResponseCmd LastCommand
        {
            get => _lastCommand;
            set
            {
                _lastCommand = value;
                if (_wfrState == WfrState.Pending && value == _expectedResponse) _wfrState = WfrState.Success;
            }
        }

        public SampleMode CurrentMode
        {
            get => _currentMode;
            set => _currentMode = value;
        }
        #endregion

        /// <summary>
        /// Respond to the MSC Module with acknowledgement
        /// </summary>
        private void SendAck()
        {
            CopyCommand(RespAck);
            WriteOutBuffer();
        }

        /// <summary>
        /// Write a command to the MSC Module
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void WriteOutBuffer()
        {
            EngrLogger.writeToColumns("[MSC] TX: " + UtfString(_outBytes));
            if (_port.IsOpen)
            {
                _port.Write(_outBytes, 0, _outLength);
            }
        }

        ~MSC()
        {
            if (_port.IsOpen)  // SerialPort base method
                _port.Close(); // Stream base method
        }

        #region Private_Methods
        /// <summary>
        /// Returns the first pattern that matches, so the order of the checks is the priority. Eof
        /// is tested before the one-byte Error pattern because both start with the same byte. Ack
        /// and Nak compare three bytes.
        /// </summary>
        private ResponseCode GetResponseCode(byte[] inBytes)
        {
            if (Utils.CompareArray(inBytes, 0, RespAck, 0, 3))
                return ResponseCode.Ack;
            if (Utils.CompareArray(inBytes, 0, RespNak, 0, 3))
                return ResponseCode.Nak;
            if (Utils.CompareArray(inBytes, 0, RespEof, 0, 3))
                return ResponseCode.Eof;
            if (Utils.CompareArray(inBytes, 0, RespE, 0, 1))
                return ResponseCode.Error;
            if (Utils.CompareArray(inBytes, 0, RespSE, 0, 2))
                return ResponseCode.SendError;
            if (Utils.CompareArray(inBytes, 0, RespSamp, 0, RespSamp.Length))
                return ResponseCode.Sample;
            if (Utils.CompareArray(inBytes, 0, RespCfg, 0, 1))
                return ResponseCode.Config;
            return ResponseCode.Unknown;
        }

        /// <summary>
        /// Assumes the layout of an Ack/Nak line: a three-byte code, a separator at index 3, and a
        /// command name from index 4. A '\r' at index 3 means a bare reply with no name, which is
        /// what a Wake gets.
        /// </summary>
        private ResponseCmd GetResponseCmd(byte[] inBytes)
        {
            if (inBytes[3] == '\r')
                return ResponseCmd.NoCmd;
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

            // A TakeSample echo carries a second token at offset 7, after the two-byte name and a
            // separator. That token distinguishes the command echo from the data echo, and
            // TakeSample() waits for the data echo.
            if (Utils.CompareArray(inBytes, 4, CmdTakeSample, 0, CmdTakeSample.Length))
            {
                if (Utils.CompareArray(inBytes, 7, RespCmd, 0, 3))
                    return ResponseCmd.TakeSampleCmd;
                if (Utils.CompareArray(inBytes, 7, RespDat, 0, 3))
                    return ResponseCmd.TakeSampleDat;
                return ResponseCmd.TakeSample;
            }

            // Handle Wakeup, RequestData or Mode Based on Command Issued Last
            if (inBytes[4] == CmdMscConfig) return ResponseCmd.MscSensorConfig;
            // These single-byte checks run after every named command, so a name such as CTD or TS,
            // which starts with one of these bytes, is matched first.
            if (inBytes[4] == CmdTime) return ResponseCmd.TimeOfLastSample;
            if (inBytes[4] == CmdSample) return ResponseCmd.SampleCounter;
            if (inBytes[4] == CmdPower) return ResponseCmd.PowerCounter;
            if (inBytes[4] == CmdError) return ResponseCmd.ErrorCounter;
            if (inBytes[4] == CmdIsusDuraConfig) return ResponseCmd.IsusDuraConfig;

            // Shouldn't ever happen. If it does, we'll catch it.
            return ResponseCmd.Unknown;
        }
        #endregion

        #region Message_Process
        /// <summary>
        /// Process any message coming in.
        /// This is a sort of passthrough for the parent processMessage.
        /// It first looks at the data itself and figures out what to do with it.
        /// From there, it feeds it to the specific process function for this class
        /// and logs it to the test log if it is an error.
        /// </summary>
        /// <param name="record">the QRecord that has the data to be processed</param>
        protected void ProcessMessage(QRecord record)
        {
            // Every received line passes through here. _lastResponse is updated before dispatch,
            // so the sequencers can see Eof or Ack even when the wait itself does not complete.
            _lastResponse = GetResponseCode(record.byteArray);
            EngrLogger.writeToColumns("[MSC] RX: " + UtfString(record.byteArray));

            // Determine if we need to send an Ack. We should NOT Ack if we Sent a Nak
            switch (_lastResponse)
            {
                // Ack and Nak share a path. The parser gets the code and decides what an echo
                // means.
                case ResponseCode.Ack:
                case ResponseCode.Nak:
                    LastCommand = GetResponseCmd(record.byteArray);
                    // A bare reply has already completed a Wake wait through the setter. It needs
                    // no parsing and no ack.
                    if (LastCommand == ResponseCmd.NoCmd)
                        break;
                    if (LastCommand == ResponseCmd.Unknown) return;

                    // On acceptance, the wait timer moves to the reply's own timestamp. The ack
                    // and the 250 ms gap before the next command are then counted from when the
                    // reply arrived.
                    if (ProcessResponse(record.byteArray, _lastResponse, LastCommand))
                    {
                        _needToSendAck = true;
                        _wfrStartTime = record.timeStamp; // Reset Waited For Response Timer
                    }
                    break;
                case ResponseCode.Sample:
                    // A posted sample line completes waits that expect SendLastData: ReqLastRecord
                    // and SendT1, SendT2 and SendT3. It is not tied to a command echo.
                    LastCommand = ResponseCmd.SendLastData;
                    // A posted record is acknowledged, as an accepted echo is.
                    if (ProcessResponse(record.byteArray, _lastResponse, LastCommand))
                        _needToSendAck = true;
                    break;
                case ResponseCode.Error:
                    // Each error record completes a ReqErrorMessage wait, so the downloading
                    // sequences request one record per round.
                    LastCommand = ResponseCmd.SendError;
                    ProcessErrorRecord(record.byteArray, _lastResponse);
                    break;
                case ResponseCode.SendError:
                    LastCommand = ResponseCmd.SendError;
                    ProcessSendError(record.byteArray, _lastResponse);
                    break;
                case ResponseCode.Config:
                    // Config lines end a ReqSensorConfig wait. A line is stored only when the mode
                    // is ISUS or DuraFET, and is dropped under NoSensor.
                    LastCommand = ResponseCmd.IsusDuraConfig;
                    if (CurrentMode == SampleMode.DuraFET)
                        SciLogger.writeToDuraFile(record.byteArray, record.length);
                    else if (CurrentMode == SampleMode.ISUS)
                        SciLogger.writeToIsusFile(record.byteArray, record.length);
                    break;
                case ResponseCode.Eof:
                    // No command method ever expects Eof, so this never completes a wait. The
                    // sequencers detect the end of a download by reading _lastResponse instead.
                    LastCommand = ResponseCmd.Eof;
                    break;
                case ResponseCode.Unknown:
                    break;
            }
        }

        /// <summary>
        /// This Function returns a boolean if we need to Ack the Message
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="code"></param>
        /// <param name="command"></param>
        /// <returns></returns>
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

                case ResponseCmd.TakeSampleDat:
                    return ProcessTakeSampleDat(bytes, code);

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
        /// Never asks for an ack. Reaching the step that follows a sample command depends only on
        /// the wait completing.
        /// </summary>
        private bool ProcessTakeSampleDat(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    return false;

                case ResponseCode.Nak:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Field 1 identifies the sensor: a value starting with 'p','H' posts field 16 as a pH
        /// value, and one starting with 'A' posts field 20 as NO3. The whole line is then written
        /// to that sensor's file. Returning true causes the line to be acknowledged.
        /// </summary>
        private bool ProcessSendLastData(byte[] bytes, ResponseCode code)
        {
            EngrLogger.writeToColumns("[MSC] Data: " + UtfString(bytes));

            // Get Sample First Field, let's see what sensor it's from
            int sampleLength = Utils.getField(bytes, comma, 1, ref _fieldBytes);

            // An empty first field leaves the line unposted and unacknowledged.
            if (sampleLength == 0)
                return false;

            // Store Record According to Sample Type
            if (_fieldBytes[0] == 'p' && _fieldBytes[1] == 'H')
            {
                if (Utils.getField(bytes, comma, 16, ref _fieldBytes) != 0)
                {
                    SciLogger.postSample(SciLogger.Instruments.Ph, _fieldBytes);
                    _sbTemp.Clear();
                    _sbTemp.Append("[MSC] Post pH: ");
                    // The bytes are appended directly because UtfString would clear _sbTemp while
                    // this message is being built in it.
                    _sbTemp.Append(SafeEncoding.GetChars(_fieldBytes));

                    EngrLogger.writeToColumns(_sbTemp);
                    SciLogger.writeToDuraFile(bytes, 0);

                    return true;
                }
                return false;
            }
            if (_fieldBytes[0] == 'A')
            {
                if (Utils.getField(bytes, comma, 20, ref _fieldBytes) != 0)
                {
                    SciLogger.postSample(SciLogger.Instruments.NO3, _fieldBytes);
                    _sbTemp.Clear();
                    _sbTemp.Append("[MSC] Post NO3: ");
                    _sbTemp.Append(SafeEncoding.GetChars(_fieldBytes));

                    EngrLogger.writeToColumns(_sbTemp);
                    SciLogger.writeToIsusFile(bytes, 0);

                    return true;
                }
                return false;
            }

            EngrLogger.writeToColumns("[MSC] [ERROR] Unknown data message received.");
            return false;
        }

        /// <summary>
        /// A '?' at offset 9 follows a four-letter name and its separator (4 + 4 + 1), which marks
        /// the echo of a ReqMode query. Otherwise field 2 must parse to the numeric CurrentMode;
        /// for example, ISUS must echo 1. A non-numeric field makes uint.Parse throw, and nothing
        /// here catches it.
        /// </summary>
        private bool ProcessMode(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[9] == '?') // Requested ID, Don't Error Check
                        return false;

                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        if ((uint)CurrentMode != uint.Parse(UtfString(_parseBuff)))
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Always returns false, so a send-error count is never acknowledged. The finally block
        /// records the count even when parsing fails, in which case it records 0.
        /// SequenceGetConfigs reads the stored count in steps 8 and 15.
        /// </summary>
        private bool ProcessSendError(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        try
                        {
                            _errorCount = uint.Parse(UtfString(_parseBuff));
                        }
                        catch
                        {
                            _errorCount = 0;
                            return false;
                        }
                        finally
                        {
                            EngrLogger.writeToColumns("[MSC] ERRORS AVAILABLE: " + _errorCount);
                            SciLogger.WriteErrorCount(_errorCount, CurrentMode);
                        }
                    }

                    break;
                case ResponseCode.Eof:
                    // Writes in Process Error Record
                    break;

                default:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Accepts only when field 2 parses to exactly the duration last given to SetBakeDuration.
        /// </summary>
        private bool ProcessBake(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        if (_bakeDuration != short.Parse(UtfString(_parseBuff)))
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Both wavelength fields must equal the values that SetSpectra stored. A missing field or
        /// any difference means no ack.
        /// </summary>
        private bool ProcessSpectra(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    // The question-mark offset depends on the command name length. Here it is 12,
                    // four bytes past the offset used for the three-letter names.
                    if (bytes[12] == '?') // Requested ID, Don't Error Check
                        return false;
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        if (_spectraWlBegin != short.Parse(UtfString(_parseBuff)))
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                    {
                        if (_spectraWlEnd != short.Parse(UtfString(_parseBuff)))
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Field 2 must equal _fitWlBegin and field 3 must equal _fitWlEnd, the values that
        /// SetFitWindow stored.
        /// </summary>
        private bool ProcessFit(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    // Fit uses the same question-mark offset, 8, as CTD and RTC.
                    if (bytes[8] == '?') // Requested ID, Don't Error Check
                        return false;
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        if (_fitWlBegin != short.Parse(UtfString(_parseBuff)))
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                    {
                        if (_fitWlEnd != short.Parse(UtfString(_parseBuff)))
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Checks against the _lastSent snapshot, not the live values, so a SetCTDValues call
        /// during a sequence cannot cause a mismatch. The time must match exactly; temperature,
        /// salinity and depth must each be within Tolerance.
        /// </summary>
        private bool ProcessCtd(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[8] == '?') // Requested ID, Don't Error Check
                        return false;

                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        if (_lastSentCtdPosixTime != uint.Parse(UtfString(_parseBuff)))
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                    {
                        if (Math.Abs(_lastSentCtdTemperature - double.Parse(UtfString(_parseBuff))) > Tolerance)
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    if (Utils.getField(bytes, comma, 4, ref _parseBuff) > 0)
                    {
                        if (Math.Abs(_lastSentCtdSalinity - double.Parse(UtfString(_parseBuff))) > Tolerance)
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    if (Utils.getField(bytes, comma, 5, ref _parseBuff) > 0)
                    {
                        if (Math.Abs(_lastSentCtdDepth - double.Parse(UtfString(_parseBuff))) > Tolerance)
                            return false;
                    }
                    else
                    {
                        return false;
                    }

                    return true;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    }

                    return false;
            }

            return false;
        }

        /// <summary>
        /// Acks only when the echoed seconds equal the value SetRTC stored. A different value or a
        /// missing field falls through to false.
        /// </summary>
        private bool ProcessRtc(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (bytes[8] == '?') // Requested ID, Don't Error Check
                        return false;

                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        uint posixTime = uint.Parse(UtfString(_parseBuff));
                        if (posixTime == _rtcPosixTime)
                            return true;
                    }

                    break;
                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns(msgHeader + UtfString(_parseBuff));
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Always false, so the echo of the last-record request is never acknowledged. The data
        /// line that follows is handled through the Sample path.
        /// </summary>
        private bool ProcessSendLast(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    // Nothing To Do
                    return false;

                case ResponseCode.Nak:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Returns false for every code and suffix, so no TakeSample echo is acknowledged.
        /// </summary>
        private bool ProcessTakeSample(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.CompareArray(bytes, 7, RespCmd, 0, 3))
                    {
                    }
                    else if (Utils.CompareArray(bytes, 7, RespDat, 0, 3))
                    {
                    }

                    return false;

                case ResponseCode.Nak:
                    if (Utils.CompareArray(bytes, 7, RespDat, 0, 3))
                    {
                    }

                    return false;
            }

            return false;
        }

        /// <summary>
        /// The parsed byte is cast directly to SensorConfig, so a value outside 1 to 4 is still
        /// stored. This reply is never acknowledged.
        /// </summary>
        private bool ProcessMscSensorConfiguration(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _sensorConfig = (SensorConfig)byte.Parse(UtfString(_parseBuff));
                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    }
                    break;
            }

            return false;
        }

        private bool ProcessTimeOfLastSampleCollection(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _timeOfLastCollectionSecs = double.Parse(UtfString(_parseBuff));
                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    }

                    return false;
            }

            return false;
        }

        /// <summary>
        /// Reuses _sbTemp, so it destroys any message being built there. The string it returns is a
        /// separate copy and stays valid afterwards.
        /// </summary>
        private string UtfString(byte[] bytes)
        {
            _sbTemp.Clear().Append(SafeEncoding.GetChars(bytes));
            return _sbTemp.ToString();
        }

        private bool ProcessSampleCounterResponse(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _sampleCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        _sampleLastTime = uint.Parse(UtfString(_parseBuff));
                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    }

                    return false;
            }

            return false;
        }

        private bool ProcessPowerCounterResponse(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                        _powerCycleCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        _powerResetCount = uint.Parse(UtfString(_parseBuff));
                    if (Utils.getField(bytes, comma, 4, ref _parseBuff) > 0)
                        _powerLastResetTime = uint.Parse(UtfString(_parseBuff));
                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    }

                    return false;
            }

            return false;
        }

        /// <summary>
        /// A missing count field is recorded as zero errors, and WriteErrorCount is called in both
        /// cases.
        /// </summary>
        private bool ProcessErrorCounterResponse(byte[] bytes, ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Ack:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        _errorCount = uint.Parse(UtfString(_parseBuff));
                        EngrLogger.writeToColumns("[MSC] ERRORS AVAILABLE: " + _errorCount);
                    }
                    else
                        _errorCount = 0;

                    SciLogger.WriteErrorCount(_errorCount, CurrentMode);

                    if (Utils.getField(bytes, comma, 3, ref _parseBuff) > 0)
                        _errorLastTime = uint.Parse(UtfString(_parseBuff));

                    return false;

                case ResponseCode.Nak:
                    if (Utils.getField(bytes, comma, 2, ref _parseBuff) > 0)
                    {
                        EngrLogger.writeToColumns("[MSC] NAK RXD: " + UtfString(_parseBuff));
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// ProcessMessage ignores the return value, so error records are logged but never
        /// acknowledged.
        /// </summary>
        private bool ProcessErrorRecord(byte[] bytes, ResponseCode code)
        {
            if (code != ResponseCode.Error) return false;

            SciLogger.writeErrorRecord(bytes, CurrentMode);
            EngrLogger.writeToColumns(msgHeader + UtfString(bytes));
            return true;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Expects TakeSampleDat, which GetResponseCmd reports only for a TakeSample echo with the
        /// data token at offset 7.
        /// </summary>
        public void TakeSample()
        {
            CopyCommand(CmdTakeSample);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.TakeSampleDat;
        }

        public void ReqLastRecord()
        {
            CopyCommand(CmdSendLast);
            WriteOutBuffer();
            // Under NoSensor, _expectedResponse keeps the value left by the previous command.
            switch (CurrentMode)
            {
                case SampleMode.ISUS:
                case SampleMode.DuraFET:
                    _expectedResponse = ResponseCmd.SendLastData;
                    break;
                case SampleMode.NoSensor:
                    break;
            }
        }

        public void Suspend()
        {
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

        /// <summary>
        /// Configure the MSC
        /// </summary>
        public void InitMsc()
        {
            CopyCommand(CmdInit);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Init;
        }

        /// <summary>
        /// Power up the MSC
        /// </summary>
        public void powerUp()
        {
            EngrLogger.writeToColumns("[MSC] Powering up MSC");
            // Discarding both buffers after power is applied drops bytes left over from before the
            // channel came up.
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.MSCChannel);
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        /// <summary>
        /// Power down the MSC
        /// </summary>
        public void powerDown()
        {
            EngrLogger.writeToColumns("[MSC] Powering down MSC");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.MSCChannel);
        }

        /// <summary>
        /// Get the request to set time on MSC
        /// </summary>
        public void SetRTC()
        {
            // The value is stored before sending so that ProcessRtc can compare the echo with
            // exactly what was sent.
            _rtcPosixTime = Utils.SecondsSinceEpoch;
            CopyCommand(CmdRtc);
            AddComma();
            AddField(_rtcPosixTime);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        public void ReqRTC()
        {
            CopyCommand(CmdRtc);
            // The request marker makes the reply carry a '?' at offset 8, which ProcessRtc treats
            // as a query answer and does not ack.
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Rtc;
        }

        /// <summary>
        /// Only stores the values. Nothing is sent until a sequence copies them into the _lastSent
        /// set. The log line lists salinity before temperature.
        /// </summary>
        public void SetCTDValues(uint posixTime, float temperature, float salinity, float depth)
        {
            _ctdPosixTime = posixTime;
            _ctdTemperature = temperature;
            _ctdSalinity = salinity;
            _ctdDepth = depth;

            _sbTemp.Clear();
            _sbTemp.Append("Setting MSC time and CTD Values: ");
            _sbTemp.Append(_ctdPosixTime);
            _sbTemp.Append(",");
            _sbTemp.Append(_ctdSalinity.ToString("f2"));
            _sbTemp.Append(",");
            _sbTemp.Append(_ctdTemperature.ToString("f3"));
            _sbTemp.Append(",");
            _sbTemp.Append(_ctdDepth.ToString("f2"));
            EngrLogger.writeToColumns(_sbTemp);
        }

        /// <summary>
        /// Sends the snapshot in the order time, temperature, salinity, depth, each preceded by a
        /// comma. Floats use four decimals, for example 12.5 becomes 12.5000.
        /// </summary>
        private void SendCtdT1T2(byte[] cmd, ResponseCmd response)
        {
            CopyCommand(cmd);
            AddComma();
            AddField(_lastSentCtdPosixTime);
            AddComma();
            AddField(_lastSentCtdTemperature);
            AddComma();
            AddField(_lastSentCtdSalinity);
            AddComma();
            AddField(_lastSentCtdDepth);
            WriteOutBuffer();
            _expectedResponse = response;
        }

        public void SendT1()
        {
            // Expects SendLastData, so this wait ends when the resulting sample line arrives, not
            // when the command is echoed.
            SendCtdT1T2(CmdT1, ResponseCmd.SendLastData);
        }

        public void SendT2()
        {
            SendCtdT1T2(CmdT2, ResponseCmd.SendLastData);
        }

        public void SendT3()
        {
            SendCtdT1T2(CmdT3, ResponseCmd.SendLastData);
        }

        public void SendCTD()
        {
            // Expects the Ctd echo, which ProcessCtd checks and acks.
            SendCtdT1T2(CmdCtd, ResponseCmd.Ctd);
        }

        public void ReqCTD()
        {
            CopyCommand(CmdCtd);
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Ctd;
        }

        /// <summary>
        /// Set the fit window for the MSC
        /// </summary>
        /// <param name="wlBegin"></param>
        /// <param name="wlEnd"></param>
        public void SetFitWindow(short wlBegin, short wlEnd)
        {
            // Only stores the window. SendFitWindow sends it and ProcessFit checks the echo
            // against it.
            _fitWlBegin = wlBegin;
            _fitWlEnd = wlEnd;
        }

        public void SendFitWindow()
        {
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

        /// <summary>
        /// Set the Spectra Wavelengths for the MSC
        /// </summary>
        /// <param name="wlBegin"></param>
        /// <param name="wlEnd"></param>
        public void SetSpectra(short wlBegin, short wlEnd)
        {
            // Only stores the wavelengths. SendSpectra sends them and ProcessSpectra checks the
            // echo against them.
            _spectraWlBegin = wlBegin;
            _spectraWlEnd = wlEnd;
        }

        public void SendSpectra()
        {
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

        /// <summary>
        /// Get the request to start the thermostat baking.
        /// </summary>
        public void Bake()
        {
            CopyCommand(CmdBake);
            AddComma();
            AddField(_bakeDuration);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.Bake;
        }

        /// <summary>
        /// Get All Error From MSC
        /// </summary>
        public void ReqErrorMessage()
        {
            // Each reply record completes this wait, so the sequencers reissue it to fetch the
            // next record until an Eof line arrives.
            CopyCommand(CmdSendError);
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.SendError;
        }

        public void SendMode()
        {
            CopyCommand(CmdMode);
            AddComma();
            // Sends the enum's numeric value: NoSensor 0, ISUS 1, DuraFET 2.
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
        /// Get the request to wake up the MSC
        /// </summary>
        public void Wake()
        {
            WriteBytes(CmdWake);
            // Expects NoCmd, which GetResponseCmd reports for a reply whose fourth byte is '\r'.
            _expectedResponse = ResponseCmd.NoCmd;
        }

        /// <summary>
        /// Get Isus/DuraFET configuration of the MSC
        /// </summary>
        public void ReqSensorConfig()
        {
            WriteBytes(CmdIsusDuraConfig);
            // Completed either by a Config-coded line or by an Ack whose byte at offset 4 matches
            // this command.
            _expectedResponse = ResponseCmd.IsusDuraConfig;
        }

        /// <summary>
        /// Get the error count on the MSC
        /// </summary>
        public void ReqErrorCount()
        {
            WriteBytes(CmdError);
            _expectedResponse = ResponseCmd.ErrorCounter;
        }

        public void ReqSendErrorCount()
        {
            CopyCommand(CmdSendError);
            // Field 2 of the reply is the count that ProcessSendError parses into _errorCount.
            AddRequest();
            WriteOutBuffer();
            _expectedResponse = ResponseCmd.SendError;
        }

        /// <summary>
        /// Get the power count on the MSC
        /// </summary>
        public void ReqPowerCount()
        {
            WriteBytes(CmdPower);
            _expectedResponse = ResponseCmd.PowerCounter;
        }

        /// <summary>
        /// Get the sample count on the MSC
        /// </summary>
        public void ReqMscSampleCount()
        {
            WriteBytes(CmdSample);
            _expectedResponse = ResponseCmd.SampleCounter;
        }

        /// <summary>
        /// Request the time of last sample on the MSC
        /// </summary>
        public void ReqSampleTime()
        {
            WriteBytes(CmdTime);
            _expectedResponse = ResponseCmd.TimeOfLastSample;
        }

        /// <summary>
        /// Request the configuration of the sensors onboard the MSC
        /// </summary>
        public void ReqMscConfig()
        {
            WriteBytes(CmdMscConfig);
            _expectedResponse = ResponseCmd.MscSensorConfig;
        }

        public void DummyReq()
        {
        }
        #endregion

        #region Command_Helpers
        private void ClearOutBuffer()
        {
            ClearBuffer(ref _outBytes);
        }

        private static void ClearBuffer(ref byte[] inBytes)
        {
            // Zeroes the whole array, regardless of how many bytes the current command uses.
            Array.Clear(inBytes, 0, inBytes.Length);
        }
        
        private void AddRequest()
        {
            AddComma();
            // Appends a comma and the request marker, turning a set command into a query for the
            // current value.
            _outBytes[_outLength++] = 63;
        }

        private void AddComma()
        {
            _outBytes[_outLength++] = comma;
        }

        private void AddField(short value)
        {
            // The value is written as decimal text; for example, 450 becomes three bytes.
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        private void CopyField()
        {
            // Appends at _outLength. A field that would run past the 128-byte buffer makes
            // Array.Copy throw.
            Array.Copy(_field, 0, _outBytes, _outLength, _field.Length);
            _outLength += _field.Length;
        }

        private void AddField(uint value)
        {
            _field = Encoding.UTF8.GetBytes(value.ToString());
            CopyField();
        }

        private void AddField(float value)
        {
            _field = Encoding.UTF8.GetBytes(value.ToString("F4"));
            CopyField();
        }

        private void CopyCommand(byte[] cmd)
        {
            // Every command starts here or in WriteBytes. The clear and the length reset stop
            // fields from an earlier command being resent.
            Array.Clear(_outBytes, 0, _outBytes.Length);
            Array.Copy(cmd, _outBytes, cmd.Length);
            _outLength = cmd.Length;
        }

        private void WriteBytes(byte inByte)
        {
            Array.Clear(_outBytes, 0, _outBytes.Length);
            _outBytes[0] = inByte;
            _outLength = 1;
            WriteOutBuffer();
        }
        #endregion

        #region Sequences
        /// <summary>
        /// This Sequences NO3 and then PH
        /// </summary>
        public void startPHandNO3SampleSequence()
        {
            // A second start while the sequence is running is ignored. Resetting _wfrState lets
            // the first poll send its command instead of finishing an old wait.
            if (_pHandN3Sequence >= 0) return;

            _pHandN3Sequence = 0;
            _wfrState = WfrState.Start;

            EngrLogger.writeToColumns("Starting PH and NO3 sample sequence");
        }

        /// <summary>
        /// This Sequences NO3 and then PH using T1 and T2
        /// </summary>
        public void startT1T2SampleSequence()
        {
            // Same guard as the other start method. SequenceT1T2Samples returns -1 until this has
            // been called.
            if (_T1T2SampleState >= 0) return;

            _T1T2SampleState = 0;
            _wfrState = WfrState.Start;

            EngrLogger.Comment("[MSC] Starting PH and NO3 Sample Sequence, using T1/T2");
        }

        /// <summary>
        /// This Function uses T1 and T2 Commands instead of a CTD Sample
        /// </summary>
        /// <returns></returns>
        public int SequenceT1T2Samples()
        {
            try
            {
                // Returns 0 while a step is pending, 1 once both samples finish, and -1 on failure
                // or when not started. The goto chain runs consecutive steps within one call until
                // one is pending.
                if (_T1T2SampleState < 0) return -1;

                switch (_T1T2SampleState)
                {
                    case 0:
                        EngrLogger.Comment("[MSC] Starting ISUS Sample");
                        ++_T1T2SampleState;
                        goto case 1;

                    case 1:
                        // The CTD snapshot is taken once, before the ISUS sample, and the DuraFET
                        // step reuses it, so both samples carry the same values.
                        SetLastSentCTDValues();
                        ++_T1T2SampleState;
                        goto case 2;
                    case 2:
                        // A result of 0 leaves the state at this step for the next poll. Any
                        // negative result goes to default, which logs the step and ends the
                        // sequence.
                        int retStatus = SequenceSampleT1T2(SampleMode.ISUS);
                        if (retStatus == 0)
                            break;
                        if (retStatus == 1) { ++_T1T2SampleState; }
                        else goto default;
                        goto case 3;
                    case 3:
                        EngrLogger.writeToColumns("[MSC] Starting pH sample");
                        ++_T1T2SampleState;
                        goto case 4;
                    case 4:
                        retStatus = SequenceSampleT1T2(SampleMode.DuraFET);
                        if (retStatus == 0)
                            break;
                        if (retStatus == 1) { ++_T1T2SampleState; }
                        else goto default;
                        goto case 5;
                    case 5:
                        _T1T2SampleState = -1;
                        return 1;

                    default:
                        EngrLogger.writeToColumns("[MSC] [ERROR] Failed sample sequence, sequence value: " + _T1T2SampleState);
                        _T1T2SampleState = -1;
                        return -1;
                }
            }
            catch (Exception ex)
            {
                // The inner sample step is also reset, so the next run starts its sampling from
                // the beginning.
                _sampleSequence = -1;
                _T1T2SampleState = -1;
                EngrLogger.writeToColumns("[MSC] [ERROR] SequencePHandN3 critical failure" + ex);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// This function Samples PH and NO3. Sequence below is CTD->ISUS->PH
        /// 
        /// Returns 1 on Finished
        /// 0 for been successful
        /// -1 for fail
        /// </summary>
        /// <returns></returns>
        public int SequencePHandNO3Samples()
        {
            try
            {
                if (_pHandN3Sequence < 0) return -1;

                // Order: CTD values, ISUS sample, pH sample. Each inner step reports 0, 1 or -1,
                // just as this method does.
                switch (_pHandN3Sequence)
                {
                    case 0:
                        EngrLogger.writeToColumns("[MSC] Starting ISUS sample");
                        ++_pHandN3Sequence;
                        goto case 1;
                    case 1:
                        // Send the CTD Values
                        int retStatus = SequenceSendCtdValues();
                        if (retStatus == 0)
                            break;
                        if (retStatus == 1) { ++_pHandN3Sequence; }
                        else goto default;
                        goto case 2;
                    case 2:
                        retStatus = SequenceSample(SampleMode.ISUS);
                        if (retStatus == 0)
                            break;
                        if (retStatus == 1) { ++_pHandN3Sequence; }
                        else goto default;
                        goto case 3;
                    case 3:
                        EngrLogger.writeToColumns("[MSC] Starting pH sample");
                        ++_pHandN3Sequence;
                        goto case 4;
                    case 4:
                        retStatus = SequenceSample(SampleMode.DuraFET);
                        if (retStatus == 0)
                            break;
                        if (retStatus == 1) { ++_pHandN3Sequence; }
                        else goto default;
                        goto case 5;
                    case 5:
                        _pHandN3Sequence = -1;
                        return 1;

                    default:
                        EngrLogger.writeToColumns("[MSC] [ERROR] Failed sample sequence, sequence value: " + _pHandN3Sequence);
                        _pHandN3Sequence = -1;
                        return -1;
                }
            }
            catch (Exception ex)
            {
                _sampleSequence = -1;
                _pHandN3Sequence = -1;
                EngrLogger.writeToColumns("[MSC] SequencePHandN3 critical failure" + ex);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// A Single Sampling Sequence using T1/T2
        /// Sequence Start
        ///   0
        ///   10 - Wake
        ///   20 - Send T1/T2 with CTD Values
        /// Sequence End 1
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public int SequenceSampleT1T2(SampleMode mode)
        {
            WfrState state;
            short retValue = 0;

            SendCommand cmd;
            // Selects T1 for ISUS and T2 for DuraFET. Any other mode reports 1, so it counts as
            // done without sending anything.
            if (mode == SampleMode.ISUS)
                cmd = SendT1;
            else if (mode == SampleMode.DuraFET)
                cmd = SendT2;
            else return 1;
            
            if (_sampleT1T2Sequence < 0) _sampleT1T2Sequence = 0;
            try
            {
                switch (_sampleT1T2Sequence)
                {
                    case 0:
                        _remainingAttempts = MaxAttempts;
                        _sampleT1T2Sequence = 1;
                        goto case 1;
                    case 1:
                        // Retries the wake until it is answered or the attempts run out. With ten
                        // attempts and a 3 s timeout each, giving up takes at least about 30 s.
                        state = WaitForResponse(Wake, _wfrTimeout);
                        retValue =
                            CheckStateAndTryAgain(state, ref _sampleT1T2Sequence, ref _remainingAttempts);
                        if (state != WfrState.Success)
                            return retValue;
                        goto case 2;
                    case 2:
                        // A Fail here ends the sample with -1 through CheckStateAndAdvance,
                        // without retrying.
                        state = WaitForResponse(cmd, _wfT1T2Timeout);
                        retValue = CheckStateAndAdvance(state, ref _sampleT1T2Sequence);
                        if (state != WfrState.Success)
                            return retValue;
                        goto case 3;
                    case 3:
                        _sampleT1T2Sequence = -1;
                        EngrLogger.writeToColumns("[MSC] Done Sampling.");
                        return 1;

                    default:
                        _sampleT1T2Sequence = -1;
                        return -1;
                }
            }
            catch (Exception ex)
            {
                _sampleT1T2Sequence = -1;
                EngrLogger.writeToColumns("[MSC] Sample():" + ex);
                return -1;
            }
        }

        /// <summary>
        /// A Single Sampling Sequence
        /// Sequence Start
        ///   0
        ///   10 - Wake
        ///   20 - Set Mode
        ///   30 - Take Sample
        ///   40 - Send Last Data
        /// Sequence End 1
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public int SequenceSample(SampleMode mode)
        {
            WfrState state;
            short retValue = 0;
            // A negative step, meaning idle or previously failed, restarts the sample from the
            // beginning.
            if (_sampleSequence < 0) _sampleSequence = 0;
            try
            {
                switch (_sampleSequence)
                {
                    case 0:
                        // Loads the attempt count and continues at the mode step.
                        _remainingAttempts = MaxAttempts;
                        _sampleSequence = 2;
                        goto case 2;
                    case 1:
                        state = WaitForResponse(Wake, _wfrTimeout);
                        retValue =
                            CheckStateAndTryAgain(state, ref _sampleSequence, ref _remainingAttempts);
                        if (state != WfrState.Success)
                            return retValue;
                        goto case 2;
                    case 2:
                        // CurrentMode must be set before SendMode runs, because SendMode sends it
                        // and ProcessMode checks the echo against it.
                        CurrentMode = mode;
                        state = WaitForResponse(SendMode, _wfrTimeout);
                        retValue = CheckStateAndAdvance(state, ref _sampleSequence);
                        if (state != WfrState.Success)
                            return retValue;
                        goto case 3;
                    case 3:
                        // Waits up to 60 s. On success, CheckGoodSampleState goes to the record
                        // request if the last code was Ack, and straight to done for any other
                        // code.
                        state = WaitForResponse(TakeSample, _wfLongTimeout);
                        return CheckGoodSampleState(state, ref _sampleSequence);
                    case 4:
                        // Completes when the posted sample line arrives. ProcessSendLastData then
                        // stores and acks that line.
                        state = WaitForResponse(ReqLastRecord, _wfrTimeout);
                        retValue = CheckStateAndAdvance(state, ref _sampleSequence);
                        if (state != WfrState.Success)
                            return retValue;
                        goto case 5;
                    case 5:
                        _sampleSequence = -1;
                        EngrLogger.writeToColumns("[MSC] Done Sampling.");
                        return 1;

                    default:
                        _sampleSequence = -1;
                        return -1;
                }
            }
            catch (Exception ex)
            {
                _sampleSequence = -1;
                EngrLogger.writeToColumns("[MSC] Sample():" + ex);
                return -1;
            }
        }

        /// <summary>
        /// Reset the sequences in case we get stuck
        /// </summary>
        public void ResetSequencers()
        {
            // Returns the listed sequencers to idle and drops any wait in progress, so the next
            // poll sends afresh.
            EngrLogger.Comment("[MSC] Resetting Sequencers");
            _configSequence = -1;
            _ctdSequence = -1;
            _dlSequence = -1;
            _fitSequence = -1;
            _sampleSequence = -1;
            _sampleT1T2Sequence = -1;
            _pHandN3Sequence = -1;
            _simpleSequence = -1;
            _wfrState = WfrState.Start;
        }

        /// <summary>
        /// This Function starts the configurations Sequencer
        /// Use "ResetSequencer" First if you want to start a new configuration sequencing
        /// even if the sequencer is already running
        /// </summary>
        public void StartGetConfigsSequencer()
        {
            // Ignored while a configuration run is in progress. A new run can be forced only after
            // ResetSequencers.
            if (_configSequence >= 0) return;
            _configSequence = 0;
            _wfrState = WfrState.Start;

            EngrLogger.Comment("[MSC] Starting config data collection.");
        }

        /// <summary>
        /// A Configuation Sequence
        /// Sequence Start
        ///   0
        ///   10 - Wake
        ///   20 - Optionally Set MSC Time
        ///   30 - Mode = Isus
        ///   40 - Get Isus Config
        ///   50 - Get Physical Error Count
        ///   60 - Send Physical Errors
        ///   70 - Wake
        ///   80 - Mode = DuraFet
        ///   90 - Get DuraFet Config
        ///   100 - Wait Between Lazy MSC Config Polling
        ///   110 - Get MSC Send Error Count
        ///   120 - Send Logical Errors
        /// Sequence End 1
        /// </summary>
        /// <param name="alsoSetRtc"></param>
        /// <returns></returns>
        public int SequenceGetConfigs(bool alsoSetRtc = false)
        {
            WfrState state;
            // Most steps return after one poll, so a run needs many calls. Wake, optional RTC,
            // ISUS mode and config, settle, error count, error download, then the same for
            // DuraFET. Returns 1 when done and -1 when a step fails.
            switch (_configSequence)
            {
                case 0:
                    _configSequence++;
                    _remainingAttempts = MaxAttempts;
                    goto case 1;
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    // Success moves to step 2. Ten failed wakes end the run with -1.
                    return CheckStateAndTryAgain(state, ref _configSequence, ref _remainingAttempts);

                case 2:
                    if (alsoSetRtc)
                    {
                        _configSequence = 3;
                        goto case 3;
                    }
                    _configSequence = 4;
                    goto case 4;
                case 3:
                    _remainingAttempts = MaxAttempts;
                    state = WaitForResponse(SetRTC, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _configSequence);

                case 4:
                    CurrentMode = SampleMode.ISUS;
                    state = WaitForResponse(SendMode, _wfrTimeout);
                    return CheckStateAndAdvance(state, ref _configSequence);

                case 5:
                    state = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _configSequence);

                case 6:
                    // We need this time to allow the Physical Errors to reach the MSC
                    if (DateTime.Now - _timeLastSeqSuccess < _wfCfgTimeout) return 0;
                    _configSequence++;
                    // Gives the second wake only three attempts, because step 10 reuses this
                    // counter.
                    _remainingAttempts = 3;
                    goto case 7;
                case 7:
                    state = WaitForResponse(ReqSendErrorCount, _wfCfgTimeout);
                    return CheckStateAndAdvance(state, ref _configSequence);

                case 8:
                    _configSequence++;
                    // With no errors reported, the download step is skipped and the next poll goes
                    // directly to the second wake.
                    if (_errorCount == 0)
                        _configSequence++;
                    return 0;
                case 9:
                    // A Fail moves on rather than aborting. Each received record completes the
                    // wait, so later polls send another request until an Eof line shows up in
                    // _lastResponse.
                    state = WaitForResponse(ReqErrorMessage, _wfrTimeout);
                    if (state == WfrState.Fail)
                        _configSequence++;


                    if (_lastResponse == ResponseCode.Eof)
                    {
                        // The wait is still Pending when Eof arrives, so it is closed here to let
                        // the next step send at once.
                        _wfrState = WfrState.Start;
                        _configSequence++;
                    }

                    return 0;

                case 10:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _configSequence, ref _remainingAttempts);

                case 11:
                    CurrentMode = SampleMode.DuraFET;
                    state = WaitForResponse(SendMode, _wfrTimeout);
                    if (CheckStateAndAdvance(state, ref _configSequence) < 0)
                        break;
                    return 0;
                case 12:
                    state = WaitForResponse(ReqSensorConfig, _wfLongTimeout);
                    if (CheckStateAndAdvance(state, ref _configSequence) < 0)
                        break;
                    return 0;

                case 13:
                    // The same settle delay as step 6, measured from the DuraFET config step.
                    if (DateTime.Now - _timeLastSeqSuccess < _wfCfgTimeout) return 0;
                    _configSequence++;
                    _remainingAttempts = 3;
                    return 0;
                case 14:
                    state = WaitForResponse(ReqSendErrorCount, _wfCfgTimeout);
                    return CheckStateAndAdvance(state, ref _configSequence);

                case 15:
                    _configSequence++;
                    // With no DuraFET errors, the run finishes here with 1.
                    if (_errorCount == 0)
                    {
                        _configSequence = -1;
                        return 1;
                    }
                    return 0;
                case 16:
                    state = WaitForResponse(ReqErrorMessage, _wfrTimeout);
                    // Unlike step 9, a Fail here ends the whole run with -1.
                    if (state == WfrState.Fail)
                        break;
                    if (_lastResponse == ResponseCode.Eof)
                    {
                        _wfrState = WfrState.Start;
                        _configSequence = -1;
                        return 1;
                    }

                    return 0;

                default:
                    break;
            }

            _configSequence = -1;
            return -1;
        }

        /// <summary>
        /// This sequence cycles through and downloads past MSC errors
        /// Sequence Start
        ///   0
        ///   10 - Wake Command
        ///   20 - Request Error Message
        /// Sequence End -1 on EOF
        /// </summary>
        /// <returns></returns>
        public int SequenceDownloadErrors()
        {
            // A negative or idle step restarts at wake. The download ends with 1 on Eof and with
            // -1 on a Fail or when the wake attempts run out.
            if (_dlSequence < 0) _dlSequence = 0;
            WfrState state;
            switch (_dlSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _dlSequence++;
                    goto case 1;
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _dlSequence, ref _remainingAttempts);

                case 2:
                    state = WaitForResponse(ReqErrorMessage, _wfrTimeout);
                    // A Success means one record arrived. Returning 0 lets the next call request
                    // another record, unless that record was the Eof line.
                    if (state == WfrState.Success)
                    {
                        if (_lastResponse == ResponseCode.Eof)
                        {
                            _dlSequence = -1;
                            return 1;
                        }

                        return 0;
                    }

                    if (state == WfrState.Fail)
                        break;

                    if (_lastResponse == ResponseCode.Eof)
                    {
                        // The wait for an error record is still open: it is closed here.
                        _wfrState = WfrState.Start;
                        _dlSequence = -1;
                        return 1;
                    }

                    return 0;

                default:
                    break;
            }

            _dlSequence = -1;
            return -1;
        }

        /// <summary>
        /// Push Values to the Temporary Sent CTD Values Holders to Prevent Times From Changing
        /// Midway Through Sampling
        /// </summary>
        private void SetLastSentCTDValues()
        {
            // Copies the live CTD values into the fields that are sent and used to check echoes.
            // The values then stay fixed while the sequence runs.
            _lastSentCtdPosixTime = _ctdPosixTime;
            _lastSentCtdSalinity = _ctdSalinity;
            _lastSentCtdTemperature = _ctdTemperature;
            _lastSentCtdDepth = _ctdDepth;
        }

        /// <summary>
        /// Sequence:
        /// 0 - Clears Sequence Variables for CTD. Pushes Values to Temporary Values Holder, Preventing
        /// Changes in Posix Time from Messing up Sampling Sequence
        /// 1 - Wake Command
        /// 2 - Send CTD Values
        /// 3 - CTD Values are Returned AND ACK is Received
        /// </summary>
        /// <returns></returns>
        public int SequenceSendCtdValues()
        {
            WfrState state;
            // Only an idle sequence takes a fresh snapshot. A sequence already in progress keeps
            // sending the values it started with.
            if (_ctdSequence < 0)
            {
                SetLastSentCTDValues();

                _sbTemp.Clear();
                _sbTemp.Append("[MSC] Starting MSC Sequence CTDValues (time, press, temp, salinity) ");
                _sbTemp.Append(_lastSentCtdPosixTime);
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdDepth.ToString("f2"));
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdTemperature.ToString("f3"));
                _sbTemp.Append(", ");
                _sbTemp.Append(_lastSentCtdSalinity.ToString("f2"));
                EngrLogger.writeToColumns(_sbTemp);

                SetLastSentCTDValues();
                _ctdSequence = 0; // Stating the sequence
            }

            switch (_ctdSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _ctdSequence++;
                    goto case 1;
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _ctdSequence, ref _remainingAttempts);
                case 2:
                    // Allows 60 s. ProcessCtd acks the echo only when it matches the snapshot.
                    state = WaitForResponse(SendCTD, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _ctdSequence);
                case 3:
                    // Done once the CTD echo has completed the wait.
                    _ctdSequence = -1;
                    return 1;

                default:
                    break;
            }
            _ctdSequence = -1;
            return -1;
        }

        /// <summary>
        /// Sequence Start
        ///   0
        ///   10 - Wake
        ///   20 - Send Command
        /// Sequence End -1
        /// </summary>
        /// <param name="sendCommand"></param>
        /// <returns></returns>
        public int SequenceSimple(SendCommand sendCommand)
        {
            WfrState state;
            // The sender must set _expectedResponse, because completion is detected only through
            // the LastCommand setter.
            if (_simpleSequence < 0)
            {
                _sbTemp.Clear();
                _sbTemp.Append("[MSC] Starting MSC Sequence");
                EngrLogger.writeToColumns(_sbTemp);
                _simpleSequence = 0;
            }

            switch (_simpleSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _simpleSequence++;
                    goto case 1;
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _simpleSequence, ref _remainingAttempts);
                case 2:
                    // The same command delegate has to be passed on every poll, since
                    // WaitForResponse calls it only from the Start state.
                    state = WaitForResponse(sendCommand, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _simpleSequence);
                case 3:
                    _simpleSequence = -1;
                    return 1;

                default:
                    break;
            }
            _simpleSequence = -1;
            return -1;
        }

        /// <summary>
        /// Sequence:
        /// 0 - Clears Sequence Variables for SPECTRA. Pushes Values to Temporary Values Holder, Preventing
        /// 1 - Wake Command
        /// 2 - Send SPECTRA Values
        /// 3 - Spectra Value is Returned AND ACK is Received
        /// </summary>
        /// <returns></returns>
        public int SequenceSendSpectraValues(short wlBegin, short wlEnd)
        {
            // Arguments are taken only when the sequence is idle. Later calls keep the first pair
            // until the run ends.
            if (_spectraSequence < 0)
            {
                SetSpectra(wlBegin, wlEnd);
                _spectraSequence = 0; // Stating the sequence
            }

            WfrState state;
            switch (_spectraSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _spectraSequence++;
                    goto case 1;
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _spectraSequence, ref _remainingAttempts);
                case 2:
                    state = WaitForResponse(SendSpectra, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _spectraSequence);
                case 3:
                    _spectraSequence = -1;
                    return 1;

                default:
                    break;
            }

            _spectraSequence = -1;
            return -1;
        }

        public int SequenceSendFitValues(short wlBegin, short wlEnd)
        {
            // As with the spectra sequence, the window is fixed when the sequence starts and the
            // arguments of later polls are ignored.
            if (_fitSequence < 0)
            {
                SetFitWindow(wlBegin, wlEnd);
                _fitSequence = 0;
            }

            WfrState state;
            switch (_fitSequence)
            {
                case 0:
                    _remainingAttempts = MaxAttempts;
                    _fitSequence++;
                    goto case 1;
                case 1:
                    state = WaitForResponse(Wake, _wfrTimeout);
                    return CheckStateAndTryAgain(state, ref _fitSequence, ref _remainingAttempts);
                case 2:
                    state = WaitForResponse(SendFitWindow, _wfLongTimeout);
                    return CheckStateAndAdvance(state, ref _fitSequence);
                case 3:
                    _fitSequence = -1;
                    return 1;

                default:
                    break;
            }
            _fitSequence = -1;
            return -1;
        }
        #endregion

        #region Sequence_Helper_Methods
        /// <summary>
        /// Fail logs the step, sets the step to -1 and returns -1. Success moves to the next step
        /// and stamps _timeLastSeqSuccess. Pending changes nothing and returns 0.
        /// </summary>
        public short CheckStateAndAdvance(WfrState state, ref short sequence)
        {
            short retValue = 0;
            switch (state)
            {
                case WfrState.Fail:
                    EngrLogger.writeToColumns("[MSC] [ERROR] Failed Sample on Sequence #" + sequence);
                    sequence = -1;
                    retValue = -1;
                    break;
                case WfrState.Pending:
                    break;
                case WfrState.Success:
                    sequence++;
                    _timeLastSeqSuccess = DateTime.Now;
                    retValue = 0;
                    break;
                default:
                    retValue = 0;
                    break;
            }

            return retValue;
        }

        /// <summary>
        /// Only Fail uses up an attempt. For example, with 10 attempts the tenth Fail sets the step
        /// to -1 and returns -1, while Pending polls are free.
        /// </summary>
        public short CheckStateAndTryAgain(WfrState state, ref short sequence, ref short remainingAttempts)
        {
            if (state == WfrState.Success)
                return CheckStateAndAdvance(state, ref sequence);
            if (state != WfrState.Pending) remainingAttempts--;

            if (remainingAttempts == 0)
            {
                sequence = -1;
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Unlike CheckStateAndAdvance, a Fail resets the step to 0 rather than -1, while still
        /// returning -1. A Success uses _lastResponse to choose between moving ahead one step and
        /// two steps.
        /// </summary>
        private int CheckGoodSampleState(WfrState state, ref short sequence)
        {
            int retValue = 0;
            switch (state)
            {
                case WfrState.Fail:
                    EngrLogger.writeToColumns("[MSC] ERROR Failed Sample on Sequence #" + _sampleSequence);
                    sequence = 0;
                    retValue = -1;
                    break;
                case WfrState.Pending:
                    break;
                case WfrState.Success:
                    if (_lastResponse == ResponseCode.Ack)
                    {
                        sequence++;
                        retValue = 0;
                        break;
                    }

                    sequence += 2;
                    retValue = 0;
                    break;
                default:
                    retValue = 0;
                    break;
            }
            return retValue;
        }
        #endregion

        #region Waiting_Methods
        /// <summary>
        /// True while the 250 ms gap (or the zero span after an ack) since _wfrStartTime has not
        /// yet passed. For example, if a reply arrived at t, a Start poll at t+100 ms returns
        /// Pending without sending.
        /// </summary>
        private bool NeedToWait => DateTime.Now - _wfrStartTime < _cmdWaitSpan;

        /// <summary>
        /// This function controls command sending
        /// </summary>
        /// <param name="sendCommand">The function that sends whatever command we want to send. 
        /// i.e RTCRequest();</param>
        /// <param name="timeOut">The amount of time allowed to wait before giving up on a command.
        /// This variable should be leveraged around how long a certain command is known to take.</param>
        /// <returns>Returns a WfrState (waited for response)</returns>
        public WfrState WaitForResponse(SendCommand sendCommand, TimeSpan timeOut)
        {
            // Must be polled repeatedly with the same sender until it returns something other than
            // Pending. It never returns Start. The move from Pending to Success happens on the
            // receive side, in the LastCommand setter, not here.
            WfrState retState;

            switch (_wfrState)
            {
                case WfrState.Start:
                    if (NeedToWait)
                    {
                        retState = WfrState.Pending;
                        break;
                    }

                    _wfrStartTime = DateTime.Now;
                    // The timer is stamped before sending, so the timeout counts from the moment
                    // of the write.
                    sendCommand();
                    _cmdWaitSpan = _cmdWaitSpanReg; // Set to normal
                    _wfrState = WfrState.Pending;
                    retState = WfrState.Pending;
                    break;
                case WfrState.Pending:
                    // If no matching reply arrives within the timeout, this same call goes through
                    // the Fail case and returns Fail.
                    if (DateTime.Now - _wfrStartTime > timeOut)
                    {
                        EngrLogger.writeToColumns("[MSC] Timeout for Command" + sendCommand.Method.Name);
                        goto case WfrState.Fail;
                    }

                    retState = WfrState.Pending;

                    break;
                case WfrState.Success:
                    // The ack waits until the Success poll, so it goes out only after the parser
                    // has accepted the reply.
                    if (_needToSendAck)
                    {
                        if (DateTime.Now - _wfrStartTime > _wfaTimeout)
                        {
                            SendAck();
                            _wfrStartTime = DateTime.Now;
                            _cmdWaitSpan = _cmdWaitSpanPostAck; // Wake waits for MSC to go to waiting for file send response
                            _needToSendAck = false;
                        }
                        else
                        {
                            retState = WfrState.Pending;
                            break;
                        }
                    }

                    // Back to Start, so the next WaitForResponse call sends a new command.
                    _wfrState = WfrState.Start;
                    retState = WfrState.Success;
                    break;
                case WfrState.Fail:
                    _wfrState = WfrState.Start;
                    // Clearing this keeps a stale Eof from being seen after a failure. In
                    // SequenceGetConfigs step 9, it stops one Fail from advancing two steps.
                    _lastResponse = ResponseCode.Unknown;
                    retState = WfrState.Fail;
                    break;
                default:
                    goto case WfrState.Fail;
            }

            return retState;
        }
        #endregion

        #region Enums_Structs_Slugs
        /// <summary>
        /// Names both the command found in a reply and the reply a command is waiting for. No
        /// command method ever expects Eof or Unknown.
        /// </summary>
        private enum ResponseCmd
        {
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

        /// <summary>
        /// The first classification of each received line, decided from its leading bytes by
        /// GetResponseCode.
        /// </summary>
        private enum ResponseCode
        {
            Ack,
            Nak,
            Eof,
            Error,
            Sample,
            Config,
            SendError,
            Unknown
        }

        /// <summary>
        /// Uses the default numbering (0, 1, 2), which SendMode transmits and ProcessMode compares.
        /// </summary>
        public enum SampleMode
        {
            NoSensor,
            ISUS,
            DuraFET
        }

        /// <summary>
        /// Explicit codes 1 to 4, matching the numbers that ProcessMscSensorConfiguration parses
        /// and casts.
        /// </summary>
        public enum SensorConfig
        {
            NoSensors = 1,
            IsusOnly = 2,
            DuraFetOnly = 3,
            IsusAndDuraFet = 4
        }
        #endregion
    }
}
