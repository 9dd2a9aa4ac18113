/*
 * Gathers can pressure and can humidity into one PTHData, publishes both to SV, raises critical
 * errors on high values and can log a row. init must run first: it creates the static error
 * handlers that getPTH calls, sets the four readings to NaN, initializes the pressure sensor and
 * takes a first logged reading. getPTH passes pthData by reference to the pressure reader and then
 * the humidity reader. Any field that a failed read leaves alone keeps its earlier value.
 */
using SWModules;
using System;
using System.Text;

namespace HWModules
{
    public class RMG185_PTHSensor
    {
        public PTHData pthData;

        private CanPressure canPressure = new CanPressure();
        private CanHumidity canHumidity = new CanHumidity();
        private readonly StringBuilder PTHHeader = new StringBuilder("PTH Message");

        /// <summary>
        /// The handlers are static, so a later instance's init replaces them for every instance.
        /// </summary>
        private static ErrorHandler lossOfCanPressureError;
        private static double maxCanPressure = 1500;
        private static TimeSpan lossOfCanPressureErrorTS = new TimeSpan(1, 0, 0);
        private static StringBuilder lossOfCanPressureLabel = new StringBuilder("Loss of Can Pressure Error");

        private static ErrorHandler overHumidityError;
        private static double maxCanHumidity = 170;
        private static TimeSpan overHumidityErrorTS = new TimeSpan(1, 0, 0);
        private static StringBuilder overHumidityLabel = new StringBuilder("Over Can Humidity Error");

        private static DateTime timeNow;
 
        public void init()
        {
            lossOfCanPressureError = new ErrorHandler(3, lossOfCanPressureErrorTS, lossOfCanPressureLabel, 
                                                                        ErrorHandler.ErrorType.critical, ErrorHandler.setRecoveryMode);

            overHumidityError = new ErrorHandler(3, overHumidityErrorTS, overHumidityLabel, 
                                                          ErrorHandler.ErrorType.critical, ErrorHandler.setRecoveryMode);

            // The humidity reader leaves its fields untouched on failure, so a failed first read
            // stays NaN here instead of showing a stale number.
            pthData.canPressure = double.NaN;
            pthData.canP_Temperature = double.NaN;
            pthData.canHumidity = double.NaN;
            pthData.canH_Temperature = double.NaN;
            
            canPressure.initCanPressureSensor(); // only needs to be initialized once at boot up

            pthData = getPTH(true);
        }
        public PTHData getPTH(bool writeToLog = true)
        {
            // The time is taken before the I2C reads, so the logged time marks the start of the
            // measurement.
            timeNow = DateTime.Now;

            canPressure.getCanPressure(ref pthData);
            canHumidity.getCanHumidity(ref pthData);

            SV.canPressure = pthData.canPressure;
            SV.canHumidity = pthData.canHumidity;

            // NaN compares false, so a failed reading never trips either limit check.
            if(pthData.canPressure > maxCanPressure)
                lossOfCanPressureError.logError();
            if(pthData.canHumidity > maxCanHumidity)
                overHumidityError.logError();

            if (writeToLog)
            {
                EngrLogger.writeToColumns(
                    EngrLiterals.ColumnNums.ColumnA, timeNow,
                    EngrLiterals.ColumnNums.ColumnB, SV.CurrentState,
                    EngrLiterals.ColumnNums.ColumnC, PTHHeader,
                    EngrLiterals.ColumnNums.ColumnAB, pthData.canPressure,
                    EngrLiterals.ColumnNums.ColumnAC, pthData.canP_Temperature,
                    EngrLiterals.ColumnNums.ColumnAD, pthData.canHumidity,
                    EngrLiterals.ColumnNums.ColumnAE, pthData.canH_Temperature);
            }
            return pthData;
        }
    }
}
