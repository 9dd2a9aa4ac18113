/*
 * Provides one lazily created SMBusController at I2C address 0x0B, with a 20 kHz clock and 6
 * passed to the base.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public class SMBus : SMBusController
    {
        private static SMBus instance = null;  
        
        private SMBus() : 
        base(new I2CDevice.Configuration(0x0B, 20), 6) 
        {
        }
        
        public static SMBus Instance
        {
            get
            {
                if (instance == null)
                    instance = new SMBus();
                return instance;
            }
        }
    }
}
