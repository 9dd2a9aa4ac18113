using System;

namespace SWModules
{
  /// <summary>
  /// Codes a producer leaves in QRecord.errorCode (ExarUart also uses -1, ErrorHandler 101).
  /// </summary>
  public static class RecordError
  {
    public const int NoProblems = 0;
    public const int BufferOverrun = -2;
  }

  /// <summary>
  /// One message for the MessageQueue: the bytes that came in, when and in which state, and the
  /// callback that the queue hands it to.
  /// </summary>
  public class QRecord
  {
    private const int DefaultSize = 512;

    public byte[] byteArray;
    public int length;
    public QRecordType type;
    public DateTime timeStamp;
    public CPFStates state;
    public int errorCode;
    public readonly ProcessMessage processMessage;

    public QRecord(int size, ProcessMessage processMessage)
    {
      byteArray = new byte[size];
      this.processMessage = processMessage;
    }

    public QRecord(ProcessMessage processMessage) : this(DefaultSize, processMessage)
    {
    }

    /// <summary>
    /// Stamps the record with the time and the current state before it is queued.
    /// </summary>
    public void Update()
    {
      timeStamp = DateTime.Now;
      state = SV.CurrentState;
    }

    /// <summary>
    /// A copy taken when the record is queued, since producers reuse one record.
    /// </summary>
    internal QRecord Copy()
    {
      QRecord copy = new QRecord(0, processMessage);
      copy.byteArray = byteArray == null ? null : (byte[])byteArray.Clone();
      copy.length = length;
      copy.type = type;
      copy.timeStamp = timeStamp;
      copy.state = state;
      copy.errorCode = errorCode;
      return copy;
    }
  }
}
