using System.Text;

namespace SWModules
{
  /// <summary>
  /// The 54 columns of the engineering log: their header lines and the numbers the callers use for
  /// them. Several names stand for one column (callers of different drivers name them their own
  /// way). EngrLogger.writeToColumns writes column 0 as date and time, column 1 as the state,
  /// Notes as text, the Error/parseErrorLine/subsurfaceEvent/GPSHeader/GPSFix/FNU columns as bytes
  /// and any other column as a number.
  /// </summary>
  public static class EngrLiterals
  {
    public const int NumColumns = 54;

    public enum ColumnNums
    {
      DateTime = 0, ColumnA = 0, TIME_COL = 0, TIME_CLOCK = 0, record_time = 0, COL_0 = 0, TimeStampCol = 0, time = 0, COL0_TIMESTAMP = 0,
      LogStamp = 1, ColumnB = 1, CurrentState = 1, MAIN_STATE = 1, state = 1, COL_1 = 1, SvCpfStateCol = 1, COL1_STATE = 1,
      Notes = 2, Comment = 2, ColumnC = 2, MSG_COL = 2, REC_HEADER = 2, label = 2, COL_2 = 2, MessageCol = 2, hdr = 2, COL2_EVENT = 2,
      Error = 3, COL3_DATA = 3, MAIN_MESSAGE = 3, raw_record = 3, shortCol = 3,
      MissionComplete = 4,
      Data = 5,
      parseErrorLine = 6,
      subsurfaceEvent = 7,
      GPSHeader = 8,
      GPSFix = 9, GPSResponseCol = 9,
      PRESSURE = 19, pressure = 19, PressureCol = 19, COL_19 = 19,
      ColumnAB = 27, CanPressure_Col = 27,
      ColumnAC = 28, CanPTemperature_Col = 28,
      ColumnAD = 29, CanHumidity_Col = 29,
      ColumnAE = 30, CanHTemperature_Col = 30,
      FNU = 46, COL_46 = 46,
    }

    // Column numbers of the CTD driver's records. The first of a record is a ColumnNums, so that
    // writeToColumns(error, time, ...) takes it as a column, not as the console verbosity.
    public const ColumnNums error = ColumnNums.DateTime;
    public const int state = (int)ColumnNums.state;
    public const int errorMessage = (int)ColumnNums.Notes;
    public const int byteArray = (int)ColumnNums.Error;
    public const int rawPressure = 10;
    public const int lpfPressure = 11;
    public const int lpfVelocity = 12;
    public const int diffVelocity = 13;
    public const int diff2Velocity = 14;
    public const int slope = 15;
    public const int samplePeriod = 16;
    public const int bellowsPosition = 17;
    public const int voltage = 18;
    public const int pressure = (int)ColumnNums.PRESSURE;
    public const int current = 20;
    public const int floatValOne = 31;
    public const int floatValTwo = 32;
    public const int floatValThree = 33;
    public const int floatValFour = 34;
    public const int floatValFive = 35;
    public const int floatValSix = 36;
    public const int floatValSeven = 37;
    public const int floatValEigth = 38;
    public const int integerValOne = 39;

    private static readonly string[,] header =
    {
      { "Date\tTime", "dd-MMM-yyyy\tHH:mm:ss.fff" }, { "State", "text" }, { "Notes", "text" }, { "Message", "bytes" },
      { "MissionComplete", "text" }, { "Data", "number" }, { "ParseErrorLine", "bytes" }, { "SubsurfaceEvent", "bytes" },
      { "GPSHeader", "bytes" }, { "GPSFix", "bytes" }, { "RawPressure", "dbar" }, { "LPFPressure", "dbar" },
      { "LPFVelocity", "dbar/s" }, { "DiffVelocity", "dbar/s" }, { "Diff2Velocity", "dbar/s2" }, { "Slope", "number" },
      { "SamplePeriod", "s" }, { "BellowsPosition", "mm" }, { "BusVoltage", "V" }, { "Pressure", "dbar" },
      { "BusCurrent", "mA" }, { "Col21", "number" }, { "Col22", "number" }, { "Col23", "number" },
      { "Col24", "number" }, { "Col25", "number" }, { "Col26", "number" }, { "CanPressure", "hPa" },
      { "CanPTemperature", "degC" }, { "CanHumidity", "%RH" }, { "CanHTemperature", "degC" }, { "FloatVal1", "number" },
      { "FloatVal2", "number" }, { "FloatVal3", "number" }, { "FloatVal4", "number" }, { "FloatVal5", "number" },
      { "FloatVal6", "number" }, { "FloatVal7", "number" }, { "FloatVal8", "number" }, { "IntegerVal1", "number" },
      { "Col40", "number" }, { "Col41", "number" }, { "Col42", "number" }, { "Col43", "number" },
      { "Col44", "number" }, { "Col45", "number" }, { "FNU", "bytes" }, { "Col47", "number" },
      { "Col48", "number" }, { "Col49", "number" }, { "Col50", "number" }, { "Col51", "number" },
      { "Col52", "number" }, { "Col53", "number" },
    };

    /// <summary>
    /// Fills the name and type cell of each of the 54 columns.
    /// </summary>
    public static void CreateEngrHeaderLines(StringBuilder[] names, StringBuilder[] types)
    {
      for (int i = 0; i < NumColumns && i < names.Length; i++)
      {
        names[i].Clear().Append(header[i, 0]);
        types[i].Clear().Append(header[i, 1]);
      }
    }
  }

  public static class Literals
  {
    public static readonly byte[] spaceBytes = { 0x20 };
    public static readonly byte[] crlfBytes = { 0x0D, 0x0A };
  }
}
