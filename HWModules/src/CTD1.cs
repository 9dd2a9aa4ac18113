/*
 * Lazily creates the single SBE41CTD instance, passing fixed port settings: COM1, 9600 baud, no
 * parity, 8 data bits, one stop bit.
 */
using System.IO.Ports;

namespace HWModules
{
    public sealed class CTD1 : SBE41CTD
    {
        private static CTD1 instance;

        private CTD1() : base("CTD1", "COM1", 9600, Parity.None, 8, StopBits.One, 5000, 20, false, 0)
        {
        }

        public static CTD1 Instance
        {
            get
            {
                // The first read of Instance builds the object, and later reads return it.
                if (instance == null) { instance = new CTD1(); }
                return instance;
            }
        }


    } // End class

} // End namespace
