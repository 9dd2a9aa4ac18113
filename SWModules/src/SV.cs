/*
 * Holds the float's shared state as plain static fields, along with the readings of one battery
 * pack. Every field starts at its default (false, 0, DateTime.MinValue, an empty TimeSpan) except
 * CurrentState. QRecord.Update stamps each queued record with CurrentState, and Program hands its
 * text to the engineering log at start.
 */
using System;
using System.Text;

namespace SWModules
{
  /// <summary>
  /// State variables shared by the mission, the drivers and the consoles.
  /// </summary>
  public static class SV
  {
    /// <summary>
    /// Starts as SMNotRunning, so a record stamped before any state change carries that state.
    /// </summary>
    public static CPFStates CurrentState = CPFStates.SMNotRunning;

    public static double Pressure;
    public static DateTime PressureTimeStamp;
    public static double canPressure;
    public static double canHumidity;
    public static double busVoltage;
    public static double busAmps;
    public static double BellowsPosition;
    public static double PVSetPoint;

    public static bool ForceRecoveryState;
    /// <summary>
    /// The reference is readonly and sized for 256 characters, so a reason is changed by editing
    /// this one builder in place.
    /// </summary>
    public static readonly StringBuilder ForceRecoveryReason = new StringBuilder(256);
    public static bool RecoveryMode;
    public static bool ManualProfileMode;
    public static bool RunPVPID;
    public static bool InCPMode;
    public static bool SurfaceOpsGo;
    public static bool DoStateEntry;
    public static bool UploadEngrFile;

    public static int ProfileNum;
    public static int MaxProfiles;
    public static int FloatID;
    public static DateTime MissionStartTime;
    public static TimeSpan MissionTimeoutTS;
    public static bool MissionTimedOut;
  }

  /// <summary>
  /// One battery pack as LheBoard reads it over SMBus.
  /// </summary>
  public struct BatteryState
  {
    public bool Charging;
    /// <summary>
    /// Current is the only signed reading, so it can go below zero.
    /// </summary>
    public short Current;
    public ushort Voltage;
    public ushort SerialNumber;
    public ushort RemainingCapacity;
    public ushort Temperature;
    public ushort BatteryStatus;
    public ushort BatteryMode;

    public override string ToString()
    {
      // Prints the raw values with fixed units: SerialNumber 17, Voltage 12000 and Current -150
      // give "Battery SN 17: 12000 mV, -150 mA". A Temperature of 2982 stands for 298.2 K. Status
      // and mode are printed as four hex digits, so 0xC0 appears as 0x00C0.
      return "Battery SN " + SerialNumber + ": " + Voltage + " mV, " + Current + " mA, " + RemainingCapacity +
             " mAh, temperature " + Temperature + " (0.1 K), status 0x" + BatteryStatus.ToString("X4") +
             ", mode 0x" + BatteryMode.ToString("X4") + (Charging ? ", charging" : "");
    }
  }
}
