/*
 * Serializable holder that groups a recovery-mode flag, a sample period and the descend and ascend
 * pressure tables of one mission.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using SWModules;

namespace HWModules
{
    [Serializable]
    public class FullMission
    {
        public bool recoveryMode;
        public TimeSpan samplePeriod;
        public PressureTable[] descendTable;
        public PressureTable[] ascendTable;
    }
}
