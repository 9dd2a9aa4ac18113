using System;

namespace HWModules
{
    // Pressure table list entry
    [Serializable]
    public struct PressureTable
    {
        public float pressure;
        public float PV;
        /// <summary>
        /// One byte per entry; how it is read is not set here.
        /// </summary>
        public byte sampleList;
        public TimeSpan parkTime;
    } // End struct

} // End namespace
