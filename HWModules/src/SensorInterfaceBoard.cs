/*
 * A board class with an empty constructor and a private one-value Channel enum.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;

namespace HWModules
{
    public class SensorInterfaceBoard
    {
        private enum Channel
        {
            GPS
        }
        public SensorInterfaceBoard()
        {
        }
    }
}
