// Stand-in for GHI.Pins: the G120's pins used by the firmware (numbered port * 32 + bit).
using Microsoft.SPOT.Hardware;

namespace GHI.Pins
{
    public static class G120
    {
        public const Cpu.Pin P0_28 = (Cpu.Pin)(0 * 32 + 28);
        public const Cpu.Pin P2_29 = (Cpu.Pin)(2 * 32 + 29);
    }
}
