/*
 * Holds one platform's mission settings as static properties. Their setters accept a value only
 * when it lies inside a fixed inclusive range; otherwise they silently keep the previous value.
 * The static constructor seeds each setting with a default. LoadConfig then overwrites the
 * defaults from an XML file of item elements that carry key and value attributes. When that file
 * is absent or reading it fails, CreateDefaultConfigFile writes the values currently held back out
 * under the same keys. ToString renders the settings as a tab-separated text report.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.SPOT;
using SWModules;
using System.Ext.Xml;
using System.Xml;

namespace HWModules
{
    /// <summary>
    /// Static field initializers run in textual order before the static constructor body. So the
    /// limit structs below already hold their ranges when the constructor's defaults pass through
    /// the setters. A limit left unset would stay at Min = Max = 0, and its setter would then
    /// accept only zero.
    /// </summary>
    public static class MissionConfig
    {
        /// <summary>
        /// Arguments are days, hours, minutes, seconds and milliseconds, giving a one-second cycle.
        /// </summary>
        public static readonly TimeSpan smCyclePeriod = new TimeSpan(0, 0, 0, 1, 00);
        /// <summary>
        /// Derived from smCyclePeriod, so it must stay declared after it. One second is 10,000,000
        /// ticks; divided by 10,000 ticks per millisecond, that gives 1000.
        /// </summary>
        public static readonly int smCyclePeriodMilliseconds = (int)(smCyclePeriod.Ticks/TimeSpan.TicksPerMillisecond);

        /// <summary>
        /// Guards both fill limits and both set-bellows positions, each within 0..100 inclusive.
        /// </summary>
        private static readonly DoubleLimits BellowsLimits = new DoubleLimits { Max = 100.0, Min = 0.0 };
        /// <summary>
        /// Shared by every JV setting. The 200000 defaults sit exactly on the inclusive upper edge,
        /// so they are accepted.
        /// </summary>
        private static readonly IntLimits JVLimits = new IntLimits() { Max = 200000, Min = -200000 };
        /// <summary>
        /// Applies to both logger levels: a loaded 6 is refused, and the level stays at its prior
        /// value, 4 by default.
        /// </summary>
        private static readonly IntLimits VerbosityLimits = new IntLimits() { Max = 5, Min = 0 };
        /// <summary>
        /// Shared by the deanchor and anchor velocity limits and by ApproachVelocity; negative
        /// values down to -1.0 pass.
        /// </summary>
        private static readonly DoubleLimits VelocityLimits = new DoubleLimits() { Min = -1.0, Max = 1.0 };
        private static readonly DoubleLimits ExitAnchorLimits = new DoubleLimits() { Min = 1.0, Max = 10.0 };
        /// <summary>
        /// Shared by ABPressureThreshold and AnchorPressureMinimum.
        /// </summary>
        private static readonly DoubleLimits SurfacePressureLimits = new DoubleLimits() { Min = 0.0, Max = 10.0 };
        /// <summary>
        /// 20 * 60 = 1200. The delay setter takes seconds, so the delay can run from 0 up to 1200
        /// s.
        /// </summary>
        private static readonly IntLimits PremissionDelayLimits = new IntLimits() { Min = 0, Max = 20 * 60 };
        /// <summary>
        /// Also capped at 1200 seconds, but with a floor of 1: a system data period of 0 is
        /// refused.
        /// </summary>
        private static readonly IntLimits SystemSamplePeriodLimits = new IntLimits() { Min = 1, Max = 20 * 60 };
        private static readonly DoubleLimits CpPressureCutoffLimits = new DoubleLimits() { Min = 1.0, Max = 20.0 };
        private static readonly IntLimits CpRunTimeLimits = new IntLimits() { Min = 0, Max = 20 * 60 };
        /// <summary>
        /// The default CP sample period of 1000 is exactly the lower edge.
        /// </summary>
        private static readonly IntLimits SBE41SamplePeriodLimits = new IntLimits() { Min = 1000, Max = 3000 };
        private static readonly IntLimits SBE41CommandPeriodLimits = new IntLimits() { Min = 2600, Max = 60000 };
        /// <summary>
        /// Shared by both pressure count thresholds; a count of zero is refused.
        /// </summary>
        private static readonly IntLimits AnchorCountLimits = new IntLimits() { Min = 1, Max = 200 };
        /// <summary>
        /// Max is written as the integer 10 and stored as 10.0 by implicit conversion.
        /// </summary>
        private static readonly DoubleLimits DeanchorPressureMinimumLimits = new DoubleLimits() { Min = 0.1, Max = 10};
        /// <summary>
        /// Serves both MissionParkTimeMinutes and MissionParkSamplePeriodMinutes, so minute values
        /// may go well past 59, up to 1000.
        /// </summary>
        private static readonly IntLimits ParkMinuteLimits = new IntLimits() { Max = 1000, Min = 0 };
        private static readonly IntLimits ParkHourLimits = new IntLimits() { Max = 100, Min = 0 };
        /// <summary>
        /// The upper edge of 150 equals the default park depth.
        /// </summary>
        private static readonly DoubleLimits ParkDepthLimits = new DoubleLimits() { Max = 150, Min = 0 };


        // Private Fields
        private static int _engrLoggerVerbosityLevel;
        private static int _debuggerVerbosityLevel;
        private static double _deanchorVelocityThreshold;
        private static double _deanchorVelocityLimit;
        private static double _anchorVelocityLimit;
        private static int _accDeaccLimit;
        private static double _approachVelocity;
        private static double _exitAnchorPressureThreshold;
        private static double _anchorPressureMinimum;
        private static double _abPressureThreshold;
        private static TimeSpan _preMissionDelayPeriod;
        private static double _cpPressureCutoff;
        private static int _cpRunPumpTime;
        private static int _sbe41CommandModeSamplePeriod;
        private static int _sbe41CpSamplePeriod;
        private static int _anchorPressureCountThreshold;
        private static TimeSpan _systemDataSamplePeriod;
        private static double _bellowsLowerLimit;
        private static double _rmSetBellowsPosition;
        private static double _soSetBellowsPosition;
        private static double _bellowsUpperLimit;
        private static int _abRetractFastJv;
        private static int _abRetractSlowJv;
        private static int _soSetBellowsJv;
        private static int _deanchorJv;
        private static int _stringPotDirection;
        private static double _deanchorPressureMinimum;
        private static int _deanchorPressureCountThreshold;

        private static int _missionParkSamplePeriodMinutes;
        /// <summary>
        /// Kept as the reciprocal of _stringPotInverseSlope by that property's setter; nothing else
        /// writes it.
        /// </summary>
        private static double _stringPotInverseSlope;
        private static double _stringPotSlope;
        /// <summary>
        /// Stored as float while its limits are double; the value is widened for the range check.
        /// </summary>
        private static float _missionParkDepth;
        private static int _missionParkTimeHours;
        private static int _missionParkTimeMinutes;

        // Properties

        #region Mission Config

        static MissionConfig()
        {
            // Defaults pass through the range-checked setters, so each must lie within its limit
            // or it would be dropped and the field left at zero. Every value here is inside its
            // range; the 200000 JVs and the 150 park depth sit on their upper edges. These are the
            // values CreateDefaultConfigFile writes when LoadConfig finds no file.
            PlatformName = "CPF003";
            IBFillLowerLimit = 3.0;
            IBFillUpperLimit = 97.0;
            SOSetBellowsPosition = 45.0;
            SOSetBellowsJV = 200000;
            RMSetBellowsPosition = 5.0;
            ABRetractSlowJV = 200000;
            ABRetractFastJV = 200000;
            ABPressureThreshold = 0.3;
            DeanchorJV = 150000;
            DeanchorVelocityLimit = 0.05;
            DeanchorPressureMinimum = 5.0;
            DeanchorPressureCountThreshold = 10;
            AccDeaccLimit = 100000;
            AnchorPressureCountThreshold = 4;
            AnchorPressureMinimum = 4.0;
            AnchorVelocityLimit = 0.025;
            ExitAnchorPressureThreshold = 5.0;
            ApproachVelocity = 0.01;
            CpPressureCutoff = 1.0;
            CpRunPumpTime = 2;
            // CPMode, PlatformName and StringPotIntercept have no range check.
            CPMode = true;
            SBE41CommandModeSamplePeriod = 3000;
            SBE41CPSamplePeriod = 1000;
            EngrLoggerVerbosityLevel = 4;
            DebuggerVerbosityLevel = 4;

            // Both periods are given in seconds and become TimeSpans: 30 gives a 30 s delay, and
            // 10 gives a 10 s sample period.
            SetPreMissionDelayPeriod(30);
            SetSystemDataSamplePeriod(10);

            // Setting the inverse slope also fills StringPotSlope with 1 / 7.66856096e6, about
            // 1.304e-7.
            StringPotInverseSlope = 7.66856096e6;
            StringPotIntercept = 18.706119;

            // 150f equals ParkDepthLimits.Max and is accepted because the check is inclusive.
            MissionParkDepth = 150f;
            MissionParkSamplePeriodMinutes = 2;
            MissionParkTimeHours = 0;
            MissionParkTimeMinutes = 5;
        }

        #region Mission Park

        /// <summary>
        /// No rollover into hours: 90 passes the 0..1000 check and stays 90.
        /// </summary>
        public static int MissionParkTimeMinutes
        {
            get { return _missionParkTimeMinutes; }
            set
            {
                if (CheckIntValue(value, ParkMinuteLimits))
                    _missionParkTimeMinutes = value;
            }
        }

        /// <summary>
        /// Accepts 0..100; anything else leaves the hours unchanged.
        /// </summary>
        public static int MissionParkTimeHours
        {
            get { return _missionParkTimeHours; }
            set
            {
                if (CheckIntValue(value, ParkHourLimits))
                    _missionParkTimeHours = value;
            }
        }

        /// <summary>
        /// Checked against the same 0..1000 minute range as the park time.
        /// </summary>
        public static int MissionParkSamplePeriodMinutes
        {
            get { return _missionParkSamplePeriodMinutes; }
            set
            {
                if (CheckIntValue(value, ParkMinuteLimits))
                    _missionParkSamplePeriodMinutes = value;
            }
        }

        /// <summary>
        /// The float widens to double for CheckDoubleValue; LoadConfig narrows its parsed double to
        /// float before calling this.
        /// </summary>
        public static float MissionParkDepth
        {
            get { return _missionParkDepth; }
            set
            {
                if (CheckDoubleValue(value, ParkDepthLimits))
                    _missionParkDepth = value;
            }
        }      
        #endregion

        /// <summary>
        /// No validation; LoadConfig stores the file's value attribute as is.
        /// </summary>
        public static string PlatformName { get; set; }

        /// <summary>
        /// The only way to set the slope. The setter stores the value and its reciprocal together,
        /// so the two stay consistent. There is no range check, and under double division a zero
        /// gives an infinite slope rather than an exception.
        /// </summary>
        public static double StringPotInverseSlope
        {
            get { return _stringPotInverseSlope; }
            set
            {
                _stringPotInverseSlope = value;
                _stringPotSlope = 1.0 / value;
            }
        }

        /// <summary>
        /// Read-only and derived; it changes only when StringPotInverseSlope is set.
        /// </summary>
        public static double StringPotSlope
        {
            get { return _stringPotSlope; }
        }

        public static double StringPotIntercept { get; set; }

        /// <summary>
        /// Checked only against 0..100, on its own, with no comparison to IBFillUpperLimit.
        /// </summary>
        public static double IBFillLowerLimit
        {
            get { return _bellowsLowerLimit; }
            set
            {
                if (CheckDoubleValue(value, BellowsLimits))
                    _bellowsLowerLimit = value;
            }
        }

        /// <summary>
        /// Same 0..100 range as the lower limit, checked on its own.
        /// </summary>
        public static double IBFillUpperLimit
        {
            get { return _bellowsUpperLimit; }
            set
            {
                if (CheckDoubleValue(value, BellowsLimits))
                    _bellowsUpperLimit = value;
            }
        }

        public static double SOSetBellowsPosition
        {
            get { return _soSetBellowsPosition; }
            set
            {
                if (CheckDoubleValue(value, BellowsLimits))
                    _soSetBellowsPosition = value;
            }
        }

        /// <summary>
        /// Accepts -200000..200000; anything else is dropped without a log entry.
        /// </summary>
        public static int SOSetBellowsJV
        {
            get { return _soSetBellowsJv; }
            set
            {
                if (CheckIntValue(value, JVLimits))
                    _soSetBellowsJv = value;
            }
        }

        public static double RMSetBellowsPosition
        {
            get { return _rmSetBellowsPosition; }
            set
            {
                if (CheckDoubleValue(value, BellowsLimits))
                    _rmSetBellowsPosition = value;
            }
        }

        public static int ABRetractFastJV
        {
            get { return _abRetractFastJv; }
            set
            {
                if (CheckIntValue(value, JVLimits))
                    _abRetractFastJv = value;
            }
        }

        public static int ABRetractSlowJV
        {
            get { return _abRetractSlowJv; }
            set
            {
                if (CheckIntValue(value, JVLimits))
                    _abRetractSlowJv = value;
            }
        }

        /// <summary>
        /// Accepts 0..10 inclusive.
        /// </summary>
        public static double ABPressureThreshold
        {
            get { return _abPressureThreshold; }
            set
            {
                if (CheckDoubleValue(value, SurfacePressureLimits))
                    _abPressureThreshold = value;
            }
        }

        public static int DeanchorJV
        {
            get { return _deanchorJv; }
            set
            {
                if (CheckIntValue(value, JVLimits))
                    _deanchorJv = value;
            }
        }

        /// <summary>
        /// Accepts -1.0..1.0, shared with the other velocity settings.
        /// </summary>
        public static double DeanchorVelocityLimit
        {
            get { return _deanchorVelocityLimit; }
            set
            {
                if (CheckDoubleValue(value, VelocityLimits))
                    _deanchorVelocityLimit = value;
            }
        }

        /// <summary>
        /// Accepts 0.1..10, so zero is refused.
        /// </summary>
        public static double DeanchorPressureMinimum
        {
            get { return _deanchorPressureMinimum; }
            set
            {
                if (CheckDoubleValue(value, DeanchorPressureMinimumLimits))
                    _deanchorPressureMinimum = value;
            }
        }

        /// <summary>
        /// Accepts 1..200, the same range as AnchorPressureCountThreshold.
        /// </summary>
        public static int DeanchorPressureCountThreshold
        {
            get { return _deanchorPressureCountThreshold; }
            set
            {
                if (CheckIntValue(value, AnchorCountLimits))
                    _deanchorPressureCountThreshold = value;
            }
        }

        public static int AnchorPressureCountThreshold
        {
            get { return _anchorPressureCountThreshold; }
            set
            {
                if (CheckIntValue(value, AnchorCountLimits))
                    _anchorPressureCountThreshold = value;
            }
        }

        public static double AnchorPressureMinimum
        {
            get { return _anchorPressureMinimum; }
            set
            {
                if (CheckDoubleValue(value, SurfacePressureLimits))
                    _anchorPressureMinimum = value;
            }
        }

        public static double AnchorVelocityLimit
        {
            get { return _anchorVelocityLimit; }
            set
            {
                if (CheckDoubleValue(value, VelocityLimits))
                    _anchorVelocityLimit = value;
            }
        }

        /// <summary>
        /// The setter is private and unchecked. No key reads it in LoadConfig or writes it in
        /// CreateDefaultConfigFile, so the constructor's 100000 is the only value it ever takes.
        /// </summary>
        public static int AccDeaccLimit
        {
            get { return _accDeaccLimit; }
            private set { _accDeaccLimit = value; }
        }

        /// <summary>
        /// Accepts 1..10; the default 5.0 lies inside.
        /// </summary>
        public static double ExitAnchorPressureThreshold
        {
            get { return _exitAnchorPressureThreshold; }
            set
            {
                if (CheckDoubleValue(value, ExitAnchorLimits))
                    _exitAnchorPressureThreshold = value;
            }
        }

        public static double ApproachVelocity
        {
            get { return _approachVelocity; }
            set
            {
                if (CheckDoubleValue(value, VelocityLimits))
                    _approachVelocity = value;
            }
        }

        /// <summary>
        /// Accepts 1..20; the default 1.0 is exactly the lower edge.
        /// </summary>
        public static double CpPressureCutoff
        {
            get { return _cpPressureCutoff; }
            set
            {
                if (CheckDoubleValue(value, CpPressureCutoffLimits))
                    _cpPressureCutoff = value;
            }
        }

        /// <summary>
        /// Accepts 0..1200 inclusive.
        /// </summary>
        public static int CpRunPumpTime
        {
            get { return _cpRunPumpTime; }
            set
            {
                if (CheckIntValue(value, CpRunTimeLimits))
                    _cpRunPumpTime = value;
            }
        }


        /// <summary>
        /// Accepts 2600..60000; the default is 3000.
        /// </summary>
        public static int SBE41CommandModeSamplePeriod
        {
            get { return _sbe41CommandModeSamplePeriod; }
            set
            {
                if (CheckIntValue(value, SBE41CommandPeriodLimits))
                    _sbe41CommandModeSamplePeriod = value;
            }
        }

        /// <summary>
        /// Accepts 1000..3000; the default is 1000.
        /// </summary>
        public static int SBE41CPSamplePeriod
        {
            get { return _sbe41CpSamplePeriod; }
            set
            {
                if (CheckIntValue(value, SBE41SamplePeriodLimits))
                    _sbe41CpSamplePeriod = value;
            }
        }

        /// <summary>
        /// Written to the file as 1 or 0. LoadConfig maps 1 to true and any other integer to false.
        /// </summary>
        public static bool CPMode { get; set; }

        /// <summary>
        /// Accepts 0..5, shared with DebuggerVerbosityLevel.
        /// </summary>
        public static int EngrLoggerVerbosityLevel
        {
            get { return _engrLoggerVerbosityLevel; }
            set
            {
                if (CheckIntValue(value, VerbosityLimits))
                    _engrLoggerVerbosityLevel = value;
            }
        }

        public static int DebuggerVerbosityLevel
        {
            get { return _debuggerVerbosityLevel; }
            set
            {
                if (CheckIntValue(value, VerbosityLimits))
                    _debuggerVerbosityLevel = value;
            }
        }

        /// <summary>
        /// Read-only: it changes only through SetSystemDataSamplePeriod, which takes whole seconds.
        /// </summary>
        public static TimeSpan SystemDataSamplePeriod
        {
            get { return _systemDataSamplePeriod; }
        }


        /// <summary>
        /// Out-of-range input returns with no change and no log entry. For example, 0 leaves the
        /// earlier period, 10 s by default, in place. An accepted value becomes a TimeSpan of that
        /// many whole seconds.
        /// </summary>
        public static void SetSystemDataSamplePeriod(int secs)
        {
            if (!CheckIntValue(secs, SystemSamplePeriodLimits))
                return;
            _systemDataSamplePeriod = new TimeSpan(0, 0, 0, secs, 0);
        }

        /// <summary>
        /// Accepts 0..1200 seconds, so a zero delay is allowed, unlike the system data period.
        /// </summary>
        public static void SetPreMissionDelayPeriod(int secs)
        {
            if (!CheckIntValue(secs, PremissionDelayLimits))
                return;
            _preMissionDelayPeriod = new TimeSpan(0, 0, 0, secs, 0);
        }

        /// <summary>
        /// Read-only: it changes only through SetPreMissionDelayPeriod.
        /// </summary>
        public static TimeSpan PreMissionDelayPeriod
        {
            get { return _preMissionDelayPeriod; }
        }

        /// <summary>
        /// Inclusive at both ends, so a value equal to Min or Max passes. NaN fails both
        /// comparisons and is therefore rejected.
        /// </summary>
        private static bool CheckDoubleValue(double value, DoubleLimits limits)
        {
            return ((value >= limits.Min) && (value <= limits.Max));
        }

        /// <summary>
        /// Integer version of the inclusive check: with 0..5, both 0 and 5 pass and 6 fails.
        /// </summary>
        private static bool CheckIntValue(int value, IntLimits limits)
        {
            return ((value >= limits.Min) && (value <= limits.Max));
        }

        /// <summary>
        /// Reads the file node by node, and each item's key selects one property setter, so every
        /// value still passes that setter's range check. A bad value or an unknown key is logged
        /// and skipped by the inner catch. A failure of the reader itself reaches the outer catch,
        /// which rewrites the file. When a key appears twice, the later in-range value wins.
        /// </summary>
        public static bool LoadConfig(string fname)
        {
            SDStorage storage = SDStorage.Instance;

            // With no file, the values held are the constructor defaults, and those are written
            // out. If the SD directory is missing, nothing is written, yet true is still returned.
            if (!File.Exists(fname))
            {
                EngrLogger.Comment("Configuration File Does Not Exist, Creating...");
                CreateDefaultConfigFile(fname);
                return true;
            }
            // FileShare.None keeps other opens of the file out while it is read; the buffer is 2
            // KB.
            using (var fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.None, 2 * 1024))
            {
                using (var reader = XmlReader.Create(fs))
                {
                    // Counts every node the reader visits, including the declaration, the root and
                    // whitespace. The logged total is therefore a node count, not a count of items
                    // applied.
                    var nodeCount = 0;
                    // fs.CanRead turns false once the outer catch closes the stream, and that is
                    // what ends the loop after a read failure.
                    while (!reader.EOF && fs.CanRead)
                    {
                        try
                        {
                            // A malformed document makes Read throw here, which lands in the outer
                            // catch rather than the per-item one.
                            reader.Read();
                            nodeCount++;
                            // Skips every node not named item, such as the XML declaration and the
                            // cpf root.
                            if (reader.Name != "item")
                                continue;

                            string key = null;
                            var value = reader.GetAttribute("value");
                            try
                            {
                                // Keys are lower-cased, so "EngrLogVerb" matches too. A missing
                                // key attribute makes ToLower throw; the inner catch logs it and
                                // the item is skipped.
                                switch ((key = reader.GetAttribute("key").ToLower()))
                                {
                                    case "name":
                                        PlatformName = value;
                                        break;
                                    case "engrlogverb":
                                        // int.Parse on non-numeric text throws into the inner
                                        // catch, and the level keeps its earlier value. A number
                                        // outside 0..5 parses but is silently ignored by the
                                        // setter.
                                        EngrLoggerVerbosityLevel = int.Parse(value);
                                        break;

                                    case "debuglogverb":
                                        DebuggerVerbosityLevel = int.Parse(value);
                                        break;
                                    case "sysdatasampperiod":
                                        // The file holds whole seconds; the Set method turns them
                                        // into a TimeSpan after its range check.
                                        SetSystemDataSamplePeriod(int.Parse(value));
                                        break;
                                    case "premissdelayperiod":
                                        SetPreMissionDelayPeriod(int.Parse(value));
                                        break;
                                    case "stringpotinverseslope":
                                        // Also recomputes StringPotSlope as the reciprocal.
                                        StringPotInverseSlope = double.Parse(value);
                                        break;
                                    case "stringpotint":
                                        StringPotIntercept = double.Parse(value);
                                        break;
                                    case "bellowslower":
                                        IBFillLowerLimit = double.Parse(value);
                                        break;
                                    case "bellowsupper":
                                        IBFillUpperLimit = double.Parse(value);
                                        break;
                                    case "sobellowspos":
                                        SOSetBellowsPosition = double.Parse(value);
                                        break;
                                    case "sobellowsjv":
                                        SOSetBellowsJV = int.Parse(value);
                                        break;
                                    case "rmbellowspos":
                                        RMSetBellowsPosition = double.Parse(value);
                                        break;
                                    case "abretfastjv":
                                        ABRetractFastJV = int.Parse(value);
                                        break;
                                    case "abretslowjv":
                                        ABRetractSlowJV = int.Parse(value);
                                        break;
                                    case "abpressthres":
                                        ABPressureThreshold = double.Parse(value);
                                        break;
                                    case "deanchorjv":
                                        DeanchorJV = int.Parse(value);
                                        break;
                                    case "deanchorvellim":
                                        DeanchorVelocityLimit = double.Parse(value);
                                        break;
                                    case "deanchorpressmin":
                                        DeanchorPressureMinimum = double.Parse(value);
                                        break;
                                    case "deanchorcount":
                                        DeanchorPressureCountThreshold = int.Parse(value);
                                        break;
                                    case "anchorcount":
                                        AnchorPressureCountThreshold = int.Parse(value);
                                        break;
                                    case "anchorpressmin":
                                        AnchorPressureMinimum = double.Parse(value);
                                        break;
                                    case "anchorvellim":
                                        AnchorVelocityLimit = double.Parse(value);
                                        break;
                                    case "exitanchorpressthres":
                                        ExitAnchorPressureThreshold = double.Parse(value);
                                        break;
                                    case "approachvel":
                                        ApproachVelocity = double.Parse(value);
                                        break;
                                    case "cppresscutoff":
                                        CpPressureCutoff = double.Parse(value);
                                        break;
                                    case "cprunpumptime":
                                        CpRunPumpTime = int.Parse(value);
                                        break;
                                    case "cpmode":
                                        // Any integer but 1, including 0 and 2, sets false.
                                        // Non-integer text throws, and the earlier mode is kept.
                                        CPMode = int.Parse(value) == 1;
                                        break;
                                    case "sbecomsampperiod":
                                        SBE41CommandModeSamplePeriod = int.Parse(value);
                                        break;
                                    case "sbecpsampperiod":
                                        SBE41CPSamplePeriod = int.Parse(value);
                                        break;
                                    case "parkdepth":
                                        // Parsed as double, then narrowed to float, so "150.0"
                                        // becomes 150f and is checked against 0..150.
                                        MissionParkDepth = (float)double.Parse(value);
                                        break;
                                    case "parksampmin":
                                        MissionParkSamplePeriodMinutes = int.Parse(value);
                                        break;
                                    case "parktimehrs":
                                        MissionParkTimeHours = int.Parse(value);
                                        break;
                                    case "parktimemin":
                                        MissionParkTimeMinutes = int.Parse(value);
                                        break;


                                    default:
                                        // Throwing here lets the inner catch log the unknown key
                                        // by name; loading then continues with the next node.
                                        throw new ArgumentException("Unknown item present in xml file: " + key);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logs and moves on; the setting keeps whatever value it had
                                // before this item.
                                EngrLogger.Comment(ex.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any values applied before the failure stay in effect. The rewritten
                            // file therefore holds defaults mixed with the items already loaded.
                            EngrLogger.Comment(ex.ToString());
                            EngrLogger.Comment("MissionConfig::LoadConfig: Error Loading config, creating new file.");
                            // Closing first frees the file for CreateDefaultConfigFile, which
                            // reopens it with FileMode.Create. It also makes fs.CanRead false so
                            // the loop stops.
                            fs.Close();
                            CreateDefaultConfigFile(fname);
                        }
                    }
                    // Also runs after a read failure, with the node count reached so far.
                    EngrLogger.Comment("Configuration load complete for file " + fname + ", " + nodeCount + " attributes loaded.");
                }

            }

            // Returns true whenever it returns; failures are visible only in the engineering log.
            return true;
        }

        /// <summary>
        /// Writes the values currently held, not fixed constants. Each key matches a case in
        /// LoadConfig's switch, so the file reloads cleanly. A new setting needs an entry in both
        /// places, or loading it raises the unknown-item path.
        /// </summary>
        private static void CreateDefaultConfigFile(string fname)
        {
            
            // Nothing is written unless the \SD\ directory exists, and the caller is not told.
            if (!Directory.Exists("\\SD\\"))
            {
                EngrLogger.Comment("Cannot Create Config File, SD card not mounted.");
                return;
            }
            // FileMode.Create truncates any existing file, so a damaged config is replaced whole.
            using (var fs = new FileStream(fname, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 2 * 1024))
            {
                using (var writer = XmlWriter.Create(fs))
                {
                    writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                    // Every item is a child of a single cpf root, which the loader skips by name.
                    writer.WriteStartElement("cpf");

                    AddItemToXml(writer, "name", PlatformName);
                    AddItemToXml(writer, "engrlogverb", EngrLoggerVerbosityLevel);
                    AddItemToXml(writer, "debuglogverb", DebuggerVerbosityLevel);
                    // Converts the TimeSpan to the whole seconds the setter expects: 10 s is
                    // 100,000,000 ticks, divided by 10,000,000 per second, giving 10. Integer
                    // division drops any fraction.
                    AddItemToXml(writer, "sysdatasampperiod", (int)(SystemDataSamplePeriod.Ticks / TimeSpan.TicksPerSecond));
                    AddItemToXml(writer, "premissdelayperiod", (int)(PreMissionDelayPeriod.Ticks / TimeSpan.TicksPerSecond));
                    // Only the inverse slope is stored; the slope is rebuilt from it by the setter
                    // on reload.
                    AddItemToXml(writer, "stringpotinverseslope", StringPotInverseSlope);
                    AddItemToXml(writer, "stringpotint", StringPotIntercept);
                    AddItemToXml(writer, "bellowslower", IBFillLowerLimit);
                    AddItemToXml(writer, "bellowsupper", IBFillUpperLimit);
                    AddItemToXml(writer, "sobellowspos", SOSetBellowsPosition);
                    AddItemToXml(writer, "sobellowsjv", SOSetBellowsJV);
                    AddItemToXml(writer, "rmbellowspos", RMSetBellowsPosition);
                    AddItemToXml(writer, "abretfastjv", ABRetractFastJV);
                    AddItemToXml(writer, "abretslowjv", ABRetractSlowJV);
                    AddItemToXml(writer, "abpressthres", ABPressureThreshold);
                    AddItemToXml(writer, "deanchorjv", DeanchorJV);
                    AddItemToXml(writer, "deanchorvellim", DeanchorVelocityLimit);
                    AddItemToXml(writer, "deanchorpressmin", DeanchorPressureMinimum);
                    AddItemToXml(writer, "deanchorcount", DeanchorPressureCountThreshold);
                    AddItemToXml(writer, "anchorcount", AnchorPressureCountThreshold);
                    AddItemToXml(writer, "anchorpressmin", AnchorPressureMinimum);
                    AddItemToXml(writer, "anchorvellim", AnchorVelocityLimit);
                    AddItemToXml(writer, "exitanchorpressthres", ExitAnchorPressureThreshold);
                    AddItemToXml(writer, "approachvel", ApproachVelocity);
                    AddItemToXml(writer, "cppresscutoff", CpPressureCutoff);
                    AddItemToXml(writer, "cprunpumptime", CpRunPumpTime);
                    // Written as 1 or 0 to match how the cpmode case parses it.
                    AddItemToXml(writer, "cpmode", CPMode ? 1 : 0);
                    AddItemToXml(writer, "sbecomsampperiod", SBE41CommandModeSamplePeriod);
                    AddItemToXml(writer, "sbecpsampperiod", SBE41CPSamplePeriod);

                    // The float widens to double and goes through the double overload.
                    AddItemToXml(writer, "parkdepth", MissionParkDepth);
                    AddItemToXml(writer, "parksampmin", MissionParkSamplePeriodMinutes);
                    AddItemToXml(writer, "parktimehrs", MissionParkTimeHours);
                    AddItemToXml(writer, "parktimemin", MissionParkTimeMinutes);

                    writer.WriteEndElement();
                    writer.Flush();
                }
            }


            // check to see if the file is good
            using (var fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.None, 1890))
            {
                // Reads the new file back in 1890-byte chunks and prints each one to the debug
                // output.
                var buf = new byte[1890];
                while (fs.Read(buf, 0, buf.Length) > 0)
                {
                    // The whole buffer is converted, not just the bytes read in this pass.
                    var charBuf = SafeEncoding.GetChars(buf);
                    Debug.Print(new string(charBuf));
                    // Zeroing the buffer stops a short final chunk from repeating stale bytes. For
                    // a 2000-byte file, the second read fills 110 bytes, and the other 1780 are
                    // zero instead of a copy of the first chunk.
                    Array.Clear(buf, 0, buf.Length);
                }
            }
        }

        /// <summary>
        /// Each setting becomes one item element with key and value attributes, the shape
        /// LoadConfig reads back through GetAttribute. Flushing after each item pushes it to the
        /// stream at once.
        /// </summary>
        private static void AddItemToXml(XmlWriter writer, string key, string value)
        {
            writer.WriteStartElement("item");
            writer.WriteAttributeString("key", key);
            writer.WriteAttributeString("value", value);
            writer.WriteEndElement();
            writer.Flush();
        }

        /// <summary>
        /// Integers go out as decimal text, which int.Parse in LoadConfig reads back.
        /// </summary>
        private static void AddItemToXml(XmlWriter writer, string key, int value)
        {
            AddItemToXml(writer, key, value.ToString());
        }

        /// <summary>
        /// Also receives the widened float MissionParkDepth.
        /// </summary>
        private static void AddItemToXml(XmlWriter writer, string key, double value)
        {
            // Written with plain ToString, as the integers are, so a reload gives the value back.
            AddItemToXml(writer, key, value.ToString());
        }

        /// <summary>
        /// A static helper that builds a report with one "Name:\tvalue" line per setting, each
        /// ended by CRLF. It includes the derived StringPotSlope, which the file does not store,
        /// and leaves out AccDeaccLimit. The 2000-character capacity is a starting size; the
        /// builder grows past it if needed.
        /// </summary>
        public static string ToString()
        {
            var buf = new StringBuilder(2000);
            buf.Append("MISSION CONFIGURATION").Append("\r\n");
            buf.Append("Name:\t").Append(PlatformName).Append("\r\n");
            buf.Append("StringPotInverseSlope:\t").Append(StringPotInverseSlope).Append("\r\n");
            buf.Append("StringPotSlope:\t").Append(StringPotSlope).Append("\r\n");
            buf.Append("StringPotIntercept:\t").Append(StringPotIntercept).Append("\r\n");
            buf.Append("BellowsLowerLimit:\t").Append(IBFillLowerLimit).Append("\r\n");
            buf.Append("BellowsUpperLimit:\t").Append(IBFillUpperLimit).Append("\r\n");
            buf.Append("SOSetBellowsPosition:\t").Append(SOSetBellowsPosition).Append("\r\n");
            buf.Append("SOSetBellowsJV:\t").Append(SOSetBellowsJV).Append("\r\n");
            buf.Append("RMSetBellowsPosition:\t").Append(RMSetBellowsPosition).Append("\r\n");
            buf.Append("ABRetractFastJV:\t").Append(ABRetractFastJV).Append("\r\n");
            buf.Append("ABRetractSlowJV:\t").Append(ABRetractSlowJV).Append("\r\n");
            buf.Append("ABPressureThreshold:\t").Append(ABPressureThreshold).Append("\r\n");
            buf.Append("DeanchorJV:\t").Append(DeanchorJV).Append("\r\n");
            buf.Append("DeanchorVelocityLimit:\t").Append(DeanchorVelocityLimit).Append("\r\n");
            buf.Append("DeanchorPressureMinimum:\t").Append(DeanchorPressureMinimum).Append("\r\n");
            buf.Append("DeanchorPressureCountThreshold:\t").Append(DeanchorPressureCountThreshold).Append("\r\n");
            buf.Append("AnchorPressureCountThreshold:\t").Append(AnchorPressureCountThreshold).Append("\r\n");
            buf.Append("AnchorPressureMinimum:\t").Append(AnchorPressureMinimum).Append("\r\n");
            buf.Append("AnchorVelocityLimit:\t").Append(AnchorVelocityLimit).Append("\r\n");
            buf.Append("ExitAnchorPressureThreshold:\t").Append(ExitAnchorPressureThreshold).Append("\r\n");
            buf.Append("ApproachVelocity:\t").Append(ApproachVelocity).Append("\r\n");
            buf.Append("CpPressureCutoff:\t").Append(CpPressureCutoff).Append("\r\n");
            buf.Append("CpRunPumpTime:\t").Append(CpRunPumpTime).Append("\r\n");
            buf.Append("SBE41CommandModeSamplePeriod:\t").Append(SBE41CommandModeSamplePeriod).Append("\r\n");
            buf.Append("SBE41CPSamplePeriod:\t").Append(SBE41CPSamplePeriod).Append("\r\n");
            // The bool is appended as its text form, not the 1/0 used in the file.
            buf.Append("CPMode:\t").Append(CPMode).Append("\r\n");
            buf.Append("EngrLoggerVerbosityLevel:\t").Append(EngrLoggerVerbosityLevel).Append("\r\n");
            buf.Append("DebuggerVerbosityLevel:\t").Append(DebuggerVerbosityLevel).Append("\r\n");
            // TimeSpans are appended in their own format, so a 10 s period appears as 00:00:10.
            buf.Append("SystemDataSamplePeriod:\t").Append(SystemDataSamplePeriod).Append("\r\n");
            buf.Append("PreMissionDelayPeriod:\t").Append(PreMissionDelayPeriod).Append("\r\n");
            buf.Append("PreMissionDelayPeriod:\t").Append(PreMissionDelayPeriod).Append("\r\n");

            buf.Append("MissionParkDepth:\t").Append(MissionParkDepth).Append("\r\n");
            buf.Append("MissionParkSamplePeriodMinutes:\t").Append(MissionParkSamplePeriodMinutes).Append("\r\n");
            buf.Append("MissionParkTimeHours:\t").Append(MissionParkTimeHours).Append("\r\n");
            buf.Append("MissionParkTimeMinutes:\t").Append(MissionParkTimeMinutes).Append("\r\n");

            return buf.ToString();
        }

        #endregion

        /// <summary>
        /// Value types read only by the two check methods; an unset field defaults to 0.
        /// </summary>
        private struct DoubleLimits
        {
            public double Max;
            public double Min;
        }
        private struct IntLimits
        {
            public int Max;
            public int Min;
        }
    }
}
