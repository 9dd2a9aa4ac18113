using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace HWModules
{
    public sealed class EnergyMonitorHotel : EnergyMonitorLTC2946
    {
        #region Fields
        /// <summary>
        /// Bus voltage, in volts, below which the under-voltage error is logged.
        /// </summary>
        const double busVoltageEndMissionThreshold = 26.5;
        static EnergyMonitorHotel instance;
        static ErrorHandler underVoltageError;
        /// <summary>
        /// Hours, minutes, seconds: 10000 hours.
        /// </summary>
        static readonly TimeSpan underVoltageErrorTS = new TimeSpan(10000, 0, 0);
        static readonly StringBuilder underVoltageLabel = new StringBuilder("Bat Bus Under Voltage Error");
        static EM_VandI emData;
        #endregion

        #region Constructors
        /// <summary>
        /// SensePlus source at 0.025 V per count and 0.5 mA per count, at I2C address 0x6F with a
        /// 20 kHz clock. The ErrorHandler is created once, together with the single instance.
        /// </summary>
        private EnergyMonitorHotel()
            : base(new I2CDevice.Configuration(0x6F, 20), EnergyMonitorLTC2946.VoltageSource.SensePlus , 25 / 1000.0, 0.5, 0)
        {
            //Create ErrorHandler object for the under voltage error
            underVoltageError = new ErrorHandler(3,
                underVoltageErrorTS, underVoltageLabel,
                ErrorHandler.ErrorType.critical, ErrorHandler.setRecoveryMode);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Creates the instance on first access. Only this getter calls the private constructor.
        /// </summary>
        public static EnergyMonitorHotel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new EnergyMonitorHotel();
                }
                return instance;
            }
        }
        #endregion

        #region Methods
        public EM_VandI getVoltsAndMilliAmps()
        {
            emData = this.getVandI();
            // The bus voltage is stored even when the read failed and the value is NaN.
            SV.busVoltage = emData.volts;

            //check if mission is running to avoid detecting this as a mission failure when under voltage during eclipse state
            if (SV.CurrentState != CPFStates.SAFE)
            {
                //if the battery voltage is too low, we need to end the mission right here
                if (emData.volts < busVoltageEndMissionThreshold)
                    underVoltageError.logError();
            }
            // return structure to caller
            return emData;
        }

        #endregion

    }
}
