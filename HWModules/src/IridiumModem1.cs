/*
 * Exposes one lazily created modem on COM3 at 19200 baud, 8 data bits, no parity, one stop bit,
 * 5000 read and 20 write timeout, without STX framing.
 */
using Microsoft.SPOT;
 
using SWModules;
using System.IO.Ports;

namespace HWModules
{
    public sealed class IridiumModem1 : NAL_A3LAR
    {
        private static IridiumModem1 instance;

        private IridiumModem1()
            : base("IridiumModem1", "COM3", 19200, Parity.None, 8, StopBits.One, 5000, 20, false, 0)
        {
        }

        public static IridiumModem1 Instance
        {
            get
            {
                instance = instance ?? new IridiumModem1(); 
                return instance;
            }
        }

    }
}
