/*
 * A single shared OCR504 radiometer on COM8 at 57600 baud, with eight data bits, no parity and one
 * stop bit.
 */
namespace HWModules
{
    public sealed class Radiometer1 : SatlanticOCR504
    {
        // Singleton
        static Radiometer1 instance;

        private Radiometer1()
            : base ("Radiometer 1", "COM8", 57600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One,
                5000, 20, false, 0)
        {

        }

        public static Radiometer1 Instance 
        {
            // It is built on first use and then reused.
            get { return instance ?? (instance = new Radiometer1()); }
        }
    }
}
