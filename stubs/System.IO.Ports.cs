// Stand-in for NETMF's System.IO.Ports.SerialPort (a Stream; Read returns 0 on timeout, no
// TimeoutException) and its enums, events and event args. The port name is a path in the working
// directory, normally a socat pseudo-terminal link:
//     socat pty,link=COM4,raw,echo=0 pty,link=COM4.dev,raw,echo=0 &
// The far end of the cable is COM4.dev. The link is driven through libc (open, poll, read, write),
// since Mono's FileStream and SerialPort don't work on a pty. A reader thread moves incoming bytes
// to a buffer and raises DataReceived once per chunk; Read, ReadByte and BytesToRead take from that
// buffer. Line settings (baud, parity, ...) are kept but mean nothing on a pty. Bytes the far end
// doesn't take within WriteTimeout (2 s when infinite) are dropped, as a UART's go out unheard, and
// so are later writes until the far end takes bytes again.
using System.Runtime.InteropServices;
using System.Threading;

namespace System.IO.Ports
{
    public enum Parity { None = 0, Odd = 1, Even = 2, Mark = 3, Space = 4 }
    public enum StopBits { None = 0, One = 1, Two = 2, OnePointFive = 3 }
    public enum Handshake { None = 0, XOnXOff = 1, RequestToSend = 2, RequestToSendXOnXOff = 3 }
    public enum SerialData { Chars = 1, Eof = 2 }
    public enum SerialError { RXOver = 1, Overrun = 2, RXParity = 4, Frame = 8, TXFull = 256 }

    public class SerialDataReceivedEventArgs : EventArgs
    {
        internal SerialDataReceivedEventArgs(SerialData eventType) { EventType = eventType; }
        public SerialData EventType { get; private set; }
    }

    public class SerialErrorReceivedEventArgs : EventArgs
    {
        internal SerialErrorReceivedEventArgs(SerialError eventType) { EventType = eventType; }
        public SerialError EventType { get; private set; }
    }

    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);
    public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);

    public class SerialPort : Stream
    {
        private const int RxCapacity = 1 << 16;
        private readonly object rxLock = new object();
        private readonly object txLock = new object();
        private readonly byte[] rx = new byte[RxCapacity];
        private int rxStart, rxCount;
        private int fd = -1;
        private volatile bool running;
        private bool txStalled; // a write timed out: until one goes out whole, drop what doesn't fit at once
        private Thread reader;

        public SerialPort(string portName, int baudRate = 9600, Parity parity = Parity.None,
                          int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            Handshake = Handshake.None;
            ReadTimeout = Timeout.Infinite;
            WriteTimeout = Timeout.Infinite;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
        public override bool CanTimeout { get { return true; } }
        public bool IsOpen { get { return fd >= 0; } }

        public event SerialDataReceivedEventHandler DataReceived;
        public event SerialErrorReceivedEventHandler ErrorReceived;

        /// <summary>While set (by the ZMODEM stand-in), DataReceived is not raised: the bytes wait
        /// in the buffer for the one reader that holds the port.</summary>
        internal bool HoldEvents { get { return holdEvents; } set { holdEvents = value; } }
        private volatile bool holdEvents;

        public void Open()
        {
            if (IsOpen) throw new InvalidOperationException("Port " + PortName + " is already open");
            int f = open(PortName, O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (f < 0)
                throw new IOException("Cannot open serial port " + PortName + " (" + Path.GetFullPath(PortName)
                                      + ", errno " + Marshal.GetLastWin32Error() + ")");
            // Raw mode, in case the link was made without socat's raw option (no-op on a non-tty).
            var tio = new byte[256];
            if (tcgetattr(f, tio) == 0) { cfmakeraw(tio); tcsetattr(f, 0, tio); }
            lock (rxLock) { rxStart = rxCount = 0; }
            fd = f;
            running = true;
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "SerialPort " + PortName };
            reader.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (fd < 0) return;
            running = false;
            if (reader != null && reader != Thread.CurrentThread) reader.Join(1000);
            close(fd);
            fd = -1;
            lock (rxLock) Monitor.PulseAll(rxLock);
        }

        public int BytesToRead { get { lock (rxLock) return rxCount; } }
        public int BytesToWrite { get { return 0; } }

        public void DiscardInBuffer() { lock (rxLock) rxStart = rxCount = 0; }
        public void DiscardOutBuffer() { }
        public override void Flush() { }

        /// <summary>Waits up to ReadTimeout ms (Timeout.Infinite: no limit) for the first byte, then
        /// returns what is there, up to count; 0 when nothing came.</summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadWithin(buffer, offset, count, ReadTimeout);
        }

        public override int ReadByte()
        {
            var b = new byte[1];
            return ReadWithin(b, 0, 1, ReadTimeout) == 1 ? b[0] : -1;
        }

        internal int ReadWithin(byte[] buffer, int offset, int count, int timeoutMs)
        {
            CheckArgs(buffer, offset, count);
            if (!IsOpen) throw new InvalidOperationException("Port " + PortName + " is not open");
            if (count == 0) return 0;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs < 0 ? 0 : timeoutMs);
            lock (rxLock)
            {
                while (rxCount == 0 && IsOpen)
                {
                    if (timeoutMs < 0) { Monitor.Wait(rxLock); continue; }
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(rxLock, left);
                }
                int n = Math.Min(count, rxCount);
                Array.Copy(rx, rxStart, buffer, offset, n);
                rxStart += n;
                rxCount -= n;
                if (rxCount == 0) rxStart = 0;
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckArgs(buffer, offset, count);
            if (!IsOpen) throw new InvalidOperationException("Port " + PortName + " is not open");
            lock (txLock)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(WriteTimeout > 0 ? WriteTimeout : 2000);
                while (count > 0 && fd >= 0)
                {
                    long n = (long)write(fd, ref buffer[offset], (IntPtr)count);
                    if (n > 0) { offset += (int)n; count -= (int)n; continue; }
                    int err = Marshal.GetLastWin32Error();
                    if (n < 0 && err == EINTR) continue;
                    if (n < 0 && err != EAGAIN)
                        throw new IOException("Write to serial port " + PortName + " failed (errno " + err + ")");
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || txStalled) { txStalled = true; return; } // nobody takes them: dropped
                    var p = new PollFd { fd = fd, events = POLLOUT };
                    poll(ref p, (UIntPtr)1, Math.Min(left, 100));
                }
                txStalled = false;
            }
        }

        public override void WriteByte(byte value)
        {
            Write(new[] { value }, 0, 1);
        }

        private void ReadLoop()
        {
            var chunk = new byte[4096];
            while (running)
            {
                var p = new PollFd { fd = fd, events = POLLIN };
                if (poll(ref p, (UIntPtr)1, 100) <= 0) continue;
                if ((p.revents & POLLIN) != 0)
                {
                    long n = (long)read(fd, ref chunk[0], (IntPtr)chunk.Length);
                    if (n > 0) { Deliver(chunk, (int)n); continue; }
                }
                if ((p.revents & (POLLHUP | POLLERR | POLLNVAL)) != 0) Thread.Sleep(100); // no far end
            }
        }

        private void Deliver(byte[] chunk, int n)
        {
            bool overrun = false;
            lock (rxLock)
            {
                if (rxStart + rxCount + n > RxCapacity)
                {
                    Array.Copy(rx, rxStart, rx, 0, rxCount);
                    rxStart = 0;
                }
                int take = Math.Min(n, RxCapacity - rxCount);
                overrun = take < n;
                Array.Copy(chunk, 0, rx, rxStart + rxCount, take);
                rxCount += take;
                Monitor.PulseAll(rxLock);
            }
            if (HoldEvents) return;
            try
            {
                var data = DataReceived;
                if (data != null) data(this, new SerialDataReceivedEventArgs(SerialData.Chars));
                var error = ErrorReceived;
                if (overrun && error != null) error(this, new SerialErrorReceivedEventArgs(SerialError.RXOver));
            }
            catch (Exception e)
            {
                // An event handler's exception must not end the port's reader thread.
                Console.Error.WriteLine("SerialPort " + PortName + ": event handler threw " + e);
            }
        }

        private static void CheckArgs(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException("offset");
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        // libc (Linux; the same flag values on x86_64 and aarch64)
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        private const int EINTR = 4, EAGAIN = 11;
        private const short POLLIN = 1, POLLOUT = 4, POLLERR = 8, POLLHUP = 16, POLLNVAL = 32;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, ref byte buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, ref byte buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, [In, Out] byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw([In, Out] byte[] termios);
    }
}
