/*
 * Drives an SBE 41 CTD over a serial port and turns its replies into filtered pressure and
 * velocity estimates. init opens the port, puts the instrument in command mode through two output
 * pins and sends a fixed setup sequence with pauses between commands. A timer then cycles
 * fast-pressure requests, with an optional PTS request between cycles. processMessage is the
 * NativeUART record callback: it parses pressure, stores it in SV, runs the low-pass, derivative
 * and slope filters, and may drive the velocity PID. waitForResponse and checkResponse share
 * static flags, so a caller polling waitForResponse learns when processMessage has seen the
 * expected reply text.
 */
using System;
using System.IO.Ports;
using SWModules;
using GHI.IO.Storage;
using GHI.Pins;
using GHI.IO;
using GHI.IO.Serial;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Text;
using GHI.Utilities;

namespace HWModules
{
    /// <summary>
    /// Use order is construct, init, then startSBE41CommandModeTimer. Nearly all state below is
    /// static and so shared by every instance. The timer callback runs on a timer thread, and
    /// processMessage runs from the port handler.
    /// </summary>
    public class SBE41CTD
    {
        // SBE 41 CTD
        private BuoyancyEngine buoyancyEngine;
        /// <summary>
        /// Read by the timer callback, which honours it only at the end of a fast-pressure cycle or
        /// after a PTS step. SBE41TimerStopped becomes true once the timer is actually disarmed.
        /// </summary>
        public bool stopSBE41Timer = false;
        public bool SBE41TimerStopped = true;
        /// <summary>
        /// Requests one PTS sample. The callback turns it into onePTSSample at the end of the
        /// current cycle and clears it.
        /// </summary>
        public bool sbe41SamplePTS = false;

        /// <summary>
        /// Control lines set by setCommandMode and exitCommandMode. Their starting levels, DR low
        /// and Mode high, match the state exitCommandMode leaves them in.
        /// </summary>
        private static OutputPort DR = new OutputPort(GHI.Pins.G120.P0_28, false);
        private static OutputPort Mode = new OutputPort(GHI.Pins.G120.P2_29, true);
        /// <summary>
        /// Step of the fast-pressure cycle: 0 sends fp, 1 sends CRLF, and 2 ends the cycle and
        /// decides on PTS or stop.
        /// </summary>
        private static int timerState = 0;

        /// <summary>
        /// Preallocated scratch builders reused by parse, parsePOnly and processMessage. Their
        /// contents last only until the next use.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(512);

        /// <summary>
        /// Kept as text and converted into startProfileCommandBytes by init. Until init runs, the
        /// byte array holds only zeros of the same length.
        /// </summary>
        private static readonly StringBuilder startProfileCommand = new StringBuilder("startprofile5\r");
        private static byte[] startProfileCommandBytes = new byte[startProfileCommand.Length];

        public LPFResults lpfResults = new LPFResults();
        private NativeUART IOPort;

        /// <summary>
        /// Selector for waitForResponse. Each value except none maps to one send method and one
        /// expected reply text.
        /// </summary>
        public enum commands { none, crlf, ds, dc, startProfile, stopProfile, binaverage, dd, da, dah };

        /// <summary>
        /// Bin-averaging settings, written in this order by setBinParameters. Each ends in a
        /// carriage return.
        /// </summary>
        private static readonly byte[] dontAutoBinAvg = Encoding.UTF8.GetBytes("autobinavg=n\r");
        private static readonly byte[] doAutoBinAvg = Encoding.UTF8.GetBytes("autobinavg=y\r");
        private static readonly byte[] topBinInterval = Encoding.UTF8.GetBytes("top_bin_interval=2\r");
        private static readonly byte[] topBinSize = Encoding.UTF8.GetBytes("top_bin_size=2\r");
        private static readonly byte[] topBinMax = Encoding.UTF8.GetBytes("top_bin_max=10\r");
        private static readonly byte[] middleBinInterval = Encoding.UTF8.GetBytes("middle_bin_interval=2\r");
        private static readonly byte[] middleBinSize = Encoding.UTF8.GetBytes("middle_bin_size=2\r");
        private static readonly byte[] middleBinMax = Encoding.UTF8.GetBytes("middle_bin_max=20\r");
        private static readonly byte[] bottomBinInterval = Encoding.UTF8.GetBytes("bottom_bin_interval=2\r");
        private static readonly byte[] bottomBinSize = Encoding.UTF8.GetBytes("bottom_bin_size=2\r");
        private static readonly byte[] dontIncludeTransitionBin = Encoding.UTF8.GetBytes("includetransitionbin=n\r");
        private static readonly byte[] doIncludeNumScansPerBin = Encoding.UTF8.GetBytes("includenbin=y\r");

        /// <summary>
        /// Single static timer created by startSBE41CommandModeTimer. restartTimer and the callback
        /// both call Change on it, so they need it to exist.
        /// </summary>
        private static System.Threading.Timer SBE41Timer = null;

        /// <summary>
        /// Raw command bytes written unchanged by the matching send methods.
        /// </summary>
        private static byte[] fpCommand = { (byte)0x66, (byte)0x70, (byte)0x0d };
        private static byte[] dsCommand = { (byte)0x64, (byte)0x73, (byte)0x0d };
        private static byte[] dcCommand = { (byte)0x64, (byte)0x63, (byte)0x0d };

        private static byte[] pumponCommand = { (byte)0x70, (byte)0x75, (byte)0x6d, (byte)0x70, (byte)0x6f, (byte)0x6e, (byte)0x0d }; //original ASCII string "pumpon\r"
        private static byte[] pumpoffCommand = { (byte)0x70, (byte)0x75, (byte)0x6d, (byte)0x70, (byte)0x6f, (byte)0x66, (byte)0x66, (byte)0x0d }; //original ASCII string "pumpoff\r"

        private static readonly byte[] qsCommand = { (byte)0x71, (byte)0x73, (byte)0x0d };// original ASCII string "qs\r"
        private static byte[] qsrCommand = { (byte)0x71, (byte)0x73, (byte)0x72, (byte)0x0d };//orignal ASCII string "qsr\r"

        /// <summary>
        /// setPressureCutoff appends the value and terminator to this builder in place and then
        /// sends its whole contents.
        /// </summary>
        private static StringBuilder pcutoff = new StringBuilder("pcutoff=");

        // This command will be followed by a number defining the power cutoff in dBar ie "pcutoff=2"
        private static StringBuilder qs = new StringBuilder("qs");

        private static byte[] outputptsYes = Encoding.UTF8.GetBytes("outputpts=y\r");
        private static byte[] tsWait = Encoding.UTF8.GetBytes("tswait=2\r");

        private static StringBuilder outputptsNo = new StringBuilder("outputpts=n\r");

        private static byte[] stopProfileCommand = Encoding.UTF8.GetBytes("stopprofile\r");

        private static byte[] ddCommand = { (byte)0x64, (byte)0x64, (byte)0x0d };
        private static byte[] daCommand = Encoding.UTF8.GetBytes("da\r");
        private static byte[] dahCommand = Encoding.UTF8.GetBytes("dah\r");
        private static byte[] binaverageCommand = Encoding.UTF8.GetBytes("binaverage\r");
        private static byte[] ptsCommand = { (byte)0x70, (byte)0x74, (byte)0x73, (byte)0x0d };
        private static byte[] crlfCommand = { (byte)0x0a, (byte)0x0d };
        /// <summary>
        /// Set in step 2 of the timer cycle when a PTS sample was requested. The next callback then
        /// sends pts instead of advancing the cycle.
        /// </summary>
        private static bool onePTSSample = false;

        private static StringBuilder sbInArray = new StringBuilder(64);
        private static StringBuilder inSB = new StringBuilder(4096);
        private static StringBuilder sbParsePOnlyErrorMsg = new StringBuilder("Error in SBE41 message parse");
        private static StringBuilder sbTemp2 = new StringBuilder(512);

        // LPF functions for SBE41 pressure
        private static double[][] PFilterCoef = new double[][]
        {
            new double[] { 8.81131298055604e-06, 0.00211708177469335, 0.0240149216743935, 0.102119533086314, 0.225973798612221, 0.291531707078795, 0.225973798612221, 0.102119533086314, 0.0240149216743935, 0.00211708177469335, 8.81131298055604e-06 },
            new double[] { 1.57246287686607e-05, 0.00294876425891433, 0.0281799141639923, 0.106973234459911, 0.221807456935806, 0.280149811105215, 0.221807456935806, 0.106973234459911, 0.0281799141639923, 0.00294876425891433, 1.57246287686607e-05 }
        };

        /// <summary>
        /// Two sets of derivative taps, indexed by filterType. Each set is antisymmetric around a
        /// zero middle tap, so a constant pressure gives zero output and only change across the
        /// nine samples shows as velocity.
        /// </summary>
        private static double[][] VFilterCoef = new double[][]
        {
            new double[] { -0.035538709937166, 0.121018262495538, 0.110204653307495, 0.075228720456011, 0, -0.075228720456011, -0.110204653307495, -0.121018262495538, 0.035538709937166 },
            new double[] { 0.123601865482124, 7.1541838701e-05, 5.171346866e-05, 2.7758225109e-05, 0, -2.7758225109e-05, -5.171346866e-05, -7.1541838701e-05, -0.123601865482124 }
        };
        /// <summary>
        /// Tap counts, 11 per pressure set and 9 per velocity set, bound the filter loops. Each
        /// pressure set is symmetric and its taps sum to one, so a steady pressure leaves the
        /// low-pass unchanged.
        /// </summary>
        private static int[] numPCoef = new int[] { PFilterCoef[0].Length, PFilterCoef[1].Length };
        private static int[] numVCoef = new int[] { VFilterCoef[0].Length, VFilterCoef[1].Length };
        private static double accum = 0;
        /// <summary>
        /// Delay lines hold 64 past values, although the filters read only the first 11 or 9. Index
        /// 0 is the newest sample.
        /// </summary>
        private static int maxDelayLineLength = 64;
        private static double[] PFilterDelayLine = new double[maxDelayLineLength];
        private static double[] VFilterDelayLine = new double[maxDelayLineLength];
        /// <summary>
        /// Histories of filtered pressure and their times in seconds, newest at index 0. The slope
        /// fit reads only the first ss entries.
        /// </summary>
        private static double[] lpfPressureArray = new double[128];
        private static double[] lpfPressureArrayTimeStamps = new double[128];
        /// <summary>
        /// Static loop counter, shared by the filter loops in LPFPressure.
        /// </summary>
        private static int filterIndex;
        /// <summary>
        /// Updated field by field by LPFPressure and processMessage. Being a struct, it is returned
        /// by value, so callers get a copy.
        /// </summary>
        private static LPFResults sbe41LPF;
        /// <summary>
        /// Result of one LPFPressure call. The velocities and slope are computed as older minus
        /// newer pressure, so they are positive when pressure falls.
        /// </summary>
        public struct LPFResults
        {
            public double RawPressure;
            public double LPFPressure;
            public double LPFVelocity;
            public double DiffVelocity;
            public double Diff2Velocity;
            public double slope;
        }

        private static int filterType = 0;// should be 2Hz To start
        /// <summary>
        /// Number of recent points in the least-squares slope fit. At the 3 s period, 40 points
        /// span 117 s; at 1 s they span 39 s.
        /// </summary>
        private static int ss = 40;
        /// <summary>
        /// Working sums for the slope fit. They are static and reset on every call; b ends as the
        /// returned slope.
        /// </summary>
        private static double sx = 0;
        private static double sy = 0;
        private static double sxoss = 0;
        private static double st2 = 0;
        private static double b = 0;
        private static double t = 0;// the slope of p v. time

        public SBE41CTD(string id, string portName, int baudRate, Parity parity,
            int dataBits, System.IO.Ports.StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX)
        {
            // processMessage is handed to NativeUART as the callback for each received record.
            IOPort = new NativeUART(id, new ProcessMessage(this.processMessage), portName, baudRate, parity, dataBits,
                stopBits, readTimeout, writeTimeout, useSTX, STX, 10);
            // Singleton whose velocity PID processMessage drives from DiffVelocity.
            buoyancyEngine = BuoyancyEngine.Instance;
        }

        /// <summary>
        /// Must run before startProfile or the timer, because it opens the port and fills
        /// startProfileCommandBytes. The setup sequence takes about 15.5 s: 5 s after the CRLF, 1 s
        /// after each of the next five steps, and 5.5 s inside setBinParameters.
        /// </summary>
        public void init()
        {
            IOPort.Open();
            // Drops anything already buffered in either direction, so leftover bytes are neither
            // parsed as replies nor sent ahead of the setup commands.
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            Array.Clear(startProfileCommandBytes, 0, startProfileCommandBytes.Length);

            // Copies the encoded text into the preallocated array. Its length was fixed from the
            // builder length, which matches the encoded length only for single-byte characters.
            Array.Copy(Encoding.UTF8.GetBytes(startProfileCommand.ToString()), startProfileCommandBytes, startProfileCommand.Length);

            setCommandMode();

            // Selects coefficient set 0 in LPFPressure and matches the 3 s cycle of the timer
            // callback.
            SV.CtdSamplePeriod = 3;

            sendCRLF();
            Thread.Sleep(5000);

            sendStopProfile();
            Thread.Sleep(1000);

            setPressureCutoff();
            Thread.Sleep(1000);

            sendOutputPTSYesCommand();// should be a "no" for CP but PTS mode required for setting bin parameters
            Thread.Sleep(1000);

            setTSWait();// should be 0 for CP but 2 Hz mode required for setting bin parameters
            Thread.Sleep(1000);


            setBinParameters();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Writes eleven settings in a fixed order, 500 ms apart. Replies are not read here; any
        /// that arrive pass through processMessage like other records.
        /// </summary>
        private void setBinParameters()
        {
            EngrLogger.writeToColumns("Sending 11 bin setup commands");
            IOPort.Write(dontAutoBinAvg, 0, dontAutoBinAvg.Length);
            Thread.Sleep(500);
            IOPort.Write(topBinInterval, 0, topBinInterval.Length);
            Thread.Sleep(500);
            IOPort.Write(topBinSize, 0, topBinSize.Length);
            Thread.Sleep(500);
            IOPort.Write(topBinMax, 0, topBinMax.Length);
            Thread.Sleep(500);
            IOPort.Write(middleBinInterval, 0, middleBinInterval.Length);
            Thread.Sleep(500);
            IOPort.Write(middleBinSize, 0, middleBinSize.Length);
            Thread.Sleep(500);
            IOPort.Write(middleBinMax, 0, middleBinMax.Length);
            Thread.Sleep(500);
            IOPort.Write(bottomBinInterval, 0, bottomBinInterval.Length);
            Thread.Sleep(500);
            IOPort.Write(bottomBinSize, 0, bottomBinSize.Length);
            Thread.Sleep(500);
            IOPort.Write(dontIncludeTransitionBin, 0, dontIncludeTransitionBin.Length);
            Thread.Sleep(500);
            IOPort.Write(doIncludeNumScansPerBin, 0, doIncludeNumScansPerBin.Length);
            Thread.Sleep(500);
        }

        /// <summary>
        /// The first callback fires after 500 ms. The 3000 ms period matters little, because every
        /// callback re-arms the timer with its own due time and period.
        /// </summary>
        public void startSBE41CommandModeTimer()
        {
            SBE41Timer = new System.Threading.Timer(SBE41CommandModeTimerCallback, null, 500, 3000);
            SBE41TimerStopped = false;
        }

        /// <summary>
        /// Only sets a flag. The timer keeps firing until the callback reaches a stop point, so
        /// callers should watch SBE41TimerStopped.
        /// </summary>
        public void stopTimer()
        {
            stopSBE41Timer = true;
        }

        /// <summary>
        /// Needs the timer created by startSBE41CommandModeTimer. Clears the stop flag and resumes
        /// the cycle at whatever step timerState holds.
        /// </summary>
        public void restartTimer(int dueTime, int period)
        {
            stopSBE41Timer = false;
            SBE41Timer.Change(dueTime, period);
            SBE41TimerStopped = false;
        }

        public void sendFastPressure()
        {
            IOPort.Write(fpCommand, 0, fpCommand.Length);
        }

        public void sendDS()
        {
            EngrLogger.writeToColumns("Sending ds command");
            IOPort.Write(dsCommand, 0, dsCommand.Length);
        }

        public void sendDC()
        {
            EngrLogger.writeToColumns("Sending dc command");
            IOPort.Write(dcCommand, 0, dcCommand.Length);
        }

        public void sendPumpon()
        {
            EngrLogger.writeToColumns("Sending pumpon command");
            IOPort.Write(pumponCommand, 0, pumponCommand.Length);
        }

        public void sendPumpoff()
        {
            EngrLogger.writeToColumns("Sending pumpoff command");
            IOPort.Write(pumpoffCommand, 0, pumpoffCommand.Length);
        }

        public void sendQS()
        {
            // the first qs command sent usually results in a response but not getting received by the port handler
            // so qs is sent again at start of mission for assurance
            IOPort.Write(qsCommand, 0, qsCommand.Length);
        }

        public void resetSBE41()
        {
            sendQSR(); //qs and qsr inside resetSBE41 are largely a debugging kludge
            Thread.Sleep(2000);
            sendCRLF();
        }

        public void sendQSR()
        {
            EngrLogger.writeToColumns("Sending qsr command");
            IOPort.Write(qsrCommand, 0, qsrCommand.Length);
        }

        /// <summary>
        /// The byte count comes from the builder length, which equals the encoded length for this
        /// single-byte text.
        /// </summary>
        private void setPressureCutoff()
        {
            pcutoff.Append(1.ToString());
            pcutoff.Append("\r");
            EngrLogger.writeToColumns(pcutoff.ToString());
            IOPort.Write(Encoding.UTF8.GetBytes(pcutoff.ToString()), 0, pcutoff.Length);
        }

        private void sendQSCommand()
        {
            IOPort.Write(Encoding.UTF8.GetBytes(qs.ToString()), 0, qs.Length);
        }

        private void sendOutputPTSYesCommand()
        {
            EngrLogger.writeToColumns("Sending outputPTSyes");
            IOPort.Write(outputptsYes, 0, outputptsYes.Length);
        }

        private void setTSWait()
        {
            EngrLogger.writeToColumns("Sending tsWait");
            IOPort.Write(tsWait, 0, tsWait.Length);
        }

        private void sendOutputPTSNoCommand()
        {
            EngrLogger.writeToColumns("Sending outputPTSNo");
            IOPort.Write(Encoding.UTF8.GetBytes(outputptsNo.ToString()), 0, outputptsNo.Length);
        }

        /// <summary>
        /// Sends the bytes prepared in init. waitForResponse calls it for commands.startProfile.
        /// </summary>
        public void startProfile()
        {
            IOPort.Write(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
        }

        public void sendStopProfile()
        {
            EngrLogger.writeToColumns("Sending SBE41 stopProfile");
            IOPort.Write(stopProfileCommand, 0, stopProfileCommand.Length);
        }

        public void dumpData()
        {
            EngrLogger.writeToColumns("Sending dd command");
            IOPort.Write(ddCommand, 0, ddCommand.Length);
        }

        public void dumpBinnedData()
        {
            EngrLogger.writeToColumns("Sending da command");
            IOPort.Write(daCommand, 0, daCommand.Length);
        }

        public void dumpBinnedDataHex()
        {
            EngrLogger.writeToColumns("Sending dah command");
            IOPort.Write(dahCommand, 0, dahCommand.Length);
        }

        public void sendBinAverage()
        {
            EngrLogger.writeToColumns("Sending binaverage");
            IOPort.Write(binaverageCommand, 0, binaverageCommand.Length);
        }

        public void sendPTS()
        {
            IOPort.Write(ptsCommand, 0, ptsCommand.Length);
        }

        public void sendCRLF()
        {
            IOPort.Write(crlfCommand, 0, crlfCommand.Length);
        }

        /// <summary>
        /// Reverse of setCommandMode. It sends qsr and waits a second, then drops DR and raises
        /// Mode, and waits again before returning.
        /// </summary>
        public void exitCommandMode()
        {
            sendQSR();
            Thread.Sleep(1000);
            DR.Write(false);
            Mode.Write(true);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Mode goes low before DR goes high, with a 1 ms gap between the two edges.
        /// </summary>
        public void setCommandMode()
        {
            Mode.Write(false);
            Thread.Sleep(1);
            DR.Write(true);
        }

        /// <summary>
        /// Each fast-pressure cycle is fp, then CRLF, then a pause. A PTS request is served as one
        /// extra step after a completed cycle. Each step re-arms the timer with its pause as the due
        /// time, so the next callback waits that long.
        /// </summary>
        private void SBE41CommandModeTimerCallback(object state)
        {
            // A pending PTS request takes precedence over the cycle. It is set only in case 2, so
            // it runs between two complete cycles.
            if (onePTSSample)
            {
                sendPTS();
                onePTSSample = false;
                if (stopSBE41Timer)
                {
                    SBE41Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    SBE41TimerStopped = true;
                }
                else
                {
                    // The next callback starts a new cycle at step 0, 10 s after the pts request.
                    SBE41Timer.Change(10000, 10000);
                    SBE41TimerStopped = false;
                }
            }
            else
            {
                // Timing: fp at 0 s, CRLF at 1.0 s, cycle end at 1.5 s, and the next fp at 3.0 s.
                // This gives the 3 s period that init stores in SV.CtdSamplePeriod.
                switch (timerState)
                {
                    case 0:
                        sendFastPressure();
                        timerState = 1;
                        SBE41Timer.Change(1000, 1000);
                        break;
                    case 1:
                        sendCRLF();
                        timerState = 2;
                        SBE41Timer.Change(500, 500);
                        break;
                    case 2:
                        timerState = 0;
                        // A request made mid-cycle waits until this step, and the pts then goes
                        // out 1.5 s later.
                        if (sbe41SamplePTS)
                        {
                            onePTSSample = true;
                            sbe41SamplePTS = false;
                        }
                        // Disarming with Infinite stops all further callbacks until restartTimer
                        // re-arms the timer.
                        if (stopSBE41Timer)
                        {
                            SBE41Timer.Change(Timeout.Infinite, Timeout.Infinite);
                            SBE41TimerStopped = true;
                        }
                        else
                        {
                            SBE41Timer.Change(1500, 1500);
                            SBE41TimerStopped = false;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the pressure from one record, or NaN. It accepts a pressure-only line starting
        /// with a space, or a three-field comma line whose first field is returned; the two are
        /// told apart by where the first zero byte falls. Any other record gives NaN, including one
        /// with no zero byte.
        /// </summary>
        public double parse(byte[] inBytes)
        {
            double parsedResult = double.NaN;
            double salinity = double.NaN;
            double t = double.NaN;
            int indexCR = -1;
            int indexLF = -1;
            int indexNull = -1;
            int positionComma1 = 0;
            int indexComma = 0;

            if (SV.CurrentState == CPFStates.LAUNCH) return double.NaN;   // To prevent SBE messages from being logged during LAUNCH, they seem to be garbled and confusing, and they are interspersed
            // The position of the first zero byte serves as the text length. IndexOf gives -1 when
            // there is none, which fails both shape tests.
            indexNull = Array.IndexOf(inBytes, (byte)0x00);
            // Pressure-only shape: the first byte is a space and the first zero byte is at index 8
            // to 10, so the text is 8 to 10 bytes long.
            if ((inBytes[0] == 0x20) && (indexNull <= 10) && (indexNull >= 8))
            {
                inSB.Clear();
                inSB.Append(Encoding.UTF8.GetChars(inBytes));
                try
                {
                    indexCR = Array.IndexOf(inBytes, (byte)0x0d);
                    indexLF = Array.IndexOf(inBytes, (byte)0x0a);
                    // CR must be at index 8 or later and LF at 9 or later. A line with either
                    // terminator missing or too early gives NaN.
                    if ((indexCR >= 8) && (indexLF >= 9))
                    {
                        try
                        {
                            // CR and LF are replaced in place rather than removed, so the text
                            // keeps its length.
                            inSB.Replace('\r', '\0');
                            inSB.Replace('\n', '\0');
                        }
                        catch
                        {
                            sbTemp.Clear();
                            sbTemp.Append("SBE41 /r/n .Replace error location 1 string: ");
                            sbTemp.Append(inSB);
                            EngrLogger.writeToColumns(sbTemp);
                        }
                        // A parse failure lands in the outer catch, which counts the error and
                        // returns NaN.
                        parsedResult = double.Parse(inSB.ToString());
                    }
                    else
                        parsedResult = double.NaN;
                }
                catch
                {
                    ErrorHandler.incrParsePOnlyErrors();
                    EngrLogger.writeToColumns("Error parsing pressure");
                    parsedResult = double.NaN;
                }

            }
            else if (((indexNull <= 29) && (indexNull >= 27)) && (numberOfCommas(inBytes) == 2))
            {
                inSB.Clear();
                inSB.Append(Encoding.UTF8.GetChars(inBytes));
                sbTemp.Clear();
                sbTemp.Append("SBE41 parse PTS in chars: ");
                sbTemp.Append(inSB);
                try
                {
                    // The text before the first comma is cut from a copy and parsed; that value
                    // becomes the returned pressure.
                    indexComma = Array.IndexOf(inBytes, (byte)44);
                    sbTemp.Clear();
                    sbTemp.Append(inSB);
                    sbTemp.Remove(indexComma, sbTemp.Length - indexComma);
                    parsedResult = double.Parse(sbTemp.ToString());
                    // Field two lies between the commas and field three after the second comma.
                    // Both are parsed into locals only, but a failure in either still reaches the
                    // catch.
                    positionComma1 = Array.IndexOf(inBytes, (byte)44);
                    indexComma = Array.IndexOf(inBytes, (byte)44, positionComma1 + 1);
                    sbTemp.Clear();
                    sbTemp.Append(inSB);
                    sbTemp.Remove(indexComma, sbTemp.Length - indexComma);
                    sbTemp.Remove(0, positionComma1 + 1);
                    t = double.Parse(sbTemp.ToString());
                    sbTemp.Clear();
                    sbTemp.Append(inSB);
                    sbTemp.Remove(0, indexComma + 1);
                    try
                    {
                        sbTemp.Replace('\r', '\0');
                        sbTemp.Replace('\n', '\0');
                    }
                    catch
                    {
                        sbTemp2.Clear();
                        sbTemp2.Append("SBE41 /r/n .Replace error location 2 string:");
                        sbTemp2.Append(sbTemp);
                        EngrLogger.writeToColumns(sbTemp2);
                    }

                    salinity = double.Parse(sbTemp.ToString());
                }
                catch
                {
                    ErrorHandler.incrParsePOnlyErrors();
                    EngrLogger.writeToColumns("Error parsing P only");
                    // Sets NaN even if the first field parsed, so a bad later field discards the
                    // whole record.
                    parsedResult = double.NaN;
                }
            }

            return parsedResult;
        }

        /// <summary>
        /// Counts comma bytes across the whole array, including any after the first zero byte.
        /// </summary>
        private int numberOfCommas(byte[] inBytes)
        {
            int commaCount = 0;
            for (int i = 0; i < inBytes.Length; i++)
            {
                if (inBytes[i] == 44) commaCount++;
            }
            return commaCount;
        }

        /// <summary>
        /// Same pressure-only parsing as the first branch of parse, but without the LAUNCH,
        /// leading-space and zero-byte checks.
        /// </summary>
        public double parsePOnly(byte[] inBytes)
        {
            double parsedResult = double.NaN;
            int indexCR = -1;
            int indexLF = -1;

            inSB.Clear();
            inSB.Append(Encoding.UTF8.GetChars(inBytes));

            try
            {
                indexCR = Array.IndexOf(inBytes, (byte)0x0d);
                indexLF = Array.IndexOf(inBytes, (byte)0x0a);
                if ((indexCR >= 8) && (indexLF >= 9))
                {
                    try
                    {
                        inSB.Replace('\r', '\0');
                        inSB.Replace('\n', '\0');
                    }
                    catch
                    {
                        sbTemp.Clear();
                        sbTemp.Append("SBE41 /r/n .Replace error location 3 string: ");
                        sbTemp.Append(inSB);
                        EngrLogger.writeToColumns(sbTemp);
                    }
                    parsedResult = double.Parse(inSB.ToString());

                }
                else
                    parsedResult = double.NaN;
            }
            catch
            {
                ErrorHandler.incrParsePOnlyErrors();
                EngrLogger.writeToColumns("Error in parsePOnly");
                parsedResult = double.NaN;
            }

            return parsedResult;

        }
        /// <summary>
        /// Read access to the latest static filter results. LPFPressure writes the backing field
        /// directly, not through the setter.
        /// </summary>
        public LPFResults SBE41LPF
        {
            get { return sbe41LPF; }
            private set { sbe41LPF = value; }
        }

        /// <summary>
        /// Pushes one sample through a low-pass FIR, a derivative FIR on the low-passed values and
        /// a 40-point least-squares slope, and returns all results. Histories are static, so calls
        /// must come one per sample in time order. initialize fills them with the current value, so
        /// outputs start flat instead of ramping from zeros. timeStamp is in seconds.
        /// </summary>
        public LPFResults LPFPressure(double pressureSample, double timeStamp, bool initialize)
        {
            double samplePeriod = 3;

            // A period of 1 selects set 1. Any other value selects set 0 with a 3 s period, so a
            // stored 2 is treated as 3.
            if (SV.CtdSamplePeriod == 1)
            {
                filterType = 1;
                samplePeriod = 1;
            }
            else
            {
                filterType = 0;
                samplePeriod = 3;
            }

            if (initialize)
            {
                EngrLogger.writeToColumns("Initializing SBE 41 LPF");
                for (filterIndex = 0; filterIndex < maxDelayLineLength; filterIndex++)
                {
                    PFilterDelayLine[filterIndex] = pressureSample;
                }
            }
            accum = 0;
            // Slot 1 still holds the previous sample, because the previous call shifted the line
            // at its end.
            PFilterDelayLine[0] = pressureSample;
            for (filterIndex = 0; filterIndex < numPCoef[filterType]; filterIndex++)
            {
                accum += PFilterCoef[filterType][filterIndex] * PFilterDelayLine[filterIndex];
            }
            sbe41LPF.RawPressure = pressureSample;
            sbe41LPF.LPFPressure = accum;
            // At a 3 s period, a previous pressure of 100.6 dbar and a current one of 100.0 give
            // DiffVelocity 0.2. Diff2Velocity uses the sample two back, over 6 s.
            sbe41LPF.DiffVelocity = (PFilterDelayLine[1] - PFilterDelayLine[0]) / samplePeriod;
            sbe41LPF.Diff2Velocity = (PFilterDelayLine[2] - PFilterDelayLine[0]) / (2.0 * samplePeriod);

            if (initialize)
            {
                // Back-fills the history with the current filtered value and timestamps stepping
                // back one period, for example 1000, 997, 994 s. This gives the slope fit distinct
                // times.
                for (int ii = 0; ii < 128; ii++)
                {
                    lpfPressureArray[ii] = sbe41LPF.LPFPressure;
                    lpfPressureArrayTimeStamps[ii] = timeStamp - ii * samplePeriod;

                }
            }
            lpfPressureArray[0] = sbe41LPF.LPFPressure;
            lpfPressureArrayTimeStamps[0] = timeStamp;

            sx = 0;
            sy = 0;
            for (int ii = 0; ii < ss; ii++)
            {
                sx += lpfPressureArrayTimeStamps[ii];
                sy += lpfPressureArray[ii];
            }
            sxoss = sx / ss;            // mean time stamp, eg 20000 mean of 20001, 20002, 20003, 20004 is 20002

            st2 = 0;
            b = 0;

            // Centring the times makes their sum zero, so b divided by st2 is the least-squares
            // slope, negated to match the velocity sign. If all timestamps are equal, st2 is zero
            // and the slope is NaN.
            for (int ii = 0; ii < ss; ii++)
            {
                t = lpfPressureArrayTimeStamps[ii] - sxoss;// the origin is now the mean time stamp for purposes of getting slope
                st2 += t * t;
                b += t * lpfPressureArray[ii];
            }
            b = -b / st2;
            sbe41LPF.slope = b;

            if (initialize)
            {
                for (filterIndex = 0; filterIndex < maxDelayLineLength; filterIndex++)
                {
                    VFilterDelayLine[filterIndex] = sbe41LPF.LPFPressure;
                }
            }
            accum = 0;
            // The derivative filter runs on the low-passed pressure, not the raw sample.
            VFilterDelayLine[0] = sbe41LPF.LPFPressure;
            for (filterIndex = 0; filterIndex < numVCoef[filterType]; filterIndex++)
            {
                accum += VFilterCoef[filterType][filterIndex] * VFilterDelayLine[filterIndex];
            }
            // With the taps applied newest-first, negating and dividing by the period gives
            // pressure fall per second. A steady rise of 0.6 dbar per 3 s sample gives roughly
            // -0.2.
            sbe41LPF.LPFVelocity = -1.0 * accum / samplePeriod;

            // Every delay line and history is shifted one slot older only after all outputs are
            // computed; the oldest value is dropped.
            for (filterIndex = maxDelayLineLength - 2; filterIndex >= 0; filterIndex--)
            {
                PFilterDelayLine[filterIndex + 1] = PFilterDelayLine[filterIndex];
            }
            for (filterIndex = maxDelayLineLength - 2; filterIndex >= 0; filterIndex--)
            {
                VFilterDelayLine[filterIndex + 1] = VFilterDelayLine[filterIndex];
            }

            for (int ii = 126; ii >= 0; ii--)
            {
                lpfPressureArray[ii + 1] = lpfPressureArray[ii];
                lpfPressureArrayTimeStamps[ii + 1] = lpfPressureArrayTimeStamps[ii];
            }



            return sbe41LPF;
        }

        // STATE MACHINE for sent command, e,g, get the right response before
        // transitioning to next state or moving on
        public static bool waitingForResponse = false;
        /// <summary>
        /// Set by checkResponse when the expected text arrives; waitForResponse reads it and resets
        /// it.
        /// </summary>
        private static bool gotResponse = false;
        /// <summary>
        /// Reply texts that waitForResponse copies into expectedResponse. dd, da and dah share the
        /// same text.
        /// </summary>
        private static readonly StringBuilder dsResponse = new StringBuilder("real-time output is P");

        private static readonly StringBuilder dcResponse = new StringBuilder("POFFSET");
        private static readonly StringBuilder crlfResponse = new StringBuilder("S>");
        private static readonly StringBuilder startProfileResponse = new StringBuilder("profile started");
        private static readonly StringBuilder stopProfileResponse = new StringBuilder("profile stopped");
        private static readonly StringBuilder ddResponse = new StringBuilder("upload complete");
        private static readonly StringBuilder daResponse = new StringBuilder("upload complete");
        private static readonly StringBuilder dahResponse = new StringBuilder("upload complete");
        private static readonly StringBuilder binaverageResponse = new StringBuilder("done");

        /// <summary>
        /// Holds the expected reply bytes, and expectedResponseLength says how many are in use. The
        /// texts above are well under 64 bytes.
        /// </summary>
        private static byte[] expectedResponse = new byte[64];
        private static int expectedResponseLength = 0;

        /// <summary>
        /// Counts sends of the current command; it is reset on success or when giving up.
        /// </summary>
        private static int numRetries = 0;
        private static readonly int maxNumRetries = 3;
        private static TimeSpan wfrStartTime = new TimeSpan();
        /// <summary>
        /// Each send gets 40 s of machine time before it counts as timed out.
        /// </summary>
        private static readonly TimeSpan wfrTimeout = new TimeSpan(0, 0, 40);

        public static double maxPressureThisProfile = double.NaN;

        /// <summary>
        /// Comment texts written into the engineering log columns by processMessage.
        /// </summary>
        private static readonly StringBuilder SBE41Header = new StringBuilder("SBE41 Message");
        private static readonly StringBuilder unParsedSBE41Header = new StringBuilder("Unparsed SBE41 Message");
        private static readonly StringBuilder velPIDHeader = new StringBuilder("Vel PID Values");
        private static BuoyancyEngine.PIDLogValues pidLogValues;

        /// <summary>
        /// Waits for an SBE response and returns 1 if received, -1 if retries are exhausted, else 0
        /// </summary>
        /// <returns></returns>
        public int waitForResponse(commands commandNum)
        {

            if (waitingForResponse)
            {
                if (gotResponse)
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    return 1;
                }
                else if (Utility.GetMachineTime() - wfrStartTime > wfrTimeout)
                {
                    // Trace: the sends leave numRetries at 1, 2, 3 and then 4, and only the
                    // timeout after the fourth send exceeds 3 and returns -1.
                    if (numRetries > maxNumRetries)
                    {
                        waitingForResponse = false;
                        numRetries = 0;
                        gotResponse = false;
                        EngrLogger.writeToColumns("ERROR: exceed number wait for retries in SBE41CTD");
                        return -1;
                    }
                    else
                    {
                        waitingForResponse = false;
                        return 0;
                    }
                }
                else
                    return 0;
            }

            else
            {
                Array.Clear(expectedResponse, 0, expectedResponse.Length);
                switch (commandNum)// set expectedResponse & send command
                {
                    case SBE41CTD.commands.ds:
                        Array.Copy(Encoding.UTF8.GetBytes(dsResponse.ToString()), expectedResponse, dsResponse.Length);
                        expectedResponseLength = dsResponse.Length;
                        sendDS();
                        break;
                    case SBE41CTD.commands.dc:
                        Array.Copy(Encoding.UTF8.GetBytes(dcResponse.ToString()), expectedResponse, dcResponse.Length);
                        expectedResponseLength = dcResponse.Length;
                        sendDC();
                        break;
                    case SBE41CTD.commands.crlf:
                        Array.Copy(Encoding.UTF8.GetBytes(crlfResponse.ToString()), expectedResponse, crlfResponse.Length);
                        expectedResponseLength = crlfResponse.Length;
                        sendCRLF();
                        break;
                    case SBE41CTD.commands.startProfile:
                        Array.Copy(Encoding.UTF8.GetBytes(startProfileResponse.ToString()), expectedResponse, startProfileResponse.Length);
                        expectedResponseLength = startProfileResponse.Length;
                        startProfile();
                        break;
                    case SBE41CTD.commands.stopProfile:
                        Array.Copy(Encoding.UTF8.GetBytes(stopProfileResponse.ToString()), expectedResponse, stopProfileResponse.Length);
                        expectedResponseLength = stopProfileResponse.Length;
                        sendStopProfile();
                        break;
                    case SBE41CTD.commands.binaverage:
                        Array.Copy(Encoding.UTF8.GetBytes(binaverageResponse.ToString()), expectedResponse, binaverageResponse.Length);
                        expectedResponseLength = binaverageResponse.Length;
                        sendBinAverage();
                        break;
                    case SBE41CTD.commands.dd:
                        Array.Copy(Encoding.UTF8.GetBytes(ddResponse.ToString()), expectedResponse, ddResponse.Length);
                        expectedResponseLength = ddResponse.Length;
                        dumpData();
                        break;
                    case SBE41CTD.commands.da:
                        Array.Copy(Encoding.UTF8.GetBytes(daResponse.ToString()), expectedResponse, daResponse.Length);
                        expectedResponseLength = daResponse.Length;
                        dumpBinnedData();
                        break;
                    case SBE41CTD.commands.dah:
                        Array.Copy(Encoding.UTF8.GetBytes(dahResponse.ToString()), expectedResponse, dahResponse.Length);
                        expectedResponseLength = dahResponse.Length;
                        dumpBinnedDataHex();
                        break;
                }// end of state machine
                // Clock, counter and flags are set after the write. A commands value with no case,
                // such as none, sends nothing but still starts a wait.
                wfrStartTime = Utility.GetMachineTime();
                numRetries++;
                gotResponse = false;
                waitingForResponse = true;
                return 0;
            }
        }

        /// <summary>
        /// Matches only while a wait is active, and only records strictly longer than the expected
        /// text; the 2-byte prompt text needs a record of at least 3 bytes. A non-negative result
        /// from Arrays.Contains counts as a match anywhere in the record.
        /// </summary>
        public void checkResponse(byte[] response)
        {
            int responseLength = response.Length;
            if (waitingForResponse)
            {
                if (responseLength > expectedResponseLength)
                {
                    if (Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                    {
                        gotResponse = true;
                    }
                }
            }
        }

        /// <summary>
        /// maxPressureThisProfile is compared only in the listed states; pressures seen in any
        /// other state are ignored.
        /// </summary>
        private void checkMaxPressureThisProfile(double currentPressure)
        {
            if (SV.CurrentState == CPFStates.BOTTOM
                || SV.CurrentState == CPFStates.SURFACE
                || SV.CurrentState == CPFStates.n_BOTTOMDELAY
                || SV.CurrentState == CPFStates.n_BUOYINCR
                || SV.CurrentState == CPFStates.LAUNCH
                || SV.CurrentState == CPFStates.n_PROFILING
                || SV.CurrentState == CPFStates.n_SMALLHORIZ)
            {
                if (currentPressure > maxPressureThisProfile)
                    maxPressureThisProfile = currentPressure;
            }
        }


        /// <summary>
        /// Records with a negative error code are only logged. Otherwise command echoes and the
        /// banner are skipped, the rest are parsed and filtered, and every error-free record is
        /// offered to checkResponse.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            double pressure = double.NaN; //initial value


            if (qRecord.errorCode >= 0)
            {
                // Skip command echoes
                if ((qRecord.byteArray[0] == 0x53) &&       //'S'
                    (qRecord.byteArray[1] == 0x3e) &&       //'>'
                    (qRecord.byteArray[2] == 0x66) &&       //'f'
                    (qRecord.byteArray[3] == 0x70))         //'p'
                {
                    // Ignore this
                }

                else if ((qRecord.byteArray[0] == 0x53) &&       //'S'
                  (qRecord.byteArray[1] == 0x42) &&              //'B'
                  (qRecord.byteArray[2] == 0x45) &&              //'E'
                  (qRecord.byteArray[3] == 0x20) &&              //' '
                  (qRecord.byteArray[4] == 0x34) &&              //'4'
                  (qRecord.byteArray[5] == 0x31))                //'1'
                {
                    // Ignore this
                }
                else
                {
                    // SV.Pressure is overwritten even when parse returns NaN.
                    pressure = parse(qRecord.byteArray);
                    SV.Pressure = pressure;

                    if (SciLogger.samplingInstruments)
                    {
                        // Every parsed-or-not record that is not an echo or banner goes to the
                        // science log while sampling is on.
                        SciLogger.logSciSample(QRecordType.CTD, qRecord.byteArray);
                    }

                    // NaN fails both comparisons, so unparsed records take the else branch. Valid
                    // values lie strictly between -5 and 5000.
                    if ((pressure > -5.0) && (pressure < 5000)) //check for valid number and reset PTimeStamp in SV if good.
                    {
                        sbe41LPF.RawPressure = pressure;
                        SV.PressureTimeStamp = DateTime.Now;
                        checkMaxPressureThisProfile(pressure);

                        // Ticks count 100 ns, so dividing by 10^7 gives the timestamp in seconds
                        // used by the slope fit.
                        lpfResults = LPFPressure(sbe41LPF.RawPressure, qRecord.timeStamp.Ticks / 1e7, false);
                        if (SV.RunPVPID)
                        {
                            if (SV.RunPVPID)
                            {
                                // The PID is fed the two-point DiffVelocity, not the filtered
                                // LPFVelocity.
                                pidLogValues = buoyancyEngine.PIDPlatformVelocity(SV.PVSetPoint, lpfResults.DiffVelocity);

                                if (missionConfig.verbosityLevel > 2)
                                {
                                    EngrLogger.writeToColumns(
                                        EngrLogger.ColumnNums.dateTime,
                                        qRecord.timeStamp,
                                        EngrLogger.ColumnNums.state,
                                        qRecord.state,
                                        EngrLogger.ColumnNums.comment,
                                        velPIDHeader,
                                        EngrLogger.ColumnNums.PID_SP,
                                        pidLogValues.setPoint,
                                        EngrLogger.ColumnNums.PID_PV,
                                        pidLogValues.PV,
                                        EngrLogger.ColumnNums.PID_y1,
                                        pidLogValues.y1,
                                        EngrLogger.ColumnNums.PID_y2,
                                        pidLogValues.y2,
                                        EngrLogger.ColumnNums.PID_I,
                                        pidLogValues.I,
                                        EngrLogger.ColumnNums.PID_v,
                                        pidLogValues.v,
                                        EngrLogger.ColumnNums.PID_u,
                                        pidLogValues.u,
                                        EngrLogger.ColumnNums.PID_uCPS,
                                        pidLogValues.uCPS,
                                        EngrLogger.ColumnNums.PID_h,
                                        pidLogValues.h);
                                }
                            }
                        }
                        // The full per-sample filter record is logged only above verbosity level
                        // 2.
                        if (missionConfig.verbosityLevel > 2)
                        {
                            EngrLogger.writeToColumns(
                            EngrLogger.ColumnNums.dateTime,
                            qRecord.timeStamp,
                            EngrLogger.ColumnNums.state,
                            qRecord.state,
                            EngrLogger.ColumnNums.comment,
                            SBE41Header,
                            EngrLogger.ColumnNums.CTDSalinity, // need new column for SBE41 data
                            qRecord.byteArray,
                            EngrLogger.ColumnNums.SBE41Pressure,
                            lpfResults.RawPressure,
                            EngrLogger.ColumnNums.SBE41LPFPressure,
                            lpfResults.LPFPressure,
                            EngrLogger.ColumnNums.SBE41LPFVelocity,
                            lpfResults.LPFVelocity,
                            EngrLogger.ColumnNums.SBE41DiffVelocity,
                            lpfResults.DiffVelocity,
                            EngrLogger.ColumnNums.SBE41Diff2Velocity,
                            lpfResults.Diff2Velocity,
                            EngrLogger.ColumnNums.SBE41Slope,
                            lpfResults.slope,
                            EngrLogger.ColumnNums.CTDSamplePeriod,
                            SV.CtdSamplePeriod);
                        }
                    }
                    else
                    {
                        // Records that failed parsing or fell outside the range are logged raw.
                        // During LAUNCH, where parse returns NaN, each is also saved as CP science
                        // data.
                        EngrLogger.writeToColumns(
                            EngrLogger.ColumnNums.dateTime,
                            qRecord.timeStamp,
                            EngrLogger.ColumnNums.state,
                            qRecord.state,
                            EngrLogger.ColumnNums.comment,
                            unParsedSBE41Header,
                            EngrLogger.ColumnNums.CTDSalinity, // need new column for SBE41 data
                            qRecord.byteArray);
                        if (SV.CurrentState == CPFStates.LAUNCH)
                            SciLogger.logSciCPData(qRecord.byteArray);
                    }
                }

                // Runs for skipped echoes and banners too, so reply text in any error-free record
                // can end a wait.
                if (waitingForResponse)
                    checkResponse(qRecord.byteArray);
            }
            else
            {
                // Records with a negative error code are logged with their raw bytes and never
                // reach parse or checkResponse.
                sbTemp.Clear();
                sbTemp.Append("Error in SBE41 Message: ");
                EngrLogger.writeToColumns(
                    EngrLogger.ColumnNums.dateTime,
                    qRecord.timeStamp,
                    EngrLogger.ColumnNums.state,
                    qRecord.state,
                    EngrLogger.ColumnNums.comment,
                    sbTemp,
                    EngrLogger.ColumnNums.CTDSalinity, // need new column for SBE41 data
                    qRecord.byteArray);
            }
        }
    }
}
