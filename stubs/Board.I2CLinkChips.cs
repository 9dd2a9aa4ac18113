// Stand-ins for the board's I2C chips that carry a byte stream: the u-blox GPS (0x42) bridged to the
// link GPS, and the Exar XR20M117x I2C UART bridges (0x30 COM7, 0x31 COM8, 0x34 COM9, 0x35 COM10,
// 0x36 COM11, 0x37 COM12) whose UART side is the link COMn. A link is a pseudo-terminal made by
// socat in the working directory (the far end, <name>.dev, plays the device); a chip whose link is
// missing does not answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Stubs.Board
{
    internal static class LinkChips
    {
        private static readonly Dictionary<int, string> uarts = new Dictionary<int, string>
        { { 0x30, "COM7" }, { 0x31, "COM8" }, { 0x34, "COM9" }, { 0x35, "COM10" }, { 0x36, "COM11" }, { 0x37, "COM12" } };

        // The motherboard interrupt pin of each UART channel (active low).
        private static readonly Dictionary<int, int> irqPins = new Dictionary<int, int>
        { { 0x30, 39 }, { 0x31, 76 }, { 0x34, 75 }, { 0x35, 32 }, { 0x36, 74 }, { 0x37, 33 } };

        internal static II2CChip Open(int address)
        {
            if (address == 0x42 && File.Exists("GPS")) return new UbloxGps("GPS");
            string name;
            if (uarts.TryGetValue(address, out name) && File.Exists(name)) return new UartBridgeChip(name, irqPins[address]);
            return null;
        }
    }

    /// <summary>Both ends of a pseudo-terminal link: a thread passes what arrives to a callback.</summary>
    internal sealed class Link
    {
        private readonly FileStream output;

        internal Link(string path, Action<byte[], int> received)
        {
            FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Thread reader = new Thread(() =>
            {
                byte[] buffer = new byte[256];
                try
                {
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) received(buffer, n);
                }
                catch (IOException) { }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        internal void Send(byte[] data, int offset, int count)
        {
            output.Write(data, offset, count);
            output.Flush();
        }
    }

    /// <summary>
    /// u-blox DDC: registers 0xFD/0xFE hold the count (big-endian) of bytes received from the link
    /// and waiting, 0xFF streams them (0xFF when none). A write of register numbers only (0xFD..0xFF)
    /// sets the pointer, as the driver writes { 0xFD, 0xFE } before reading the count; any other
    /// write is a message for the receiver and goes out on the link.
    /// </summary>
    internal sealed class UbloxGps : II2CChip
    {
        private readonly Queue<byte> waiting = new Queue<byte>();
        private readonly Link link;
        private byte pointer = 0xFF;

        internal UbloxGps(string path)
        {
            link = new Link(path, (bytes, n) => { lock (waiting) for (int i = 0; i < n; i++) waiting.Enqueue(bytes[i]); });
        }

        public void Write(byte[] data)
        {
            if (data.Length == 0) return;
            if (Array.TrueForAll(data, b => b >= 0xFD)) { lock (waiting) pointer = data[0]; return; }
            link.Send(data, 0, data.Length);
        }

        public void Read(byte[] buffer)
        {
            lock (waiting)
            {
                int count = Math.Min(waiting.Count, 0xFFFE);
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (pointer == 0xFD) buffer[i] = (byte)(count >> 8);
                    else if (pointer == 0xFE) buffer[i] = (byte)count;
                    else if (pointer == 0xFF) buffer[i] = waiting.Count > 0 ? waiting.Dequeue() : (byte)0xFF;
                    else buffer[i] = 0;
                    if (pointer != 0xFF) pointer++;
                }
            }
        }
    }

    /// <summary>
    /// XR20M117x (16C550 register set) reached by sub-address reg &lt;&lt; 3 without auto-increment:
    /// RHR/THR 0, IER 1, FCR/ISR 2, LCR 3, MCR 4, LSR 5, MSR 6, SPR 7, TXLVL 8, RXLVL 9; DLL/DLM at 0/1
    /// while LCR bit 7 is set, EFR at 2 while LCR is 0xBF. THR bytes go out on the link at once, so
    /// the TX FIFO is always empty. Received bytes wait in the RX FIFO (RXLVL shows up to 64); while
    /// it holds data and IER bit 0 is set, the channel's interrupt pin is low.
    /// </summary>
    internal sealed class UartBridgeChip : II2CChip
    {
        private const int LCR = 3;
        private readonly Queue<byte> rx = new Queue<byte>();
        private readonly byte[] regs = new byte[16];
        private readonly Link link;
        private readonly int irqPin;
        private readonly Timer kick;
        private byte dll, dlm, efr;
        private int pointer;
        private bool readSinceTick, lowAtTick;

        internal UartBridgeChip(string path, int irqPin)
        {
            this.irqPin = irqPin;
            UpdateIrq();
            link = new Link(path, (bytes, n) => { lock (rx) { for (int i = 0; i < n; i++) rx.Enqueue(bytes[i]); UpdateIrq(); } });
            // Data left in the FIFO while the line stays low and nobody reads would be stranded:
            // after a tick with no read, pulse the line so the handler runs again.
            kick = new Timer(_ => Tick(), null, 200, 200);
        }

        private bool Dlab { get { return (regs[LCR] & 0x80) != 0; } }

        private bool IrqActive { get { return (regs[1] & 1) != 0 && rx.Count > 0; } }

        private void UpdateIrq() { PinTable.Set(irqPin, !IrqActive); }

        private void Tick()
        {
            lock (rx)
            {
                if (IrqActive && lowAtTick && !readSinceTick)
                {
                    PinTable.Set(irqPin, true);
                    PinTable.Set(irqPin, false);
                }
                lowAtTick = IrqActive;
                readSinceTick = false;
            }
        }

        public void Write(byte[] data)
        {
            lock (rx)
            {
                if (data.Length == 0) return;
                pointer = (data[0] >> 3) & 0x0F;
                if (pointer == 0 && !Dlab)
                {
                    link.Send(data, 1, data.Length - 1);
                    return;
                }
                for (int i = 1; i < data.Length; i++)
                {
                    byte v = data[i];
                    if (Dlab && pointer == 0) dll = v;
                    else if (Dlab && pointer == 1) dlm = v;
                    else if (regs[LCR] == 0xBF && pointer == 2) efr = v;
                    else if (pointer == 2 && (v & 0x02) != 0) { rx.Clear(); regs[2] = v; }
                    else if (pointer != 5 && pointer != 6 && pointer != 8 && pointer != 9) regs[pointer] = v;
                }
                UpdateIrq();
            }
        }

        public void Read(byte[] buffer)
        {
            lock (rx)
            {
                for (int i = 0; i < buffer.Length; i++) buffer[i] = Load(pointer);
                if (pointer == 0 && !Dlab) { readSinceTick = true; UpdateIrq(); }
            }
        }

        private byte Load(int reg)
        {
            if (Dlab && reg == 0) return dll;
            if (Dlab && reg == 1) return dlm;
            if (regs[LCR] == 0xBF && reg == 2) return efr;
            switch (reg)
            {
                case 0: return rx.Count > 0 ? rx.Dequeue() : (byte)0;
                case 2: return (byte)(((regs[2] & 1) != 0 ? 0xC0 : 0) | (IrqActive ? 0x04 : (regs[1] & 2) != 0 ? 0x02 : 0x01));
                case 5: return (byte)(0x60 | (rx.Count > 0 ? 1 : 0));
                case 8: return 64;
                case 9: return (byte)Math.Min(64, rx.Count);
                default: return regs[reg];
            }
        }
    }
}
