using System.Collections;

namespace SWModules
{
  /// <summary>
  /// The one message queue: serial event threads enqueue, and processQ drains it on the caller's
  /// thread (the main loop, or a driver right after it sent a command), handing each record to
  /// its callback in the order it came.
  /// </summary>
  public sealed class MessageQueue
  {
    private static readonly MessageQueue instance = new MessageQueue();
    private readonly Queue queue = new Queue();
    private readonly object drainLock = new object();

    public static MessageQueue Instance { get { return instance; } }

    private MessageQueue()
    {
    }

    public void Enqueue(QRecord record)
    {
      QRecord copy = record.Copy();
      lock (queue) queue.Enqueue(copy);
    }

    public void processQ()
    {
      lock (drainLock)
      {
        while (true)
        {
          QRecord record;
          lock (queue)
          {
            if (queue.Count == 0) return;
            record = (QRecord)queue.Dequeue();
          }
          if (record.processMessage != null) record.processMessage(record);
        }
      }
    }
  }

  /// <summary>
  /// Files waiting for transfer, each named by a record's bytes.
  /// </summary>
  public class FileQueue
  {
    private readonly Queue queue = new Queue();

    public void Enqueue(QRecord record)
    {
      lock (queue) queue.Enqueue(record.Copy());
    }

    /// <summary>
    /// The oldest waiting file, or null when none waits.
    /// </summary>
    public QRecord Dequeue()
    {
      lock (queue) return queue.Count == 0 ? null : (QRecord)queue.Dequeue();
    }

    public void Clear()
    {
      lock (queue) queue.Clear();
    }
  }
}
