using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace HWModules
{
    public class EnergyMonitorLTC2946 : I2CPortBase
    {
        #region Enumerations

        /// <summary>
        /// Selects which chip register getVolts and getVandI read for the bus voltage.
        /// </summary>
        public enum VoltageSource
        {
            SensePlus,
            Adin
        }

        /// <summary>
        /// Bit fields of control register A. Several members share a value (CHCFG_ALTVI,
        /// VOLT_DELTA, OFFSETCAL_EVERY and ADINCFG_GND are all 0x00), so pick one member per field
        /// and OR the fields together instead of testing single flags. The fields are CHCFG in bits
        /// 0-2, VOLT in bits 3-4, OFFSETCAL in bits 5-6 and ADINCFG in bit 7.
        /// </summary>
        [Flags]
        enum RegCTLA : byte
        {
            CHCFG_ALTVI = 0x00,
            CHCFG_VI16DC = 0x01,
            CHCFG_VI128DC = 0x02,
            CHCFG_ADINNODIV = 0x03,
            CHCFG_ADIN32DC = 0x04,
            CHCFG_ADIN256DC = 0x05,
            CHCFG_VONE_IINF = 0x06,
            CHCFG_SNAPSHOT = 0x07,
            VOLT_DELTA = 0x00,
            VOLT_VDD = 0x08,
            VOLT_ADIN = 0x10,
            VOLT_SENSEP = 0x18,
            OFFSETCAL_EVERY = 0x00,
            OFFSETCAL_EVERY16 = 0x20,
            OFFSETCAL_EVERY128 = 0x40,
            OFFSETCAL_POWERUP = 0x60,
            ADINCFG_GND = 0x00,
            ADINCFG_INTVCC = 0x80
        };

        #endregion

        #region Struct

        /// <summary>
        /// Volts and Milliamps
        /// </summary>
        public struct EM_VandI
        {
            public double volts;
            public double milliAmps; 

            public override string ToString()
            {
                return "Volts: " + volts.ToString() + " Milliamps: " + milliAmps.ToString();
            }
        }

        /// <summary>
        /// Volts, Milliamps, MicroCoulombs, and milliJoules
        /// </summary>
        public struct EM_VICE
        {
            public double volts;
            public double milliAmps;
            public double uCoulombs;
            public double milliJoules;

            public override string ToString()
            {
                return "Volts: " + volts.ToString() + " Milliamps: " + milliAmps.ToString() + "  Charge: " + uCoulombs.ToString() + " Joules: " + milliJoules.ToString();
            }
        }

        /// <summary>
        /// Define IVWTCE structure to hold milliamps, volts, and microwatts.
        /// </summary>
        public struct emIVWTCE
        {
            public double milliAmps;
            public double volts;
            public double uWatts;
            public double milliSeconds;
            public double uCoulombs;
            public double milliJoules;

            public override string ToString()
            {
                return "Volts: " + volts.ToString() + " Milliamps: " + milliAmps.ToString() + "uWatts: " + uWatts.ToString() + "  Charge: " + uCoulombs.ToString() + " Joules: " + milliJoules.ToString();
            }
        }

        public struct SystemVICE
        {
            public double pumpVolts;
            public double pumpMilliamps;
            public double pumpCoulombs;
            public double pumpJoules;
            public double hotelVolts;
            public double hotelMilliamps;
            public double hotelCoulombs;
            public double hotelJoules;
        }

        #endregion

        #region  Fields

        /// <summary>
        /// The two monitor subclasses compare against their own threshold constants, not this one.
        /// </summary>
        const double minVoltage = 26.5;

        EM_VandI emVI;

        #endregion

        #region Registers

        private readonly byte[] LTC2946_ADIN_MSB_REG = { 0x28 };
        /// <summary>
        /// The array holds a single zero byte, so this addresses the register at offset 0x00.
        /// </summary>
        private readonly byte[] LTC2946_CONTROLA_REGISTER = new byte[1];
        private readonly byte[] LTC2946_CONTROLB_REGISTER = { 0x01 };
        private readonly byte[] LTC2946_POWER_MSB2 = { 0x05 };
        private readonly byte[] LTC2946_POWER_MSB1 = { 0x06 };
        private readonly byte[] LTC2946_POWER_LSB = { 0x07 };
        private readonly byte[] LTC2946_DELTA_SENSE_MSB = { 0x14 };
        private readonly byte[] LTC2946_VIN_MSB_REG = { 0x1E };
        private readonly byte[] LTC2946_TIMECOUNTER_MSB3 = { 0x34 };
        private readonly byte[] LTC2946_TIMECOUNTER_MSB2 = { 0x35 };
        private readonly byte[] LTC2946_TIMECOUNTER_MSB1 = { 0x36 };
        private readonly byte[] LTC2946_TIMECOUNTER_LSB = { 0x37 };
        private readonly byte[] LTC2946_CHARGE_MSB3 = { 0x38 };
        private readonly byte[] LTC2946_CHARGE_MSB2 = { 0x39 };
        private readonly byte[] LTC2946_CHARGE_MSB1 = { 0x3A };
        private readonly byte[] LTC2946_CHARGE_LSB = { 0x3B };
        private readonly byte[] LTC2946_ENERGY_MSB3 = { 0x3C };
        private readonly byte[] LTC2946_ENERGY_MSB2 = { 0x3D };
        private readonly byte[] LTC2946_ENERGY_MSB1 = { 0x3E };
        private readonly byte[] LTC2946_ENERGY_LSB = { 0x3F };
        /// <summary>
        /// Shared receive buffers. Every read overwrites them, so copy or convert a result before
        /// the next transfer.
        /// </summary>
        private readonly byte[] registerByte = { 0x00 };
        private readonly byte[] registerBytes2 = { 0x00, 0x00 };
        private readonly byte[] registerBytes3 = { 0x00, 0x00, 0x00 };
        private readonly byte[] registerBytes4 = { 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Each read is a pair of transactions: write the register address, then read the bytes
        /// that follow it.
        /// </summary>
        private I2CDevice.I2CTransaction[] _xActions2946 = new I2CDevice.I2CTransaction[2];
        private I2CDevice.I2CReadTransaction _rt;
        private I2CDevice.I2CWriteTransaction _wt;

        #endregion

        #region Fields

        int _xActionReturn;

        private emIVWTCE ivwtce;
        private EM_VandI vi;
        private EM_VICE vice;

        private VoltageSource _source;
        private double _milliAmpsPerLSB;
        private double _voltsPerLSB;
        private double _uWattsPerLSB;        
        private double _milliSecondsPerLSB;
        private double _uCoulombsPerLSB;
        private double _milliJoulesPerLSB;
        
        private StringBuilder sbTemp = new StringBuilder(64);
        
        #endregion

        #region Properties

        public VoltageSource Source
        {
            get { return _source; }
            private set { _source = value; }
        }

        public double milliAmpsPerLSB
        {
            get { return _milliAmpsPerLSB; }
            private set { _milliAmpsPerLSB = value; }
        }
        public double voltsPerLSB
        {
            get { return _voltsPerLSB; }
            private set { _voltsPerLSB = value; }
        }
        public double uWattsPerLSB
        {
            get { return _uWattsPerLSB; }
            private set { _uWattsPerLSB = value; }
        }
        public double milliSecondsPerLSB
        {
            get { return _milliSecondsPerLSB; }
            private set { _milliSecondsPerLSB = value; }
        }
        public double uCoulombsPerLSB
        {
            get { return _uCoulombsPerLSB; }
            private set { _uCoulombsPerLSB = value; }
        }
        public double milliJoulesPerLSB
        {
            get { return _milliJoulesPerLSB; }
            private set { _milliJoulesPerLSB = value; }
        }

        #endregion

        #region Constructors

		/// <summary>
		/// Initialize the energy monitor with the default Adin source and scaling.
		/// </summary>
		/// <param name="config">I2C Config</param>
		/// <param name="slotnumber">slot number, only used by FEZCerb, other devices ignore this parameter.</param>
		public EnergyMonitorLTC2946(I2CDevice.Configuration config, int slotnumber)
			: base(config, slotnumber)
		{
            //Default source = Adin
            Source = VoltageSource.Adin;
            // The power, time, charge and energy scales follow from the volts and milliamp scales,
            // as in the other constructor.
            milliAmpsPerLSB = 0.5;
            voltsPerLSB = 0.009828;
            uWattsPerLSB = milliAmpsPerLSB * voltsPerLSB;
            milliSecondsPerLSB = 16.39543;
            uCoulombsPerLSB = milliAmpsPerLSB * milliSecondsPerLSB;
            milliJoulesPerLSB = milliAmpsPerLSB * voltsPerLSB * milliSecondsPerLSB;

            if (Source == VoltageSource.Adin)
            {
                // CHCFG_ALTVI and VOLT_ADIN are both configuration values, not separate flags.
                // They are ORed into one CTRLA byte, so passing CHCFG_ALTVI (0x00) for the offset
                // and ADIN slots adds no bits and leaves those fields at their zero options.
                SetCtlARegister(RegCTLA.CHCFG_ALTVI,  //Continuous Retrun high speed Vsense and Vin
                                RegCTLA.VOLT_ADIN,   //Voltage Adin: 0-2.5V
                                RegCTLA.CHCFG_ALTVI,
                                RegCTLA.CHCFG_ALTVI);
            }
		}

        /// <summary>
        /// Every accumulated scale is derived from the volts and milliamp factors passed here. For
        /// example, 0.025 V and 0.5 mA give 0.0125 uW per count, 8.197715 uC per count and
        /// 0.2049429 mJ per count.
        /// </summary>
        public EnergyMonitorLTC2946(I2CDevice.Configuration config, VoltageSource source, double voltspercount, double milliampspercount, int slotnumber = 0)
            : base(config, slotnumber)
        {
            Source = source;
            voltsPerLSB = voltspercount;
            milliAmpsPerLSB = milliampspercount;
            uWattsPerLSB = milliAmpsPerLSB * voltsPerLSB;
            // Fixed period of one time-counter count, in milliseconds.
            milliSecondsPerLSB = 16.39543;
            uCoulombsPerLSB = milliAmpsPerLSB * milliSecondsPerLSB;
            milliJoulesPerLSB = milliAmpsPerLSB * voltsPerLSB * milliSecondsPerLSB;

            // The chip is set up only for the Adin source. A SensePlus instance keeps whatever
            // CTRLA already holds.
            if (Source == VoltageSource.Adin)
            {
                SetCtlARegister(RegCTLA.CHCFG_ALTVI,  //Continuous Retrun high speed Vsense and Vin
                                RegCTLA.VOLT_ADIN,   //Voltage Adin: 0-2.5V
                                RegCTLA.CHCFG_ALTVI,
                                RegCTLA.CHCFG_ALTVI);
            }
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Get MilliAmps from the LTC2946 - assumes that Ctl_A is set for current read from shunt or SenseV+
        /// </summary>
        /// <returns>double - Amps</returns>
        public double getMilliAmps()
        {
            // NaN is returned when the transfer fails, so callers can tell a failed read from a
            // zero reading.
            double milliAmps = double.NaN;

            // Set up to perform an I2C read of the DELTA SENSE register.
            _wt = CreateWriteTransaction(LTC2946_DELTA_SENSE_MSB);
            _rt = CreateReadTransaction(registerBytes2);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                EngrLogger.Comment("***ERROR getMilliAmps() executing 2946 Transaction = " + _xActionReturn.ToString());
            }
            else
            {

                //Shift Amps_MSB byte 4-bits left and concatenate the upper 4 bits of the amps_LSB
                milliAmps = milliAmpsPerLSB * ((registerBytes2[0] << 4) | (registerBytes2[1] >> 4));
                
            } // if(_xActionReturn == 0)

            return milliAmps;
        }

        /// <summary>
        ///  Get Volts from the LTC2946 - assumes that Ctl_A is setup for Volts measurement - ADIN or VSENSE+
        /// </summary>
        /// <returns>double - Volts</returns>
        public double getVolts()
        {
            double volts = double.NaN;

            // Set up to perform an I2C read of the voltage register.
            switch (Source)
            {
                // SensePlus reads the VIN register and Adin reads the ADIN register. Both are
                // 12-bit values laid out the same way, so one formula scales either.
                case (VoltageSource.SensePlus):
                    _wt = CreateWriteTransaction(LTC2946_VIN_MSB_REG);
                    break;

                case (VoltageSource.Adin):
                    _wt = CreateWriteTransaction(LTC2946_ADIN_MSB_REG);
                    break;

                default:
                    EngrLogger.Comment("***ERROR getVolts() invalid VoltageSource");
                    return volts;
            }

            _rt = CreateReadTransaction(registerBytes2);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                EngrLogger.Comment("***ERROR getVolts() executing 2946 Transaction = " + _xActionReturn.ToString());
            }
            else
            {

                // The 12-bit value is the first byte shifted left by 4, plus the top nibble of the
                // second byte. For example, 0x0A and 0x30 give (10<<4)|3 = 163, and 163 x 0.025 =
                // 4.075 V.
                volts = voltsPerLSB * ((registerBytes2[0] << 4) | (registerBytes2[1] >> 4));
                
            }  // if(result == 0)

            return volts;
        }

        /// <summary>
        /// Get Power (microWatts) from the LTC2946 - assumes that REGCTL_B is configured to read LSB first on each energy register (default) 
        /// </summary>
        /// <returns>double - uW</returns>
        public double getUWatts()
        {
            double uWatts = double.NaN;

            // Set up to perform an I2C read of the POWER Registers
            _wt = CreateWriteTransaction(LTC2946_POWER_MSB2);
            _rt = CreateReadTransaction(registerBytes3);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                EngrLogger.Comment("***ERROR getUWatts() executing 2946 Transaction = " + _xActionReturn.ToString());
            }
            else
            {

                // 24-bit big-endian count. For example, 0x00 0x01 0x00 gives 256 counts, times
                // uWattsPerLSB.
                uWatts = uWattsPerLSB * (((registerBytes3[0] * 65536) + (registerBytes3[1] * 256) + registerBytes3[2]));
                
            }

            return uWatts;
        }

        /// <summary>
        /// Get MilliSeconds from the LTC2946 - Elasped time is a 32bit LSB-first read register
        /// </summary>
        /// <returns></returns>
        public double getMilliSeconds()
        {
            double milliSeconds = double.NaN;

            // Set up to perform an I2C read of the TimeCounter registers.
            _wt = CreateWriteTransaction(LTC2946_TIMECOUNTER_MSB3);
            _rt = CreateReadTransaction(registerBytes4);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };
            
            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                EngrLogger.Comment("***ERROR getMilliSeconds() executing 2946 Transaction = " + _xActionReturn.ToString());
            }
            else
            {

                // 32-bit big-endian count assembled in double arithmetic, so a top byte of 0x80 or
                // more stays positive.
                milliSeconds = milliSecondsPerLSB * ((registerBytes4[0] * (256.0 * 256 * 256)) + (registerBytes4[1] * (256 * 256)) + (registerBytes4[2] * (256)) + registerBytes4[3]);

            }

            return milliSeconds;
        }

        /// <summary>
        /// Get MicroCoulombs from the LTC2946 - Charge is a 32bit LSB-first read register
        /// </summary>
        /// <returns></returns>
        public double getUCoulombs()
        {
            double uCoulombs = double.NaN;

            // Set up to perform an I2C read of the MSB Byte of Charge Register.
            _wt = CreateWriteTransaction(LTC2946_CHARGE_MSB3);
            _rt = CreateReadTransaction(registerBytes4);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };
            
            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                EngrLogger.Comment("***ERROR getUCoulombs() executing 2946 Transaction = " + _xActionReturn.ToString());
            }
            else
            {

                // Scaled with uCoulombsPerLSB. getVICE scales the same register with its own
                // constants.
                uCoulombs = uCoulombsPerLSB * ((registerBytes4[0] * (256.0 * 256 * 256)) + (registerBytes4[1] * (256 * 256)) + (registerBytes4[2] * (256)) + registerBytes4[3]);

            }

            return uCoulombs;
        }

        /// <summary>
        /// Get MilliJoules from the LTC2946 - Energy is a 32bit LSB-first read register
        /// </summary>
        /// <returns></returns>
        public double getMilliJoules()
        {
            double milliJoules = double.NaN;

            // Set up to perform an I2C read of Joules MSB registers.
            _wt = CreateWriteTransaction(LTC2946_ENERGY_MSB3);
            _rt = CreateReadTransaction(registerBytes4);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };
            
            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                EngrLogger.Comment("***ERROR getMilliJoules() executing 2946 Transaction = " + _xActionReturn.ToString());
            }
            else
            {

                milliJoules = milliJoulesPerLSB * ((registerBytes4[0] * (256.0 * 256 * 256)) + (registerBytes4[1] * (256 * 256)) + (registerBytes4[2] * (256)) + registerBytes4[3]);
                
            }

            return milliJoules;
        }

        /// <summary>
        /// Get EMI data from LTC2946, returns Volts, MilliAmps, MicroWatts
        /// </summary>
        /// <returns>emIVWT</returns>
        public emIVWTCE getIVWTCE()
        {

            // Clear the struct.
            ivwtce.milliAmps = double.NaN; ;
            ivwtce.volts = double.NaN;
            ivwtce.uWatts = double.NaN;
            ivwtce.milliSeconds = double.NaN;
            ivwtce.uCoulombs = double.NaN;
            ivwtce.milliJoules = double.NaN;

            // These are six separate bus transactions, so the values are not sampled at the same
            // instant.
            ivwtce.milliAmps = getMilliAmps();
            ivwtce.volts = getVolts();
            ivwtce.uWatts = getUWatts();
            ivwtce.milliSeconds = getMilliSeconds();
            ivwtce.uCoulombs = getUCoulombs();
            ivwtce.milliJoules = getMilliJoules();

            return ivwtce;
        }

        /// <summary>
        /// Get Volts and MilliAmps from the LTC2946 - Requires Source be properly configured for SenseP or Adin
        /// </summary>
        /// <returns>EM_VandI</returns>
        public EM_VandI getVandI()
        {
            emVI.milliAmps = double.NaN;
            emVI.volts = double.NaN;

            // Set up to read Volts
            switch (Source)
            {
                case VoltageSource.SensePlus:
                    _wt = CreateWriteTransaction(LTC2946_VIN_MSB_REG);
                    break;

                case VoltageSource.Adin:
                    _wt = CreateWriteTransaction(LTC2946_ADIN_MSB_REG);
                    break;

                default:
                    // An unknown source returns both fields as NaN without any bus traffic.
                    return emVI;
            }

            
            _rt = CreateReadTransaction(registerBytes2);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            // A failed read leaves the field NaN and logs nothing, unlike the single-value
            // getters.
            if (_xActionReturn == 0)
            {
                
            }
            else
            {

                //Shift Volts_MSB byte 4-bits left and concatenate the upper 4 bits of the Volts_LSB
                emVI.volts = voltsPerLSB * ((registerBytes2[0] << 4) | (registerBytes2[1] >> 4));
                
            }  // if(result == 0)

            // Set up to perform an I2C read for Amps from LTC2946
            _xActions2946[0] = CreateWriteTransaction(LTC2946_DELTA_SENSE_MSB);
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                
            }
            else
            {

                //Shift Amps_MSB byte 4-bits left and concatenate the upper 4 bits of the amps_LSB
                emVI.milliAmps = milliAmpsPerLSB * ((registerBytes2[0] << 4) | (registerBytes2[1] >> 4));
                
            } // if(_xActionReturn == 0)

            return emVI;
        }

        /// <summary>
        /// Get Volts, MilliAmps, Charge, and Joules from the LTC2946 - Requires Source be properly configured for SenseP or Adin
        /// </summary>
        /// <returns>EM_VICE</returns>
        public EM_VICE getVICE()
        {
            vice.volts = double.NaN;
            vice.milliAmps = double.NaN;
            vice.uCoulombs = double.NaN;
            vice.milliJoules = double.NaN;

            //Call get VandI for volts and amps
            vi = getVandI();
            vice.volts = vi.volts;
            vice.milliAmps = vi.milliAmps;

            // Set up to perform an I2C read of Charge MSB registers.
            _wt = CreateWriteTransaction(LTC2946_CHARGE_MSB3);
            _rt = CreateReadTransaction(registerBytes4);

            // Clear out the 32bit register buffer
            registerBytes4[0] = 0;
            registerBytes4[1] = 0;
            registerBytes4[2] = 0;
            registerBytes4[3] = 0;
            
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {

            }
            else
            {

				vice.uCoulombs =  ((registerBytes4[0] * (256.0 * 256 * 256)) + (registerBytes4[1] * (256 * 256)) + (registerBytes4[2] * (256)) + registerBytes4[3]);

                // Raw count x mA/LSB x 16 x 0.01639542 / 1000. For example, 1000 counts at 0.5 mA
                // gives 1000 x 0.5 x 16 x 0.01639542 / 1000 = 0.1311634.
                vice.uCoulombs = vice.uCoulombs * this.milliAmpsPerLSB * 16 * 0.01639542 / 1000.0;
                // The diagnostic text is only built into sbTemp here and is not emitted by this
                // method.
                sbTemp.Clear();
                sbTemp.Append("charge bytes 0-3:\t");
                sbTemp.Append(registerBytes4[0]);
                sbTemp.Append("\t");
                sbTemp.Append(registerBytes4[1]);
                sbTemp.Append("\t");
                sbTemp.Append(registerBytes4[2]);
                sbTemp.Append("\t");
                sbTemp.Append(registerBytes4[3]);

            }  // if(result == 0)


            // Set up to perform an I2C read of the MSB Joules Register.
            _wt = CreateWriteTransaction(LTC2946_ENERGY_MSB3);
            _rt = CreateReadTransaction(registerBytes4);

            // Clear out the 32bit register buffer
            registerBytes4[0] = 0;
            registerBytes4[1] = 0;
            registerBytes4[2] = 0;
            registerBytes4[3] = 0;

            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            // Execute the I2C read.
            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {

            }
            else
            {

				vice.milliJoules = ((registerBytes4[0] * (256.0 * 256 * 256)) + (registerBytes4[1] * (256 * 256)) + (registerBytes4[2] * (256)) + registerBytes4[3]);

                // Raw count x mA/LSB x V/LSB x 65536 x 0.01639542 / 1000. For example, 1000 counts
                // at 0.5 mA and 0.025 V gives 13.43113.
                vice.milliJoules = vice.milliJoules * this.milliAmpsPerLSB * this.voltsPerLSB * 256 * 256 * 0.01639542 / 1000.0;
                sbTemp.Clear();
                sbTemp.Append("joule bytes 0-3:\t");
                sbTemp.Append(registerBytes4[0]);
                sbTemp.Append("\t");
                sbTemp.Append(registerBytes4[1]);
                sbTemp.Append("\t");
                sbTemp.Append(registerBytes4[2]);
                sbTemp.Append("\t");
                sbTemp.Append(registerBytes4[3]);

            }

            return vice;
        }

        /// <summary>
        /// Resets charge and joules accumulators - This sequence gets the Reset Time Counter URL-3 - see Datasheet
        /// </summary>
        public bool ResetAccumulators()
        {

            // The register address and the value go out in one write. Byte 0 is the CTRLB address
            // and byte 1 is the data.
            registerBytes2[0] = LTC2946_CONTROLB_REGISTER[0];
            byte RstCountON = 0x02;
            byte RstCountOff = 0x00;
            registerBytes2[1] = RstCountON;
            _wt = CreateWriteTransaction(registerBytes2);
            _rt = CreateReadTransaction(registerByte);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {
                return false;
            }
            else
            {                
                //Check for Reset Counter Activate
                if (registerByte[0] != RstCountON)return false;
            }

            // The reset bit has to be cleared again, or the accumulators would stay held in reset.
            registerBytes2[1] = RstCountOff;
            _wt = CreateWriteTransaction(registerBytes2);
            _rt = CreateReadTransaction(registerByte);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            _xActionReturn = base.Execute(_xActions2946, 500);

            if ( _xActionReturn == 0)
            {
                return false;
            }
            else
            {                
                //Check for Reset Counter off
                if (registerByte[0] != RstCountOff)return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0xFF when the transfer fails, so a failure cannot be told apart from a register
        /// that really holds 0xFF.
        /// </summary>
        public byte ReadCtlARegister()
        {

            _wt = CreateWriteTransaction(LTC2946_CONTROLA_REGISTER);
            _rt = CreateReadTransaction(registerByte);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            _xActionReturn = base.Execute(_xActions2946, 500);

            return (_xActionReturn == 0) ? (byte)0xFF : registerByte[0];
        }

        public byte ReadCtlBRegister()
        {

            _wt = CreateWriteTransaction(LTC2946_CONTROLB_REGISTER);
            _rt = CreateReadTransaction(registerByte);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            _xActionReturn = base.Execute(_xActions2946, 500);

            return (_xActionReturn == 0) ? (byte)0xFF : registerByte[0];
        }

        /// <summary>
        /// Pass the below enumerated values
        /// Register CTLA bits  - (D7 - D6) 
        /// 
        ///             (D7 - D6)VOLT_ADIN
        /// </summary>
        /// <param name="chcfgCtla"></param>
        /// <param name="voltCtla"></param>
        /// <param name="offsetCtla"></param>
        /// <param name="adinCtla"></param>
        /// <returns></returns>
        bool SetCtlARegister(RegCTLA chcfgCtla, RegCTLA voltCtla, RegCTLA offsetCtla, RegCTLA adinCtla)
        {
            // Each argument should come from a different field. Two values from the same field
            // would be ORed into a mixed code.
            var setRegCTLA = (byte) (((byte) chcfgCtla) | ((byte) voltCtla) | ((byte) offsetCtla) | ((byte) adinCtla));
            registerBytes2[0] = LTC2946_CONTROLA_REGISTER[0];
            registerBytes2[1] = setRegCTLA;
            _wt = CreateWriteTransaction(registerBytes2);
            _rt = CreateReadTransaction(registerByte);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };

            _xActionReturn = base.Execute(_xActions2946, 500);

            if (_xActionReturn == 0)
            {

            }
            else
            {
                // Returns true only when the byte read back equals the value written. A failed
                // transfer returns false.
                if (registerByte[0] == setRegCTLA) return true;
            }
            
            return false;
        }

        #endregion

    }
}
