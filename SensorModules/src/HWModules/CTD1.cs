/*
 * Exposes one shared CTD1 object, created on first use, which passes its name, COM1, 9600, no
 * parity, 8 and one stop bit to SBE41CTD.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using System.IO.Ports;
namespace HWModules
{
    public sealed class CTD1: SBE41CTD
    {
        private static CTD1 instance = null;
        private CTD1(): base("CTD1","COM1",9600,Parity.None,8,StopBits.One,5000,20,false,0)            
        {         
        }
        public static CTD1 Instance
        {
            get
            {
                // Only the first read constructs the object; the private constructor stops
                // creation elsewhere.
                if (instance == null)
                {
                    instance = new CTD1();
                }
                return instance;
            }
        }
    }
}
