/*
 * Reads one pressure and temperature sample from the I2C device at 0x5D. getCanPressure writes a
 * one-shot trigger and polls the status register until the trigger bit clears. It then reads three
 * pressure bytes and two temperature bytes, one register per transaction. Any failed step logs and
 * returns, so fields not yet set stay NaN. initCanPressureSensor writes the resolution and then
 * the active settings, logging each outcome without stopping. All buffers and transaction arrays
 * are static and shared by every instance, so calls must not interleave.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using System.Threading;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// Reads pressure and temperature from the I2C device at 0x5D by triggering one-shot
    /// conversions.
    /// </summary>
    public class CanPressure : I2CPortBase
    {
        private static StringBuilder pthMessage = new StringBuilder(128);
        private static StringBuilder lps331P = new StringBuilder("LPS331 P,");
        private static StringBuilder lps331T = new StringBuilder("LPS331 T,");
        private static StringBuilder sht21H = new StringBuilder("SHT21 H,");
        private static StringBuilder sht21T = new StringBuilder("SHT21 T");
        /// <summary>
        /// Shared log buffer; it is cleared before each message so no earlier text is left in it.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(128);

        private static byte[] IPXLRegister = new byte[] { 0x28 };
        /// <summary>
        /// Each register array is one address byte, written just before a one-byte read of that
        /// register.
        /// </summary>
        private static byte[] IPLRegister = new byte[] { 0x29 };
        private static byte[] IPHRegister = new byte[] { 0x2A };
        private static byte[] TemperatureLRegister = new byte[] { 0x2B };
        private static byte[] TermperatureHRegister = new byte[] { 0x2C };
        private static byte[] readCtrlReg2 = new byte[] { 0x21 };
        /// <summary>
        /// Single receive byte reused for the status poll and for every data byte, so each value is
        /// folded into rawPressure or rawTemperature before the next read overwrites it.
        /// </summary>
        private static byte[] I2CReturnByte1 = new byte[] { 0 };

        static I2CDevice.I2CTransaction[] xActions2Bytes = new I2CDevice.I2CTransaction[2];

        /// <summary>
        /// Writes 0x01 to register 0x21, the same register polled through readCtrlReg2; the poll
        /// waits for that bit to read back as zero.
        /// </summary>
        static byte[] oneshotBytes = new byte[] { 0x21, 0x01 };
        static I2CDevice.I2CTransaction[] setOneshotXAction = new I2CDevice.I2CTransaction[1];

        static byte[] setActiveBytes = new byte[] { 0x20, 0x84 };
        static I2CDevice.I2CTransaction[] setActiveXAction = new I2CDevice.I2CTransaction[1];

        static byte[] setHighResolutionBytes = new byte[] { 0x10, 0x7A };
        static byte[] setLowResolutionBytes = new byte[] { 0x10, 0x00 };
        static I2CDevice.I2CTransaction[] setResolutionXAction = new I2CDevice.I2CTransaction[1];

        /// <summary>
        /// Addresses the device at 0x5D with a 20 kHz I2C clock.
        /// </summary>
        public CanPressure()
            : base(new I2CDevice.Configuration(0x5D, 20), 6)
        {
        }

        /// <summary>
        /// The pressure fields are written in order, so pressure can be valid while temperature
        /// stays NaN if only a temperature read fails.
        /// </summary>
        public void getCanPressure(ref PTHData pthData)
        {
            // Both values are reset to NaN, so a failed transaction below leaves NaN rather than
            // the previous reading.
            pthData.canPressure = double.NaN;
            pthData.canP_Temperature = double.NaN;

            int rawPressure = Int32.MinValue;
            // These sentinels never reach the output: every path that gets to a conversion assigns
            // the raw value first.
            int rawTemperature = Int32.MinValue;

            setOneshotXAction[0] = CreateWriteTransaction(oneshotBytes);
            // A return of 0 from Execute is treated as a failed transaction.
            if (Execute(setOneshotXAction, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set one shot transaction");
                EngrLogger.writeToColumns(sbTemp);
                return;
            }

            // The status transaction is built once and reused by the warm-up read and by every
            // poll iteration.
            xActions2Bytes[0] = CreateWriteTransaction(readCtrlReg2);
            xActions2Bytes[1] = CreateReadTransaction(I2CReturnByte1);
            // The first status read's result is ignored; the loop below polls up to 1000 times
            // with 1 ms sleeps, so it waits at least about 1 s before timing out.
            Execute(xActions2Bytes, 1000);
            int i = 0;
            for (; i < 1000; i++)
            {
                // The loop stops once a status read shows the one-shot bit cleared: the conversion
                // is done.
                if (Execute(xActions2Bytes, 1000) != 0 && (I2CReturnByte1[0] & 0x01) == 0)
                    break;
                // The sleep runs only when the read failed or the bit is still set.
                Thread.Sleep(1);
            }

            // i reaches 1000 only when no iteration broke out, meaning the bit never cleared or
            // every read failed.
            if (i >= 1000)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure measurement transaction timed out");
                EngrLogger.writeToColumns(sbTemp);
                return;
            }

            // Clears the transaction slots before they are rebuilt for the next register.
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // Pressure bytes are read lowest first: XL gives bits 0-7, L bits 8-15 and H bits
            // 16-23.
            xActions2Bytes[0] = CreateWriteTransaction(IPXLRegister);
            xActions2Bytes[1] = CreateReadTransaction(I2CReturnByte1);
            if (Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPXL transaction");
                EngrLogger.writeToColumns(sbTemp);
                return;
            }
            else
                rawPressure = I2CReturnByte1[0];

            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            xActions2Bytes[0] = CreateWriteTransaction(IPLRegister);
            xActions2Bytes[1] = CreateReadTransaction(I2CReturnByte1);
            if (Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPL transaction");
                EngrLogger.writeToColumns(sbTemp);
                return;
            }
            else
                rawPressure += I2CReturnByte1[0] << 8;

            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // The 24-bit value is unsigned. For example, XL 0x00, L 0x80 and H 0x3E assemble to
            // 0x3E8000.
            xActions2Bytes[0] = CreateWriteTransaction(IPHRegister);
            xActions2Bytes[1] = CreateReadTransaction(I2CReturnByte1);
            if (Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPH transaction");
                EngrLogger.writeToColumns(sbTemp);
                return;
            }
            else
                rawPressure += I2CReturnByte1[0] << 16;

            // 24-bit counts divided by 4096; for example, 4096000 counts gives 1000.0.
            pthData.canPressure = (double)rawPressure / 4096;
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // Temperature is read only after the pressure value has been stored, so a failure from
            // here on still leaves the pressure reading in place.
            xActions2Bytes[0] = CreateWriteTransaction(TemperatureLRegister);
            xActions2Bytes[1] = CreateReadTransaction(I2CReturnByte1);
            if (Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C tempL transaction");
                EngrLogger.writeToColumns(sbTemp);
                return;
            }
            else
                rawTemperature = I2CReturnByte1[0];
    
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            xActions2Bytes[0] = CreateWriteTransaction(TermperatureHRegister);
            xActions2Bytes[1] = CreateReadTransaction(I2CReturnByte1);
            if (Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C tempH transaction");
                EngrLogger.writeToColumns(sbTemp);
                return;
            }
            else
                rawTemperature = (short)(rawTemperature + I2CReturnByte1[0] * 256);

            // The short cast makes the count signed, so a high byte of 0x80 or more gives a
            // negative value. For example, bytes 0x00 and 0xF0 give -4096, and 42.5 - 4096/480 is
            // about 33.97.
            pthData.canP_Temperature = 42.5 + (double)rawTemperature / 480;
        }
            
        /// <summary>
        /// Unlike getCanPressure, failures here do not return early. The active write is attempted
        /// even if the resolution write failed.
        /// </summary>
        public void initCanPressureSensor()
        {
            // Low resolution is written before the active bytes, so it is already set when the
            // device turns on.
            setResolutionXAction[0] = CreateWriteTransaction(setLowResolutionBytes);
            if (Execute(setResolutionXAction, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set resolution transaction");
                EngrLogger.writeToColumns(sbTemp);
            }
            else
            {
                sbTemp.Clear();
                sbTemp.Append("Set can pressure resolution to low");
                EngrLogger.writeToColumns(sbTemp);
            }

            setActiveXAction[0] = CreateWriteTransaction(setActiveBytes);
            // The result is only logged and not returned, so a caller cannot tell from this method
            // whether the device was made active.
            if (Execute(setActiveXAction, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set active bytes transaction");
                EngrLogger.writeToColumns(sbTemp);
            }
            else
            {
                sbTemp.Clear();
                sbTemp.Append("Set can pressure active");
                EngrLogger.writeToColumns(sbTemp);
            }
        }
    }
}
