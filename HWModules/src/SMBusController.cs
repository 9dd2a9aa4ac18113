using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// Reads and writes 16-bit smart-battery registers over I2C. Each word is sent least
    /// significant byte first, with the command byte first on the bus.
    /// </summary>
    public class SMBusController : I2CPortBase
    {
        public enum Cmd : byte
        {
            MfgAccess           = 0x00, // RO, unsigned int
            RemainingCapAlarm   = 0x01, // R/W, unsigned int
            RemainingTimeAlarm  = 0x02, // R/W, unsigned int
            BatteryMode         = 0x03, // R/W, unsigned int
            AtRate              = 0x04, // R/W, signed int
            AtRateTimeToFull    = 0x05, // RO, unsigned int
            AtRateTimeToEmpty   = 0x06, // RO, unsigned int
            AtRateOK            = 0x07, // RO, unsigned int
            Temperature         = 0x08, // RO, unsigned int
            Voltage             = 0x09, // RO, unsigned int
            Current             = 0x0A, // RO, signed int
            AverageCurrent      = 0x0B, // RO, signed int
            MaxError            = 0x0C, // RO, unsigned int
            RelStateOfCharge    = 0x0D, // RO, unsigned int
            AbsStateOfCharge    = 0x0E, // RO, unsigned int
            RemainingCapacity   = 0x0F, // RO, unsigned int
            FullChargeCapacity  = 0x10, // RO, unsigned int
            RunTimeToEmpty      = 0x11, // RO, unsigned int
            AverageTimeToEmpty  = 0x12, // RO, unsigned int
            AverageTimeToFull   = 0x13, // RO, unsigned int
            ChargingCurrent     = 0x14, // RO, unsigned int
            ChargingVoltage     = 0x15, // RO, unsigned int
            BatteryStatus       = 0x16, // RO, unsigned int
            CycleCount          = 0x17, // RO, unsigned int
            DesignCapacity      = 0x18, // RO, unsigned int
            DesignVoltage       = 0x19, // RO, unsigned int
            SpecificationInfo   = 0x1A, // RO, unsigned int
            ManufacturerDate    = 0x1B, // RO, unsigned int
            SerialNumber        = 0x1C, // RO, unsigned int
            /// <summary>
            /// The string commands are still read through ReadWord, so only their first two bytes
            /// come back.
            /// </summary>
            ManufacturerName    = 0x20, // RO, string
            DeviceName          = 0x21, // RO, string
            DeviceChemistry     = 0x22, // RO, string
            ManufacturerData    = 0x23, // RO, string
        }

        /// <summary>
        /// The buffers and transaction arrays are reused by every call, so calls must not overlap.
        /// </summary>
        private I2CDevice.I2CReadTransaction _rt = null;
        private I2CDevice.I2CWriteTransaction _wt = null;
        private byte[] _address = new byte[1];
        private byte[] _readWordBuff = new byte[2];
        private byte[] _writeWordBuff = new byte[3];
        private I2CDevice.I2CTransaction[] _wrTransaction = new I2CDevice.I2CTransaction[2];
        private I2CDevice.I2CTransaction[] _wTransaction = new I2CDevice.I2CTransaction[1];

        public SMBusController(I2CDevice.Configuration config, int slotnumber = 0) 
            : base(config, slotnumber)
        {
        }
        
        #region Read Commands

        public ushort ReadRemainingCapAlarm()
        {
            return ReadWord(Cmd.RemainingCapAlarm);
        }

        public ushort ReadRemainingTimeAlarm()
        {
            return ReadWord(Cmd.RemainingTimeAlarm);
        }
        
        public ushort ReadBatteryMode()
        {
            return ReadWord(Cmd.BatteryMode);
        }

        public ushort ReadAtRate()
        {
            return ReadWord(Cmd.AtRate);
        }

        public ushort ReadAtRateTimeToFull()
        {
            return ReadWord(Cmd.AtRateTimeToFull);
        }

        public ushort ReadAtRateTimeToEmpty()
        {
            return ReadWord(Cmd.AtRateTimeToEmpty);
        }

        public ushort ReadAtRateOK()
        {
            return ReadWord(Cmd.AtRateOK);
        }

        public ushort ReadTemperature()
        {
            return ReadWord(Cmd.Temperature);
        }
        
        public ushort ReadVoltage()
        {
            return ReadWord(Cmd.Voltage);
        }

        /// <summary>
        /// Current is signed but is returned raw as ushort; cast it to short to get its sign.
        /// </summary>
        public ushort ReadCurrent()
        {
            return ReadWord(Cmd.Current);
        }

        public ushort ReadAverageCurrent()
        {
            return ReadWord(Cmd.AverageCurrent);
        }

        public ushort ReadMaxError()
        {
            return ReadWord(Cmd.MaxError);
        }

        public ushort ReadRelStateOfCharge()
        {
            return ReadWord(Cmd.RelStateOfCharge);
        }

        public ushort ReadAbsStateOfCharge()
        {
            return ReadWord(Cmd.AbsStateOfCharge);
        }

        public ushort ReadRemainingCapacity()
        {
            return ReadWord(Cmd.RemainingCapacity);
        }

        public ushort ReadFullChargeCapacity()
        {
            return ReadWord(Cmd.FullChargeCapacity);
        }

        public ushort ReadRunTimeToEmpty()
        {
            return ReadWord(Cmd.RunTimeToEmpty);
        }

        public ushort ReadAverageTimeToEmpty()
        {
            return ReadWord(Cmd.AverageTimeToEmpty);
        }

        public ushort ReadAverageTimeToFull()
        {
            return ReadWord(Cmd.AverageTimeToFull);
        }

        public ushort ReadChargingCurrent()
        {
            return ReadWord(Cmd.ChargingCurrent);
        }

        public ushort ReadChargingVoltage()
        {
            return ReadWord(Cmd.ChargingVoltage);
        }

        public ushort ReadBatteryStatus()
        {
            return ReadWord(Cmd.BatteryStatus);
        }

        public ushort ReadCycleCount()
        {
            return ReadWord(Cmd.CycleCount);
        }

        public ushort ReadDesignCapacity()
        {
            return ReadWord(Cmd.DesignCapacity);
        }

        public ushort ReadDesignVoltage()
        {
            return ReadWord(Cmd.DesignVoltage);
        }

        public ushort ReadSpecificationInfo()
        {
            return ReadWord(Cmd.SpecificationInfo);
        }

        public ushort ReadManufacturerDate()
        {
            return ReadWord(Cmd.ManufacturerDate);
        }

        public ushort ReadSerialNumber()
        {
            return ReadWord(Cmd.SerialNumber);
        }

        public ushort ReadManufacturerName()
        {
            return ReadWord(Cmd.ManufacturerName);
        }

        public ushort ReadDeviceName()
        {
            return ReadWord(Cmd.DeviceName);
        }

        public ushort ReadDeviceChemistry()
        {
            return ReadWord(Cmd.DeviceChemistry);
        }

        public ushort ReadManufacturerData()
        {
            return ReadWord(Cmd.ManufacturerData);
        }
        /// <summary>
        /// Reads 16-bits. The return ushort can be converted to hex with, e.g.,
        /// System.Convert.ToString(result, 16)
        /// </summary>
        private ushort ReadWord(Cmd command)
        {
            _address[0] = (byte)command;
            _wrTransaction[0] = CreateWriteTransaction(_address);
            _wrTransaction[1] = CreateReadTransaction(_readWordBuff);
            int retry = 5;
            // Up to 5 attempts with a 500 ms timeout each; if all fail it returns 0, which cannot
            // be told apart from a real zero.
            while (Execute(_wrTransaction, 500) == 0)
            {
                if(--retry <= 0)
                {
                    Debug.Print("SMBUS Read Error");
                    return 0;
                }
            }
        
            // Little-endian: for example, bytes 0x34,0x12 give 0x1234.
            ushort value = (ushort)_readWordBuff[0];
            value += (ushort)(_readWordBuff[1] << 8);
            return (value);
        }
        #endregion Read Commands
        
        #region Write Commands

        public void WriteRemainingCapAlarm(ushort capAlarmThreshold)
        {
            WriteWord(Cmd.RemainingCapAlarm, capAlarmThreshold);
        }

        public void WriteRemainingTimeAlarm(ushort timeAlarmThreshold)
        {
            WriteWord(Cmd.RemainingTimeAlarm, timeAlarmThreshold);
        }

        public void WriteBatteryMode(ushort flagsBatteryMode)
        {
            WriteWord(Cmd.BatteryMode, flagsBatteryMode);
        }

        public void WriteAtRate(ushort estimatedCurrent)
        {
            WriteWord(Cmd.AtRate, estimatedCurrent);
        }

        /// <summary>
        /// Writes 16-bits (LSB-first). Returns 0 on error
        /// </summary>
        private int WriteWord(Cmd command, ushort value)
        {
            _writeWordBuff[0] = (byte)command;
            _writeWordBuff[1] = (byte)(value & 0x00FF);
            _writeWordBuff[2] = (byte)((value & 0xFF00) >> 8);
            // With retry 1 the loop exits after the first failure, so the write is attempted only
            // once.
            int retry = 1;  // 500 mS / 10mS timeout
            // Having trouble with multiple retries without a power cycle. Using only 1
            _wTransaction[0] = CreateWriteTransaction(_writeWordBuff);
            int returnStatus; 
            // Returns 0 on failure, otherwise the result of Execute; the public wrappers ignore
            // it.
            while((returnStatus = Execute(_wTransaction, 500)) == 0)            {
                if(--retry <= 0)
                    return returnStatus;
            }
            return returnStatus;
        }
        #endregion Write Commands
        
        /// <summary>
        /// Convenience function that reads mode and writes back with recommended
        /// values for SLEEP1 and PREWRITE1 bits, and clearing the CHEM and
        /// NSTEPS bits.
        /// 
        /// See bq22826 datasheet, Section 5.3.3.
        /// </summary>
        public void SetModeDefaults()
        {
            // If the read fails it returns 0, and the value below is then built from 0 rather than
            // the device's current mode.
            ushort mode = ReadBatteryMode();
            
            mode |= (1 << 13);  // PREWRITE1 recommended state is 1
            mode |= (1 << 14);  // SLEEP1 must be 1 (default)

            // Masked bits must be 0
            mode &= (ushort)0xFCFF; // CHEM and NSTEPS

            WriteBatteryMode(mode);            
        }        
    }
}
