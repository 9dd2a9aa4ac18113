using GHI.Pins;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// G120 processor pins wired straight to an instrument.
    /// </summary>
    public static class CPUPins
    {
        public const Cpu.Pin CTD_DR = G120.P0_28;
        public const Cpu.Pin CTD_MODE = G120.P2_29;
    }
}
