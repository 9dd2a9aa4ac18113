namespace SWModules
{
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
  }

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
    /// <summary>
    /// Counts the states and stays last, one past exit.
    /// </summary>
    cpfStatesLength = 18,
  }

  public delegate void ProcessMessage(QRecord qRecord);
}
