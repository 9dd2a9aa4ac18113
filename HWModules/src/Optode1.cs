/*
 * Fixes the optode's port settings to COM6 at 9600 baud, 8 data bits, no parity and one stop bit,
 * and hands out one instance created on first use through Instance.
 */
namespace HWModules
{
    public sealed class Optode1 : Aandera4330Optode
    {
        private static Optode1 instance;
        private Optode1()
           : base("OPTODE1", "COM6", 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One, 5000, 20, false, (byte)'\n')
        {
        }
        public static Optode1 Instance
        {
            get
            {
                if (instance == null)
                    instance = new Optode1();
                return instance;
            }
        }
    }
}
