/*
 * Reads temperature, pressure and humidity from a BME280 over I2C and converts the raw counts with
 * the chip's integer compensation formulas. Setup is lazy: each Read method calls Begin while init
 * is false, and Begin checks the chip ID, loads calibration, writes the config and control
 * registers, and only then sets init. t_fine is shared state; the temperature formula sets it and
 * the pressure and humidity formulas consume it. getPTH combines the three reads, publishes
 * results to SV, raises errors past the can limits and optionally logs a row. PTHSensor exposes
 * one lazily built instance.
 */
using SWModules;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Text;
using System;

namespace HWModules
{
    public class BoschPTH:I2CPortBase
    {
        private const byte BME280_Address = 0x77;
        private const byte BME280_Signature = 0x60;
        private const string I2CControllerName = "I2C1";

        /* critical error limits */
        const double maxCanPressure = 1500;
        /// <summary>
        /// getPTH compares these limits against ReadPressure in hPa and ReadHumidity in %RH.
        /// </summary>
        const double maxCanHumidity = 75;//%

        /// <summary>
        /// Null until Begin has read the coefficients. The compensation methods dereference it, so
        /// they run only after init is true.
        /// </summary>
        BME280_CalibrationData CalibrationData;

        /* error handlers */
        ErrorHandler lossOfCanPressureError, overHumidityError;

        /// <summary>
        /// Each Write or WriteRead call replaces this array before executing it.
        /// </summary>
        private I2CTransaction[] _actions;

        /// <summary>
        /// DIG_H2 and CAL26 share address 0xE1. DIG_H1 sits apart from the rest of the humidity
        /// block at 0xA1.
        /// </summary>
        private enum eRegisters : byte
        {
            BME280_REGISTER_DIG_T1 = 0x88,
            BME280_REGISTER_DIG_T2 = 0x8A,
            BME280_REGISTER_DIG_T3 = 0x8C,

            BME280_REGISTER_DIG_P1 = 0x8E,
            BME280_REGISTER_DIG_P2 = 0x90,
            BME280_REGISTER_DIG_P3 = 0x92,
            BME280_REGISTER_DIG_P4 = 0x94,
            BME280_REGISTER_DIG_P5 = 0x96,
            BME280_REGISTER_DIG_P6 = 0x98,
            BME280_REGISTER_DIG_P7 = 0x9A,
            BME280_REGISTER_DIG_P8 = 0x9C,
            BME280_REGISTER_DIG_P9 = 0x9E,

            BME280_REGISTER_DIG_H1 = 0xA1,
            BME280_REGISTER_DIG_H2 = 0xE1,
            BME280_REGISTER_DIG_H3 = 0xE3,
            BME280_REGISTER_DIG_H4 = 0xE4,
            BME280_REGISTER_DIG_H5 = 0xE5,
            BME280_REGISTER_DIG_H6 = 0xE7,

            BME280_REGISTER_CHIPID = 0xD0,       
            BME280_REGISTER_VERSION = 0xD1,
            BME280_REGISTER_SOFTRESET = 0xE0,
            BME280_REGISTER_CAL26 = 0xE1,      
            
            BME280_REGISTER_CONTROLHUMID = 0xF2, 
            BME280_REGISTER_CONTROL = 0xF4,   
            BME280_REGISTER_CONFIG = 0xF5,   
            BME280_REGISTER_PRESSUREDATA_MSB = 0xF7,
            BME280_REGISTER_PRESSUREDATA_LSB = 0xF8,
            BME280_REGISTER_PRESSUREDATA_XLSB = 0xF9,
            BME280_REGISTER_TEMPDATA_MSB = 0xFA,
            BME280_REGISTER_TEMPDATA_LSB = 0xFB,
            BME280_REGISTER_TEMPDATA_XLSB = 0xFC,

            BME280_REGISTER_HUMIDDATA_MSB = 0xFD,
            BME280_REGISTER_HUMIDDATA_LSB = 0xFE,
        }

        private Boolean init = false;
        /// <summary>
        /// int.MinValue marks that no temperature has been compensated yet. ReadPressure checks for
        /// exactly this value.
        /// </summary>
        private int t_fine = int.MinValue; // For simplicity use 32 bit integer, but some temperatures will cause overflow
        /// <summary>
        /// The starting pair 0x00/0x80 is also the condition under which ReadHumidity reruns Begin.
        /// </summary>
        private Byte h_msb = 0; // Store the LSB and MSB as we found out that HUMIDITY would often appear as zero/junk
        private Byte h_lsb = 0x80;

        private readonly StringBuilder PTHHeader = new StringBuilder("PTH Message");

        /// <summary>
        /// Does no bus traffic. All sensor setup waits until the first Read call triggers Begin.
        /// </summary>
        public BoschPTH(Configuration config = null, int slotnumber = 0x06) :
            base(config, slotnumber)
        {

	    }

        /// <summary>
        /// Creates the ErrorHandlers that getPTH calls when a limit is exceeded, so it has to run
        /// before getPTH sees an over-limit reading.
        /// </summary>
        public void Initialize()
        {
            try
            {
            }
            catch (Exception e)
            {
                Debug.Print("Exception: " + e.Message + "\n" + e.StackTrace);
                throw;
            }

            /* assign memory, error handlers with default error value */
            lossOfCanPressureError = new ErrorHandler(3, 5, "Loss of Can Pressure", ErrorHandler.ErrorType.critical, ErrorHandler.setRecoveryMode);
            overHumidityError = new ErrorHandler(3, 5, "Over Can Humidity", ErrorHandler.ErrorType.critical, ErrorHandler.setRecoveryMode);
        }

        private void Begin()
        {
            byte[] cmdWrite = new byte[] { (byte)eRegisters.BME280_REGISTER_CHIPID };
            // Preset to 0xFF, which differs from the expected 0x60, so the check passes only if
            // the read stored the signature.
            byte[] respRead = new byte[] { 0xFF };
            WriteRead(cmdWrite, respRead); // err returned not used for checking at this time

            /* if the header from the PTH sensor doesnt match, it was not created properly */
            if (respRead[0] != BME280_Signature)
            {
                Debug.Print("BME280::Begin Signature Mismatch.");
                /* if init is false, all functions will immediately attempt Begin again */
                return;
            }

            /* Read the compensator values to a known good state */
            CalibrationData = ReadCoefficeints();
            WriteConfigRegister();
            // The humidity control register is written before the measurement control register. On
            // the BME280, ctrl_hum settings take effect only after a later write to ctrl_meas.
            WriteControlRegisterHumidity();
            WriteControlRegister();
            
            /* Initialization success, BME class can safely call functions */
            init = true;
        }

        /// <summary>
        /// Sends the register address and then reads ReadBuffer.Length bytes from that address, all
        /// in one Execute call with a timeout argument of 500. Callers ignore the returned value.
        /// </summary>
        private int WriteRead(byte[] WriteBuffer, byte[] ReadBuffer)
        {
            I2CWriteTransaction Write = CreateWriteTransaction(WriteBuffer);
            I2CReadTransaction Read = CreateReadTransaction(ReadBuffer);
            _actions = new I2CTransaction[] { Write, Read};

            return Execute(_actions, 500);
        }
        private int Write(byte[] writeBuffer)
        {
            I2CWriteTransaction Write = CreateWriteTransaction(writeBuffer);
            _actions = new I2CTransaction[] {Write};

            return Execute(_actions, 500);
        }

        private void WriteControlRegisterHumidity() {
            byte[] buffer = { (byte)eRegisters.BME280_REGISTER_CONTROLHUMID, 0x01 };//x1 oversampling Humidity
            Write(buffer);
        }

        private void WriteControlRegister() {
            // 0x27 is 001 001 11 in binary: temperature oversampling x1, pressure oversampling x1,
            // and mode bits 11, which select normal mode.
            byte[] buffer = { (byte)eRegisters.BME280_REGISTER_CONTROL, 0x27 };//Temperature and pressure one time, enter normal mode
            Write(buffer);
        }
        private void WriteConfigRegister() {
            // The value byte stays 0 from array initialisation, so every config field is written
            // as zero.
            byte[] writeConfig = new byte[2];
            writeConfig[0] = (byte)eRegisters.BME280_REGISTER_CONFIG;
            Write(writeConfig);
        }
        /*register to array of bytes*/
        private UInt16 ReadUInt16_LittleEndian(Byte register)
        {            
            byte[] readRegister = new byte[1];
            byte[] regArray = new byte[2];
            
            readRegister[0] = register;
            WriteRead(readRegister, regArray);

            /*adding 65xxx (MSB) to 0xxx (LSB)*/
            int msb = regArray[1] << 8;
            int lsb = regArray[0];

            return (UInt16)(msb + lsb);
        }
        /*register to byte*/
        private byte ReadByte(Byte register)
        {
            byte[] readRegister = new byte[1];
            byte[] regArray = new byte[1];

            readRegister[0] = register;
            WriteRead(readRegister, regArray);

            return regArray[0];
        }

        /// <summary>
        /// Signed coefficients are read as unsigned words and cast to short, so 0xFFFE becomes -2.
        /// </summary>
        private BME280_CalibrationData ReadCoefficeints()
        {
            CalibrationData = new BME280_CalibrationData();
            
            //Get pressure calibration
            CalibrationData.dig_T1 = ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_T1);
            CalibrationData.dig_T2 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_T2);
            CalibrationData.dig_T3 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_T3);

            CalibrationData.dig_P1 = ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P1);
            CalibrationData.dig_P2 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P2);
            CalibrationData.dig_P3 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P3);
            CalibrationData.dig_P4 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P4);
            CalibrationData.dig_P5 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P5);
            CalibrationData.dig_P6 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P6);
            CalibrationData.dig_P7 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P7);
            CalibrationData.dig_P8 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P8);
            CalibrationData.dig_P9 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_P9);

            //Get Humidity Calibration
            CalibrationData.dig_H1 = ReadByte((byte)eRegisters.BME280_REGISTER_DIG_H1);
            CalibrationData.dig_H2 = (short)ReadUInt16_LittleEndian((byte)eRegisters.BME280_REGISTER_DIG_H2);
            CalibrationData.dig_H3 = ReadByte((byte)eRegisters.BME280_REGISTER_DIG_H3);
            // 0xE4 supplies bits 11..4 and the low nibble of 0xE5 supplies bits 3..0. For example,
            // 0x14 and 0x0A give 0x14A, which is 330.
            CalibrationData.dig_H4 = (short)((ReadByte((byte)eRegisters.BME280_REGISTER_DIG_H4) << 4) | (ReadByte((byte)(eRegisters.BME280_REGISTER_DIG_H4 + 1)) & 0xF));
            // 0xE6 supplies bits 11..4 and the high nibble of 0xE5 supplies bits 3..0. For
            // example, 0x00 and 0x32 give 0x003.
            CalibrationData.dig_H5 = (short)((ReadByte((byte)(eRegisters.BME280_REGISTER_DIG_H5 + 1)) << 4) | (ReadByte((byte)eRegisters.BME280_REGISTER_DIG_H5) >> 4));
            // The sbyte cast makes 0xFF read as -1.
            CalibrationData.dig_H6 = (sbyte)ReadByte((byte)eRegisters.BME280_REGISTER_DIG_H6);

            return CalibrationData;
        }

        private double BME280_compensate_T_double(int adc_T)
        {
            double var1 = (adc_T / 16384.0 - CalibrationData.dig_T1 / 1024.0) * CalibrationData.dig_T2;
            double var2 = ((adc_T / 131072.0 - CalibrationData.dig_T1 / 8192.0) * (adc_T / 131072.0 - CalibrationData.dig_T1 / 8192.0)) * CalibrationData.dig_T3;
            t_fine = (int)(var1 + var2);
            double temperature = (var1 + var2) / 5120.0;
            return temperature;
        }

        /// <summary>
        /// Returns hundredths of a degree C and stores t_fine as a side effect. Example: adc_T
        /// 519888 with T1 27504, T2 26435 and T3 -1000 gives var1 128793. The arithmetic shift
        /// floors var2 to -371, so t_fine is 128422, and (128422*5+128)&gt;&gt;8 gives 2508.
        /// </summary>
        private int BME280_compensate_T_int32(int adc_T)
        {
            int var1 = ((((adc_T >> 3) - ((int)CalibrationData.dig_T1 << 1))) *
                        ((int)CalibrationData.dig_T2)) >> 11;

            int var2 = (((((adc_T >> 4) - ((int)CalibrationData.dig_T1)) *
                          ((adc_T >> 4) - ((int)CalibrationData.dig_T1))) >> 12) *
                         ((int)CalibrationData.dig_T3)) >> 14;

            t_fine = var1 + var2;
            return (t_fine * 5 + 128) >> 8;
        }

        /*Less accurate*/
        private uint BME280_compensate_P_int32(int adc_P)
        {
            // Depends on whatever t_fine the latest temperature compensation stored. It returns
            // pressure in Pa as an unsigned integer.
            int var1 = (t_fine >> 1) - 64000;
            int var2 = (((var1 >> 2) * (var1 >> 2)) >> 11) * CalibrationData.dig_P6;
            var2 = var2 + ((var1 * CalibrationData.dig_P5) << 1);
            var2 = (var2 >> 2) + (CalibrationData.dig_P4 << 16);
            var1 = ((CalibrationData.dig_P3 * (((var1 >> 2) * (var1 >> 2)) >> 13)) >> 3) + ((CalibrationData.dig_P2 * var1) >> 1) >> 18;
            var1 = ((((32768 + var1)) * CalibrationData.dig_P1) >> 15);
            if (var1 == 0) return 0; // avoid exception caused by divide by zero 0
            uint p = ((uint)(((1048576 - adc_P) - (var2 >> 12))) * 3125);
            // Below 2^31, p is doubled before dividing to keep precision. Above that, it is
            // divided first so that p<<1 cannot overflow uint.
            if (p < 0x80000000) p = (p << 1) / ((uint)var1);
            else p = (p / (uint)var1) * 2;
            var1 = (((int)CalibrationData.dig_P9) * ((int)(((p >> 3) * (p >> 3)) >> 13))) >> 12;
            var2 = ((int)(p >> 2) * CalibrationData.dig_P8) >> 13;
            p = (uint)((int)p + ((var1 + var2 + CalibrationData.dig_P7) >> 4));
            return p;
        }

        private long BME280_compensate_P_Int64(int adc_P)
        {
            long var1 = t_fine - 128000;
            long var2 = var1 * var1 * CalibrationData.dig_P6;
            var2 += ((var1 * CalibrationData.dig_P5) << 17);
            var2 += ((long)CalibrationData.dig_P4) << 35;
            var1 = ((var1 * var1 * CalibrationData.dig_P3) >> 8) + ((var1 * CalibrationData.dig_P2) << 12);
            var1 = ((140737488355328L + var1) * CalibrationData.dig_P1) >> 33;
            if (var1 == 0)
            {
                Debug.Print("BME280_compensate_P_Int64 Jump out to avoid / 0");
                return 0; // avoid exception caused by divide by zero
            }
            long p = 1048576 - adc_P;
            p = (((p << 31) - var2) * 3125) / var1;
            var1 = (((long)CalibrationData.dig_P9) * (p >> 13) * (p >> 13)) >> 25;
            var2 = (CalibrationData.dig_P8 * p) >> 19;
            p = ((p + var1 + var2) >> 8) + (((long)CalibrationData.dig_P7) << 4);
       
            return p;
        }


        /*Relative Humidity from Datasheet*/
        private uint bme280_compensate_H_int32(int adc_H)
        {

            // The result is Q22.10 %RH, which is 1024 per percent, and it depends on the current
            // t_fine.
            int v_x1_u32r = t_fine - 76800;
            v_x1_u32r = (((((adc_H << 14) - (((int)CalibrationData.dig_H4) << 20) - (((int)CalibrationData.dig_H5) * v_x1_u32r)) + (16384)) >> 15) *
                            (((((((v_x1_u32r * ((int)CalibrationData.dig_H6)) >> 10) *
                            (((v_x1_u32r * ((int)CalibrationData.dig_H3)) >> 11) + (32768))) >> 10) +
                        (2097152)) * ((int)CalibrationData.dig_H2) + 8192) >> 14));
            v_x1_u32r = (v_x1_u32r - (((((v_x1_u32r >> 15) * (v_x1_u32r >> 15)) >> 7) * ((int)CalibrationData.dig_H1)) >> 4));
            v_x1_u32r = (v_x1_u32r < 0 ? 0 : v_x1_u32r);
            // The upper clamp 419430400 >> 12 is 102400, which equals 100*1024, so results never
            // exceed 100 %RH.
            v_x1_u32r = (v_x1_u32r > 419430400 ? 419430400 : v_x1_u32r);
            return (uint)(v_x1_u32r >> 12) ;
        }

        public float ReadTemperature()
        {
            if (!init) Begin();     // runs begin method if initialization was not successful
            if (!init) return 0;    // returns 0 if cannot read, will redo begin action next time this method is called

            byte regMSB = ReadByte((byte)eRegisters.BME280_REGISTER_TEMPDATA_MSB);
            byte regLSB = ReadByte((byte)eRegisters.BME280_REGISTER_TEMPDATA_LSB);
            byte regXLSB = ReadByte((byte)eRegisters.BME280_REGISTER_TEMPDATA_XLSB);

            /* found correct combination in Data Sheet */
            int adc_T = ((regMSB << 12) | (regLSB << 4) | (regXLSB >> 4));
            // The raw reading is 20 bits. For example, MSB 0x7E, LSB 0xED and XLSB 0x00 give
            // 0x7EED0, which is 519888.
            int temperature = BME280_compensate_T_int32(adc_T);
            // Converts hundredths to degrees, so 2508 becomes 25.08.
            return temperature / 100F;
        }
        /*pressure Units = Pa*/
        /*Return Units = hPa*/
        public float ReadPressure()
        {
            if (!init) Begin();     // runs begin method if initialization was not successful
            if (!init) return 0;    // returns 0 if cannot read, will redo begin action next time this method is called
            /*Read the temperature because t_fine is needed for pressure*/
            if (t_fine == int.MinValue) { 
                // Runs only while t_fine still holds its sentinel. After that, pressure reuses the
                // t_fine left by the most recent temperature read.
                ReadTemperature(); 
            }

            /*read the corrected pressure*/
            byte regMSB = ReadByte((byte)eRegisters.BME280_REGISTER_PRESSUREDATA_MSB);
            byte regLSB = ReadByte((byte)eRegisters.BME280_REGISTER_PRESSUREDATA_LSB);
            byte regXLSB = ReadByte((byte)eRegisters.BME280_REGISTER_PRESSUREDATA_XLSB);
            
            int adc_P = ((regMSB << 12) | (regLSB << 4) | (regXLSB >> 4));   
            long pressure = BME280_compensate_P_int32(adc_P);

            // Pa to hPa, so 100653 becomes 1006.53.
            return (float)(pressure / 100d);
        }

        public float ReadHumidity()
        {
            // Begin also reruns when the previous humidity bytes were MSB 0x00 and LSB 0x80, or
            // none were read yet, even if init is already true. That rerun reloads the
            // coefficients and rewrites the registers.
            if (!init || (h_lsb == 0x80 && h_msb==0)) Begin();     // runs begin method if initialization was not successful
            if (!init) return 0;    // returns 0 if cannot read, will redo begin action next time this method is called

            // grab the LSB and MSB so they can be stored in our variable to retain their "state" between function calls of readHumidity
            h_msb = ReadByte((byte)eRegisters.BME280_REGISTER_HUMIDDATA_MSB);
            h_lsb = ReadByte((byte)eRegisters.BME280_REGISTER_HUMIDDATA_LSB);

            // 16-bit raw value. For example, MSB 0x66 and LSB 0x3F give 0x663F.
            int adc_H = (h_msb << 8) + h_lsb;

            uint humidity = bme280_compensate_H_int32(adc_H);
            // Q22.10: 1024 per %RH.
            return humidity / 1024F;
        }

        // Specific functions for method of obtaining temperature, humidity and pressure for can
        public PTHData getPTH(bool writeToLog = true) {
            // The timestamp is taken before any bus reads, so it marks the start of the reading.
            DateTime finishedTime = DateTime.Now;

            PTHData data = default(PTHData); // assign a temporary data
            // Temperature is read last, so pressure and humidity use the t_fine from the previous
            // temperature read; only on the very first pressure read does ReadPressure fetch a
            // fresh temperature first.
            data.canPressure = ReadPressure();
            data.canHumidity = ReadHumidity();
            data.canH_Temperature = ReadTemperature();
            // The single temperature reading fills both temperature fields.
            data.canP_Temperature = data.canH_Temperature;//same same
            
            // Results go into the shared SV state first, and the limit checks below read back from
            // SV.
            SV.canHumidity = data.canHumidity;
            SV.canPressure = data.canPressure;

            // Strictly greater than the limit. A reading exactly at 75 %RH or 1500 hPa raises
            // nothing.
            if (SV.canHumidity > maxCanHumidity)
            {
                EngrLogger.Comment("PTH humidity over limit: " + SV.canHumidity);
                overHumidityError.logError();
            }

            if (SV.canPressure > maxCanPressure)
            {
                EngrLogger.Comment("PTH pressure over limit: " + SV.canPressure);
                lossOfCanPressureError.logError();
            }

            
            // The log row pairs each column number with its value, after the limit checks have
            // run.
            if (writeToLog) {
                EngrLogger.writeToColumns(
                EngrLiterals.ColumnNums.TIME_COL, finishedTime,
                EngrLiterals.ColumnNums.CurrentState, SV.CurrentState,
                EngrLiterals.ColumnNums.MSG_COL, PTHHeader,
                EngrLiterals.ColumnNums.CanPressure_Col, data.canPressure,
                EngrLiterals.ColumnNums.CanPTemperature_Col, data.canP_Temperature,
                EngrLiterals.ColumnNums.CanHumidity_Col, data.canHumidity,
                EngrLiterals.ColumnNums.CanHTemperature_Col, data.canH_Temperature
                );
            }
            return data;
        }
    }
    /// <summary>
    /// Adds a single shared BoschPTH built with a fixed Configuration and slot 0x06.
    /// </summary>
    public class PTHSensor:BoschPTH
    {
        private static PTHSensor instance;
        PTHSensor():
            base(new Configuration(0x76,0x14), 0x06)
        {}
        public static PTHSensor Instance {
            get
            {
                // Creates the instance on first access and returns the same object afterwards.
                return instance ?? (instance = new PTHSensor());
            }
        }
    }
}
