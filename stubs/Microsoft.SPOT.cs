// Stand-in for the NETMF core (Microsoft.SPOT): Debug output to standard output (none once the
// process is ending), NETMF's own EventArgs, and ResourceUtility over a ResourceManager.
using System;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        private static readonly object printLock = new object();

        public static void Print(string text)
        {
            // A finalizer may print while Mono ends the process and the console is gone; the board
            // runs none then, so nothing is written.
            if (Environment.HasShutdownStarted) return;
            lock (printLock) Console.Out.WriteLine(text);
        }

        public static uint GC(bool force)
        {
            if (force) System.GC.Collect();
            return (uint)Math.Min(uint.MaxValue, Math.Max(0, System.GC.GetTotalMemory(false)));
        }
    }

    public class EventArgs : System.EventArgs
    {
        public static new readonly EventArgs Empty = new EventArgs();
    }

    public static class ResourceUtility
    {
        // NETMF looks a resource up by the enum's number; a desktop ResourceManager by name.
        public static object GetObject(ResourceManager manager, Enum id)
        {
            return manager.GetObject(id.ToString());
        }
    }
}
