/*
 * Reads bus voltage and current from an LTC2946 energy monitor and logs an error for readings
 * under 26.5 V, except in the EndMission state. One instance exists, built on first use of
 * Instance through the nested class. Its constructor creates the error handler kept in a static
 * field and wires that handler's critical event to recovery mode. getVoltsAndMilliAmps reads,
 * checks and returns one reading, which it also keeps in a static field.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using HWModules;

namespace HWModules
{
        public sealed class EnergyMonitorBatteryBus
        {
            private double busVoltageEndMissionThreshold = 26.5;

            private static ErrorHandler underVoltageError;
            private static TimeSpan underVoltageErrorTS = new TimeSpan(10000, 0, 0);
            private static StringBuilder underVoltageLabel = new StringBuilder("Bat Bus Under Voltage Error");

            private static EnergyMonitorLTC2946.EM_VandI emData;
            private EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(0x6F, 400), EnergyMonitorLTC2946.VoltageSource.Vdd, 0.025, 0.5, 0);

            private EnergyMonitorBatteryBus()
            {
                underVoltageError = new ErrorHandler(3, underVoltageErrorTS, underVoltageLabel, ErrorHandler.ErrorType.Temporary);
                underVoltageError.criticalErrorHandler += ErrorHandler.setRecoveryMode;
            }

            public static EnergyMonitorBatteryBus Instance
            {
                get{ return Nested.instance; }
            }

            private class Nested
            {
                static Nested() {}
                internal static readonly EnergyMonitorBatteryBus instance = new EnergyMonitorBatteryBus();
            }

            public EnergyMonitorLTC2946.EM_VandI getVoltsAndMilliAmps()
            {
                emData = em.getVandI();
                if (SV.CurrentState != CPFStates.EndMission)
                {
                    // The test is strictly below the threshold: 26.4 V logs an error, while 26.5 V
                    // does not.
                    if (emData.volts < busVoltageEndMissionThreshold)
                        underVoltageError.logError();
                }
                return emData;
            }
        }
}
