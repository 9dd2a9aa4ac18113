/*
 * Exposes one shared, lazily created MSC1 configured for the COM5 serial port.
 */
using System.IO.Ports;

namespace SensorModules
{
    public sealed class MSC1 : MSC
    {
        private static MSC1 _instance = null;

        private MSC1() : base("MSC1", "COM5", 9600, Parity.None, 8, StopBits.One, 500, 500, false, 10) { }

        public static MSC1 Instance
        {
            // Created on first access; later reads return the same object.
            get { return _instance ?? (_instance = new MSC1()); }
        }
    }
}
