/*
 * Lazily creates the single WetlabsFLBB2K instance on COM5 at 19200 baud, 8N1, with STX framing
 * enabled using byte 0x2F.
 */
using System.IO.Ports;

namespace HWModules
{
    public sealed class FLBB1 : WetlabsFLBB2K
    {
        private static FLBB1 instance;

        private FLBB1() : base("FLBB1", "COM5", 19200, Parity.None, 8, StopBits.One, 5000, 20, true, 0x2F)
        {
        }

        public static FLBB1 Instance { get
            {
                return instance ?? (instance = new FLBB1());
            }
        }
    }
} // End namespace
