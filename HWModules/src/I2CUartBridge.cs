using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// Driver of the Exar XR20M117x I2C UART bridge (16C550 register set) behind I2CSerialPort.
    /// A register is addressed by the sub-address reg &lt;&lt; 3; the chip does not auto-increment,
    /// so a multi-byte read of RHR returns successive FIFO bytes and a multi-byte write of THR sends
    /// them all.
    /// </summary>
    public class I2CUartBridge : I2CPortBase
    {
        private const byte RHR = 0, THR = 0, DLL = 0, DLM = 1, IER = 1, FCR = 2, LCR = 3, TXLVL = 8, RXLVL = 9;
        private const int Crystal = 1843200;

        private readonly byte[] _regByte = new byte[1];
        private readonly byte[] _regWrite = new byte[2];
        private readonly byte[] _valueByte = new byte[1];
        private int _timeout = 1000;

        /// <summary>
        /// Programs the chip: baud-rate divisor, line format, FIFOs enabled and reset, and the
        /// receive-data interrupt enabled. Throws IOException when the chip does not answer.
        /// </summary>
        public I2CUartBridge(I2CDevice.Configuration config, int slotNumber, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(config, slotNumber)
        {
            if (baudRate <= 0 || baudRate > Crystal / 16) throw new ArgumentOutOfRangeException("baudRate");
            if (dataBits < 5 || dataBits > 8) throw new ArgumentOutOfRangeException("dataBits");
            int divisor = (Crystal / 16 + baudRate / 2) / baudRate;

            byte format = (byte)(dataBits - 5);
            if (stopBits == StopBits.Two || stopBits == StopBits.OnePointFive) format |= 0x04;
            else if (stopBits != StopBits.One) throw new ArgumentOutOfRangeException("stopBits");
            switch (parity)
            {
                case Parity.Odd: format |= 0x08; break;
                case Parity.Even: format |= 0x18; break;
                case Parity.Mark: format |= 0x28; break;
                case Parity.Space: format |= 0x38; break;
            }

            WriteRegister(LCR, 0x80);            // divisor latch on
            WriteRegister(DLL, (byte)divisor);
            WriteRegister(DLM, (byte)(divisor >> 8));
            WriteRegister(LCR, format);          // divisor latch off, line format
            WriteRegister(FCR, 0x07);            // FIFOs on, both reset
            WriteRegister(IER, 0x01);            // receive-data interrupt
        }

        /// <summary>Timeout in milliseconds of each I2C transaction.</summary>
        public int TimeOut
        {
            set { _timeout = value; }
        }

        /// <summary>Sends count bytes of buf from offset, as the transmit FIFO has room for them.</summary>
        public void i2cprint(byte[] buf, int count, int offset)
        {
            DateTime giveUp = DateTime.Now.AddMilliseconds(_timeout);
            while (count > 0)
            {
                int room = ReadRegister(TXLVL);
                if (room == 0)
                {
                    if (DateTime.Now > giveUp) throw new IOException("I2C UART transmit FIFO stays full");
                    Thread.Sleep(1);
                    continue;
                }
                int n = Math.Min(room, count);
                byte[] chunk = new byte[n + 1];
                chunk[0] = THR << 3;
                Array.Copy(buf, offset, chunk, 1, n);
                Run(CreateWriteTransaction(chunk));
                offset += n;
                count -= n;
                giveUp = DateTime.Now.AddMilliseconds(_timeout);
            }
        }

        /// <summary>Reads what the receive FIFO holds (at most buf.Length bytes) into buf; returns the count.</summary>
        public int FifoRead(byte[] buf)
        {
            int n = Math.Min(ReadRegister(RXLVL), buf.Length);
            if (n == 0) return 0;
            byte[] data = new byte[n];
            _regByte[0] = RHR << 3;
            Run(CreateWriteTransaction(_regByte), CreateReadTransaction(data));
            Array.Copy(data, buf, n);
            return n;
        }

        /// <summary>Turns the chip's interrupt off, then releases the device.</summary>
        public new void Dispose()
        {
            _regWrite[0] = IER << 3;
            _regWrite[1] = 0;
            Execute(new I2CTransaction[] { CreateWriteTransaction(_regWrite) }, _timeout);
            base.Dispose();
        }

        private void WriteRegister(byte reg, byte value)
        {
            _regWrite[0] = (byte)(reg << 3);
            _regWrite[1] = value;
            Run(CreateWriteTransaction(_regWrite));
        }

        private byte ReadRegister(byte reg)
        {
            _regByte[0] = (byte)(reg << 3);
            Run(CreateWriteTransaction(_regByte), CreateReadTransaction(_valueByte));
            return _valueByte[0];
        }

        private void Run(params I2CTransaction[] transactions)
        {
            if (Execute(transactions, _timeout) == 0)
                throw new IOException("The I2C UART bridge does not answer");
        }
    }
}
