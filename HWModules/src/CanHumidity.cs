/*
 * Reads relative humidity and then temperature from the I2C device at address 0x40, with a 20 kHz
 * clock and 6 passed to the base, and stores both readings, converted, in the caller's PTHData.
 * Each reading is a command-byte write followed by a read into a static buffer, through one static
 * transaction array that is rebuilt for each step. All instances therefore share these buffers, so
 * calls must not overlap. tick and tock time an interval with the machine clock and also use the
 * shared sbTemp.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public class CanHumidity : I2CPortBase
    {
        //Local objects defined to avoid having to declare and re-declare them in each loop
        static StringBuilder sbTemp = new StringBuilder(64);

        // to check on current status to process
        static byte[] CommandReadSHT21Temperature = new byte[] { 0xE3 };
        static byte[] SHT21TemperatureValueBytes = new byte[3];

        // RH Transaction and Result Byte Array
        static byte[] readRH = new byte[] { 0xE5 };
        static byte[] RHBytes = new byte[3];
        static I2CDevice.I2CTransaction[] getHumidityXAction = new I2CDevice.I2CTransaction[2];

        static TimeSpan tic = new TimeSpan();
        static TimeSpan toc = new TimeSpan();
        static TimeSpan timeDiff = new TimeSpan();
        static int elapsedMilliseconds;

        public CanHumidity()
            : base(new I2CDevice.Configuration(0x40, 20), 6)
        {
        }

        public void getCanHumidity(ref PTHData pthData)
        {
            double rawHumidityOrTemp = double.NaN;
            getHumidityXAction[0] = CreateWriteTransaction(readRH);
            getHumidityXAction[1] = CreateReadTransaction(RHBytes);

            // Execute returning 0 counts as a failure. The temperature exchange is then skipped
            // and pthData keeps its earlier values.
            if (Execute(getHumidityXAction, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C get humidity TH transaction");
                EngrLogger.writeToColumns(sbTemp);
            }
            else
            {
                rawHumidityOrTemp = ConvertMSBLSBToDouble(RHBytes[0], RHBytes[1]);
                // Example: a raw 32768 gives 125 × 0.5 − 6 = 56.5.
                pthData.canHumidity = (125.0 * (rawHumidityOrTemp / (1 << 16))) - 6;
                getHumidityXAction[0] = CreateWriteTransaction(CommandReadSHT21Temperature);
                getHumidityXAction[1] = CreateReadTransaction(SHT21TemperatureValueBytes);

                if (Execute(getHumidityXAction, 1000) == 0)
                {
                    sbTemp.Clear();
                    sbTemp.Append("ERROR: PTH I2C SHT21 Temperature TH transaction");
                    EngrLogger.writeToColumns(sbTemp);
                }
                else
                {
                    rawHumidityOrTemp = ConvertMSBLSBToDouble(SHT21TemperatureValueBytes[0], SHT21TemperatureValueBytes[1]);
                    // Example: a raw 32768 gives 175.72 × 0.5 − 46.85 = 41.01.
                    pthData.canH_Temperature = 175.72 * (rawHumidityOrTemp / (1 << 16)) - 46.85;
                }
            }
        }

        private static double ConvertMSBLSBToDouble(byte MSB, byte LSB)
        {
            // This equals MSB × 256 + LSB. For example, 0x80 and 0x00 give 32768.
            return (MSB + LSB / 256.0) * 256.0;
        }

        public static void tick()
        {
            tic = Utility.GetMachineTime();
        }

        public static void tock()
        {
            toc = Utility.GetMachineTime();
            timeDiff = toc - tic;
            // Sums every TimeSpan component into milliseconds. The text is left in sbTemp.
            elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000 + timeDiff.Hours * 3600 * 1000 + timeDiff.Minutes * 60 * 1000 + timeDiff.Seconds * 1000 + timeDiff.Milliseconds;
            sbTemp.Clear();
            sbTemp.Append("Elapsed time (mSec) = ");
            sbTemp.Append(elapsedMilliseconds.ToString());
        }
    }
}
