/*
 * Declares the tags that name each record's source or kind, the numbered states of a ushort-backed
 * state list, and the callback type that receives a QRecord.
 */
namespace SWModules
{
  /// <summary>
  /// With no explicit values, members number from 0 in order (Optode is 0, Unknown is 20,
  /// RADIOMETER_MESSAGE is 26), so inserting a member shifts every later value.
  /// </summary>
  public enum QRecordType
  {
    Optode,
    SBE41,
    FLBB,
    OCR,
    ADC,
    PTH,
    InstrumentHandler,
    BTConsole,
    EVK7,
    IModem,
    StructQueue,
    WriteLog,
    PositionReport,
    MT_MessageArrived,
    FileReceived,
    FileSent,
    PH,
    NO3,
    MSC,
    Elmo,
    Unknown,
    Error,
    IModemChannel,
    ELMO_TWITTER,
    Record,
    RAW_BINARY,
    RADIOMETER_MESSAGE,
  }

  /// <summary>
  /// The ushort base keeps each stored state to two bytes.
  /// </summary>
  public enum CPFStates : ushort
  {
    /// <summary>
    /// Values start at 1, so a zero value matches no state.
    /// </summary>
    SMNotRunning = 1,
    initMission = 2,
    initProfile = 3,
    descend = 4,
    ascend = 5,
    surfaceOpsSetBellows = 6,
    surfaceOps = 7,
    preMissionDelay = 8,
    dumpCPData = 9,
    ABDecBuocyFast = 10,
    ABDecBuocySlow = 11,
    park = 12,
    anchor = 13,
    deAnchor = 14,
    startCP = 15,
    recovery = 16,
    exit = 17,
    Fault = 18,
    SurfaceOps = 19,
    Exiting = 20,
    SAFE = 21,
    /// <summary>
    /// No member takes the value 22, so the numbering jumps from SAFE at 21 to 23.
    /// </summary>
    SampleCp = 23,
    AscendBB = 24,
    DescendBB = 25,
    AscendPumpOn = 26,
    CPFlush = 27,
    DescendToDepth = 28,
    OnSurface = 29,
    DescendLowPowerBB = 30,
    WhereTheHellAmI = 31,
    SampleOw = 32,
    DescendToWaitPingDepth = 33,
    AscendToCPDepth = 34,
    Idle = 35,
    anchorPt_holdPosition = 36,
    parkPt_holdPosition = 37,
    ascending_timed = 38,
    descending_timed = 39,
    airCal = 40,
    /// <summary>
    /// Counts the states and stays last, one past the last state.
    /// </summary>
    cpfStatesLength = 41,
  }

  public delegate void ProcessMessage(QRecord qRecord);
}
