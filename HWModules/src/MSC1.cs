/*
 * A single shared MSC object, bound to COM7 with fixed serial settings.
 */
namespace HWModules
{
    public sealed class MSC1 : MSC
    {
        // Singleton
        static MSC1 _instance;

        private MSC1()
            : base("MSC1", "COM7", 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One,
                500, 500, false, 10)
        {

        }

        public static MSC1 Instance 
        {
            // It is created on first access, and later calls return the same object.
            get { return _instance ?? (_instance = new MSC1()); }
        }
    }
}
