/*
 * Provides one shared gpsUBlox receiver at I2C address 0x42, 100 kHz, slot 6, created on the first
 * read of Instance and reused afterward.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public sealed class GPS1 : gpsUBlox
    {
        private static GPS1 instance;

        private GPS1() : base(new I2CDevice.Configuration(0x42, 100), 6)
        {
        }
        public static GPS1 Instance
        {
            get
            {
                return instance ?? (instance = new GPS1());
            }
        }
    }
}
