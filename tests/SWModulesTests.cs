/*
 * Tests the SWModules helpers directly: the MessageQueue singleton, SafeEncoding and
 * Utils.getField. MessageQueue.Instance is shared by every test, so each queue test first drains
 * it with processQ before adding its own records. In the SafeEncoding test, a handler is attached
 * to the static Notify event and removed in finally, so other tests don't see its notes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SWModules;
using Xunit;

namespace Tests
{
    public class MessageQueueTests
    {
        [Fact]
        public void CallsEachRecordOnceInOrderThoughTheProducerReusesIt()
        {
            MessageQueue.Instance.processQ();
            var seen = new List<string>();
            // One QRecord with a 16-byte buffer is rewritten for each text. The callback reads it
            // back, so the queue must hand over each text as it stood when queued.
            var record = new QRecord(16, r => seen.Add(Encoding.ASCII.GetString(r.byteArray, 0, r.length)));
            foreach (string text in new[] { "one", "two", "three" })
            {
                Array.Clear(record.byteArray, 0, record.byteArray.Length);
                record.length = Encoding.ASCII.GetBytes(text, 0, text.Length, record.byteArray, 0);
                record.Update();
                MessageQueue.Instance.Enqueue(record);
            }
            MessageQueue.Instance.processQ();
            // A second pass must add nothing: each record is called exactly once.
            MessageQueue.Instance.processQ();
            Assert.Equal(new[] { "one", "two", "three" }, seen);
        }

        [Fact]
        public void EnqueueFromSeveralThreadsLosesNone()
        {
            MessageQueue.Instance.processQ();
            int count = 0;
            var threads = new Thread[4];
            for (int t = 0; t < threads.Length; t++)
            {
                // Four threads each queue one shared record 500 times, 2000 in all, while the
                // drainer runs processQ about 200 times, 1 ms apart.
                threads[t] = new Thread(() =>
                {
                    var record = new QRecord(4, r => Interlocked.Increment(ref count));
                    for (int i = 0; i < 500; i++) MessageQueue.Instance.Enqueue(record);
                });
                threads[t].Start();
            }
            var drainer = new Thread(() => { for (int i = 0; i < 200; i++) { MessageQueue.Instance.processQ(); Thread.Sleep(1); } });
            drainer.Start();
            foreach (var t in threads) t.Join();
            drainer.Join();
            // After both joins, a final drain picks up whatever the drainer left, so the count
            // must reach exactly 2000.
            MessageQueue.Instance.processQ();
            Assert.Equal(2000, count);
        }
    }

    public class SafeEncodingTests
    {
        [Fact]
        public void NeverThrowsOnBadBytesAndNotifies()
        {
            var notes = new List<string>();
            EncodingNotifier note = sb => notes.Add(sb.ToString());
            SafeEncoding.Notify += note;
            try
            {
                // Decoding stops at the first zero byte, so "c" after the zeros is dropped and
                // nothing is reported.
                Assert.Equal("ab", new string(SafeEncoding.GetChars(new byte[] { 0x61, 0x62, 0, 0, 0x63 })));
                Assert.Empty(notes);
                // Undecodable bytes still give three chars, and Notify fires once for the call.
                Assert.Equal(3, SafeEncoding.GetChars(new byte[] { 0x61, 0xFF, 0xC3 }).Length);
                Assert.Single(notes);
                // A count past the end of the array is cut to what remains from index 1, and a
                // negative count gives an empty result.
                Assert.Equal("b", new string(SafeEncoding.GetChars(new byte[] { 0x61, 0x62 }, 1, 500)));
                Assert.Empty(SafeEncoding.GetChars(new byte[] { 0x61 }, 0, -2));
            }
            finally { SafeEncoding.Notify -= note; }
        }
    }

    public class UtilsTests
    {
        [Fact]
        public void GetFieldCountsFromZeroAndStopsAtTokenOrLineEnd()
        {
            byte[] field = new byte[4];
            byte[] line = Encoding.ASCII.GetBytes("+SBDIX: 0,12,1\r\n");
            byte[] wide = new byte[16];
            // The wide buffer takes the whole first field, "+SBDIX: 0", 9 bytes.
            Assert.Equal(9, Utils.getField(line, (byte)',', 0, ref wide));
            Assert.Equal(2, Utils.getField(line, (byte)',', 1, ref field));
            Assert.Equal("12", Encoding.ASCII.GetString(field, 0, 2));
            Assert.Equal(1, Utils.getField(line, (byte)',', 2, ref field));
            // The byte after "1", which held '2' from the previous call, now reads 0.
            Assert.Equal(new byte[] { (byte)'1', 0, 0, 0 }, field);
            // The last field of a line without \r\n gives 0, and a 7-byte field is cut to the
            // 4-byte buffer.
            Assert.Equal(0, Utils.getField(Encoding.ASCII.GetBytes("a,b"), (byte)',', 1, ref field));
            Assert.Equal(4, Utils.getField(Encoding.ASCII.GetBytes("x,abcdefg,"), (byte)',', 1, ref field));
        }
    }
}
