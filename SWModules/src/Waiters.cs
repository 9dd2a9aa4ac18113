/*
 * Declares a callback taking a StringBuilder, and a state enum whose negative values mark
 * not-waiting, timeout and failure.
 */
using System.Text;
using Microsoft.SPOT;

namespace SWModules
{
  public delegate void EncodingNotifier(StringBuilder sb);

  public enum WfrState
  {
    Waiting = 0,
    GotResponse = 1,
    NotWaiting = -2, // 0xFFFFFFFE
    TimedOut = -1, // 0xFFFFFFFF
    Start = 2,
    Pending = 3,
    Success = 4,
    Fail = -3,
  }
}
