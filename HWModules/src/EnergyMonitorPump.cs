using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace HWModules
{
    public sealed class EnergyMonitorPump : EnergyMonitorLTC2946
    {
        #region Fields
        const double busVoltageEndMissionThreshold = 26.5;
        static EnergyMonitorPump instance;
        static ErrorHandler underVoltageError;
        static readonly TimeSpan underVoltageErrorTS = new TimeSpan(10000, 0, 0);
        static readonly StringBuilder underVoltageLabel = new StringBuilder("Pump Under Voltage Error");
        static EM_VandI emData;
        #endregion

        #region Constructors
        /// <summary>
        /// SensePlus at 0.025 V and 5.0 mA per count, at address 0x6A with a 20 kHz clock, slot 6.
        /// The milliamp scale is ten times the battery bus monitor's.
        /// </summary>
        private EnergyMonitorPump()
            : base(new I2CDevice.Configuration(0x6A, 20), EnergyMonitorLTC2946.VoltageSource.SensePlus, 25 / 1000.0, 5.0 , 6)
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
        public static EnergyMonitorPump Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new EnergyMonitorPump();
                }
                return instance;
            }
        }
        #endregion

        #region Methods
        public EM_VandI getVoltsAndMilliAmps()
        {
            // Unlike the battery bus monitor, this one does not store its voltage in SV.
            emData = this.getVandI();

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
