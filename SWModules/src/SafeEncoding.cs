using System;
using System.Text;

namespace SWModules
{
  /// <summary>
  /// Text from instrument bytes that never throws. Buffers are zero-padded, so decoding ends at the
  /// first zero byte (as NETMF's decoder does); an offset or count outside the buffer is clamped,
  /// and bytes that are not valid UTF-8 raise Notify and are decoded as Latin-1.
  /// </summary>
  public static class SafeEncoding
  {
    private static readonly UTF8Encoding strict = new UTF8Encoding(false, true);

    public static event EncodingNotifier Notify;

    public static UTF8Encoding UTF8 { get { return utf8; } }

    private static readonly UTF8Encoding utf8 = new ZeroEndedUTF8();

    /// <summary>UTF-8 whose GetChars(byte[]) ends at the first zero byte, as NETMF's does.</summary>
    private sealed class ZeroEndedUTF8 : UTF8Encoding
    {
      public override char[] GetChars(byte[] bytes) { return SafeEncoding.GetChars(bytes); }
    }

    public static char[] GetChars(byte[] bytes)
    {
      return bytes == null ? new char[0] : GetChars(bytes, 0, bytes.Length);
    }

    public static char[] GetChars(byte[] bytes, int offset, int count)
    {
      if (bytes == null) return new char[0];
      if (offset < 0) offset = 0;
      if (offset > bytes.Length) offset = bytes.Length;
      if (count < 0) count = 0;
      if (count > bytes.Length - offset) count = bytes.Length - offset;
      int end = Array.IndexOf(bytes, (byte)0, offset, count);
      if (end >= 0) count = end - offset;
      try
      {
        return strict.GetChars(bytes, offset, count);
      }
      catch (ArgumentException)
      {
        EncodingNotifier notify = Notify;
        if (notify != null) notify(new StringBuilder("[ERROR] bad characters in a message of ").Append(count).Append(" bytes"));
        return Encoding.GetEncoding(28591).GetChars(bytes, offset, count);
      }
    }
  }
}
