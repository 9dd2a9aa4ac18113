using System;
using System.Text;
using Microsoft.SPOT;
using SWModules;

namespace HWModules
{
    public class Mission
    {
        public const int stdParkDepth = 100;
        public const int stdMaxPressure = 125;
        public const int stdMaxProfiles = 10;
        public const int stdMaxMissionDays = 1;
        public const int stdMaxMissionHours = 0;
        public const int stdMaxMissionMinutes = 0;
        public const int stdParkSamplePeriodMinutes = 10;
        public const int stdParkTimeHours = 1;
        public const int stdParkTimeMinutes = 0;

        public static PressureTable[] descendTable;
        public static PressureTable[] ascendTable;
        public static TimeSpan parkSamplePeriod;

        /// <summary>
        /// Builds a single descent to parkDepth, then an ascent in 5 m steps while above 20 m and 2
        /// m steps after that. It sets recovery mode, the profile limit and the mission timeout,
        /// and logs the mission.
        /// </summary>
        public static void createStandardMission(float parkDepth = stdParkDepth, int parkSamplePeriodMinutes = stdParkSamplePeriodMinutes,
            int parkTimeHours = stdParkTimeHours, int parkTimeMinutes = stdParkTimeMinutes)
        {
            //Create descend and ascend tables
            descendTable = new PressureTable[1];

            recoveryMode = true;

            parkSamplePeriod = new TimeSpan(0, parkSamplePeriodMinutes, 0);

            //Descend till park depth
            descendTable[0].pressure = parkDepth;    //meters - CTD pressure counts down!!!!
            descendTable[0].PV = -0.2f;   // meters/second - descending    m/s
            descendTable[0].parkTime = new TimeSpan(parkTimeHours, parkTimeMinutes, 0); //in days, hh, mm, ss
            descendTable[0].sampleList = 7;  //Sample pressure, T, S (do not log)

            // Entry count is (depth-20)/5 + 11. For a depth of 100 that gives 16 + 11 = 27
            // entries: 100 down to 25 in steps of 5, then 20 down to 0 in steps of 2.
            ascendTable = new PressureTable[((int)parkDepth - 20) / 5 + 11]; //Ascend till at 20m 5m steps, then 2m steps until at 0
            float pressure = parkDepth;
            for (int j = 0; j < ascendTable.Length; j++)
            {
                if (pressure > 20)
                {
                    ascendTable[j].pressure = pressure;
                    pressure -= 5f;
                }
                else
                {
                    ascendTable[j].pressure = pressure;
                    pressure -= 2f;
                }
                ascendTable[j].PV = 0.1f;
                ascendTable[j].sampleList = 7;  //Sample pressure, T, S (do not log)
                ascendTable[j].parkTime = new TimeSpan(0, 0, 0);
            }
            // A depth that is not a multiple of 5 steps past the surface or stops short of it; the
            // last step is the surface.
            ascendTable[ascendTable.Length - 1].pressure = 0;

            SV.RecoveryMode = recoveryMode;
            SV.MaxProfiles = stdMaxProfiles;
            sbTemp.Clear();
            sbTemp.Append("Maximum number of profiles = ");
            sbTemp.Append(SV.MaxProfiles.ToString());
            EngrLogger.writeToColumns(sbTemp.ToString());

            SV.MissionTimeoutTS = new TimeSpan(stdMaxMissionDays, stdMaxMissionHours, stdMaxMissionMinutes, 0, 0);
            // The timeout is counted from this moment, so this method marks the mission start.
            SV.MissionStartTime = System.DateTime.Now;
            sbTemp.Clear();
            sbTemp.Append("Mission Timeout = ");
            sbTemp.Append(SV.MissionTimeoutTS.ToString());
            sbTemp.Append("   Mission Start Time: ");
            sbTemp.Append(SV.MissionStartTime.ToString());
            EngrLogger.writeToColumns(sbTemp.ToString());

            BTSendMission();
        }

        public enum Missions {
            mission60mHold8,
            missionHoldAt5m,
            mission60mNoHold,
            mission150mNoHold,
            mission150m40mHold
        }

         public static void createMission(Missions missionNum)
         {
             float pressure = 0;
             switch (missionNum)
             {
                case Missions.mission60mHold8:
                    //Create descend and ascend tables
                    descendTable = new PressureTable[1];
                    // 19 entries run 60 down to 25 in steps of 5 (8 entries), then 20 down to 0 in
                    // steps of 2 (11 entries). The array size must match this sequence.
                    ascendTable = new PressureTable[19];

                    recoveryMode = true;

                    parkSamplePeriod = new TimeSpan(0, 1, 0);

                    //Descend till park depth
                    descendTable[0].pressure = 60;    //meters - CTD pressure counts down!!!!
                    descendTable[0].PV = -0.1f;   // meters/second - descending    m/s
                    descendTable[0].parkTime = new TimeSpan(0, 5, 0); //in days, hh, mm, ss
                    descendTable[0].sampleList = 7;  //Sample pressure, T, S (do not log)

                    //Ascend from 60 to 20 steps of 5...then four steps of 2 at 8 in support of beacon call up...allows ~10 minute window for connect...given two attempts....three attempts  20 minutes
                    pressure = 60f;
                    for (int i = 0; i < ascendTable.Length; i++)
                    {
                        if (pressure > 20)
                        {
                            ascendTable[i].pressure = pressure;
                            ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                            pressure -= 5f;
                        }
                        else
                        {
                            ascendTable[i].pressure = pressure;
                            // Exact float comparison works because 8 is reached by subtracting
                            // whole numbers from 60.
                            if (pressure == 8)
                                ascendTable[i].parkTime = new TimeSpan(0, 1, 0); //in days, hh, mm, ss
                            else
                                ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                            pressure -= 2f;
                        }
                        ascendTable[i].PV = 0.1f;
                        ascendTable[i].sampleList = 7;  //Sample pressure, T, S 
                    }

                    break;
                case Missions.missionHoldAt5m:
                    //Create descend and ascend tables
                    descendTable = new PressureTable[1];
                    ascendTable = new PressureTable[3];

                    recoveryMode = false;  //In SeaOrphan launch mode leave recoveryMode off so that grounding sets verbosity to 4, not -1 (totally silent)

                    parkSamplePeriod = new TimeSpan(0, 1, 0);

                    //Descend till park depth
                    descendTable[0].pressure = 60.0f;    //meters - CTD pressure counts down!!!!
                    descendTable[0].PV = -0.05f;   // meters/second - descending    m/s
                    descendTable[0].parkTime = new TimeSpan(0, 3, 0); //in days, hh, mm, ss
                    descendTable[0].sampleList = 7;  //Sample pressure, T, S (do not log)

                    pressure = 60;
                    ascendTable[0].pressure = 5.0f;
                    ascendTable[0].PV = 0.05f;
                    ascendTable[0].parkTime = new TimeSpan(0, 3, 0);
                    ascendTable[0].sampleList = 7;  //Sample pressure, T, S (do not log)

                    ascendTable[1].pressure = 3.0f;
                    ascendTable[1].PV = 0.05f;
                    ascendTable[1].parkTime = new TimeSpan(0, 0, 0);
                    ascendTable[1].sampleList = 7;  //Sample pressure, T, S (do not log)

                    ascendTable[2].pressure = 0.0f;
                    ascendTable[2].PV = 0.05f;
                    ascendTable[2].parkTime = new TimeSpan(0, 0, 0);
                    ascendTable[2].sampleList = 7;  //Sample pressure, T, S (do not log)

                 break;
                case Missions.mission60mNoHold:
                    //Create descend and ascend tables
                    descendTable = new PressureTable[1];
                    ascendTable = new PressureTable[19];

                    recoveryMode = true;

                    parkSamplePeriod = new TimeSpan(0, 1, 0);

                    //Descend till park depth
                    descendTable[0].pressure = 60;    //meters - CTD pressure counts down!!!!
                    descendTable[0].PV = -0.1f;   // meters/second - descending    m/s
                    descendTable[0].parkTime = new TimeSpan(0, 2, 0); //in days, hh, mm, ss
                    descendTable[0].sampleList = 7;  //Sample pressure, T, S (do not log)

                    pressure = 60f;
                    for (int i = 0; i < ascendTable.Length; i++)
                    {
                        if (pressure > 20)
                        {
                            ascendTable[i].pressure = pressure;
                                ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                            pressure -= 5f;
                        }
                        else
                        {
                            ascendTable[i].pressure = pressure;
                                ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                            pressure -= 2f;
                        }
                        ascendTable[i].PV = 0.1f;
                        ascendTable[i].sampleList = 7;  //Sample pressure, T, S (do not log)
                    }

                    break;
                case Missions.mission150mNoHold:
                    //Create descend and ascend tables
                    descendTable = new PressureTable[1];
                    // 37 entries run 150 down to 25 in steps of 5 (26 entries), then 20 down to 0
                    // in steps of 2 (11 entries).
                    ascendTable = new PressureTable[37];

                    recoveryMode = true;

                    parkSamplePeriod = new TimeSpan(0, 1, 0);

                    //Descend till park depth
                    descendTable[0].pressure = 150;    //meters - CTD pressure counts down!!!!
                    descendTable[0].PV = -0.2f;   // meters/second - descending    m/s
                    descendTable[0].parkTime = new TimeSpan(0, 5, 0); //in days, hh, mm, ss
                    descendTable[0].sampleList = 7;  //Sample pressure, T, S (do not log)

                    pressure = 150;
                    for (int i = 0; i < ascendTable.Length; i++)
                    {
                        if (pressure > 20)
                        {
                            ascendTable[i].pressure = pressure;
                                ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                            pressure -= 5f;
                        }
                        else
                        {
                            ascendTable[i].pressure = pressure;
                            ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                            pressure -= 2f;
                        }
                        ascendTable[i].PV = 0.1f;
                        ascendTable[i].sampleList = 7;  //Sample pressure, T, S (do not log)
                    }

                    break;

                 case Missions.mission150m40mHold:
                     //Create descend and ascend tables
                     descendTable = new PressureTable[1];
                     ascendTable = new PressureTable[37];

                     recoveryMode = true;

                     parkSamplePeriod = new TimeSpan(0, 1, 0);

                     //Descend till park depth
                     descendTable[0].pressure = 150;    //meters - CTD pressure counts down!!!!
                     descendTable[0].PV = -0.1f;   // meters/second - descending    m/s
                     descendTable[0].parkTime = new TimeSpan(0, 15, 0); //in days, hh, mm, ss
                     descendTable[0].sampleList = 7;  //Sample pressure, T, S (do not log)

                     pressure = 150;
                     for (int i = 0; i < ascendTable.Length; i++)
                     {
                         if (pressure > 20)
                         {
                             ascendTable[i].pressure = pressure;
                             // 40 is reached exactly by subtracting 5 from 150, so the 10-minute
                             // hold lands on it.
                             if (pressure == 40)
                                 ascendTable[i].parkTime = new TimeSpan(0, 10, 0); //in days, hh, mm, ss
                             else
                                ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                             pressure -= 5f;
                         }
                         else
                         {
                             ascendTable[i].pressure = pressure;
                             ascendTable[i].parkTime = new TimeSpan(0, 0, 0); //in days, hh, mm, ss
                             pressure -= 2f;
                         }
                         ascendTable[i].PV = 0.1f;
                         ascendTable[i].sampleList = 7;  //Sample pressure, T, S (do not log)
                     }
                     break;
             }

            //Always force last park time to zero
            if (ascendTable[ascendTable.Length - 1].parkTime != TimeSpan.Zero)
            {
                EngrLogger.writeToColumns(new object[] { "Forcing last park time entry in ascend table to zero" });
                ascendTable[ascendTable.Length - 1].parkTime = TimeSpan.Zero;
            }
         }


        public static void BTSendMission()
        {
            sbTemp.Clear();
            sbTemp.Append("Recovery mode = ");
            sbTemp.Append(recoveryMode.ToString());
            EngrLogger.writeToColumns(sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Park Sample Period = ");
            sbTemp.Append(parkSamplePeriod.ToString());
            EngrLogger.writeToColumns(sbTemp);

            for (int i = 0; i < descendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Descend table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Pressure, PV, Park Time, sample list: ");
                sbTemp.Append(descendTable[i].pressure.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(descendTable[i].sampleList.ToString());
                EngrLogger.writeToColumns(sbTemp);
            }
            for (int i = 0; i < ascendTable.Length; i++)
            {
                sbTemp.Clear();
                sbTemp.Append("Ascend table ");
                sbTemp.Append(i.ToString());
                sbTemp.Append(" Pressure, PV, Park Time, sample list: ");
                sbTemp.Append(ascendTable[i].pressure.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].PV.ToString("f3"));
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].parkTime.ToString());
                sbTemp.Append(", ");
                sbTemp.Append(ascendTable[i].sampleList.ToString());
                EngrLogger.writeToColumns(sbTemp);
            }
        }

        public static bool recoveryMode = true;

        private static StringBuilder fileName = new StringBuilder(128);
        public static StringBuilder missionFileName = new StringBuilder(128);
        private static StringBuilder sbTemp = new StringBuilder(256);
        private static FullMission mission60mHoldAt6 = new FullMission();
    }

    
}
