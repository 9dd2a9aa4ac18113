/*
 * Wraps an eight-bit I2C port expander whose input, output, polarity and configuration registers
 * are picked by a command byte sent before the data. A read writes the command and reads one byte
 * back within one Execute call; a write sends the command and the value as one two-byte
 * transaction. Transaction arrays and byte buffers are allocated once and refilled on every call,
 * so calls on one instance must not overlap. The flag enums name each register bit so callers can
 * build a register byte with |.
 */
using System;
using Microsoft.SPOT.Hardware;


namespace HWModules
{
    /// <summary>
    /// I2C port expander used on the LHE board.
    /// </summary>
    public class LhePio : I2CPortBase
    {
        private const int I2CTimeout = 500;

        /// <summary>
        /// Last value read from each register by readRegister; setOutputs and setPortDirections do
        /// not update these.
        /// </summary>
        private byte _configurationReg;
        private byte _inputReg;
        private byte _outputReg;
        private byte _polarityReg;
        private byte[] _readBytes;
        private I2CDevice.I2CTransaction[] _transactions;
        private I2CDevice.I2CTransaction[] _write_transaction;
        private byte[] _writeByte;
        private byte[] _writeBytes;

        /// <summary>
        /// slotNum is passed straight to the base class; LheBoard passes its slot here.
        /// </summary>
        public LhePio(I2CDevice.Configuration config, int slotNum)
            : base(config, slotNum)
        {
            // The two-slot array holds a write-then-read pair and the one-slot array a single
            // write; both are refilled per call rather than reallocated.
            _transactions = new I2CDevice.I2CTransaction[2];
            _write_transaction = new I2CDevice.I2CTransaction[1];
            _writeByte = new byte[1];
            _writeBytes = new byte[2];
            _readBytes = new byte[1];
        }

        /// <summary>
        /// Reads a single register of the expander.
        /// </summary>
        public bool readRegister(Command command, ref byte value)
        {
            // The first transaction writes the command byte that picks the register, and the
            // second reads that register's value into the one-byte buffer.
            _writeByte[0] = (byte)command;
            _transactions[0] = CreateWriteTransaction(_writeByte);
            _transactions[1] = CreateReadTransaction(_readBytes);

            // Execute returns the number of bytes transferred; anything short of the command byte
            // and the register byte is a failure.
            if (Execute(_transactions, I2CTimeout) < _writeByte.Length + _readBytes.Length)
                return false;

            // When an unknown command throws, the bus exchange has already happened and value is
            // left as the caller passed it.
            switch (command)
            {
                case Command.InputPort:
                    _inputReg = _readBytes[0];
                    break;
                case Command.OutputPort:
                    _outputReg = _readBytes[0];
                    break;
                case Command.PolarityInversion:
                    _polarityReg = _readBytes[0];
                    break;
                case Command.Configuration:
                    _configurationReg = _readBytes[0];
                    break;
                default:
                    throw new ArgumentOutOfRangeException("command");
            }

            // value is written only on success; after a short transfer the caller's byte keeps
            // what it held.
            value = _readBytes[0];
            return true;
        }

        /// <summary>
        /// Writes the configuration register (1 input, 0 output).
        /// </summary>
        public bool setPortDirections(RegConfiguration configuration)
        {
            _writeBytes[0] = (byte)Command.Configuration;
            _writeBytes[1] = (byte)configuration;
            _write_transaction[0] = CreateWriteTransaction(_writeBytes);

            // Any transferred byte counts as success here, whereas readRegister needs both bytes.
            if (Execute(_write_transaction, I2CTimeout) > 0)
                return true;

            EngrLogger.Comment("[Error] LHEBoard::setPortDirections Writing Port Direction.");
            return false;
        }

        /// <summary>
        /// Writes the output port register.
        /// </summary>
        public bool setOutputs(RegOutput outputs)
        {
            _writeBytes[0] = (byte)Command.OutputPort;
            _writeBytes[1] = (byte)outputs;
            _write_transaction[0] = CreateWriteTransaction(_writeBytes);

            if (Execute(_write_transaction, I2CTimeout) > 0)
                return true;

            // Logs the byte that was sent in hex; for example outputs O0|O1|O3 appear as B.
            EngrLogger.Comment("[ERROR] LHEBoard::setOutPuts Writing Outputs: " + _writeBytes[1].ToString("X"));
            return false;
        }

        public enum Command : byte
        {
            /// <summary>
            /// These values are the register numbers sent as the first byte of every transfer.
            /// </summary>
            InputPort = 0,
            OutputPort = 1,
            PolarityInversion = 2,
            Configuration = 3,
        }

        public enum Direction
        {
            Input = 0,
            Output = 1,
        }

        [Flags]
        public enum RegConfiguration : byte
        {
            /// <summary>
            /// Bit n set makes pin n an input, as setPortDirections expects.
            /// </summary>
            C0 = 1,
            C1 = 2,
            C2 = 4,
            C3 = 8,
            C4 = 16,
            C5 = 32,
            C6 = 64,
            C7 = 128,
        }

        [Flags]
        public enum RegInput : byte
        {
            I0 = 1,
            I1 = 2,
            I2 = 4,
            I3 = 8,
            I4 = 16,
            I5 = 32,
            I6 = 64,
            I7 = 128,
        }

        [Flags]
        public enum RegInversion : byte
        {
            N0 = 1,
            N1 = 2,
            N2 = 4,
            N3 = 8,
            N4 = 16,
            N5 = 32,
            N6 = 64,
            N7 = 128,
        }

        [Flags]
        public enum RegOutput : byte
        {
            /// <summary>
            /// Bit n is the level written to pin n; values combine with | into the single output
            /// byte, for example O0|O5 is 0x21.
            /// </summary>
            O0 = 1,
            O1 = 2,
            O2 = 4,
            O3 = 8,
            O4 = 16,
            O5 = 32,
            O6 = 64,
            O7 = 128,
        }
    }
}
