using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using EventArgs = Microsoft.SPOT.EventArgs;
using SWModules;


namespace HWModules
{
    /// <summary>
    /// Represents a serial port that uses the I2C bridge.
    /// </summary>
    public class I2CSerialPort : IUart
    {
        /// <summary>
        /// Size of the receive buffer; the interrupt handler drops bytes that do not fit.
        /// </summary>
        private const int BUFFSIZE = 2048;
        private I2CUartBridge _bridge;
        private MotherBoard _motherBoard;
        private byte[] _inBuff;
        private byte[] _outBuff;
        private object _rwLock;

        private string _portName;
        private int _baudRate;
        private int _dataBits;
        private Parity _parity;
        private StopBits _stopBits;
        private bool _isOpen;
        private MbInterrupt _mbIrqLine;
        private I2CDevice.Configuration _i2cConfig;
        private int _slotNumber;

        private int _bytesToRead;
        private int _bytesToWrite;

        public int BaudRate
        {
            get { return _baudRate; }
            private set { _baudRate = value; }
        }

        public int DataBits
        {
            get { return _dataBits; }
            private set { _dataBits = value; }
        }

        public Parity Parity
        {
            get { return _parity; }
            private set { _parity = value; }
        }

        public StopBits StopBits
        {
            get { return _stopBits; }
            private set { _stopBits = value; }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
            protected set { _isOpen = value; }
        }
        
        public int TimeOut
        {
            set
            {
                _bridge.TimeOut = value;
            }
        }

        /// <summary>
        /// The number of bytes in the receive buffer that have not been read.
        /// </summary>
        public int BytesToRead
        {
            get { return _bytesToRead; }
            private set { _bytesToRead = value; }
        }

        public int BytesToWrite
        {
            get { return _bytesToWrite; }
            private set { _bytesToWrite = value; }
        }
        
        public string PortName
        {
            get
            {
                return _portName;
            }
            private set
            {
                // Only COM7 to COM12 are accepted. Any other name returns early and leaves the
                // name, I2C config, slot and interrupt line unchanged.
                I2CDevice.Configuration newI2cConfig = PortNameToConfig(value);
                int slotNumber = PortNameToSlotNumber(value);
                if (newI2cConfig == null || slotNumber < 0) return;

                try
                {
                    this.MbInterrupt = PortNameToIrqLine(value);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return;
                }

                _portName = value;
                I2CConfig = newI2cConfig;
                SlotNumber = slotNumber;
            }
        }

        public MbInterrupt MbInterrupt
        {
            get { return _mbIrqLine; }
            private set { _mbIrqLine = value; }
        }

        public I2CDevice.Configuration I2CConfig
        {
            get { return _i2cConfig; }
            private set { _i2cConfig = value; }
        }

        public int SlotNumber
        {
            get { return _slotNumber; }
            private set { _slotNumber = value; }
        }
        
        /// <summary>
        /// Raised when a character has been received.
        /// </summary>
        public event UartDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Raised when a character is discarded because of a parity error or framing error.
        /// </summary>
        public event UartDataReceivedEventHandler ErrorReceived;

        /// <summary>
        /// Constructs an <see cref="I2CSerialPort"/> class with the given pin interrupt line,
        /// baud rate, data bits, parity, and stop bits.
        /// </summary>
        /// <param name="commName">Com name (e.g. COM0)</param>
        /// <param name="baud"></param>
        /// <param name="dataBits"></param>
        /// <param name="parity"></param>
        /// <param name="stopBits"></param>
        public I2CSerialPort(string commName
                           , int baud = 9600
                           , int dataBits = 8
                           , Parity parity = Parity.None
                           , StopBits stopBits = StopBits.One)
        {
            PortName = commName;
            BaudRate = baud;
            DataBits = dataBits;
            Parity = parity;
            StopBits = stopBits;
            _motherBoard = MotherBoard.Instance;
            _inBuff = new byte[BUFFSIZE];
            _outBuff = new byte[BUFFSIZE];
            _rwLock = new object();
        }

        /// <summary>
        /// Each known name maps to its own device address at a 400 kHz clock. 0 marks an unknown
        /// name and gives null.
        /// </summary>
        private static I2CDevice.Configuration PortNameToConfig(string portName)
        {
            UInt16 config = 0;

            if (String.Equals(portName, "COM7"))
                config = 0x30;
            if (String.Equals(portName, "COM8"))
                config = 0x31;
            if (String.Equals(portName, "COM9"))
                config = 0x34;
            if (String.Equals(portName, "COM10"))
                config = 0x35;
            if (String.Equals(portName, "COM11"))
                config = 0x36;
            if (String.Equals(portName, "COM12"))
                config = 0x37;
            
            return config == 0 ? null : new I2CDevice.Configuration(config, 400);
        }
        
        /// <summary>
        /// COM7 to COM9 are on slot 3 and COM10 to COM12 on slot 4. -1 marks an unknown name for
        /// the PortName setter.
        /// </summary>
        private static int PortNameToSlotNumber(string value)
        {
            if (String.Equals(value, "COM7") || String.Equals(value, "COM8") || String.Equals(value, "COM9"))
            {
                return 3;
            }
            else if (String.Equals(value, "COM10") || String.Equals(value, "COM11") || String.Equals(value, "COM12"))
            {
                return 4;
            }
            else
            {
                return -1;
            }
        }

        private static MbInterrupt PortNameToIrqLine(string portName)
        {
            if (String.Equals(portName, "COM7"))
                return MbInterrupt.CH07IRQ;
            if (String.Equals(portName, "COM8"))
                return MbInterrupt.CH08IRQ;
            if (String.Equals(portName, "COM9"))
                return MbInterrupt.CH09IRQ;
            if (String.Equals(portName, "COM10"))
                return MbInterrupt.CH10IRQ;
            if (String.Equals(portName, "COM11"))
                return MbInterrupt.CH11IRQ;
            if (String.Equals(portName, "COM12"))
                return MbInterrupt.CH12IRQ;

            // Caught by the PortName setter, which then rejects the name.
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Open the port.
        /// </summary>
        /// <returns>True if the port has been opened.</returns>
        
        public virtual bool Open()
        {
            if(!InitI2CBridge())
            {
                Debug.Print("Failed to open the i2c bridge");
                return false;
            }
            

                // The handler is registered before the interrupt is cleared, so an interrupt
                // raised right after clearing already has a handler.
                _motherBoard.RegisterInterruptHandler(this.MbInterrupt, ProcessHardwareIrq);
                _motherBoard.ClearInterrupt(this.MbInterrupt);
                IsOpen = true;
            
            return true;
        }
        
        private bool InitI2CBridge()
        {
            try
            {
                // Any earlier bridge is disposed first, so reopening never leaves two bridge
                // objects on the same configuration.
                if (_bridge != null)
                {
                    _bridge.Dispose();
                    _bridge = null;
                }

                _bridge = new I2CUartBridge(I2CConfig, SlotNumber, BaudRate, Parity, DataBits, StopBits);

                // A constructor never returns null, so this is true whenever construction did not
                // throw.
                return _bridge != null;
            }
            catch
            {
                _bridge = null;
                return false;
            }
        }

        /// <summary>
        /// Close the port.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            _bridge.Dispose();
            _bridge = null;
            IsOpen = false;
        }
        
        /// <summary>
        /// Read the specified number of bytes from the receive buffer into an array.
        /// </summary>
        /// <param name="buffer">Array containing received bytes. (set by method)</param>
        /// <param name="offset">Starting location in buffer to copy bytes to.&#10;(pass in value of 0 to buffer's start location)</param>
        /// <param name="count">Maximum number of bytes to read</param>
        /// <returns>Number of bytes read.</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Bytes are always taken from the start of _inBuff; offset applies only to the
            // destination array. Unread bytes are then shifted down so the oldest byte stays at
            // index 0. Example: 10 buffered, read 4 moves bytes 4..9 to 0..5 and leaves
            // BytesToRead at 6.
            if (count <= 0 || offset > buffer.Length) return 0;
            if (count > BUFFSIZE) count = BUFFSIZE - offset;
            lock(_rwLock)
            {
                if (count > BytesToRead) count = BytesToRead;
                Array.Copy(_inBuff, 0, buffer, offset, count);
                BytesToRead -= count;
                if (BytesToRead != 0)
                {
                    Array.Copy(_inBuff, count, _inBuff, 0, BytesToRead);
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the byte at the top of the receive buffer
        /// </summary>
        /// <returns>the next byte, or 0 when none is buffered</returns>
        public byte ReadByte()
        {
            // Takes the oldest byte and shifts the rest down one place, so each call costs a copy
            // of everything still buffered.
            byte val;
            lock(_rwLock)
            {
                if (BytesToRead == 0) return 0;
                val = _inBuff[0];
                BytesToRead--;
                Array.Copy(_inBuff, 1, _inBuff, 0, BytesToRead);
            }
            return val;
        }

        /// <summary>
        /// Write an array of bytes to the send buffer to send out the UART.
        /// </summary>
        /// <param name="buffer">Array containing bytes to send.</param>
        /// <param name="offset">Offset into buffer of bytes to send.&#10;(pass in value of 0 to buffer's start location)</param>
        /// <param name="count">Maximum number of bytes to write.</param>
        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_rwLock)
            {
                // Uses the same lock as Read and the interrupt handler, so a write never overlaps
                // a buffer update.
                _bridge.i2cprint(buffer, count, offset);
            }
        }

        /// <summary>
        /// Sends a byte.
        /// </summary>
        public void WriteByte(byte value)
        {
            // Reuses the first byte of _outBuff rather than allocating a new array on each call.
            _outBuff[0] = value;
            Write(_outBuff, 0, 1);
        }

        /// <summary>
        /// Not supported by the I2C bridge.
        /// </summary>
        public void Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Scratch space for one FifoRead, reused on every interrupt so the handler does not
        /// allocate.
        /// </summary>
        byte[] _fifoBytes = new byte[1024];

        /// <summary>
        /// Processes an interrupt from the I2C UART bridge.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="state"></param>
        /// <param name="time"></param>
        public void ProcessHardwareIrq(uint port, uint state, DateTime time)
        {
            int readCnt;
            // The handler stays registered after Close; a closed port leaves the IRQ to an open one.
            if (!IsOpen) return;
            lock (_rwLock)
            {
                try
                {
                    Array.Clear(_fifoBytes, 0, _fifoBytes.Length);
                    readCnt = 0; // zero the count at the beginning of each transaction
                    
                    // Read on get FIFO command, then read all of the bytes we received.
                    do
                    {
                        
                        readCnt = _bridge.FifoRead(_fifoBytes);
                        // In a do-while, continue jumps to the loop condition, which is false for
                        // readCnt <= 0, so this ends the drain.
                        if (readCnt <= 0) continue;

                        // When the buffer is nearly full, only the part that fits is copied and
                        // the rest of this FIFO read is dropped. Example: BytesToRead 2000 and
                        // readCnt 100 copies 48 bytes. Once the buffer is full, readCnt becomes 0
                        // and the loop ends, leaving any further FIFO data unread.
                        if (readCnt + BytesToRead > _inBuff.Length)
                        {
                            Debug.Print("Buffer Overrun on I2CSerialPort");
                            readCnt = _inBuff.Length - BytesToRead;
                        }

                        Array.Copy(_fifoBytes, 0, _inBuff, BytesToRead, readCnt);
                        BytesToRead += readCnt;
                    } while (readCnt > 0);
                }
                finally
                {
                    // Clearing in finally means the interrupt is cleared even if FifoRead throws.
                    _motherBoard.ClearInterrupt(this.MbInterrupt);
                }
            }
            // Raised after the lock is released, so handlers run without holding the buffer lock.
            if (DataReceived != null)
                DataReceived(this, new EventArgs());
        }
    }
}
