using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using GHI.Utilities;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SensorModules;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// A management class for the SBE41 CTD.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The <see cref="SBE41CTD"/> has an <see cref="SBE41CTD.init"/> method and a number of commands that
    /// are documented in the <see href="CTD_Sensor_V1.0.1.doc">Sea-Bird conductivity and temperature sensor software manual</see>.
    /// </para>
    /// <para>
    /// The CTD <b>pressure offset</b> must be zeroed before each deployment.  Not doing so will cause
    /// an error in depth calculaton that can be as large as the difference between the local
    /// atmospheric pressure when the instrument was manufactured and the surface pressure during
    /// the deployment.  This pressure offset can be zeroed by first making a 
    /// <see cref="SBE41CTD.setCommandMode"/> call, then a <see cref="SBE41CTD.sendDC"/> call followed by
    /// 5 seconds of sleep, <see cref="SBE41CTD.sendDS"/> call followed by another 5 seconds of sleep 
    /// and then a <see cref="SBE41CTD.exitCommandMode"/> call.  This will cause 
    /// the circuitry of the CTD to find the median raw pressure from the sensor.
    /// </para>
    /// <para>
    ///  Entering <see cref="SBE41CTD"/> and <see cref="SBE41CTD.powerDown"/> reset the pressure offset, while single
    ///  and low power entries into command mode preserve the offset until the next unit reset.
    ///  </para>
    /// </remarks>
    public class SBE41CTD
    {
        private const int defaultMaxNumRetries = 3;
        private const int stuckPressureLimit = 20;
        private const int rawPressureDelayLineLength = 32;

        #region properties

        public int samplePeriod { get; private set; }

        #endregion

        #region fields
        /// <summary>
        /// Pin that represents DR.  This pin is used to toggle command mode
        /// </summary>
        private static OutputPort DR = new OutputPort(CPUPins.CTD_DR, false);
        /// <summary>
        /// Pin that represents "not" Mode.  This pin is used to toggle command mode
        /// </summary>
        private static OutputPort Mode = new OutputPort(CPUPins.CTD_MODE, true);

        private BuoyancyEngine buoyancyEngine;

        /// <summary>
        /// Used for debugging
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(512);

        /// <summary>
        /// Used to start logging from the CTD.  Need the 5 to give CTD the time to start
        /// </summary>
        private static readonly StringBuilder startProfileCommand = new StringBuilder("startprofile5\r");

        /// <summary>
        /// startprofile command as bytes
        /// </summary>
        private static byte[] startProfileCommandBytes = new byte[startProfileCommand.Length];

        #region bin averaging CTD commands

        /// <summary>
        /// CTD command, configures CTD to NOT automatically do bin averaging on outputs, only happens when bin average methods are used
        /// </summary>
        private static readonly byte[] dontAutoBinAvg = Encoding.UTF8.GetBytes("autobinavg=n\r");
        /// <summary>
        /// CTD command, configures CTD to automatically do bin averaging on outputs, should NOT be used with other bin command in this section
        /// </summary>
        private static readonly byte[] doAutoBinAvg = Encoding.UTF8.GetBytes("autobinavg=y\r");


        /// <summary>
        /// CTD command, amount between top bin boundaries - in dbar
        /// Using 2 because of CTD bug that erroneously hides the first bin of each zone, so the 0 - 2 dbar bin would be lost
        /// </summary>
        private static readonly byte[] topBinInterval = Encoding.UTF8.GetBytes("top_bin_interval=2\r");
        /// <summary>
        /// CTD command, number of bins in the top zone - not counting those hidden due to the bug
        /// </summary>
        private static readonly byte[] topBinSize = Encoding.UTF8.GetBytes("top_bin_size=2\r");
        /// <summary>
        /// CTD command, max dbar of the top zone
        /// </summary>
        private static readonly byte[] topBinMax = Encoding.UTF8.GetBytes("top_bin_max=10\r");

        /// <summary>
        /// CTD command, amount between middle zone boundaries - in dbar
        /// </summary>
        private static readonly byte[] middleBinInterval = Encoding.UTF8.GetBytes("middle_bin_interval=2\r");
        /// <summary>
        /// CTD command, number of bins in the middle zone - not counting those hidden due to the bug
        /// </summary>
        private static readonly byte[] middleBinSize = Encoding.UTF8.GetBytes("middle_bin_size=2\r");
        /// <summary>
        /// CTD command, max dbar of the middle zone
        /// </summary>
        private static readonly byte[] middleBinMax = Encoding.UTF8.GetBytes("middle_bin_max=20\r");

        /// <summary>
        /// CTD command, amount between bottom zone boundaries - in dbar
        /// </summary>
        private static readonly byte[] bottomBinInterval = Encoding.UTF8.GetBytes("bottom_bin_interval=2\r");
        /// <summary>
        /// CTD command, number of bins in the bottom zone - not counting those hidden due to the bug
        /// </summary>
        private static readonly byte[] bottomBinSize = Encoding.UTF8.GetBytes("bottom_bin_size=2\r");

        /// <summary>
        /// CTD command, some binaverages include a "transition bin", we will not use this layer of binning and 
        /// will only use the static bins.
        /// </summary>
        private static readonly byte[] dontIncludeTransitionBin = Encoding.UTF8.GetBytes("includetransitionbin=n\r");
        /// <summary>
        /// CTD command, the number of samples gathered for each bin is important information
        /// </summary>
        private static readonly byte[] doIncludeNumScansPerBin = Encoding.UTF8.GetBytes("includenbin=y\r");
        #endregion bin averaging CTD commands

        /// <summary>
        /// UART class that handles communications to and from the SBE41 CTD 
        /// </summary>
        private NativeUART IOPort;
        /// <summary>
        /// Used to get VBD or other info
        /// </summary>
        private static MSC1 msc;
        /// <summary>
        /// This timer will repeatedly send the fastpressure command
        /// </summary>
        private Timer SBE41Timer;
        /// <summary>
        /// A flag to let us know if the SBE41CTD Command Mode Timer is on or off
        /// </summary>
        private bool commandModeTimerRunning = false;

        #region command arrays and strings
        /// <summary>
        /// invokes full fast pressure (VolAverage, resamp, PTS)
        /// </summary>
        private static readonly byte[] fpCommand = new byte[] { (byte)'f', (byte)'p', (byte)'\r' };

        // print pump and sensor engineering data, optionInt = 1 starts with first scan in buffer, 2 with next scan following 512k SBE41 buffer
        /// <summary>
        /// byte array in hex representation of the characters of the word 'ds' with a carriage return
        /// </summary>
        private static readonly byte[] dsCommand = new byte[] { (byte)'d', (byte)'s', (byte)'\r' };

        // zero SBE41 pressure offset
        /// <summary>
        /// byte array in hex representation of the characters of the word 'dc' with a carriage return
        /// </summary>
        private static readonly byte[] dcCommand = new byte[] { (byte)'d', (byte)'c', (byte)'\r' };

        // get CTD hardware data
        /// <summary>
        /// byte array in hex representation of the characters of the word 'gethd' with a carriage return
        /// This command gets the device hardware data (equivalent to Hardware Data button)
        /// </summary>
        private static readonly byte[] getHDCommand = Encoding.UTF8.GetBytes("gethd\r");
        
        // get CTD configuration data
        /// <summary>
        /// byte array in hex representation of the characters of the word 'getcd' with a carriage return
        /// This command gets the device configuration (equivalent to Get CD button)
        /// </summary>
        private static byte[] getCDCommand = Encoding.UTF8.GetBytes("getcd\r");

        // test events, inflate bladder, maintain in-position
        /// <summary>
        /// byte array in hex representation of the characters of the word 'pumpon' with a carriage return
        /// Only will work if CTD is in command mode
        /// </summary>
        private static readonly byte[] pumponCommand = new byte[] { (byte)'p', (byte)'u', (byte)'m', (byte)'p', (byte)'o', (byte)'n', (byte)'\r' };

        // test events, deflate bladder
        /// <summary>
        /// byte array in hex representation of the characters of the word 'pumpoff' with a carriage return
        /// Only will work if CTD is in command mode
        /// </summary>
        private static readonly byte[] pumpoffCommand = new byte[] { (byte)'p', (byte)'u', (byte)'m', (byte)'p', (byte)'o', (byte)'f', (byte)'f', (byte)'\r' };

        /// <summary>
        /// byte array in hex representation of the characters of the word 'qs' with a carriage return
        /// Will put the CTD into low power mode
        /// </summary>
        private static readonly byte[] qsCommand = new byte[] { (byte)'q', (byte)'s', (byte)'\r' };

        /// <summary>
        /// byte array in hex representation of the characters of the word 'qsr' with a carriage return
        /// Will take the CTD out of low power mode and reset it
        /// </summary>
        private static readonly byte[] qsrCommand = new byte[] { (byte)'q', (byte)'s', (byte)'r', (byte)'\r' };

        /// <summary>
        /// StringBuilder holding the 'pcutoff=' command, the value and carriage return are appended when sent
        /// </summary>
        private static StringBuilder pcutoff = new StringBuilder("pcutoff=");

        /// <summary>
        /// StringBuilder holding the characters of the word 'qs' without a carriage return
        /// </summary>
        private static StringBuilder qs = new StringBuilder("qs");

        /// <summary>
        /// byte array in hex representation of the characters of the word 'outputpts=y' with a carriage return
        /// </summary>
        private static byte[] outputptsYes = Encoding.UTF8.GetBytes("outputpts=y\r");

        /// <summary>
        /// byte array in hex representation of the characters of the word 'tswait=2' with a carriage return
        /// </summary>
        private static byte[] tsWait = Encoding.UTF8.GetBytes("tswait=2\r");

        /// <summary>
        /// StringBuilder holding the characters of the word 'outputpts=n' with a carriage return
        /// </summary>
        private static StringBuilder outputptsNo = new StringBuilder("outputpts=n\r");

        /// <summary>
        /// byte array in hex representation of the characters of the word 'stopprofile' with a carriage return
        /// Stops the CTD from taking samples
        /// </summary>
        private static readonly byte[] stopProfileCommand = Encoding.UTF8.GetBytes("stopprofile\r");

        /// <summary>
        /// byte array in hex representation of the characters of the word 'dd' with a carriage return
        /// Manually dump the data that is in the flash memory of the CTD
        /// </summary>
        private static readonly byte[] ddCommand = new byte[] { (byte)'d', (byte)'d', (byte)'\r' };
        /// <summary>
        /// byte array in hex representation of the characters of the word 'da' with a carriage return
        /// Manually dump the binned data that is in the flash memory of the CTD
        /// </summary>
        private static readonly byte[] daCommand = Encoding.UTF8.GetBytes("da\r");
        /// <summary>
        /// byte array in hex representation of the characters of the word 'dah' with a carriage return
        /// Manually dump the binned data that is in the flash memory of the CTD
        /// </summary>
        private static readonly byte[] dahCommand = Encoding.UTF8.GetBytes("dah\r");

        /// <summary>
        /// byte array in hex representation of the characters of the word 'binaverage' with a carriage return
        /// Begin binary averaging and saving the data into flash memory of the CTD
        /// </summary>
        private static readonly byte[] binaverageCommand = Encoding.UTF8.GetBytes("binaverage\r");

        /// <summary>
        /// StringBuilder holding the header 'Sending CTD PTS'
        /// </summary>
        private static StringBuilder sendPTSHeader = new StringBuilder("Sending CTD PTS");

        /// <summary>
        /// byte array in hex representation of the characters of the word 'pts'
        /// Gets a full fast pressure (FP) profile, including means, standard deviations, sample rate, accel 1, and pcal (SBE 42 only).
        /// </summary>
        private static readonly byte[] ptsCommand = new byte[] { (byte)'p', (byte)'t', (byte)'s', (byte)'\r' };

        /// <summary>
        /// byte array in hex representation of the characters 'Carriage Return' and 'Linefeed'
        /// Gets the CTD to put out the signon message
        /// </summary>
        private static readonly byte[] crlfCommand = { (byte)0xA, (byte)0xD };
        #endregion

        /// <summary>
        /// A flag used in the Timer callback method
        /// </summary>
        private bool timeToSendRequest = true;

        /// <summary>
        /// A flag used in the Timer callback to determine if a PTS has been sent
        /// </summary>
        private bool ptsSent = false;

        /// <summary>
        /// A flag used in the OnNextRequest method
        /// </summary>
        private bool sendPtsOnNextRequest = false;

        /// <summary>
        /// PTSRecord struct used to hold pressure, temperature and salinity
        /// </summary>
        public struct PTSRecord
        {
            public float pressure;
            public float temperature;
            public float salinity;
            public DateTime timeStamp;
        }

        /// <summary>
        /// The SBE41 commands that can be sent with a wait for response
        /// </summary>
        public enum commands
        {
            none = 0,
            crlf = 1,
            ds = 2,
            dc = 3,
            startProfile = 4,
            stopProfile = 5,
            binaverage = 6,
            dd = 7,
            da = 8,
            dah = 9
        }

        /// <summary>
        /// private ptsRecord so a new one doesn't have to be created every time
        /// </summary>
        private static SBE41CTD.PTSRecord ptsRecord = new SBE41CTD.PTSRecord();

        /// <summary>
        /// The record returned by the last parse in the processMessage method
        /// </summary>
        private SBE41CTD.PTSRecord returnedPTSRecord = new SBE41CTD.PTSRecord();

        /// <summary>
        /// byte array in hex representation of the characters of the word 'samples =' without a carriage return.
        /// </summary>
        private static byte[] binaverageSamplesBA = Encoding.UTF8.GetBytes("samples =");

        /// <summary>
        /// byte array in hex representation of the characters of the word 'nbins =' without a carriage return.
        /// </summary>
        private static byte[] binaverageNBinsBA = Encoding.UTF8.GetBytes("nbins =");

        // helper field for processMessage and SciLogger interactions, dont want to save them and have to clear them out all the time
        /// <summary>
        /// Used to check what portion of a UTF8 encoded string from the CTD is being used
        /// </summary>
        private static byte[] retField = new byte[16];

        /// <summary>
        /// A flag to tell the parser if it has seen S>dah yet
        /// </summary>
        private static bool gotDAH = false;

        /// <summary>
        /// byte array in hex representation of the characters of the word 'upload complete' without a carriage return
        /// </summary>
        private static byte[] uploadCompleteBA = Encoding.UTF8.GetBytes("upload complete");

        /// <summary>
        /// byte array in hex representation of the characters 'S>dah'
        /// </summary>
        private static byte[] dahBA = Encoding.UTF8.GetBytes("S>dah");

        /// <summary>
        /// An input StringBuilder that is used while parsing input from the CTD
        /// </summary>
        private static StringBuilder inSB = new StringBuilder(4096);

        /// <summary>
        /// An input StringBuilder that is used while parsing input from the CTD
        /// </summary>
        private static StringBuilder sbTemp2 = new StringBuilder(512);

        #region pressure filter coefficient arrays
        /// <summary>
        /// FIlter coefficients for this array are a 2 x 11 array. The first index indicates the filter being used. 
        /// If the second index is 0, the filter is for normal Loop sampling (30-sec sampling). 
        /// If the second index is 1, the filter is for in-shelf sampling (5-sec sampling). The PLPFCoef array is used to implement a low-pass filter for the pressure signal, 
        /// the results of which are used to find the velocity 
        /// </summary>
        private static double[][] PFilterCoef = new double[][] {
                new double[] {8.81131298055604e-06, 0.00211708177469335, 0.0240149216743935, 0.102119533086314, 0.225973798612221, 0.291531707078795, 0.225973798612221, 0.102119533086314, 0.0240149216743935,0.00211708177469335 , 8.81131298055604e-06 },
                new double[] { 1.57246287686607e-05, 0.00294876425891433, 0.0281799141639923, 0.106973234459911, 0.221807456935806, 0.280149811105215, 0.221807456935806, 0.106973234459911, 0.0281799141639923, 0.00294876425891433, 1.57246287686607e-05 }};

        /// <summary>
        /// VLPFCoef is the filter for the pressure-derived velocity in a 2 x 9 array. 
        /// The first index indicates the filter being used. If the second index is 0, the filter is for normal Loop sampling (30-sec sampling). 
        /// If the second index is 1, the filter is for in-shelf sampling (5-sec sampling). 
        /// The filter coefficients are used to find the low-pass-filtered velocity from the semifinite difference of low-pass-filtered pressure.
        /// </summary>
        private static double[][] VFilterCoef = new double[][] {
            new double[] {-0.035538709937166,0.121018262495538,0.110204653307495,0.075228720456011,0,-0.075228720456011,-0.110204653307495,-0.121018262495538,0.035538709937166},
             new double[] {0.123601865482124,7.1541838701e-05,5.171346866e-05,2.7758225109e-05,0,-2.7758225109e-05,-5.171346866e-05,-7.1541838701e-05,-0.123601865482124}};

        /// <summary>
        /// The number of coefficients in each pressure filter
        /// </summary>
        private static int[] numPCoef = new int[] { PFilterCoef[0].Length, PFilterCoef[1].Length };

        /// <summary>
        /// The number of coefficients in each velocity filter
        /// </summary>
        private static int[] numVCoef = new int[] { VFilterCoef[0].Length, VFilterCoef[1].Length };
        #endregion

        /// <summary>
        /// Results of the pressure low-pass filtering
        /// </summary>
        public struct LPFResults
        {
            public double RawPressure;
            public double LPFPressure;
            public double LPFVelocity;
            public double DiffVelocity;
            public double Diff2Velocity;
            public double slope;
            public double timestamp;
        }

        private static double accum = 0;

        private static int maxDelayLineLength = 64;

        private static double[] PFilterDelayLine = new double[maxDelayLineLength];

        private static double[] VFilterDelayLine = new double[maxDelayLineLength];

        /// <summary>
        /// Will store an eight second history of pressures
        /// </summary>
        private static double[] lpfPressureArray = new double[128];

        /// <summary>
        /// Will store an eight second history of time stamps
        /// </summary>
        private static double[] lpfPressureArrayTimeStamps = new double[128];

        /// <summary>
        /// Index into the low-pass filter history arrays
        /// </summary>
        private static int filterIndex = 0;

        /// <summary>
        /// Stores the results of the LPF'ing
        /// </summary>
        private static LPFResults sbe41LPF = new LPFResults();
        public SBE41CTD.LPFResults lpfResults = new SBE41CTD.LPFResults();

        private static int filterType = 0;              // for selecting the 30 second or 5 second filters

        private static int ss = 40;                     // sample size

        private static double sx = 0d;                  // sum of x values

        private static double sy = 0d;                  // sum of y values

        private static double sxoss = 0d;               // mean of x values

        private static double st2 = 0d;                 // sum squared

        private static double b = 0d;                   // slope (remember to take negative!)

        private static double t = 0d;                   // temp variable

        /// <summary>
        /// A flag used in the Wait For Response method
        /// </summary>
        public static bool waitingForResponse = false;

        /// <summary>
        /// A flag set in the Process Messages method following a successful wait for success
        /// </summary>
        private static bool gotResponse = false;

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder dsResponse = new StringBuilder("real-time output is P");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder dcResponse = new StringBuilder("POFFSET");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder crlfResponse = new StringBuilder("S>");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder startProfileResponse = new StringBuilder("profile started");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder stopProfileResponse = new StringBuilder("profile stopped");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder ddResponse = new StringBuilder("upload complete");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder daResponse = new StringBuilder("upload complete");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder dahResponse = new StringBuilder("upload complete");

        /// <summary>
        /// command specific expected response
        /// </summary>
        private static readonly StringBuilder binaverageResponse = new StringBuilder("done");

        /// <summary>
        /// byte array of the expected response
        /// </summary>
        private static byte[] expectedResponse = new byte[64];

        /// <summary>
        /// command specific expected response length
        /// </summary>
        private static int expectedResponseLength = 0;

        /// <summary>
        /// number of times the current command has been sent
        /// </summary>
        private static int numRetries = 0;

        /// <summary>
        /// time to wait for the response to the current command
        /// </summary>
        private static TimeSpan wfrTimeout = new TimeSpan(0, 0, 40);

        private static readonly TimeSpan defaultWFRTimeout = new TimeSpan(0, 0, 40);

        private static TimeSpan wfrStartTime = new TimeSpan();

        public static double maxPressureThisProfile = double.NaN;

        private static int stuckPressureCount = 0;

        private static double lastPressure = double.MinValue;

        /// <summary>
        /// A generic header used by some methods to indicate where the CTD data is coming from
        /// </summary>
        private static readonly StringBuilder SBE41Header = new StringBuilder("SBE41 Message");

        /// <summary>
        /// A header indicating the data in this engrData line has not been parsed by this program
        /// </summary>
        private static readonly StringBuilder unParsedSBE41Header = new StringBuilder("Unparsed SBE41 Message");

        /// <summary>
        /// A header indicating the data in this engrData line CP Data being collected during CP Flushing
        /// </summary>
        private static readonly StringBuilder parsingCPDataHeader = new StringBuilder("CP Message");

        /// <summary>
        /// Used when the velocity PID is instigated to log the parameter values and internal variables used
        /// </summary>
        private static readonly StringBuilder velPIDHeader = new StringBuilder("Vel PID Values");

        private static BuoyancyEngine.PIDLogValues pidLogValues;

        #region Stuck pressure below the surface stuff
        private static double[] rawPressureDelayLine = new double[rawPressureDelayLineLength];

        /// <summary>
        /// A method calls this when you don't want to check for below the surface pressure threshold values again.
        /// </summary>
        public static bool runAscendPVPID = true;

        private double pressureThreshold = 0.3;

        /// <summary>
        /// It would be better to relate this value to the delay line length so that it wouldn't have to be maintained in multiple
        /// places.
        /// </summary>
        private int numPressuresToTest = 3;
        #endregion

        /// <summary>
        /// holds the number of times the CTD has been power cycled since last surface
        /// </summary>
        public int powerCycleCount { get; set; }

        /// <summary>
        /// byte array of bytes following the S> in a fast pressure response - might hold a c or other char following a pt
        /// </summary>
        private static readonly byte[] fpResponseBytes = new byte[] { (byte)'S', (byte)'>', (byte)'f', (byte)'p' };
        /// <summary>
        /// byte array of the bytes of the word SBE 41 in a response
        /// </summary>
        private static readonly byte[] sbe41ResponseBytes = new byte[] { (byte)'S', (byte)'B', (byte)'E', (byte)' ', (byte)'4', (byte)'1' };

        #endregion fields

        #region constructors and initializers

        /// <summary>
        /// Opens the serial port to the CTD and sets up the command mode timer
        /// </summary>
        public SBE41CTD(string id,
                string portName,
                int baudRate,
                Parity parity,
                int dataBits,
                StopBits stopBits,
                int readTimeout,
                int writeTimeout,
                bool useSTX, byte STX)
        {
            IOPort = new NativeUART(id,
                                    QRecordType.Record,
                                    processMessage,
                                    portName,
                                    baudRate,
                                    parity,
                                    dataBits,
                                    stopBits,
                                    readTimeout,
                                    writeTimeout,
                                    useSTX,
                                    STX);
            IOPort.Open();
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();

            buoyancyEngine = BuoyancyEngine.Instance;
            SBE41Timer = new Timer(new TimerCallback(SBE41CommandModeTimerCallback), null, Timeout.Infinite, Timeout.Infinite);
            // The timer is created disarmed, and startCommandModeTimer arms it later.
            samplePeriod = MissionConfig.SBE41CommandModeSamplePeriod;
            powerCycleCount = 0;
        }

        /// <summary>
        /// This method initializes the CTD, does not turn it on and get it going - needs to be done when system payload becomes active
        /// </summary>
        public void init()
        {
            msc = MSC1.Instance;
            for (int i = 0; i < rawPressureDelayLineLength; i++) rawPressureDelayLine[i] = 0.0;  // make sure the delay line is zero'd out

            // build the command into a byte array that can be slipped into a UTF8 encoding and not create a new array
            Array.Clear(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
            // The command bytes are built once here so that startProfile can write them without
            // allocating each time. This works because the command is plain ASCII, where the byte
            // count equals the character count.
            Array.Copy(Encoding.UTF8.GetBytes(startProfileCommand.ToString()), startProfileCommandBytes, startProfileCommand.Length);
            //		set command mode
            setCommandMode();
            //          send CR LF
            sendCRLF();
            //           sleep 5
            Thread.Sleep(5000);
            //           send stop profile
            sendStopProfile();
            Thread.Sleep(1000);
            //		set the pressure cut off
            setPressureCutoff(MissionConfig.CpPressureCutoff);
            Thread.Sleep(1000);
            //          send outputpts yes
            sendOutputPTSYesCommand();
            Thread.Sleep(1000);
            //          send tswait 2
            setTSWait();
            Thread.Sleep(1000);
            //          configure CTD for transmitting binned data during QP
            setBinParameters();
            Thread.Sleep(1000);
        }

        private void setBinParameters()
        {
            EngrLogger.writeToColumns("Sending 11 bin setup commands");
            // All eleven bin settings are written with 0.5 s gaps and no check of the replies, so
            // a dropped command goes unnoticed.
            IOPort.Write(dontAutoBinAvg, 0, dontAutoBinAvg.Length); Thread.Sleep(500);

            IOPort.Write(topBinInterval, 0, topBinInterval.Length); Thread.Sleep(500);
            IOPort.Write(topBinSize, 0, topBinSize.Length); Thread.Sleep(500);
            IOPort.Write(topBinMax, 0, topBinMax.Length); Thread.Sleep(500);

            IOPort.Write(middleBinInterval, 0, middleBinInterval.Length); Thread.Sleep(500);
            IOPort.Write(middleBinSize, 0, middleBinSize.Length); Thread.Sleep(500);
            IOPort.Write(middleBinMax, 0, middleBinMax.Length); Thread.Sleep(500);

            IOPort.Write(bottomBinInterval, 0, bottomBinInterval.Length); Thread.Sleep(500);
            IOPort.Write(bottomBinSize, 0, bottomBinSize.Length); Thread.Sleep(500);

            IOPort.Write(dontIncludeTransitionBin, 0, dontIncludeTransitionBin.Length); Thread.Sleep(500);

            IOPort.Write(doIncludeNumScansPerBin, 0, doIncludeNumScansPerBin.Length); Thread.Sleep(500);
        }

        #endregion

        #region Power and Timer callback methods

        /// <summary>
        ///		The PWR_CTD1_6_REQ_LINE needs to be set high to power the CTD on.
        /// </summary>
        public void powerUp()
        {
            EngrLogger.Comment("Powering Up CTD");
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.CTDChannel);
        }

        /// <summary>
        ///		The PWR_CTD1_6_REQ_LINE needs to be set low to power the CTD off.
        /// </summary>
        public void powerDown()
        {
            EngrLogger.Comment("Powering Down CTD");
            MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.CTDChannel);
        }

        /// <summary>
        /// A general timer method invokation for command mode processing
        /// </summary>
        /// <param name="timerPeriod">The period between repeating the timer.
        /// </param>
        public void startCommandModeTimer(int timerPeriod)
        {
            EngrLogger.Comment("CTD Starting Command Mode Timer");
            // The callback alternates between a request and a CRLF, so the timer runs at half the
            // period and each request goes out once per timerPeriod. For example, 1000 ms gives a
            // tick every 500 ms, with the first tick at 500 ms.
            SBE41Timer.Change(500, timerPeriod / 2);
            samplePeriod = timerPeriod;
            commandModeTimerRunning = true;
        }

        /// <summary>
        /// A method used to stop the Command Mode Timer
        /// </summary>
        public void stopCommandModeTimer()
        {
            EngrLogger.Comment("CTD Stopping Command Mode Timer");
            SBE41Timer.Change(Timeout.Infinite, Timeout.Infinite);
            commandModeTimerRunning = false;
        }

        /// <summary>
        /// Property to determine state of timer
        /// </summary>
        public bool CommandModeTimerEnabled
        {
            get
            {
                return commandModeTimerRunning;
            }
        }
        #endregion

        #region CTD command methods

        /// <summary>
        /// Forces a fast pressure data point
        /// </summary>
        public void sendFastPressure()
        {
            EngrLogger.Comment(0, "CTD Sending fast pressure");
            IOPort.Write(fpCommand, 0, fpCommand.Length);
        }

        /// <summary>
        /// Gets the state data of the CTD, including the RTC and numerous internal registers
        /// </summary>
        public void sendDS()
        {
            EngrLogger.writeToColumns("Sending ds command");
            IOPort.Write(dsCommand, 0, dsCommand.Length);
        }

        /// <summary>
        /// Zeroes the CTD pressure
        /// </summary>
        public void sendDC()
        {
            EngrLogger.writeToColumns("Sending dc command");
            IOPort.Write(dcCommand, 0, dcCommand.Length);
        }

        /// <summary>
        /// Gets the hardware information from the CTD
        /// </summary>
        public void sendGetHD()
        {
            EngrLogger.writeToColumns("Sending gethd command");
            IOPort.Write(getHDCommand, 0, getHDCommand.Length);
        }

        /// <summary>
        /// Gets the configuration information from the CTD
        /// </summary>
        public void sendGetCD()
        {
            EngrLogger.writeToColumns("Sending getcd command");
            IOPort.Write(getCDCommand, 0, getCDCommand.Length);
        }

        /// <summary>
        /// Testing Command for the CTD
        /// </summary>
        public void sendPumpon()
        {
            EngrLogger.writeToColumns("Sending pumpon command");
            IOPort.Write(pumponCommand, 0, pumponCommand.Length);
        }

        /// <summary>
        /// Testing Command for the CTD
        /// </summary>
        public void sendPumpoff()
        {
            EngrLogger.writeToColumns("Sending pumpoff command");
            IOPort.Write(pumpoffCommand, 0, pumpoffCommand.Length);
        }

        /// <summary>
        /// Method for the qs command
        /// </summary>
        public void sendQS()
        {
            IOPort.Write(qsCommand, 0, qsCommand.Length);
        }

        /// <summary>
        /// This method is to reset the CTD
        /// </summary>
        public void resetSBE41()
        {
            EngrLogger.Comment("Sending SBE41 QSR command");
            // The CTD is given 2 s after qsr before CRLF is sent to bring up the prompt.
            sendQSR();
            Thread.Sleep(2000);
            sendCRLF();
        }

        /// <summary>
        /// This method is used to power cycle the SBE41
        /// </summary>
        public void powerCycleSBE41()
        {
            EngrLogger.Comment("Power Cycling SBE41");
            // The 1 s gaps let power settle before the CTD is woken with CRLF.
            powerDown();
            Thread.Sleep(1000);
            powerUp();
            Thread.Sleep(1000);
            sendCRLF();
        }

        /// <summary>
        /// Method for the qsr command to reset the CTD
        /// </summary>
        public void sendQSR()
        {
            EngrLogger.writeToColumns("Sending qsr command");
            IOPort.Write(qsrCommand, 0, qsrCommand.Length);
        }

        /// <summary>
        /// Setting the pressure cut off so it does not attempt to acquire a CP measurement
        /// </summary>
        /// <param name="desiredPressureCutoff"></param>
        private void setPressureCutoff(double desiredPressureCutoff)
        {
            pcutoff.Clear().Append("pcutoff=");
            pcutoff.Append(desiredPressureCutoff.ToString());
            pcutoff.Append("\r");
            EngrLogger.writeToColumns(1, pcutoff.ToString());
            // always sends it to the port defined in this SBE41CTD class
            IOPort.Write(Encoding.UTF8.GetBytes(pcutoff.ToString()), 0, pcutoff.Length);
        }

        private void sendQSCommand()
        {
            IOPort.Write(System.Text.Encoding.UTF8.GetBytes(qs.ToString()), 0, qs.Length);
        }

        /// <summary>
        /// Sending the command to get sample sent out the serial port
        /// </summary>
        private void sendOutputPTSYesCommand()
        {
            EngrLogger.writeToColumns("Sending outputPTSyes");
            IOPort.Write(outputptsYes, 0, outputptsYes.Length);
        }

        /// <summary>
        /// Byte array of the characters of the TS Wait command
        /// </summary>
        private void setTSWait()
        {
            EngrLogger.writeToColumns("Sending tsWait");
            IOPort.Write(tsWait, 0, tsWait.Length);
        }

        /// <summary>
        /// Sending the command to not get sample sent out the serial port
        /// </summary>
        private void sendOutputPTSNoCommand()
        {
            EngrLogger.writeToColumns("Sending outputPTSNo");
            IOPort.Write(Encoding.UTF8.GetBytes(outputptsNo.ToString()), 0, outputptsNo.Length);
        }

        /// <summary>
        /// This method send the startprofile command. This commands the CTD to start sampling  
        /// </summary>
        public void startProfile()
        {
            IOPort.Write(startProfileCommandBytes, 0, startProfileCommandBytes.Length);
        }

        /// <summary>
        /// This method send the sendStopProfile command. This commands the CTD to stop sampling
        /// </summary>
        public void sendStopProfile()
        {
            EngrLogger.writeToColumns("Sending SBE41 stopProfile");
            IOPort.Write(stopProfileCommand, 0, stopProfileCommand.Length);
            // Profiling is marked as stopped as soon as the command is written, before the CTD
            // confirms it, which switches LPFPressure back to the loop filter.
            SV.InCPMode = false;
        }

        /// <summary>
        /// This method send the dd command. This commands the CTD to dump its data memory.  
        /// </summary>
        public void dumpData()
        {
            EngrLogger.writeToColumns("Sending dd command");
            IOPort.Write(ddCommand, 0, ddCommand.Length);
        }

        /// <summary>
        /// This method send the da command. This commands the CTD to dump its data memory which is bin averaged.  
        /// </summary>
        public void dumpBinnedData()
        {
            EngrLogger.writeToColumns("Sending da command");
            IOPort.Write(daCommand, 0, daCommand.Length);
        }

        /// <summary>
        /// This method send the dah command. This commands the CTD to dump its data memory which is bin averaged in hex representation.  
        /// </summary>
        public void dumpBinnedDataHex()
        {
            EngrLogger.writeToColumns("Sending dah command");
            IOPort.Write(dahCommand, 0, dahCommand.Length);
        }

        /// <summary>
        /// This method send the binaverage command. This commands the CTD to begin binning data into flash 
        /// while it is sampling a CP
        /// </summary>
        public void sendBinAverage()
        {
            EngrLogger.writeToColumns("Sending binaverage");
            IOPort.Write(binaverageCommand, 0, binaverageCommand.Length);
        }

        /// <summary>
        /// This method send the pts command. 
        /// Gets a full fp profile, including means, standard deviations, sample rate, accel 1, and pcal (SBE 42 only).  
        /// </summary>
        public void sendPTS()
        {
            EngrLogger.writeToColumns(sendPTSHeader);
            IOPort.Write(ptsCommand, 0, ptsCommand.Length);
        }

        /// <summary>
        /// This method send the carriage return line feed characters to the CTD.  The CTD will send back the signon message
        /// </summary>
        public void sendCRLF()
        {
            IOPort.Write(crlfCommand, 0, crlfCommand.Length);
        }
        #endregion

        #region command mode methods

        /// <summary>
        /// Method to tell the CTD it is time to send a Fast pressure sample, and then a PTS sample after that
        /// </summary>
        /// <param name="sendPts"></param>
        public void OnNextRequest(bool sendPts)
        {
            sendPtsOnNextRequest = sendPts;
            ptsSent = false;
        }

        /// <summary>
        /// This method exits command mode, but should only be used as a last resort. Use qsr command from SBE41 class instead
        /// </summary>
        public void exitCommandMode()
        {
            // The CTD is sent qsr and given time to act before the pins are released.
            sendQSR();
            Thread.Sleep(1000);
            DR.Write(false);
            Mode.Write(true);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// This method sets and enables the hardware bits for serial command mode
        /// </summary>
        public void setCommandMode()
        {
            // Mode is active-low. It is driven low first, and DR is raised 1 ms later to enter
            // command mode. exitCommandMode restores both pins in the reverse order.
            Mode.Write(false);
            Thread.Sleep(1);
            DR.Write(true);
        }

        /// <summary>
        /// This method is the callback for the underlying timer that everything else uses.  It
        /// is controlled by the overall timer
        /// </summary>
        /// <param name="state"></param>
        private void SBE41CommandModeTimerCallback(object state)
        {
            // Ticks alternate between a request and a CRLF. When a PTS is requested, it takes the
            // place of one fast pressure, and the next request tick clears the flag and sends
            // nothing.
            if (timeToSendRequest)
            {
                //  if it has been told to send PTS
                if (sendPtsOnNextRequest)
                {
                    if (!ptsSent)
                    {
                        sendPTS();
                        ptsSent = true;
                    }
                    else
                    {
                        //else turn it off and wait to be told
                        ptsSent = false;
                        sendPtsOnNextRequest = false;
                    }
                }
                else
                {
                    sendFastPressure();
                }
                timeToSendRequest = false;
            }
            else
            {
                sendCRLF();
                timeToSendRequest = true;
            }
        }
        #endregion

        #region Parsing SBE41 Input methods

        /// <summary>
        /// This is the method to parse normal SBE41 samples into our pressure temperature salinity record
        /// 
        /// </summary>
        /// <param name="inBytes">array of bytes to be parsed</param>
        /// <returns>PTSRecord with values filled in</returns>
        public SBE41CTD.PTSRecord parse2(byte[] inBytes)
        {
            // float.MaxValue is the "not parsed" sentinel for every field. Callers test against it
            // instead of against NaN. The record is a shared static, so each call overwrites the
            // previous result.
            ptsRecord.pressure = float.MaxValue;
            ptsRecord.temperature = float.MaxValue;
            ptsRecord.salinity = float.MaxValue;
            ptsRecord.timeStamp = DateTime.Now;

            byte[] retField = new byte[16];

            // fill in the stringbuilder for use with regexs - this is the default condition for the stringbuilder
            inSB.Clear();
            // inSB is filled before CR and LF are replaced. isOneNumberOnly uses inSB's length as
            // its loop bound, so the text must be loaded here first.
            inSB.Append(SafeEncoding.GetChars(inBytes));

            // CR and LF become spaces so a trailing line end does not stop the line from counting
            // as a single number, and double.Parse sees only whitespace around the value.
            replaceCRLF(ref inBytes);

            // for debugging
            sbTemp.Clear();
            sbTemp.Append(SafeEncoding.GetChars(inBytes));

            // A line made only of digits, spaces, '.' and '-' is treated as a bare pressure, the
            // form the CTD sends while flushing. Lines with commas fall through to the three-value
            // branch.
            if (isOneNumberOnly(inBytes))
            {
                // only pressure value, we are in CP flushing mode
                try
                {
                    // get the first numerical value
                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(inBytes));
                    ptsRecord.pressure = (float)double.Parse(sbTemp.ToString());

                    // send CRLF
                    sendCRLF();
                }
                catch
                {
                    EngrLogger.writeToColumns("[ERROR] parsing pressure only in SBE41CTD.parse2");
                    ptsRecord.pressure = float.MaxValue;
                }

                // check the sampling flag and if it is sampling, log the pressure only value
                if (SciLogger.sampling(SciLogger.Instruments.Ctd) && !SciLogger.posted(SciLogger.Instruments.Ctd))
                {
                    if (ptsRecord.pressure != float.MaxValue)
                    {
                        sbTemp.Clear();
                        if (ptsRecord.pressure != float.MaxValue) sbTemp.Append(ptsRecord.pressure.ToString("f2"));
                        else                                      sbTemp.Append("NaN");
                        sbTemp.Append("\tNaN\tNaN");

                        // log it
                        sbTemp2.Clear(); sbTemp2.Append("CTD pressure only post: "); sbTemp2.Append(sbTemp);
                        EngrLogger.writeToColumns(EngrLiterals.error, DateTime.Now, EngrLiterals.errorMessage, sbTemp2.Replace('\t', ','));
                    }
                }

            }
            else if (has2Commas(inBytes))
            {
                // normal 3 values
                // check for leading or trailing S > default conditions
                if (inBytes[0] == 'S') inBytes[0] = (byte)' ';
                if (inBytes[1] == '>') inBytes[1] = (byte)' ';

                // first value should be pressure
                Array.Clear(retField, 0, retField.Length);
                //  starting at the comma at index 0
                Utils.getField(inBytes, (byte)',', 0, ref retField);
                try
                {
                    // get the first numerical value
                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(retField));
                    ptsRecord.pressure = (float)double.Parse(sbTemp.ToString());
                }
                catch
                {
                    EngrLogger.writeToColumns("[ERROR] parsing pressure in SBE41CTD.parse2 2 commas");
                    ptsRecord.pressure = float.MaxValue;
                }

                // second value is temperature
                //  starting at the comma at index 1
                Array.Clear(retField, 0, retField.Length);
                Utils.getField(inBytes, (byte)',', 1, ref retField);
                try
                {
                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(retField));
                    ptsRecord.temperature = (float)double.Parse(sbTemp.ToString());
                }
                catch
                {
                    EngrLogger.writeToColumns("[ERROR] parsing temperature in SBE41CTD.parse2 2 commas");
                    ptsRecord.temperature = float.MaxValue;
                }

                // third value is salinity
                //  starting at the comma at index 2
                Array.Clear(retField, 0, retField.Length);
                Utils.getField(inBytes, (byte)',', 2, ref retField);
                try
                {
                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(retField));
                    ptsRecord.salinity = (float)double.Parse(sbTemp.ToString());
                }
                catch
                {
                    EngrLogger.writeToColumns("[ERROR] parsing salinity in SBE41CTD.parse2 2 commas");
                    ptsRecord.salinity = float.MaxValue;
                }

                // check the sampling flag and if it is sampling, post to the CPSciManager the third value
                // if not done already
                if (SciLogger.sampling(SciLogger.Instruments.Ctd) && !SciLogger.posted(SciLogger.Instruments.Ctd))
                {
                    // A sample is posted only when the pressure parsed. Temperature or salinity
                    // that failed to parse are written as NaN, so the columns stay aligned.
                    if (ptsRecord.pressure != float.MaxValue)
                    {
                        // build a log and post
                        sbTemp.Clear();
                        if (ptsRecord.pressure != float.MaxValue) sbTemp.Append(ptsRecord.pressure.ToString("f2"));
                        else                                      sbTemp.Append("NaN");
                        sbTemp.Append('\t');
                        if (ptsRecord.temperature != float.MaxValue) sbTemp.Append(ptsRecord.temperature.ToString("f4"));
                        else                                         sbTemp.Append("NaN");
                        sbTemp.Append('\t');
                        if (ptsRecord.salinity != float.MaxValue)    sbTemp.Append(ptsRecord.salinity.ToString("f3"));
                        else                                         sbTemp.Append("NaN");

                        // update SciLogger with pressure, temperature and depth
                        // valid depths = 0 to 1000m = CTDSciVerificationFile.mDepth
                        // valid temps = 2 to 40C
                        // valid sals = 20 to 40PSU
                        SciLogger.setCTDValues(ptsRecord); // this method does sanity checks

                        // post it
                        SciLogger.postSample(SciLogger.Instruments.Ctd, Encoding.UTF8.GetBytes(sbTemp.ToString()));

                        // log it
                        sbTemp2.Clear(); sbTemp2.Append("CTD pts post: "); sbTemp2.Append(sbTemp);
                        EngrLogger.writeToColumns(EngrLiterals.error, DateTime.Now, EngrLiterals.errorMessage, sbTemp2.Replace('\t', ','));
                    }
                }
            }
            return ptsRecord;
        }

        /// <summary>
        /// Based on the content of the input bytes, this method post them to the CTD SciLogger for CP data
        /// </summary>
        /// <param name="inBytes">byte array to be analyzed</param>
        private static void checkForBinaverageData(byte[] inBytes)
        {
            if (Arrays.Contains(inBytes, binaverageSamplesBA) >= 0)
            {
                // value turned into float later by SciLogger
                Utils.getField(inBytes, (byte)',', 0, ref retField);
                // The "samples =" value comes from field 0 and is followed by a space. The "nbins
                // =" value from field 1 then ends the entry with CRLF, so the pair forms one text
                // row.
                SciLogger.appendCPData(retField); SciLogger.appendCPData(Literals.spaceBytes);
            }
            else if (Arrays.Contains(inBytes, binaverageNBinsBA) >= 0)
            {
                // storing ints here, doesnt seem to make sense to have to go back and forth on that, its a lot of bits
                Utils.getField(inBytes, (byte)',', 1, ref retField);
                SciLogger.appendCPData(retField); SciLogger.appendCPData(Literals.crlfBytes);
            }
        }

        /// <summary>
        /// Hands the CP data following S>dah to the SciLogger and writes it once the upload is complete
        /// </summary>
        /// <param name="inBytes">byte array to be analyzed</param>
        private static void checkForCPData(byte[] inBytes)
        {
            // Lines are collected only between the "S>dah" echo and the line holding "upload
            // complete". The echo line itself is not appended, because the flag is set only after
            // this check.
            if (gotDAH) // this flag gets set below once S>dah has been seen
            {
                // see if this is the final batch with "upload complete" in it
                if (Arrays.Contains(inBytes, uploadCompleteBA) >= 0)
                {
                    // if yes, set the flag back to false
                    SciLogger.writeCPData();
                    // This is the only place that clears the flag. If "upload complete" never
                    // arrives, every later CPFlush line keeps being appended to the CP data.
                    gotDAH = false; // only flip it back here
                }
                else
                {   // if no, give the inBytes to the CPSciManager to post and save
                    SciLogger.appendCPData(inBytes);
                }
            }
            // need to read in the line with "S> dah"
            if (Arrays.Contains(inBytes, dahBA) >= 0) gotDAH = true;
        }

        /// <summary>
        /// sets the dontParse flag in the processMessages method
        /// </summary>
        private static bool dontParse(byte[] inBytes)
        {
            // Only the first byte is really tested, because either branch leaves on the first
            // pass. An empty array returns false.
            for (int i = 0; i < inBytes.Length; i++)
            {
                if (inBytes[i] == ' ' || inBytes[i] == '\n' || inBytes[i] == '\r' || inBytes[i] == '-' || inBytes[i] == ',' || inBytes[i] == '.'
                    || (inBytes[i] > 47 && inBytes[i] < 58))
                {
                    // found one of the characters we expect, exit the loop and parse it
                    break;
                }
                else
                {
                    // not what is wanted, return and do nothing
                    return true;
                }
            }
            // all characters are okay, parse it
            return false;
        }

        /// <summary>
        /// replaces CRLF in each byte with a space to make it easier to parse numbers
        /// </summary>
        private static void replaceCRLF(ref byte[] inBytes)
        {
            for (int i = 0; i < inBytes.Length; i++)
            {
                if (inBytes[i] == '\n') inBytes[i] = (byte)' ';
                if (inBytes[i] == '\r') inBytes[i] = (byte)' ';
            }
        }

        /// <summary>
        /// method to see if the inBytes are just a positive pressure value string
        /// </summary>
        private static bool isOneNumberOnly(byte[] inBytes)
        {
            // The bound is inSB's length, not inBytes, so parse2 has to fill inSB from the same
            // bytes first. An empty line counts as one number and then fails in double.Parse.
            for (int i = 0; i < inSB.Length; i++)
            {
                // Commas are excluded, so any comma-separated sample fails this test and goes on
                // to has2Commas.
                if (inBytes[i] == '-' || inBytes[i] == ' ' || inBytes[i] == '.' || (inBytes[i] > 47 && inBytes[i] < 58)) { }
                else return false;
            }
            return true;
        }

        /// <summary>
        /// method to see check if two commas are present in the inBytes
        /// </summary>
        private static bool has2Commas(byte[] inBytes)
        {
            int numCommas = 0;
            for (int i = 0; i < inBytes.Length; i++)
            {
                if (inBytes[i] == ',') numCommas++;
            }
            // Only exactly two commas count as a pressure, temperature, salinity line. Lines with
            // extra fields are ignored by parse2 and come back with all sentinels.
            if (numCommas == 2) return true;
            return false;
        }
        
        /// <summary>
        /// Returns the number of commas in the inBytes
        /// </summary>
        /// <param name="inBytes">Byte array to analyze</param>
        /// <returns>The number of commas</returns>
        private int numberOfCommas(byte[] inBytes)
        {
            int numCommas = 0;
            for (int i = 0; i < inBytes.Length; i++)
            {
                if (inBytes[i] == ',') numCommas++;
            }
            return numCommas;
        }
        #endregion

        #region LPF stuff
        public SBE41CTD.LPFResults SBE41LPF
        {
            get
            {
                return sbe41LPF;
            }
            private set
            {
                sbe41LPF = value;
            }
        }

        /// <summary>
        ///      LPFPressure is the main pressure channel Separate filters are used for
        ///      the pressure and velocity channels.
        ///         
        ///      There are two different filters for both the pressure and velocity channels
        ///      these filters are selected with the filterType flag, and they address
        ///      the PFilter and VFilter coefficient arrays with filterType = 0
        ///      for 30 second data and filterType = 1 for 5 second data.
        /// 
        /// </summary>
        public LPFResults LPFPressure(double pressureSample, double timeStamp, int samplePeriod, bool initialize)
        {
            // The filter state is static and shared by every instance. It assumes calls arrive at
            // the stated sample period, and a change in period or filter type takes effect without
            // a reinitialize.
            double sampleTime = 0;

            if (SV.InCPMode)
            {
                filterType = 1;
                // Both branches compute the same sample time from the caller's period in
                // milliseconds. CP mode changes only which coefficient row is used. A samplePeriod
                // of zero makes every velocity here divide by zero.
                sampleTime = samplePeriod / 1000.0;
            }
            else
            {
                filterType = 0;
                sampleTime = samplePeriod / 1000.0;
            }

            // Initializing fills the whole pressure delay line with the first sample. This keeps
            // the filter from ramping up from zeros, which would produce a large false velocity on
            // the first calls.
            if (initialize)
            {
                EngrLogger.writeToColumns("Initializing SBE 41 LPF");
                filterIndex = 0;
                // initialize low-pass filters
                for (; filterIndex < maxDelayLineLength; filterIndex++)
                {
                    PFilterDelayLine[filterIndex] = pressureSample;
                }
            }

            // LPF for pressure
            accum = 0;
            // The newest sample goes into slot 0 and older samples sit at higher indices, because
            // the delay lines are shifted up only at the end of each call. With that order, the 11
            // pressure taps weight the newest 11 samples. The taps are symmetric, so the filtered
            // value lags the raw pressure by five sample periods.
            PFilterDelayLine[0] = pressureSample;
            filterIndex = 0;
            for (; filterIndex < numPCoef[filterType]; filterIndex++)
            {
                accum = accum + PFilterCoef[filterType][filterIndex] * PFilterDelayLine[filterIndex];
            }

            // LPF with slope calculation from history array
            sbe41LPF.RawPressure = pressureSample;
            sbe41LPF.LPFPressure = accum;
            // Slot 1 holds the previous sample and slot 0 the newest, so this is the old value
            // minus the new one. A descending float, whose pressure is rising, therefore gets a
            // negative velocity. For example, 10.0 dbar followed by 10.5 dbar with a 1000 ms
            // period gives (10.0-10.5)/1.0 = -0.5.
            sbe41LPF.DiffVelocity = (PFilterDelayLine[1] - PFilterDelayLine[0]) / sampleTime;
            // This is a two-step central difference that spans slots 0 and 2, so it is divided by
            // twice the sample time. For example, 9.5, 10.0 and 10.5 dbar at 1 s spacing give
            // (9.5-10.5)/2 = -0.5.
            sbe41LPF.Diff2Velocity = (PFilterDelayLine[2] - PFilterDelayLine[0]) / (2 * sampleTime);

            if (initialize)
            {
                // This back-fills 128 evenly spaced timestamps so the regression has a full,
                // non-degenerate window right away. The window holds 128 entries even though the
                // regression uses only the first ss (40) of them.
                for (int index = 0; index < 128; index++)                       // initialize the lpf history array
                {
                    lpfPressureArray[index] = sbe41LPF.LPFPressure;
                    lpfPressureArrayTimeStamps[index] = timeStamp - index * sampleTime; // 128 seconds apart at 1 Hz, 16 at 8 Hz
                }
            }

            // place the next sample into the lpf history array
            lpfPressureArray[0] = sbe41LPF.LPFPressure;
            lpfPressureArrayTimeStamps[0] = timeStamp;

            // calculate ss (sample size) point linear regression.
            sx = 0;
            sy = 0;
            // This is a least-squares fit over the newest ss points. Its timestamps are seconds
            // taken from ticks, so they must all be distinct, or st2 becomes zero and the slope
            // divides by zero.
            for (int index = 0; index < ss; index++)                      // calculate sums of x and y
            {
                sx = sx + lpfPressureArrayTimeStamps[index];
                sy = sy + lpfPressureArray[index];
            }
            sxoss = sx / ss;              	// mean of x values
            st2 = 0;
            b = 0;
            for (int index = 0; index < ss; index++)
            {
                t = lpfPressureArrayTimeStamps[index] - sxoss;
                st2 = st2 + t * t;  // put sum of squared t's into st2
                b = b + t * lpfPressureArray[index];
            }
            // The slope is negated to match the sign convention of the difference velocities,
            // where rising pressure gives a negative value. For example, pressures 10, 11, 12 at
            // times 0, 1, 2 give b = 1 before negation and -1 after.
            b = -b / st2;					// Calculate slope (m = -sum(t*lpf)/sat2)
            sbe41LPF.slope = b;

            // Processing for low pass filtered velocity
            // Initialize for first pass.
            if (initialize)
            {
                for (filterIndex = 0; filterIndex < maxDelayLineLength; filterIndex++)                       // initialize filter
                {
                    VFilterDelayLine[filterIndex] = sbe41LPF.LPFPressure;
                }
            }

            accum = 0;
            VFilterDelayLine[0] = sbe41LPF.LPFPressure ;
            for (filterIndex = 0; filterIndex < numVCoef[filterType]; filterIndex++) // LPF velocity
            {
                accum = accum + VFilterCoef[filterType][filterIndex] * VFilterDelayLine[filterIndex];
            }
            // The velocity taps are antisymmetric around a zero center, so accum works as a
            // smoothed derivative per sample. Dividing by the sample time converts it to dbar per
            // second, and the -1 keeps the same sign convention as DiffVelocity.
            sbe41LPF.LPFVelocity = -1 * accum / sampleTime;                // Get LPF Velocity

            // shift low-pass pressure and velocity filter history arrays
            for (filterIndex = maxDelayLineLength - 2; filterIndex >= 0; filterIndex--)
            {
                PFilterDelayLine[filterIndex + 1] = PFilterDelayLine[filterIndex];
            }
            for (filterIndex = maxDelayLineLength - 2; filterIndex >= 0; filterIndex--)
            {
                VFilterDelayLine[filterIndex + 1] = VFilterDelayLine[filterIndex];
            }

            // shift lpf history array
            for (int index = 126; index >= 0; index--)
            {
                lpfPressureArray[index + 1] = lpfPressureArray[index];
                lpfPressureArrayTimeStamps[index + 1] = lpfPressureArrayTimeStamps[index];
            }
            sbe41LPF.timestamp = timeStamp;
            return sbe41LPF;
        }
        #endregion

        /// <summary>
        /// clears out the rawPressureDelayLine so it can be started over each dive cycle
        /// </summary>
        public void clearRawPresureDL()
        {
            // Clearing the line means checkForJustNegative reports false until three new readings
            // above the threshold have come in.
            for (int i = 0; i < rawPressureDelayLineLength; i++) rawPressureDelayLine[i] = 0.0;
        }

        /// <summary>
        /// Returns true when the latest raw pressures are all above the pressure threshold
        /// </summary>
        public bool checkForJustNegative()
        {
            bool rv = false;
            // This returns true only if each of the newest three raw pressures is above 0.3.
            // Before three readings have arrived, the zeroed slots make it return false.
            for (int i = 0; i < numPressuresToTest; i++)
            {
                if (rawPressureDelayLine[i] > pressureThreshold)
                {
                    rv = true;
                }
                else { rv = false; break; }
            }
            return rv;
        }

        /// <summary>
        /// This is the basic wait for response method that the CTD uses for most commands
        /// </summary>
        /// <param name="commandNum">Which SBE41 command were we looking for a response for</param>
        /// <param name="maxNumRetries">The number of times the method resends the command looking for a response</param>
        /// <param name="newWFRTimeoutSeconds">Whether to use the default wait or a new wait time</param>
        /// <returns>1 on success, -1 when the retries are exhausted, 0 while waiting</returns>
        public int waitForResponse(commands commandNum, int maxNumRetries = defaultMaxNumRetries, int newWFRTimeoutSeconds = 0)
        {
            // This is a polled state machine. The first call sends the command and returns 0.
            // Later calls return 0 until processMessage sets gotResponse, which returns 1, or
            // until the timeout.
            if (waitingForResponse)
            {
                // if we are waiting for a response we look for it in the process message, setting the flag gotResponse
                if (gotResponse)
                {
                    waitingForResponse = false;
                    numRetries = 0;
                    return 1;     // we are done
                }
                else if ((Utility.GetMachineTime() - wfrStartTime) > wfrTimeout)
                {
                    // test if we have hit our WFR timeout
                    if (numRetries > maxNumRetries)  // default is defaultMaxNumRetries
                    {
                        // we have hit our timeout and exceeded the number of allowed retries
                        waitingForResponse = false;
                        numRetries = 0;
                        gotResponse = false;
                        EngrLogger.writeToColumns("[ERROR] exceeded number of retries in SBE41CTD");
                        return -1; // did not find the response, handle it in the caller
                    }
                    else
                    {
                        // we have hit our timeout, we have not exceeded the number of retries
                        waitingForResponse = false;
                        return 0; // keep waiting for it
                    }
                }
                else return 0;   // continue waiting
            }
            else  // we will send out the command and start waiting
            {
                // set the new wfr max retries
                if (maxNumRetries != defaultMaxNumRetries)
                {
                    EngrLogger.writeToColumns((sbTemp.Clear().Append("Set new CTD WFR max retries to: ").Append(maxNumRetries)));
                }

                // set the new wfrTimeout
                if (newWFRTimeoutSeconds == 0) wfrTimeout = defaultWFRTimeout;   // make sure it starts out at the default - otherwise uses global
                else
                {
                    wfrTimeout = new TimeSpan(0, 0, newWFRTimeoutSeconds);
                    EngrLogger.writeToColumns((sbTemp.Clear().Append("Set new CTD WFR timeout to: ").Append(wfrTimeout.ToString())));
                }

                Array.Clear(expectedResponse, 0, expectedResponse.Length);
                // A commands value with no case here, such as none, sends nothing, yet the method
                // still starts waiting and counts a retry.
                switch (commandNum)
                {
                    case (SBE41CTD.commands.ds):
                        Array.Copy(Encoding.UTF8.GetBytes(dsResponse.ToString()), expectedResponse, dsResponse.Length);
                        expectedResponseLength = dsResponse.Length;
                        sendDS();
                        break;

                    case (SBE41CTD.commands.dc):
                        Array.Copy(Encoding.UTF8.GetBytes(dcResponse.ToString()), expectedResponse, dcResponse.Length);
                        expectedResponseLength = dcResponse.Length;
                        sendDC();
                        break;

                    case (SBE41CTD.commands.crlf):
                        Array.Copy(Encoding.UTF8.GetBytes(crlfResponse.ToString()), expectedResponse, crlfResponse.Length);
                        expectedResponseLength = crlfResponse.Length;
                        sendCRLF();
                        break;

                    case (SBE41CTD.commands.startProfile):
                        Array.Copy(Encoding.UTF8.GetBytes(startProfileResponse.ToString()), expectedResponse, startProfileResponse.Length);
                        expectedResponseLength = startProfileResponse.Length;
                        startProfile();
                        break;

                    case (SBE41CTD.commands.stopProfile):
                        Array.Copy(Encoding.UTF8.GetBytes(stopProfileResponse.ToString()), expectedResponse, stopProfileResponse.Length);
                        expectedResponseLength = stopProfileResponse.Length;
                        sendStopProfile();
                        break;

                    case (SBE41CTD.commands.binaverage):
                        Array.Copy(Encoding.UTF8.GetBytes(binaverageResponse.ToString()), expectedResponse, binaverageResponse.Length);
                        expectedResponseLength = binaverageResponse.Length;
                        sendBinAverage();
                        break;

                    case (SBE41CTD.commands.dd):
                        Array.Copy(Encoding.UTF8.GetBytes(ddResponse.ToString()), expectedResponse, ddResponse.Length);
                        expectedResponseLength = ddResponse.Length;
                        dumpData();
                        break;

                    case (SBE41CTD.commands.da):
                        Array.Copy(Encoding.UTF8.GetBytes(daResponse.ToString()), expectedResponse, daResponse.Length);
                        expectedResponseLength = daResponse.Length;
                        dumpBinnedData();
                        break;

                    case (SBE41CTD.commands.dah):
                        Array.Copy(Encoding.UTF8.GetBytes(dahResponse.ToString()), expectedResponse, dahResponse.Length);
                        expectedResponseLength = dahResponse.Length;
                        dumpBinnedDataHex();
                        break;
                }

                // set the starting time;
                wfrStartTime = Utility.GetMachineTime();
                numRetries++;
                gotResponse = false;    // flag will be set in the processMessage method
                waitingForResponse = true;    
                return 0;
            }
        }

        /// <summary>
        /// This method checks the byte array input against the expected response for a command.
        /// </summary>
        /// <param name="response">The raw serial data</param>
        public void checkResponse(byte[] response)
        {
            int len = response.Length;
            if (waitingForResponse)
            {
                // The response is matched only in packets strictly longer than the expected text,
                // so a packet that is exactly the expected text does not match.
                if (len > expectedResponseLength)
                {
                    if (GHI.Utilities.Arrays.Contains(response, 0, expectedResponse, 0, expectedResponseLength) >= 0)
                    {
                        gotResponse = true;
                    }
                }
            }
        }

        /// <summary>
        /// This method checks the pressure passed in against the maxPressureThisProfile and only sets it if the 
        /// pressure is greater than the maxPressureThisProfile, or if the maxPressureThisProfile has not been set.
        /// </summary>
        /// <param name="currentPressure">Pressure to compare</param>
        private void checkMaxPressureThisProfile(double currentPressure)
        {
            if (SV.CurrentState == CPFStates.SampleCp || SV.CurrentState == CPFStates.AscendBB || SV.CurrentState == CPFStates.DescendBB ||
                SV.CurrentState == CPFStates.AscendPumpOn || SV.CurrentState == CPFStates.CPFlush || SV.CurrentState == CPFStates.DescendToDepth ||
                SV.CurrentState == CPFStates.OnSurface)
            {
                if (currentPressure > maxPressureThisProfile || double.IsNaN(maxPressureThisProfile)) maxPressureThisProfile = currentPressure; // NaN until the profile's first pressure
            }
        }

        /// <summary>
        /// A getter to return the value captured in the stuck pressure method
        /// </summary>
        /// <returns>stuckPressureCount</returns>
        public int getStuckPressureCount()
        {
            return stuckPressureCount;
        }

        /// <summary>
        /// This method compares the parsedPressure with the last good value
        /// </summary>
        /// <param name="latestPressure">Latest pressure measured</param>
        /// <returns>true or false if the parsed pressure is the same as the last good pressure</returns>
        private bool isPressureStuck(double latestPressure)
        {
            // NaN is stored as 0 so that equality comparisons work, since NaN never equals itself.
            // A run of NaN readings therefore counts as stuck at 0.
            if (double.IsNaN(latestPressure)) latestPressure = 0;
            if (latestPressure == lastPressure)
            {
                stuckPressureCount++;
                sbTemp.Clear(); sbTemp.Append("[ERROR]: stuck pressure count = "); sbTemp.Append(stuckPressureCount.ToString());
                sbTemp.Append("   power cycle count = "); sbTemp.Append(powerCycleCount.ToString());
                EngrLogger.Comment(sbTemp.ToString());
            }
            else stuckPressureCount = 0; // pressure is not the same, not stuck

            lastPressure = latestPressure;
            // The CTD is power-cycled only after more than 20 identical readings in a row, that is
            // on the 22nd equal sample. This runs init again, which reconfigures the CTD and
            // zeroes the raw delay line.
            if (stuckPressureCount > stuckPressureLimit) // test for catching and releasing the CTD
            {
                EngrLogger.Comment("[ERROR]: Stuck pressure limit exceeded, power cycling CTD");
                powerCycleSBE41();
                init();
                powerCycleCount++; // for logging & counting power cycles
                stuckPressureCount = 0;
                // Returning true makes processMessage drop the reading that triggered the power
                // cycle instead of feeding it to the filter.
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is the method where the CTD input is processed.
        /// </summary>
        /// <param name="qRecord">SWModules QRecord containing the CTD input data</param>
        public void processMessage(QRecord qRecord)
        {
            bool isPressureStuck = false;
            double parsedPressure = double.NaN;

            if (qRecord.errorCode < 0)
            {
                // log an error in the messsage and return
                sbTemp.Clear(); sbTemp.Append("[ERROR] in SBE41 Message: ");
                EngrLogger.writeToColumns(EngrLiterals.error, qRecord.timeStamp, EngrLiterals.state, qRecord.state, EngrLiterals.errorMessage, sbTemp, EngrLiterals.byteArray, qRecord.byteArray);
            }
            else
            {
                // log a header and the raw input
                EngrLogger.writeToColumns(0, EngrLiterals.error, qRecord.timeStamp, EngrLiterals.state, qRecord.state, EngrLiterals.errorMessage, unParsedSBE41Header, EngrLiterals.byteArray, qRecord.byteArray);

                // The expected reply is checked before the filters below, so replies such as the
                // sign-on prompt are still recognised even when the line is later ignored.
                if (waitingForResponse) checkResponse(qRecord.byteArray);

                // search array for 'S>fpp0006.508,-0000.116,35.1752,5.00,0\r' - S>fp means a new fp command was entered on the console, CTD interpreted the first p correctly
                // but that it had lost patience waiting for the second p - ignore these lines
                if (Utils.CompareArray(qRecord.byteArray, 0, fpResponseBytes, 0, fpResponseBytes.Length) == true) { return; }

                // search array for 'SBE 41' - its repeating the signon message with SBE41 running, dont log it, ignore it
                if (Utils.CompareArray(qRecord.byteArray, 0, sbe41ResponseBytes, 0, sbe41ResponseBytes.Length) == true) { return; }

                // look for CP data responses, S>dah
                if (SV.CurrentState == CPFStates.CPFlush)
                {
                    checkForBinaverageData(qRecord.byteArray);
                    checkForCPData(qRecord.byteArray);

                    EngrLogger.writeToColumns(EngrLiterals.error, qRecord.timeStamp, EngrLiterals.state, qRecord.state, EngrLiterals.errorMessage, parsingCPDataHeader, EngrLiterals.byteArray, qRecord.byteArray);
                }
                else
                {
                    returnedPTSRecord = parse2(qRecord.byteArray);
                    parsedPressure = returnedPTSRecord.pressure;
                    isPressureStuck = checkPressureIsStuck(parsedPressure);

                    // we are here because this was NOT a CP response, array didnt contain the CP response header,
                    // posting the pressure sample to the LPF and using it for bottom detection is what we want to add here
                    if (parsedPressure > -5 && parsedPressure < 5000 && !isPressureStuck)
                    {
                        sbe41LPF.RawPressure = parsedPressure;
                        SV.PressureTimeStamp = DateTime.Now;
                        SV.Pressure = returnedPTSRecord.pressure;       // changes to this do not effect SBE41LPF which is all we use

                        checkMaxPressureThisProfile(parsedPressure);

                        //  keep track locally the delay line for bottom contact
                        for (int i = rawPressureDelayLineLength - 2; i >= 0; i--) rawPressureDelayLine[i + 1] = rawPressureDelayLine[i];
                        rawPressureDelayLine[0] = parsedPressure;

                        // this processes the SBE41LPF - RawPressure (sbe41LPF.RawPressure)
                        lpfResults = LPFPressure(sbe41LPF.RawPressure, qRecord.timeStamp.Ticks / 10000000.0, samplePeriod, false);       // writes to SBE41LPF.LPF Pressure

                        // run vel pid if state and flag are true
                        if (SV.RunPVPID)
                        {
                            // The PID is fed the raw two-point DiffVelocity, not the smoothed
                            // LPFVelocity.
                            pidLogValues = buoyancyEngine.runPvPID(SV.PVSetPoint, lpfResults.DiffVelocity);
                            if (MissionConfig.EngrLoggerVerbosityLevel > 2) logPidMessage(qRecord);
                        }
                        if (MissionConfig.EngrLoggerVerbosityLevel > 2) logSystemInfo(qRecord);
                    }
                }
            }
        }

        /// <summary>
        /// This method checks to see if the Pressure is stuck by comparing it to the last raw pressure, only in
        /// the states where a changing pressure is expected.
        /// </summary>
        /// <param name="parsedPressure">Pressure parsed from CTD input</param>
        /// <returns>true or false</returns>
        private bool checkPressureIsStuck(double parsedPressure)
        {
            if (SV.CurrentState == CPFStates.DescendLowPowerBB ||
                SV.CurrentState == CPFStates.WhereTheHellAmI ||
                SV.CurrentState == CPFStates.SampleCp ||
                SV.CurrentState == CPFStates.AscendBB ||
                SV.CurrentState == CPFStates.DescendBB ||
                SV.CurrentState == CPFStates.AscendPumpOn ||
                SV.CurrentState == CPFStates.DescendToDepth ||
                SV.CurrentState == CPFStates.SampleOw ||
                SV.CurrentState == CPFStates.DescendToWaitPingDepth ||
                SV.CurrentState == CPFStates.AscendToCPDepth ||
                SV.CurrentState == CPFStates.Idle)
            {
                return isPressureStuck(parsedPressure);
            }
            return false;
        }

        /// <summary>
        /// Called from the processMessage method to log CTD input
        /// </summary>
        /// <param name="qRecord">QRecord passed into the processMessage method</param>
        private void logSystemInfo(QRecord qRecord)
        {
            EngrLogger.writeToColumns(EngrLiterals.error, qRecord.timeStamp,
                                                          EngrLiterals.state, qRecord.state,
                                                          EngrLiterals.errorMessage, SBE41Header,
                                                          EngrLiterals.pressure, SV.Pressure,
                                                          EngrLiterals.bellowsPosition, SV.BellowsPosition,
                                                          EngrLiterals.voltage, SV.busVoltage,
                                                          EngrLiterals.current, SV.busAmps,
                                                          EngrLiterals.byteArray, qRecord.byteArray,
                                                          EngrLiterals.rawPressure, lpfResults.RawPressure,
                                                          EngrLiterals.lpfPressure, lpfResults.LPFPressure,
                                                          EngrLiterals.lpfVelocity, lpfResults.LPFVelocity,
                                                          EngrLiterals.diffVelocity, lpfResults.DiffVelocity,
                                                          EngrLiterals.diff2Velocity, lpfResults.Diff2Velocity,
                                                          EngrLiterals.slope, lpfResults.slope,
                                                          EngrLiterals.samplePeriod, samplePeriod);
        }

        /// <summary>
        /// Called from the processMessage method to log CTD input
        /// </summary>
        /// <param name="qRecord">QRecord passed into the processMessage method</param>
        private static void logPidMessage(QRecord qRecord)
        {
            EngrLogger.writeToColumns(  EngrLiterals.error, pidLogValues.timeStamp,
                                        EngrLiterals.state, qRecord.state,
                                        EngrLiterals.errorMessage, velPIDHeader,
                                        EngrLiterals.pressure, SV.Pressure,
                                        EngrLiterals.bellowsPosition, SV.BellowsPosition,
                                        EngrLiterals.voltage, SV.busVoltage,
                                        EngrLiterals.current, SV.busAmps,
                                        EngrLiterals.floatValOne, pidLogValues.setPoint,
                                        EngrLiterals.floatValTwo, pidLogValues.PV,
                                        EngrLiterals.floatValThree, pidLogValues.y1,
                                        EngrLiterals.floatValFour, pidLogValues.y2,
                                        EngrLiterals.floatValFive, pidLogValues.I,
                                        EngrLiterals.floatValSix, pidLogValues.v,
                                        EngrLiterals.floatValSeven, pidLogValues.u,
                                        EngrLiterals.floatValEigth, pidLogValues.uCPS,
                                        EngrLiterals.integerValOne, pidLogValues.h);
        }
    }
}
