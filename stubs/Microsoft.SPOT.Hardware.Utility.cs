// Stand-in for Microsoft.SPOT.Hardware Utility (machine time, local time) and PowerState (reboot).
// The machine's clock is never changed: SetLocalTime keeps an offset (Stubs.Board.LocalClock), and
// a reboot ends the process.
using System;
using System.Diagnostics;

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        private static readonly TimeSpan atLoad = DateTime.Now - Process.GetCurrentProcess().StartTime;
        private static readonly Stopwatch sinceLoad = Stopwatch.StartNew();

        public static TimeSpan GetMachineTime() { return atLoad + sinceLoad.Elapsed; }

        public static void SetLocalTime(DateTime dt) { Stubs.Board.LocalClock.Offset = dt - DateTime.Now; }
    }

    public static class PowerState
    {
        public static void RebootDevice(bool soft)
        {
            Debug.Print("Rebooting the board (" + (soft ? "soft" : "hard") + " reboot)");
            Environment.Exit(0);
        }
    }
}

namespace Stubs.Board
{
    /// <summary>The board's local time as the firmware last set it (Utility.SetLocalTime).</summary>
    public static class LocalClock
    {
        public static TimeSpan Offset;

        public static DateTime Now { get { return DateTime.Now + Offset; } }
    }
}
