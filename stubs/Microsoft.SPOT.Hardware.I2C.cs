// Stand-in for the I2C bus of Microsoft.SPOT.Hardware (I2CDevice, its Configuration and
// transactions, Execute). Execute hands each transaction to the chip at the configuration's 7-bit
// address on Stubs.Board.I2CBus: a chip attached by a stand-in or a test, a device bridged to a link
// (the GPS, the I2C UARTs: Board.I2CLinkChips.cs), or a register image loaded from hw/i2c-0xNN. An
// address with none of them does not answer, as an absent chip: Execute transfers nothing.
using System;
using System.Collections.Generic;
using System.IO;
using Stubs.Board;

namespace Microsoft.SPOT.Hardware
{
    public class I2CDevice : IDisposable
    {
        public class Configuration
        {
            public readonly ushort Address;
            public readonly int ClockRateKhz;

            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
                ClockRateKhz = clockRateKhz;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;

            protected I2CTransaction(byte[] buffer) { Buffer = buffer; }
        }

        public sealed class I2CReadTransaction : I2CTransaction
        {
            internal I2CReadTransaction(byte[] buffer) : base(buffer) { }
        }

        public sealed class I2CWriteTransaction : I2CTransaction
        {
            internal I2CWriteTransaction(byte[] buffer) : base(buffer) { }
        }

        public Configuration Config { get; set; }

        public I2CDevice(Configuration config) { Config = config; }

        public static I2CReadTransaction CreateReadTransaction(byte[] buffer) { return new I2CReadTransaction(buffer); }

        public static I2CWriteTransaction CreateWriteTransaction(byte[] buffer) { return new I2CWriteTransaction(buffer); }

        /// <summary>Runs the transactions in order; returns the bytes transferred, 0 when no chip answers.</summary>
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            return Config == null ? 0 : I2CBus.Execute(Config.Address, xActions);
        }

        public void Dispose() { }
    }
}

namespace Stubs.Board
{
    using Microsoft.SPOT.Hardware;

    /// <summary>A chip on the I2C bus: a write transaction's bytes, or a read transaction's buffer to fill.</summary>
    public interface II2CChip
    {
        void Write(byte[] data);
        void Read(byte[] buffer);
    }

    /// <summary>The board's I2C bus: the chip at each 7-bit address.</summary>
    public static class I2CBus
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<int, II2CChip> chips = new Dictionary<int, II2CChip>();

        /// <summary>Puts a chip at an address (in place of any other).</summary>
        public static void Attach(int address, II2CChip chip)
        {
            lock (gate) chips[address] = chip;
        }

        /// <summary>The chip answering at an address (found on first use: a link device, then hw/i2c-0xNN), or null.</summary>
        public static II2CChip Chip(int address)
        {
            lock (gate)
            {
                II2CChip chip;
                if (chips.TryGetValue(address, out chip)) return chip;
                chip = LinkChips.Open(address) ?? RegisterChip.Open(address);
                if (chip != null) chips[address] = chip;
                return chip;
            }
        }

        internal static int Execute(int address, I2CDevice.I2CTransaction[] xActions)
        {
            lock (gate)
            {
                II2CChip chip = Chip(address);
                if (chip == null) return 0;
                int count = 0;
                foreach (I2CDevice.I2CTransaction x in xActions)
                {
                    if (x is I2CDevice.I2CWriteTransaction) chip.Write(x.Buffer); else chip.Read(x.Buffer);
                    count += x.Buffer.Length;
                }
                return count;
            }
        }
    }

    /// <summary>
    /// A chip of byte registers whose image is the file hw/i2c-0xNN (hex bytes separated by white
    /// space, byte k = register k), reloaded when the file changes. A write's first byte sets the
    /// register pointer and the rest are stored from there on (the pointer moves on only when another
    /// byte follows, so it stays on the last register written, as on the LTC2946); a read returns
    /// bytes from the pointer on.
    /// </summary>
    public class RegisterChip : II2CChip
    {
        public readonly byte[] Registers = new byte[256];
        private readonly string path;
        private DateTime loaded;
        private byte pointer;

        private RegisterChip(string path) { this.path = path; }

        internal static RegisterChip Open(int address)
        {
            string path = Path.Combine("hw", "i2c-0x" + address.ToString("X2"));
            return File.Exists(path) ? new RegisterChip(path) : null;
        }

        private void Reload()
        {
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == loaded) return;
            loaded = File.GetLastWriteTimeUtc(path);
            string[] bytes = File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Array.Clear(Registers, 0, Registers.Length);
            for (int k = 0; k < bytes.Length && k < Registers.Length; k++) Registers[k] = Convert.ToByte(bytes[k], 16);
        }

        public void Write(byte[] data)
        {
            lock (this)
            {
                Reload();
                if (data.Length == 0) return;
                pointer = data[0];
                for (int i = 1; i < data.Length; i++) Registers[i == 1 ? pointer : ++pointer] = data[i];
            }
        }

        public void Read(byte[] buffer)
        {
            lock (this)
            {
                Reload();
                for (int i = 0; i < buffer.Length; i++) buffer[i] = Registers[pointer++];
            }
        }
    }
}
