using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace HWModules
{
    public sealed class BuoyancyEngine
    {
        readonly MotherBoard mb;
        readonly ADC2485 bellowsPositionADC;
        readonly ElmoTwitter pumpMotor;

        static BuoyancyEngine instance = null;

        /// <summary>
        /// NaN marks "not yet computed". The previous-sample history fields start at 0 as static
        /// defaults, so the first controller step sees no history.
        /// </summary>
        static double currentPressureError = double.NaN;
        static double prevPressureError;
        static double prevPrevPressureError;
        static double nextPumpSpeedCmd = double.NaN;
        static double prevPumpSpeedCmd;
        static double prevPrevPumpSpeedCmd;
        static double governedPressureSetPoint = double.NaN;
        /// <summary>
        /// Coefficients of the dual-lead difference equation. The three error gains sum to 0.00,
        /// and the two command gains sum to 0.8551.
        /// </summary>
        private const double currentErrorGain = 29.07;
        private const double prevErrorGain = -56.78;
        private const double prevPrevErrorGain = 27.71;
        private const double prevPumpSpeedGain = 1.238;
        private const double prevPrevPumpSpeedGain = -0.3829;
        private const double pumpSpeedUpperLimit = 50.0;
        private const double pumpSpeedLowerLimit = -50.0;
        /// <summary>
        /// Largest change the reference governor makes to the set point per call, in pressure
        /// units.
        /// </summary>
        private const double maxSetPointIncrement = 1.2;
        private const double maxSetPointDecrement = -1.2;
        // ReSharper disable InconsistentNaming

        public const int COUNTSperREV = 8192;

        public bool motorStopped;
        readonly EnergyMonitorHotel emHotel;
        readonly EnergyMonitorPump emPump;

        double bellowsPosition = double.NaN;
        public bool increasingBuoyancy;
        public bool decreasingBuoyancy;

        public static double IB { get; private set; }

        public static double OB { get; private set; }

        public static bool valveOpen = false;

        static PIDLogValues BCPIDLogValues;


        /// <summary>
        /// The constants are the controller parameters. The p terms are built from them; the
        /// literals 100 = Tf² and 800 = K·Td stand for products of them. If a constant changes,
        /// those literals here and in calcPIDConstants must change with it.
        /// </summary>
        public struct PlatVel {
            public const double K = 80.0;
            public const double Ti = 50000.0;
            public const double Td = 10.0;
            public const double Tf = 10.0;
            public const double Tt = 100.0;

            public const double B = 1.0;

            public const double uLow = -50;
            public const double uHigh = 50;

            /// <summary>
            /// Sample period is converted from ms to s. Example with h = 1: den = 122, p1 ≈ 0.8197,
            /// p2 ≈ 0.0164, p3 = 0.0016, p4 = 800, p5 = 0.01.
            /// </summary>
            public static double h = (double)MissionConfig.SBE41CommandModeSamplePeriod / 1000;
            public static double den = 100.0 + 2 * h * Tf + 2 * h * h;
            public static double p1 = 100.0 / den;
            public static double p2 = 2 * h * h / den;
            public static double p3 = K * h / Ti;
            public static double p4 = 800.0 / h;
            public static double p5 = h / Tt;

            /// <summary>
            /// Controller state carried between runPvPID calls; cleared by resetPVPID.
            /// </summary>
            public static double I;
            public static double y1;
            public static double y2;
            public static double v;
            public static double u;
            public static int uCPS;

        }

        /// <summary>
        /// Snapshot of one runPvPID step, returned to the caller for logging.
        /// </summary>
        public struct PIDLogValues {
            public double setPoint;
            public double PV;
            public double y1;
            public double y2;
            public double I;
            public double v;
            public double u;
            public double uCPS;
            public double h;
            public DateTime timeStamp;
        }

        BuoyancyEngine() {
            mb = MotherBoard.Instance;
            // String-pot ADC on the I2C bus, at address 38 and a 20 kHz clock.
            bellowsPositionADC = new ADC2485(new I2CDevice.Configuration((ushort)38, 20), 6);
            pumpMotor = new ElmoTwitter("PumpMotor", "COM2", 115200, Parity.None,
                                        8, StopBits.One, 5000, 20, false, 59,
                                        59);
            emHotel = EnergyMonitorHotel.Instance;
            emPump = EnergyMonitorPump.Instance;
        }

        /// <summary>Provides external entities access to the singleton service.</summary>
        public static BuoyancyEngine Instance {
            get {
                instance = instance ?? new BuoyancyEngine();
                return instance;
            }
        }

        /// <summary>Engineering StringBuilder</summary>
        public static StringBuilder sbTemp = new StringBuilder(128);

        // short counter to implement when to emit messages
        static Int16 _debugCounter = 0;

        #region Initialization Methods

        public void initPumpMotor() {
            pumpMotor.init();
        }

        public void init() {
            EngrLogger.Comment("BE::init: Initializing Buoyancy Engine");
            IB = 0.75;
            OB = 2.0;
            initPumpMotor();
            // The valve is powered and confirmed ready, then the motor is stopped and the valve
            // closed, before any bellows reading is taken. This leaves the engine idle and sealed
            // after init.
            mb.EnableChannelPower(MotherBoard.ChannelNames.MotorizedValve);
            readyMV();
            stopMotor();
            closeMV();
            bellowsPosition = double.NaN;
            mb.EnableChannelPower(MotherBoard.ChannelNames.PositionSensorChannel);
            EngrLogger.writeToColumns("BE::init: Getting bellows position 5X");
            // Five reads 500 ms apart are logged. Only the last one stays in bellowsPosition.
            for ( int i = 0; i < 5; i++) {
                bellowsPosition = getBellowsPositionStringPot(false);
                sbTemp.Clear();
                sbTemp.Append("Try ");
                sbTemp.Append(i);
                sbTemp.Append(" BP = ");
                sbTemp.Append(bellowsPosition);
                EngrLogger.writeToColumns(sbTemp);
                Thread.Sleep(500);
            }
        }
        #endregion

        #region Pump Motor (Elmo Twitter) methods

        public void getPumpMotorStats() { pumpMotor.getStats(); }

        public void setPumpMotorAccDeacc1e9() { pumpMotor.setAccDeacc1e9(); }
        #endregion

        #region Buoyancy Engine Bellows Access Methods

        static int exerciseBellowsJV = 100000;

        public int getBellowsADCValue() {
            return bellowsPositionADC.readValue();
        }

        public double getBellowsPositionStringPot(bool writeToLog = false) {
            int adcValue = getBellowsADCValue();
            // int.MaxValue is the read-error sentinel.
            if( adcValue != int.MaxValue) { // adc read error produces sentinel value of max int
                // XOR with the top bit turns offset binary into signed. For example, 0x80000010
                // becomes 16 and 0x7FFFFFF0 becomes -16.
                adcValue = (int)(adcValue ^ 0x80000000); // flip the MSB
                bellowsPosition = MissionConfig.StringPotSlope * adcValue + MissionConfig.StringPotIntercept;
                // write to log at verbosity >5 or if specifically requested
                if ( MissionConfig.EngrLoggerVerbosityLevel > 5 || writeToLog) {
                    EngrLogger.writeToColumns(EngrLiterals.ColumnNums.DateTime, DateTime.Now,
                                              EngrLiterals.ColumnNums.LogStamp, SV.CurrentState,
                                              EngrLiterals.ColumnNums.Comment, "Bellows Position",
                                              EngrLiterals.ColumnNums.Data, bellowsPosition);
                }
                // write to the debugger on every 1000th read if verbosity is high enough
                if (MissionConfig.DebuggerVerbosityLevel > 2 && ++_debugCounter == 1000) {
                    _debugCounter = 0;
                    sbTemp.Clear().Append(DateTime.Now.ToString());
                    sbTemp.Append(",Bellows Position,").Append(bellowsPosition.ToString("f2"));
                    sbTemp.Append(",ADC,").Append(adcValue.ToString());
                    Debug.Print(sbTemp.ToString());
                }
            }
            else {
                bellowsPosition = double.NaN;
                sbTemp.Clear();
                sbTemp.Append("[ERROR] converting ADC value, raw value = ");
                sbTemp.Append(adcValue);
                EngrLogger.writeToColumns(sbTemp);
            }
            // Published even when it is NaN, so SV never keeps a stale position after a failed
            // read.
            SV.BellowsPosition = bellowsPosition;
            return bellowsPosition;
        }
        #endregion

        public void stopMotor() {
            pumpMotor.stopMotor();
            increasingBuoyancy = false;
            decreasingBuoyancy = false;
            motorStopped = true;
        }

        #region Methods to exerciseBellows and moveBellowsInsideLimits
        /// <summary>ExerciseBellows by decreasing Buoyancy, waiting, than increasingBuoyancy, waiting, and finishing by stopping</summary>
        /// <returns>Always returns 1</returns>
        public int exerciseBellows() {
            bellowsPosition = double.NaN;
            stopMotor();
            Thread.Sleep(2000);
            sbTemp.Clear();
            sbTemp.Append("Decreasing Buoyancy");
            for (int i = 0; i < 10; i++) {
                decreaseBuoyancy(exerciseBellowsJV);
                bellowsPosition = getBellowsPositionStringPot();
                EngrLogger.writeToColumns(1, EngrLiterals.ColumnNums.DateTime, DateTime.Now,
                                          EngrLiterals.ColumnNums.LogStamp, SV.CurrentState,
                                          EngrLiterals.ColumnNums.Comment, sbTemp,
                                          EngrLiterals.ColumnNums.Data, bellowsPosition);
                Thread.Sleep(2000);
            }
            stopMotor();
            Thread.Sleep(2000);
            sbTemp.Clear();
            sbTemp.Append("Increasing Buoyancy");
            for (int i = 0; i < 10; i++) {
                increaseBuoyancy(exerciseBellowsJV);
                bellowsPosition = getBellowsPositionStringPot();
                EngrLogger.writeToColumns(1, EngrLiterals.ColumnNums.DateTime, DateTime.Now,
                                          EngrLiterals.ColumnNums.LogStamp, SV.CurrentState,
                                          EngrLiterals.ColumnNums.Comment, sbTemp,
                                          EngrLiterals.ColumnNums.Data, bellowsPosition);
                Thread.Sleep(2000);
            }
            stopMotor();
            return 1;
        }

        /// <summary>
        /// 100000 counts/s is about 12.2 revs/s at 8192 counts per revolution.
        /// </summary>
        static int moveBellowsInsideLimitsJV = 100000;  // (8192 * 12)

        /// <summary>Keep inner bellows within specified limits: 0: beyond limit, motion in progress. 1: within limits, stop, completed </summary> 
        /// <returns>1: done</returns>
        public int moveBellowsInsideLimits() {
            bellowsPosition = getBellowsPositionStringPot();
            // Past the upper fill limit, increasing buoyancy moves the bellows back down. The
            // lower-limit branch mirrors this.
            if (bellowsPosition > MissionConfig.IBFillUpperLimit - 1.0) { // Check upper limit of bellows with 1 mm of margin
                sbTemp.Clear();
                sbTemp.Append("Inner bellows exceeds upper limit, increasing buoyancy BP = ");
                sbTemp.Append(bellowsPosition).Append(" limit: ").Append(MissionConfig.IBFillUpperLimit);
                EngrLogger.writeToColumns(sbTemp);
                increaseBuoyancy(moveBellowsInsideLimitsJV);
                return 0;
            }
            else if (bellowsPosition < MissionConfig.IBFillLowerLimit + 1.0) { // Check lower limit of bellows
                sbTemp.Clear();
                sbTemp.Append("Inner bellows below lower limit, decreasing buoyancy BP = ");
                sbTemp.Append(bellowsPosition).Append(" limit: ").Append(MissionConfig.IBFillLowerLimit);
                EngrLogger.writeToColumns(sbTemp);
                decreaseBuoyancy(moveBellowsInsideLimitsJV);
                return 0;
            }
            else {
                stopMotor();
                sbTemp.Clear();
                sbTemp.Append("Bellows inside limits: ").Append(bellowsPosition);
                EngrLogger.writeToColumns(sbTemp);
                sbTemp.Clear();
                return 1;
            }
        }
        #endregion

        #region Methods to increaseBuoyancy and decreaseBuoyancy
        ///<summary>Attempts to increase Buoyancy, sets bellows direction if at lower fill limit</summary>
        public bool increaseBuoyancy(int jogVelocityCPS, bool checkBellowsPosition = true) {
            if (checkBellowsPosition) {
                bellowsPosition = getBellowsPositionStringPot();
                if (bellowsPosition < MissionConfig.IBFillLowerLimit || double.IsNaN(bellowsPosition)) { // lower limit, or no reading
                    pumpMotor.stopMotor();
                    EngrLogger.writeToColumns("[ERROR] Elmo.increasingBuoyancy: Bellows at lower limit");
                    return false;
                }
            }
            if (!isValveOpen()) {
                EngrLogger.Comment("Increase Buoyancy is opening valve");
                openMV();
                // Gives the valve 1.5 s after opening before the pump starts.
                Thread.Sleep(1500);
            }
            // The sign sets direction: increase is always negative and decrease always positive,
            // whatever sign the caller passes.
            pumpMotor.sendJV(-1 * System.Math.Abs(jogVelocityCPS));
            motorStopped = false;
            increasingBuoyancy = true;
            decreasingBuoyancy = false;
            return true;
        }

        /// <summary>Attempts to decrease Buoyancy, sets bellows direction if at upper fill limit</summary>
        public bool decreaseBuoyancy(int jogVelocityCPS) {
            bellowsPosition = getBellowsPositionStringPot();
            if (bellowsPosition > MissionConfig.IBFillUpperLimit || double.IsNaN(bellowsPosition)) { // upper limit, or no reading
                pumpMotor.stopMotor();
                EngrLogger.writeToColumns("[ERROR] Elmo.decreaseBuoyancy: Bellows at upper limit");
                return false;
            }
            if (!isValveOpen()) {
                EngrLogger.Comment("Decrease buoyancy is opening valve");
                openMV();
                Thread.Sleep(1500);
            }
            pumpMotor.sendJV(1 * System.Math.Abs(jogVelocityCPS));
            motorStopped = false;
            decreasingBuoyancy = true;
            increasingBuoyancy = false;
            return true;
        }
        #endregion

        public bool isValveReady() {
            // The ready line is active low, so a false reading means ready.
            return !mb.getMVReadyStatus();
        }


        public bool isValveOpen() {
            // The opened line is active low as well.
            return !mb.getMVOpenedStatus();
        }


        public bool readyMV() {
            if (isValveReady()) return true;
            // After the first failed check, checks up to 10 more times, 3 s apart.
            int valveTimeOut = 10;
            do {
                EngrLogger.Comment("BE::readyMV: Valve not ready, attempts remaining: " + valveTimeOut);
                Thread.Sleep(3000);
                if (isValveReady()) {
                    break;
                }
            } while (--valveTimeOut > 0);
            if (valveTimeOut > 0) return true;
            EngrLogger.Comment("BE::readyMV: ERROR Valve not ready after 20 seconds");
            return false;
        }

        public void openMV() {
            EngrLogger.Comment("BE::openMV: Starting valve open");
            mb.openMV();
            if (waitForOpen(true)) valveOpen = true;
            else {
                EngrLogger.Comment("BE::openMV: ERROR valve not reading open");
                valveOpen = false;
            }
        }

        bool waitForOpen(bool waitForOpen) {
            // Polls up to 30 times, 100 ms apart, which is about 3 s. Returns true only if the
            // requested state was seen before the count ran out.
            int valveTimeOut = 30;
            do {
                if (isValveOpen() == waitForOpen) {
                    break;
                }
                Thread.Sleep(100);
            } while (--valveTimeOut > 0);
            return valveTimeOut > 0;
        }

        public void closeMV() {
            EngrLogger.writeToColumns("BE::closeMV: Starting valve close");
            mb.closeMV();
            // valveOpen records what the sensor last reported, not what was commanded.
            if (waitForOpen(false)) valveOpen = false;
            else {
                EngrLogger.Comment("BE::closeMV: ERROR valve not reading closed");
                valveOpen = true;
            }
        }

        #region stopMotorAndCloseValve
        public void stopMotorAndCloseValve() {
            stopMotor();
            // Lets the pump stop for 500 ms before the valve closes.
            Thread.Sleep(500);
            closeMV();
        }
        #endregion

        #region Platform Velocity PID Depth Control

        /// <summary>
        /// Clears all controller memory. Call it before starting a new velocity-control run so old
        /// integral and filter state is not carried over.
        /// </summary>
        public void resetPVPID() {
            PlatVel.I = 0;
            PlatVel.y1 = 0;
            PlatVel.y2 = 0;
            PlatVel.v = 0;
            PlatVel.u = 0;
            PlatVel.uCPS = 0;
        }

        /// <summary>
        /// Recomputes the p terms for a new sample period in ms, then resets the controller so
        /// state from the old h is not reused.
        /// </summary>
        public void calcPIDConstants(int samplePeriod) {
            PlatVel.h = (double)samplePeriod / 1000.0;
            PlatVel.den = 100.0 + 2 * PlatVel.h * PlatVel.Tf + 2 * PlatVel.h * PlatVel.h; // don't want to recalc every cycle
            PlatVel.p1 = 100.0 / PlatVel.den;
            PlatVel.p2 = 2 * PlatVel.h * PlatVel.h / PlatVel.den;
            PlatVel.p3 = PlatVel.K * PlatVel.h / PlatVel.Ti;
            PlatVel.p4 = 800.0 / PlatVel.h;
            PlatVel.p5 = PlatVel.h / PlatVel.Tt;
            resetPVPID();
            sbTemp.Clear();
            sbTemp.Append("Calculated new PID Constant, h = ");
            sbTemp.Append(PlatVel.h.ToString());
            EngrLogger.writeToColumns(sbTemp);
        }

        /// <summary>Platform Velocity PID controller.</summary>
        public PIDLogValues runPvPID(double velocitySetPoint, double currentPlatVel) {

            // PD Filtering
            PlatVel.y2 = PlatVel.p1 * PlatVel.y2 + PlatVel.p2 * (currentPlatVel - PlatVel.y1);
            // y1 is the filtered velocity and y2 its per-sample change. Together they are a
            // second-order filter that feeds the D term.
            PlatVel.y1 += PlatVel.y2;
            // PD
            PlatVel.v = PlatVel.K * ((PlatVel.B * velocitySetPoint) - PlatVel.y1) - PlatVel.p4 * PlatVel.y2 + PlatVel.I;
            // limit
            if (PlatVel.v < PlatVel.uLow) {
                PlatVel.u = PlatVel.uLow;
            }
            else if (PlatVel.v > PlatVel.uHigh) {
                PlatVel.u = PlatVel.uHigh;
            }
            else {
                PlatVel.u = PlatVel.v;
            }
            // extra I action
            PlatVel.I = PlatVel.I + PlatVel.p3 * (velocitySetPoint - PlatVel.y1) + PlatVel.p5 * (PlatVel.u - PlatVel.v);

            //command motor, convert revs/sec into Counts/Second (CPS), adjust if direction needs changing
            PlatVel.uCPS = (int)(PlatVel.u * COUNTSperREV);
            // Zero and positive outputs go to increaseBuoyancy, negative to decreaseBuoyancy. Both
            // use the magnitude and apply their own sign.
            if (!(PlatVel.uCPS < 0)) {
                increaseBuoyancy(PlatVel.uCPS);
            }
            else {
                decreaseBuoyancy(PlatVel.uCPS);
            }

            // A single static struct is reused. Returning it hands the caller a copy of this
            // step's values.
            BCPIDLogValues.timeStamp = DateTime.Now;
            BCPIDLogValues.I = PlatVel.I;
            BCPIDLogValues.PV = currentPlatVel;
            BCPIDLogValues.setPoint = velocitySetPoint;
            BCPIDLogValues.u = PlatVel.u;
            BCPIDLogValues.uCPS = PlatVel.uCPS;
            BCPIDLogValues.v = PlatVel.v;
            BCPIDLogValues.y1 = PlatVel.y1;
            BCPIDLogValues.y2 = PlatVel.y2;
            BCPIDLogValues.h = PlatVel.h;

            return BCPIDLogValues;
        }
        #endregion

        #region Dual Lead Depth Control

        /// <summary> Initializes the Reference Generator for the Dual Lead depth controller
        /// by starting the governed set point at the current platform pressure.</summary> 
        public void InitializeReferenceGovernor(double desiredPressureSetPoint, double currentPlatformPressure) {
            // Starts the governed set point at the present pressure, so the first governor step
            // moves from where the float is and does not jump.
            governedPressureSetPoint = currentPlatformPressure;
        }


        /// <summary> This function implements the Reference Generator for the Dual Lead depth controller.</summary> 
        public double ReferenceGovernor(double desiredPressureSetPoint,
                                        double currentPlatformPressure) {
            // find difference between desired and current governed setpoint
            var modelError = desiredPressureSetPoint - governedPressureSetPoint;

            // limit the change in set point change such that
            // it moves to towards the desired set point at rate of
            // maxSetPointIncrement per iteration, where iteration is
            // typically at 1 Hz requiring a minimum of 100 seconds
            // to achieve a change from 0 to 120 dbar float depth. 
            if (modelError > maxSetPointIncrement) {
                modelError = maxSetPointIncrement;
            } else if (modelError < maxSetPointDecrement) {
                modelError = maxSetPointDecrement;
            }

            // The set point moves by at most 1.2 per call in either direction.
            governedPressureSetPoint += modelError;

            // if the difference is within the bounds of the
            // increment/decrement rates then just set the
            // governed pressure set point to the desired
            // pressure set point
            if (System.Math.Abs(desiredPressureSetPoint - governedPressureSetPoint) <= maxSetPointIncrement) {
                governedPressureSetPoint = desiredPressureSetPoint;
            }

            return governedPressureSetPoint;
        }

        /// <summary> This function implements the discrete Dual Lead depth controller.</summary> 
        public int DualLeadDepthController(double governedPressureSP, double currentPlatformPressure) {
            // all control occurs when in park depth and profile depth. This control
            // method leverages the referance governor function, which allows for changes
            // in the pressure set point to occur in increments of maxSetPointIncrement or
            // maxSetPointDecrement, which are measured in the 
            // same units as the pressures measured by the HM62AA pressure sensor

            // find the difference between the current pressure and the governed
            // destination pressure. This gives a magnitude and sign for the depth
            // error.
            currentPressureError = governedPressureSP - currentPlatformPressure;

            // compute the next pump speed command given current and previous pressure
            // errors and previous pump speed commands as well as control gains,
            // clamped to pumpSpeedUpperLimit and pumpSpeedLowerLimit.
            nextPumpSpeedCmd = (currentErrorGain * currentPressureError) +
                                (prevErrorGain * prevPressureError) +
                                (prevPrevErrorGain * prevPrevPressureError) +
                                (prevPumpSpeedGain * prevPumpSpeedCmd) +
                                (prevPrevPumpSpeedGain * prevPrevPumpSpeedCmd);
            // Clamped to ±50 revs/s before being stored, so the history holds the limited command.
            if ( nextPumpSpeedCmd > pumpSpeedUpperLimit) {
                nextPumpSpeedCmd = pumpSpeedUpperLimit;
            } else if (nextPumpSpeedCmd < pumpSpeedLowerLimit) {
                nextPumpSpeedCmd = pumpSpeedLowerLimit;
            }

            // prep for next iteration of the controller. This is  a requirement for
            // the discrete depth controller because the controller has a memory of the 
            // 2 previous pump speed commands and the 2 previous depth errors
            prevPrevPumpSpeedCmd = prevPumpSpeedCmd;
            prevPrevPressureError = prevPressureError;

            prevPumpSpeedCmd = nextPumpSpeedCmd;
            prevPressureError = currentPressureError;

            // for debugging purposes log the depth error, as well as the
            // resulting pump speed command so that we can investigate the
            // performance of the controller
            EngrLogger.writeToColumns("TARGET: " + governedPressureSP.ToString() +
                    "; CURRENT DEPTH = " + currentPlatformPressure.ToString() + "; ERROR: " + currentPressureError.ToString() +
                    "; CMD = " + nextPumpSpeedCmd.ToString() + " [revs/sec];"
                    );

            // computes the pump speed comand into counts per second (CPS).
            nextPumpSpeedCmd = nextPumpSpeedCmd * COUNTSperREV;

            // return the next pump speed in the appropriate units: counts per second
            return (int)nextPumpSpeedCmd;
        }
        #endregion
    }
}
