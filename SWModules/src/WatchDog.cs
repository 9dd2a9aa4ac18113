/*
 * Runs a hardware watchdog fed by a background thread, which keeps feeding it only while the main
 * thread reports progress. After startWatchdog, the main loop must call setLastCycleTime within
 * every 30 seconds. Every 10 seconds the thread compares that shared timestamp with machine time.
 * It resets the hardware counter only if the gap is within the limit, so a stalled main loop lets
 * the watchdog expire.
 */
using GHI.Processor;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace SWModules
{
  public class WatchDog
  {
    private static Thread watchDogThread = new Thread(new ThreadStart(watchDogHandler));
    private static bool watchDogStarted = false;
    private static int wdTimeout = 15000;
    private static TimeSpan lastCycleTime = default(TimeSpan);
    private static TimeSpan mainThreadWDTimeout = new TimeSpan(0, 0, 30);
    private static StringBuilder sbTemp = new StringBuilder(128);

    public static void startWatchdog()
    {
      // Guards against enabling the watchdog twice or starting a second feeding thread.
      if (watchDogStarted)
        return;
      Watchdog.Enable(wdTimeout);
      watchDogThread = new Thread(new ThreadStart(watchDogHandler));
      watchDogStarted = true;
      watchDogThread.Start();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void setLastCycleTime()
    {
      lastCycleTime = Utility.GetMachineTime();
    }

    public static void watchDogHandler()
    {
      while (true)
      {
        sbTemp.Clear();
        sbTemp.Append("Watchdog Thread ");
        sbTemp.Append(DateTime.Now.ToString());
        sbTemp.Append(" Watch dog handler main thread last cycle time = ");
        sbTemp.Append(lastCycleTime.ToString());

        long last;
        // Read under the setter's lock, so the 64-bit time is never seen half written.
        lock (typeof(WatchDog)) last = lastCycleTime.Ticks;
        long now = Utility.GetMachineTime().Ticks;
        long timeout = mainThreadWDTimeout.Ticks;

        // lastCycleTime starts at zero, so with no setLastCycleTime call, feeding stops once
        // machine time passes 30 seconds.
        if (now - last > timeout)
        {
          sbTemp.Clear();
          sbTemp.Append("Watchdog Thread ");
          sbTemp.Append(DateTime.Now.ToString());
          sbTemp.Append(" Main thread timout occurred");
        }
        else
        {
          Watchdog.ResetCounter();
          sbTemp.Clear();
          sbTemp.Append("Watchdog Thread ");
          sbTemp.Append(DateTime.Now.ToString());
          sbTemp.Append(" Reset the watchDog");
        }
        // Ten seconds stays under the 15000 ms hardware timeout, so each feed lands before expiry.
        Thread.Sleep(10000);
      }
    }
  }
}
