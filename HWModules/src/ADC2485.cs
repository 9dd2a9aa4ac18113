/*
 * Reads a four-byte sample from an I2C ADC and turns it into an int, using the transaction helpers
 * of I2CPortBase. The constructor builds a write-then-read transaction pair around static byte
 * buffers, and readValue executes that pair. readValue limits how often the bus is read, and each
 * of its failure paths returns int.MaxValue and logs through EngrLogger.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using GHI.Utilities;

namespace HWModules
{
    public class ADC2485:I2CPortBase
    {
        /// <summary>
        /// Time of the last successful Execute. Starting at 0 makes the first call always read the
        /// bus.
        /// </summary>
        private long ticksOfLastWrite;
        private long currentTicks;
        private int lastVal;
        
        public ADC2485(Configuration config, int slotNumber):
            base(config, slotNumber)
        {
            ticksOfLastWrite = 0;
            /* instantiate transactions and bytes to send/receive */
            xActionsDouble = new I2CTransaction[2];
            xActionsSingle = new I2CTransaction[1];
            xActionsDouble[1] = CreateReadTransaction(sampleBytes);
            xActionsDouble[0] = CreateWriteTransaction(mode4);
            xActionsSingle[0] = CreateWriteTransaction(mode4);
        }

        /// <summary>
        /// These arrays are static, so all instances share them, and each constructor rebuilds
        /// them.
        /// </summary>
        static I2CTransaction[] xActionsDouble;
        static I2CTransaction[] xActionsSingle;

        /// <summary>
        /// The read transaction fills this buffer in place, and readValue inspects it after Execute
        /// returns.
        /// </summary>
        static readonly byte[] sampleBytes = new byte[4];
        static readonly byte[] convertBytes = new byte[4];
        static readonly byte[] mode0 = { 0 };
        static readonly byte[] mode4 = { 4 };
        
        static int xActionReturn = 0;
        static int value = int.MaxValue;

        public int readValue()
        { // reads a value from the ADC and returns it if successful
            try
            {
                currentTicks = Utility.GetMachineTime().Ticks;
                
                // 1,400,000 ticks of 100 ns is 140 ms. Inside that window the cached lastVal comes
                // back without bus traffic, even if it is int.MaxValue from a failed range check.
                if(currentTicks - ticksOfLastWrite < 1400000)
                {
                    return lastVal;
                }

                xActionReturn = Execute(xActionsDouble, 1000);
                if (xActionReturn == 0)
                {
                    EngrLogger.writeToColumns(new object[] { "[ERROR] executing 2485 Transaction = " + xActionReturn.ToString() });
                    // ticksOfLastWrite is left alone here, so the next call retries at once.
                    lastVal = int.MaxValue;
                    return lastVal; //indicates execution error
                }
                ticksOfLastWrite = Utility.GetMachineTime().Ticks;
                // The first received byte must lie in 64..191. Anything else is reported as a
                // failed read.
                if (sampleBytes[0] >= 192 || sampleBytes[0] < 64){
                    EngrLogger.writeToColumns(new object[] { "[ERROR] 2485 Sample out of range" });
                    lastVal = int.MaxValue;
                    return lastVal; //indicates failed read
                }
                // Reverses the byte order before ExtractInt32. For example, a sample of
                // 0x40,0x12,0x34,0x56 becomes 0x56,0x34,0x12,0x40.
                convertBytes[0] = sampleBytes[3];
                convertBytes[1] = sampleBytes[2];
                convertBytes[2] = sampleBytes[1];
                convertBytes[3] = sampleBytes[0];
                lastVal = Arrays.ExtractInt32(convertBytes, 0);
                return lastVal;
            }
            catch
            {
                EngrLogger.writeToColumns(new object[] { "[ERROR] ADC2485.readValue Method"});
                // lastVal is not updated here, so a call inside the 140 ms window still returns
                // the earlier value.
                return int.MaxValue;
            }
        }
    }
}
