/*
 * Fixed tuning values: bellows limits and set positions, JV settings, pressure and velocity
 * thresholds and sample periods, plus two writable globals, CPMode and verbosityLevel, that any
 * code can change.
 */
using System;
using Microsoft.SPOT;
using SWModules;

namespace HWModules
{
    static public class missionConfig
    {
        static private double lowerDescendBellowsLimit = 78;

        /// <summary>
        /// Read-only access to the descend bellows limits; both lie inside the outer limits of 75
        /// and 258 below.
        /// </summary>
        static public double LowerDescendBellowsLimit
        {
            get { return missionConfig.lowerDescendBellowsLimit; }
        }
        static public double UpperDescendBellowsLimit
        {
            get { return missionConfig.upperDescendBellowsLimit; }
        }
        /// <summary>
        /// Static initializers run in textual order, but the property reads this field only when
        /// called, so its later position does not matter.
        /// </summary>
        static public readonly double upperDescendBellowsLimit = 255;
        public const double bellowsLowerLimit = 75;
        public const double bellowsUpperLimit = 258;
        public const double SOSetBellowsPosition = 183.8;
        public const int SOSetBellowsJV = 60000;
        public const double RMSetBellowsPosition = 182;
        public const double ABSetBellowsPosition = 184;

        static public readonly TimeSpan smSleepPeriod = new TimeSpan(0, 0, 0, 0, 3000);
        /// <summary>
        /// 3000 ms is 30,000,000 ticks, which divided by 10,000 ticks per millisecond gives 3000.
        /// This relies on smSleepPeriod being initialized first, which textual order ensures.
        /// </summary>
        static public readonly int smSleepPeriodMilliseconds = (int)(missionConfig.smSleepPeriod.Ticks / TimeSpan.TicksPerMillisecond);
        static public bool CPMode = true;
        static public int verbosityLevel = 4;

        public const int ABRetractFastJV = 75000;
        public const int ABRetractSlowJV = 37500;
        public const double ABPressureThreshold = 0.3;
        public const double surfacePressure = 0.35;

        public const double deanchorVelocityThreshold = 0.007;
        public const int deanchorJV = 50000;
        public const double deanchorVelocityLimit = .02;

        public const int anchorPressureCountThreshold = 3;
        public const double anchorPressureMinimum = 4;
        public const double anchorVelocityLimit = .025;

        public const double exitAnchorPressureThreshold = 5;
        public const double approachVel = 0.01;

        public const int cpPressureCutoff = 1;
        public const int cpRunPumpTime = 2;

        public const int SBE41SamplePeriod = 3000;
        public const int SBE41CPSamplePeriod = 1000;

        static public readonly TimeSpan PTHSamplePeriod = new TimeSpan(0, 0, 60);

        static public readonly TimeSpan EMBatteryBusSamplePeriod = new TimeSpan(0, 0, 60);
    }
}
