using System;

namespace SWModules
{
  public static class Utils
  {
    private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);

    /// <summary>
    /// Copies field desiredField (counted from 0; field 0 is the text before the first token) into
    /// returnField, which is cleared first, and returns the copied length. Copying stops at the
    /// next token, CR or LF, or when returnField is full; the result is 0 when the input ends
    /// before a terminator.
    /// </summary>
    public static int getField(byte[] inBytes, byte token, int desiredField, ref byte[] returnField)
    {
      int currentFieldIdx = 0;
      int outputIndx = 0;
      bool headerFound = desiredField == 0;

      Array.Clear(returnField, 0, returnField.Length);
      for (int i = 0; i < inBytes.Length; i++)
      {
        if (inBytes[i] == token && !headerFound)
        {
          currentFieldIdx += 1;
        }
        else if (currentFieldIdx == desiredField)
        {
          headerFound = true;
          if (inBytes[i] == token || inBytes[i] == '\n' || inBytes[i] == '\r')
            return outputIndx;
          returnField[outputIndx++] = inBytes[i];
          if (outputIndx >= returnField.Length)
            return outputIndx;
        }
      }
      return 0;
    }

    /// <summary>
    /// True when count bytes of a from aOff equal those of b from bOff; false when either range
    /// leaves its array.
    /// </summary>
    public static bool CompareArray(byte[] a, int aOff, byte[] b, int bOff, int count)
    {
      if (a == null || b == null || aOff < 0 || bOff < 0 || count < 0) return false;
      if (aOff + count > a.Length || bOff + count > b.Length) return false;
      for (int i = 0; i < count; i++)
        if (a[aOff + i] != b[bOff + i]) return false;
      return true;
    }

    public static uint SecondsSinceEpoch { get { return dateTimeToPosixTime(DateTime.Now); } }

    public static uint dateTimeToPosixTime(DateTime time)
    {
      return (uint)((time - epoch).Ticks / TimeSpan.TicksPerSecond);
    }
  }
}
