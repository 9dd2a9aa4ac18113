/*
 * Collects one tab-separated row of science readings per sample cycle into a .msg file, and
 * manages companion .log, .isus and .dura files that are each queued for transfer when closed.
 * openNewFiles (or the single open methods) names each file from EngrLogger.fileNameBase.
 * startNewSampleCycle records which instruments to sample, resets their columns to NaN and sends
 * the start commands. Each instrument reply comes back through postSample, which fills that
 * instrument's column text and sets its bit in instrumentsPosted; a CTD reply also hands the
 * stored CTD values to the MSC and starts the pH and nitrate sequence. writeSample then writes the
 * row once every requested bit is set, or when the next cycle starts or the current one ends. Most
 * methods share the static scratch buffer sbTemp and the instrument singletons, which
 * openNewMsgFile must set up first.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;
using SWModules;

using System.IO;

namespace SensorModules {
    public static class SciLogger {
        /// <summary>
        /// Used both as the column separator, via a (char) cast, and as the field delimiter passed
        /// to getField for radiometer replies.
        /// </summary>
        const byte tab = 0x09;

        /// <summary>
        /// Each instrument has one bit, so a set of instruments is their bitwise OR. For example
        /// Ctd | Ph is 5. AllInstruments covers only the six named instruments and none of the
        /// reserved bits. None (0) means an empty set.
        /// </summary>
        [Flags]
        public enum Instruments : uint {
            Ctd = 1,
            Optode = 2,
            Ph = 4,
            NO3 = 8,
            Flbb = 0x10,
            Radiometer = 0x20,
            Reserved1 = 0x40,
            Reserved2 = 0x80,
            Reserved3 = 0x100,
            Reserved4 = 0x200,
            Reserved5 = 0x400,
            Reserved6 = 0x800,
            Reserved8 = 0x1000,
            Reserved9 = 0x2000,
            Reserved10 = 0x4000,
            Reserved11 = 0x8000,
            AllInstruments = Ctd | Optode | Ph | NO3 | Flbb | Radiometer,
            None = 0x00
        }


        /// <summary>
        /// Used only for the "Profile:" line that appendMscDataFileTimeStamp writes into the .isus
        /// and .dura files.
        /// </summary>
        const string FmtDateTime = "ddd MMM dd HH:mm:ss yyyy";

        /// <summary>
        /// The file names stay in these builders after a file is closed, so the close methods can
        /// queue them and the print methods can reopen the files by name.
        /// </summary>
        static StringBuilder msgFileName = new StringBuilder(64);
        static StringBuilder logFileName = new StringBuilder(64);
        static StringBuilder isusFileName = new StringBuilder(64);
        static StringBuilder duraFileName = new StringBuilder(64);
//Delegate/console functions
        static SendLineDelegate _sendConsoleLine;
        /// <summary>
        /// These instrument singletons are fetched once, on the first openNewMsgFile call.
        /// startNewSampleCycle, postSample and writeSample use them without a null check, so
        /// openNewMsgFile has to run before any sample cycle.
        /// </summary>
        static CTD1 ctd1;
        static FLBB1 flbb1;

        static MSC1 msc1;
        static Optode1 optode1;
        static Radiometer1 radiometer1;

        /// <summary>
        /// The 17 names here line up one-to-one with the 17 fields writeSample emits. The leading
        /// line break starts the names on a fresh line after the header text.
        /// </summary>
        private static byte[] colNames = Encoding.UTF8.GetBytes("\r\nComment\tDateTime\tpres_dBar\ttemp_degC\tsal_ppt\tTopt_degC\tTPhase_deg\tRPhase_deg\tpH_V\tNO3_V\tFSig_counts\tBbSig_counts\tTSig_counts\tOCRCh1_uWPerCM2PerNM\tOCRCh2\tOCRCh3\tOCRCh4\r\n");

        /// <summary>
        /// Shared scratch buffer. Almost every method clears and refills it, so its contents are
        /// valid only until the next call into this class.
        /// </summary>
        static StringBuilder sbTemp       = new StringBuilder(2056);
        static StringBuilder sbTemp2      = new StringBuilder(2056);

        /// <summary>
        /// Crlf, Eot and Eop are written as raw bytes. Eot marks the end of each raw instrument
        /// file when it closes, and Eop goes before a profile header that ends a profile.
        /// </summary>
        static readonly byte[] Crlf = {0x0D, 0x0A};
        static readonly byte[] Eot = {0x3C, 0x45, 0x4F, 0x54, 0x3E, 0x0D, 0x0A};
        static readonly byte[] Eop = {0x3C, 0x45, 0x4F, 0x50, 0x3E, 0x20, 0x3A, 0x20};

        /// <summary>
        /// Created lazily in openNewMsgFile. EnqueueFileForXfer uses it without a null check, so
        /// openNewMsgFile must have run before any file is closed with data.
        /// </summary>
        static FileQueue _fileQ;
        /// <summary>
        /// A single record object is refilled with each file name before it is enqueued.
        /// </summary>
        static QRecord _qRecord = new QRecord(null);
        /// <summary>
        /// Holds the text block closeMsgFile writes before the footer. It keeps this placeholder
        /// until updateLatLon replaces it with a real fix.
        /// </summary>
        static StringBuilder gpsPositionSB = new StringBuilder("Lon Lat numSats gpsFixTime TTFF:\t no fix");
        static StringBuilder sbDataFileHeader = new StringBuilder(64);

        /// <summary>
        /// A stream counts as open only while it is non-null and writable. The four xxxFileOpen
        /// properties below check exactly that, and all writes and closes depend on them.
        /// </summary>
        static FileStream msgFile;
        static FileStream logFile;
        static FileStream isusFile;
        static FileStream duraFile;

        /// <summary>
        /// Set from the caller's list at cycle start and cleared after each row is written.
        /// postSample compares it with instrumentsPosted to decide when a row is complete.
        /// </summary>
        static Instruments instrumentsToSample;
        /// <summary>
        /// Accumulates one bit per instrument whose reply was accepted by postSample during the
        /// current cycle.
        /// </summary>
        static Instruments instrumentsPosted;
        static Instruments instrumentsPostedInRow;  // what had posted when the cycle's row was written

        /// <summary>
        /// Lines added with appendToMsgFooter pile up here until closeMsgFile writes them.
        /// openNewMsgFile resets the footer to its two title lines.
        /// </summary>
        static StringBuilder msgFileFooter    = new StringBuilder(1024);
        /// <summary>
        /// Lines added with appendToMsgHeader pile up here. writeMsgHeader clears it after writing,
        /// so each header goes into only one msg file.
        /// </summary>
        static StringBuilder msgFileHeader    = new StringBuilder(1024);
        /// <summary>
        /// CP text added by appendCPData; writeCPData writes it whole. openNewMsgFile resets it.
        /// </summary>
        static StringBuilder cpData           = new StringBuilder(2048);
        /// <summary>
        /// Each instrument's column text keeps a fixed number of tab-separated fields: CTD 3,
        /// optode 3, pH 1, NO3 1, FLBB 3, radiometer 4. This keeps every row aligned with colNames
        /// whether or not the instrument posted.
        /// </summary>
        static StringBuilder ctdSB            = new StringBuilder(32);
        static StringBuilder optodeSB         = new StringBuilder(64);
        static StringBuilder phSB             = new StringBuilder(16);
        static StringBuilder no3SB            = new StringBuilder(16);
        static StringBuilder flbbSB           = new StringBuilder(16);
        static StringBuilder radiometerSB     = new StringBuilder(32);
        /// <summary>
        /// Row label such as "ParkPt:", chosen in startNewSampleCycle from the state at cycle
        /// start.
        /// </summary>
        static StringBuilder startStateSB     = new StringBuilder(32);

        /// <summary>
        /// Both flags are set at cycle start when pH or NO3 is requested. A CTD post or
        /// endSampleCycle clears them.
        /// </summary>
        public static bool waitForCTDThenGetPH = false;
        public static bool waitForCTDThenGetNO3 = false;
        /// <summary>
        /// Running totals of cycles in which a requested instrument never posted. writeSample
        /// increments them and logs them.
        /// </summary>
        private static int missedCTD =     0;
        private static int missedOptode =  0;
        private static int missedPH =      0;
        private static int missedNO3 =     0;
        private static int missedFLBB =    0;
        private static int missedOCR =     0;
        /// <summary>
        /// Written into the DateTime column of the row. It is set at the end of
        /// startNewSampleCycle, after the instrument commands have gone out.
        /// </summary>
        static StringBuilder sampleStartTimeStamp = new StringBuilder(32);
        /// <summary>
        /// CTD values passed to the MSC when a CTD reply is posted. Until setCTDValues is first
        /// called they hold float.MaxValue and a fixed starting timestamp.
        /// </summary>
        static float postedCTDPressure       = float.MaxValue;
        static float postedCTDTemperature    = float.MaxValue;
        static float postedCTDSalinity       = float.MaxValue;
        static DateTime postedCTDTimestamp   = new DateTime(2000,1,1);

        static StringBuilder _currentState;
        /// <summary>
        /// 32-byte work buffer that getField fills with one parsed field at a time, in the FLBB,
        /// radiometer and optode branches of postSample.
        /// </summary>
        static byte[] returnBytes = new byte[32];

        /// <summary>
        /// Timer state for isPHandNO3Done. firstCheck re-arms the start time, and the wait span is
        /// 60 seconds.
        /// </summary>
        static TimeSpan isDoneStartTime = new TimeSpan();
        static TimeSpan isDoneWaitSpan = new TimeSpan(0,0,60);
        static bool firstCheck = true;

////////////////////////////////////////////////////////////////////////////////
        public static event SendLineDelegate SendConsoleLine {
                // Handlers are chained with Delegate.Combine and taken off with Delegate.Remove on
                // the single backing field.
                add { _sendConsoleLine = (SendLineDelegate)SendLineDelegate.Combine(_sendConsoleLine, value); }
                remove { _sendConsoleLine = (SendLineDelegate)SendLineDelegate.Remove(_sendConsoleLine, value); }
        }
////////////////////////////////////////////////////////////////////////////////
        public static StringBuilder CurrentState {
            get {
                return _currentState;
            }
            set {
                _currentState = value;
            }
        }

////////////////////////////////////////////////////////////////////////////////
        public static void closeFiles() {
            // clearFileQueue runs before the close calls. Each close below queues its own file, so
            // those entries are added after the clear. The SD volume is flushed last, after every
            // stream has been closed.
            clearFileQueue();
            closeIsusFile();
            closeMsgFile();
            closeDuraFile();
            closeLogFile();
            EngrLogger.sdVol.FlushAll();
        }

////////////////////////////////////////////////////////////////////////////////
        public static void openNewFiles() {
            // The dura file is opened first and the isus file last. openNewMsgFile also creates
            // the instrument singletons and the file queue on its first run.
            openNewDuraFile();
            openNewLogFile();
            openNewMsgFile();
            openNewIsusFile();
        }
////////////////////////////////////////////////////////////////////////////////
        public static void openNewMsgFile() {
            if (ctd1 == null) {
                ctd1 = CTD1.Instance;
                flbb1 = FLBB1.Instance;
                msc1 = MSC1.Instance;
                optode1 = Optode1.Instance;
                radiometer1 = Radiometer1.Instance;
            }

            if (_fileQ == null)
                _fileQ = new FileQueue();

            // The previous msg file is closed before the footer is reset, so that file still gets
            // its own footer and GPS block written into it.
            closeMsgFile();
            msgFileFooter.Clear();
            msgFileFooter.Append("Profile details\r\n");
            msgFileFooter.Append("Date Time\tComment\tPres (dBar)\tBel Pos (mm)\tBus Volt\tBus Cur (mA)\r\n");

            cpData.Clear();
            cpData.Append("\r\nCP Data\r\n");
            // The instrument columns go back to NaN, so the first row of the new file cannot carry
            // values from the old one.
            resetSampleStrings();

            msgFileName.Clear();
            msgFileName.Append(EngrLogger.fileNameBase);
            msgFileName.Append(".msg");

            try {
                // Opening with OpenOrCreate and Write starts writing at offset 0, so a file that
                // already exists is overwritten from the start rather than appended to. A failure
                // forces the float into its recovery state.
                msgFile = new FileStream(msgFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
                // A stream that was created but is not writable is treated like a failed open by
                // throwing into the catch below.
                if (!msgFileOpen)
                    throw(new Exception("File Open Error"));
            } catch {
                // On failure msgFile may be null or unwritable. writeMsgComment and closeMsgFile
                // check for that, but writeMsgHeader, writeCPData and writeSample write without
                // checking.
                EngrLogger.writeToColumns("[ERROR] opening .msg file");
                SV.ForceRecoveryState = true;
                SV.ForceRecoveryReason.Clear();
                SV.ForceRecoveryReason.Append("Error opening msg file");
            }
        }

////////////////////////////////////////////////////////////////////////////////
        public static void openNewIsusFile() {
            closeIsusFile();
            // Same pattern as the msg file: close any previous stream, build "<base>.isus", open
            // at offset 0, and set SV.ForceRecoveryState with a reason if the stream is not
            // usable.
            isusFileName.Clear().Append(EngrLogger.fileNameBase).Append(".isus");
            try {
                isusFile = new FileStream(isusFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
                if (!isusFileOpen)
                    throw(new Exception("File Open Error, ISUS"));
                EngrLogger.Comment("Opening new .isus file: " + isusFileName);
            } catch {
                SV.ForceRecoveryState = true;
                SV.ForceRecoveryReason.Clear();
                SV.ForceRecoveryReason.Append("Error opening isus file");
                EngrLogger.Comment("[ERROR] opening .isus file.");
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void openNewDuraFile() {
            closeDuraFile();
            // Same pattern as openNewIsusFile, for "<base>.dura".
            duraFileName.Clear().Append(EngrLogger.fileNameBase).Append(".dura");
            try {
                duraFile = new FileStream(duraFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
                if (!duraFileOpen)
                    throw(new Exception("File Open Error, DURA"));
                EngrLogger.Comment("Opening new .dura file: " + duraFileName);
            } catch {
                SV.ForceRecoveryState = true;
                EngrLogger.Comment("[ERROR] opening .dura file.");
                SV.ForceRecoveryReason.Clear();
                SV.ForceRecoveryReason.Append("Error opening dura file");
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void appendMscDataFileTimeStamp(DateTime timeStamp, bool isEndofProfile = false) {
            // Builds one line of the form "Profile: <FloatID>.<ProfileNum> <time>" plus a line
            // break.
            sbDataFileHeader.Clear().Append("Profile: ");
            sbDataFileHeader.Append(SV.FloatID).Append('.');
            // "D6" zero-pads the profile number to six digits, so profile 42 is written as
            // "000042". A number with more than six digits is written in full.
            sbDataFileHeader.Append(SV.ProfileNum.ToString("D6"));
            sbDataFileHeader.Append(" ");
            sbDataFileHeader.Append(timeStamp.ToString(FmtDateTime));
            sbDataFileHeader.Append("\r\n");

            // Each raw instrument file gets the profile header only while its stream is writable.
            // With isEndofProfile the end-of-profile marker is written ahead of the header, so one
            // header can both end one profile and start the next.
            if (isusFileOpen) {
                if (isEndofProfile == true)
                    isusFile.Write(Eop, 0, Eop.Length);
                // The write length is the StringBuilder's character count rather than the encoded
                // byte count, so this is exact only while the header is single-byte text such as
                // ASCII.
                isusFile.Write(SafeEncoding.UTF8.GetBytes(sbDataFileHeader.ToString()), 0, sbDataFileHeader.Length);
            }
            if (duraFileOpen) {
                if (isEndofProfile == true)
                    duraFile.Write(Eop, 0, Eop.Length);
                duraFile.Write(SafeEncoding.UTF8.GetBytes(sbDataFileHeader.ToString()), 0, sbDataFileHeader.Length);
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void closeDuraFile() {
            // Each close writes Crlf, Eot and Crlf, queues the file name, and only then closes the
            // stream. Once closed, CanWrite is false, so a second call does nothing.
            if (duraFileOpen) {
                duraFile.Write(Crlf, 0, Crlf.Length);
                duraFile.Write(Eot, 0, Eot.Length);
                duraFile.Write(Crlf, 0, Crlf.Length);
                EngrLogger.writeToColumns("Closing .dura File");
                EnqueueFileForXfer(duraFileName.ToString());
                duraFile.Close();
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void closeIsusFile() {
            // Same ending and queuing sequence as closeDuraFile, for the isus file.
            if (isusFileOpen) {
                isusFile.Write(Crlf, 0, Crlf.Length);
                isusFile.Write(Eot, 0, Eot.Length);
                isusFile.Write(Crlf, 0, Crlf.Length);
                EngrLogger.writeToColumns("Closing .isus File");
                EnqueueFileForXfer(isusFileName.ToString());
                isusFile.Close();
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void closeMsgFile() {
            if (msgFileOpen) {
                // The last GPS fix and then the footer are appended before the file is closed and
                // queued for transfer. If there has been no fix, the "no fix" placeholder is
                // written.
                msgFile.Write(Crlf, 0, Crlf.Length);
                msgFile.Write(Encoding.UTF8.GetBytes(gpsPositionSB.ToString()), 0, gpsPositionSB.Length);
                msgFile.Write(Crlf, 0, Crlf.Length);
                writeMsgFooter();
                EngrLogger.writeToColumns("Closing .msg File");
                EnqueueFileForXfer(msgFileName.ToString());
                msgFile.Close();
            }
        }

////////////////////////////////////////////////////////////////////////////////
        static bool logFileOpen {
            // A closed stream reports CanWrite as false, so this reads false both before the first
            // open and after a close.
            get {
                if (logFile == null)
                    return false;
                return logFile.CanWrite;
            }
        }
        static bool msgFileOpen {
            get {
                if (msgFile == null)
                    return false;
                return msgFile.CanWrite;
            }
        }
        static bool isusFileOpen {
            get {
                if (isusFile == null)
                    return false;
                return isusFile.CanWrite;
            }
        }
        static bool duraFileOpen {
            get {
                if (duraFile == null)
                    return false;
                return duraFile.CanWrite;
            }
        }

        /// <summary>
        /// Unlike the other open methods, a failure here is only logged and does not set the
        /// recovery state. writeToLog then silently skips writes.
        /// </summary>
        public static void openNewLogFile() {
            if (logFileOpen)
                closeLogFile();
            logFileName.Clear();
            logFileName.Append(EngrLogger.fileNameBase);
            logFileName.Append(".log");
            try {
                logFile = new FileStream(logFileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
                // Here a stream that is not writable is only logged; it is not thrown to the
                // catch.
                if (!logFileOpen) {
                    sbTemp.Clear();
                    sbTemp.Append("[ERROR] opening log file");
                    EngrLogger.writeToColumns(sbTemp);
                }
            } catch {
                    EngrLogger.writeToColumns("[ERROR] opening .log File");
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void closeLogFile() {
            if (logFile != null) {
                if (logFileOpen) {
                    // The message is logged while the file is still open. Whether writeToColumns
                    // also writes into this log file depends on EngrLogger.
                    EngrLogger.writeToColumns("Closing .log File");
                    // Unlike the other files, the log is closed before it is queued.
                    logFile.Close();
                    EnqueueFileForXfer(logFileName.ToString());
                }
            }
        }

////////////////////////////////////////////////////////////////////////////////
        public static void appendToMsgFooter(StringBuilder newLine) {
            // Footer lines get a "# " prefix and a line break.
            msgFileFooter.Append("# ");
            msgFileFooter.Append(newLine);
            msgFileFooter.Append("\r\n");
        }
////////////////////////////////////////////////////////////////////////////////
        static void writeMsgFooter() {
            EngrLogger.writeToColumns("Writing Footer to msg File");
            // Called only from closeMsgFile. The footer is not cleared here, because
            // openNewMsgFile resets it.
            msgFile.Write(Encoding.UTF8.GetBytes(msgFileFooter.ToString()), 0, msgFileFooter.Length);
            msgFile.Flush();
        }
////////////////////////////////////////////////////////////////////////////////
        public static void appendToMsgHeader(StringBuilder newLine) {
            // Header lines get the same "# " prefix as footer lines.
            msgFileHeader.Append("# ");
            msgFileHeader.Append(newLine);
            msgFileHeader.Append("\r\n");
        }
////////////////////////////////////////////////////////////////////////////////
        public static void writeMsgHeader() {
            EngrLogger.writeToColumns("Writing Header to msg File");
            // An empty header still gets a default "CPF" line. The header is cleared after
            // writing, so it goes into only one msg file.
            if (msgFileHeader.Length == 0) {
                sbTemp.Clear().Append("CPF");
                appendToMsgHeader(sbTemp);
            }
            // The header is written first and colNames right after it, so the column names always
            // come just before the first data row.
            msgFile.Write(SafeEncoding.UTF8.GetBytes(msgFileHeader.ToString()), 0, msgFileHeader.Length);
            msgFile.Write(colNames, 0, colNames.Length);
            msgFileHeader.Clear();
            msgFile.Flush();
        }
////////////////////////////////////////////////////////////////////////////////
        public static void appendCPData(byte[] inBytes) {

            // The bytes are decoded once into cpData. They are decoded a second time with a prefix
            // for the engineering log, where tabs become commas so the columns read as CSV.
            sbTemp.Clear();
            sbTemp.Append(SafeEncoding.GetChars(inBytes));
            cpData.Append(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("Appending CP Data: ");
            sbTemp.Append(SafeEncoding.GetChars(inBytes));
            EngrLogger.writeToColumns(sbTemp.Replace((char)tab, ','));
        }
////////////////////////////////////////////////////////////////////////////////
        public static void writeCPData() {
            EngrLogger.writeToColumns("Writing CP data to msg File");
            // The end marker goes through appendCPData, so it is both logged and added to cpData
            // before the whole block is written. cpData is not cleared here.
            appendCPData(Encoding.UTF8.GetBytes("End of CP data\r\n\r\n"));
            msgFile.Write(Encoding.UTF8.GetBytes(cpData.ToString()), 0, cpData.Length);
            msgFile.Flush();
        }
        public static bool sampling(Instruments instr) {
            // True when any bit of instr is in the requested set. For example sampling(Ph | NO3)
            // is true if either one was requested.
            return (((instr & instrumentsToSample) != 0) ? true : false);
        }
        public static bool posted(Instruments instr) {
            // Same overlap test as sampling, but against the instruments that have posted in the
            // current cycle.
            return (((instr & instrumentsPosted) != 0) ? true : false);
        }
        static bool shouldPost(Instruments instr) {
            return ((((uint)instr & (uint)instrumentsToSample) > (uint)0) && posted(instr) == false) ? true : false;
        }
        /// <summary>
        /// Puts every instrument column back to NaN placeholders with the field counts colNames
        /// expects.
        /// </summary>
        static void resetSampleStrings() {
            ctdSB.Clear();
            ctdSB.Append("NaN\tNaN\tNaN");
            optodeSB.Clear();
            optodeSB.Append("NaN\tNaN\tNaN");
            phSB.Clear();
            phSB.Append("NaN");
            radiometerSB.Clear();
            radiometerSB.Append("NaN\tNaN\tNaN\tNaN");
            no3SB.Clear();
            no3SB.Append("NaN");
            flbbSB.Clear();
            flbbSB.Append("NaN\tNaN\tNaN");
        }
////////////////////////////////////////////////////////////////////////////////
        public static void startNewSampleCycle(Instruments instrumentsList) {
            // Only these four states may start a cycle. This means the descending and unknown
            // labels below are never picked by this method.
            if (SV.CurrentState != CPFStates.anchorPt_holdPosition &&
                SV.CurrentState != CPFStates.parkPt_holdPosition &&
                SV.CurrentState != CPFStates.ascending_timed &&
                SV.CurrentState != CPFStates.airCal) {
                    EngrLogger.Comment("Tried to startNewSampleCycle in wrong state");
                    return;
            }
            // If the previous cycle posted anything, its row is written first so it is not lost
            // when the flags below are reset.
            if (instrumentsPosted != Instruments.None) {
                EngrLogger.writeToColumns("SciLogger is writing previous sample before starting new one");
                writeSample();
            }
            // A previous cycle that requested instruments but got no posts reaches this point
            // without a row being written. Its requested set is simply replaced.
            instrumentsToSample = instrumentsList;
            instrumentsPosted = Instruments.None;
            // Clearing the snapshot here means isPHandNO3Done cannot see the previous cycle's pH
            // and NO3 results.
            instrumentsPostedInRow = Instruments.None;

            EngrLogger.writeToColumns("Starting New SciLogger Sample Cycle");

            startStateSB.Clear();
            if (SV.CurrentState == CPFStates.anchorPt_holdPosition)
                startStateSB.Append("AnchorPt:");
            else if (SV.CurrentState == CPFStates.parkPt_holdPosition)
                startStateSB.Append("ParkPt:");
            else if (SV.CurrentState == CPFStates.airCal)
                startStateSB.Append("AirCal:");
            else if (SV.CurrentState == CPFStates.ascending_timed)
                startStateSB.Append("AscendPt:");
            else if (SV.CurrentState == CPFStates.descending_timed)
                startStateSB.Append("DescendPt:");
            else
                startStateSB.Append("UnknownPt:");

            // For the CTD: in air calibration it gets a line break, a 1 s pause and then a
            // fast-pressure request. If its command-mode timer is running, the PTS request is
            // deferred to its next sample. Otherwise it gets a line break, a 1 s pause and a PTS
            // request. Each pause blocks the calling thread.
            if (sampling(Instruments.Ctd)) {
                ctdSB.Clear();
                ctdSB.Append("NaN\tNaN\tNaN");
                // In CP mode the CTD gets no command here, and only its fields are reset to NaN.
                if (!SV.InCPMode) {
                    if (SV.CurrentState == CPFStates.airCal) {
                        ctd1.sendCRLF();
                        Thread.Sleep(1000);
                        EngrLogger.writeToColumns("Sci Logger sending FastPressure to CTD");
                        ctd1.sendFastPressure();
                    } else if (ctd1.CommandModeTimerEnabled == true) {
                        EngrLogger.Comment("Sci Logger requesting PTS on next sample");
                        ctd1.OnNextRequest(true);
                    } else {
                        ctd1.sendCRLF();
                        Thread.Sleep(1000);
                        EngrLogger.writeToColumns("Sci Logger sending PTS to CTD");
                        ctd1.sendPTS();
                    }
                }
            }

            if (sampling(Instruments.Optode)) {
                optodeSB.Clear();
                optodeSB.Append("NaN\tNaN\tNaN");
                EngrLogger.writeToColumns("Sci Logger sending sample Optode");
                // The optode reply comes back later through postSample(Optode, ...).
                optode1.doSample();
            }

            // pH and NO3 are always armed together, even if only one of them was asked for,
            // because both wait on the same CTD reading.
            if (sampling(Instruments.Ph) || sampling(Instruments.NO3)) {
                phSB.Clear();
                phSB.Append("NaN");
                no3SB.Clear();
                no3SB.Append("NaN");
                // Nothing is sent to the MSC here. The pH and NO3 sequence starts from postSample
                // when the CTD reply arrives.
                waitForCTDThenGetPH = true;
                waitForCTDThenGetNO3 = true;
                EngrLogger.writeToColumns("Sci Logger set wait for CTD then sample pH and NO3 true");
            } else {
                waitForCTDThenGetPH = false;
                waitForCTDThenGetNO3 = false;
            }


            if (sampling(Instruments.Flbb)) {
                flbbSB.Clear();
                flbbSB.Append("NaN\tNaN\tNaN");
                EngrLogger.writeToColumns("Sci Logger sending sample FLBB");
                // The FLBB reply is parsed later in postSample.
                flbb1.sendRunCmd();
            }

            if (sampling(Instruments.Radiometer)) {
                radiometerSB.Clear();
                radiometerSB.Append("NaN\tNaN\tNaN\tNaN");
                EngrLogger.writeToColumns("Sci Logger sending sample Radiometer");
                // The radiometer reply is parsed later in postSample on tab-separated fields.
                radiometer1.sendPollSample();
            }
            sampleStartTimeStamp.Clear();
            // The timestamp is taken after the commands, so in the CTD branches it follows the 1 s
            // pause.
            sampleStartTimeStamp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
        }

////////////////////////////////////////////////////////////////////////////////
        public static void endSampleCycle() {
            EngrLogger.writeToColumns("Ending SciLogger Sample Cycle");

            // If postSample already wrote a complete row, instrumentsToSample is None by now and
            // no second row is written. If instruments were requested but some never posted, a row
            // with their NaN fields is written here.
            if (instrumentsToSample != Instruments.None) {
                EngrLogger.writeToColumns("SciLogger endSampleCycle is writing samples");
                writeSample();
            }

            // instrumentsPostedInRow is left alone, so isPHandNO3Done can still see what the last
            // row held after the cycle ends.
            instrumentsToSample = Instruments.None;
            instrumentsPosted = Instruments.None;
            waitForCTDThenGetPH = false;
            waitForCTDThenGetNO3 = false;
        }

////////////////////////////////////////////////////////////////////////////////
        public static void writeSample() {
            // The column order must match colNames: state label, timestamp, CTD (3 fields), optode
            // (3), pH, NO3, FLBB (3), OCR (4).
            sbTemp.Clear();
            sbTemp.Append(startStateSB).Append((char)tab);
            sbTemp.Append(sampleStartTimeStamp).Append((char)tab);
            sbTemp.Append(ctdSB).Append((char)tab);
            sbTemp.Append(optodeSB).Append((char)tab);
            sbTemp.Append(phSB).Append((char)tab);
            sbTemp.Append(no3SB).Append((char)tab);
            sbTemp.Append(flbbSB).Append((char)tab);
            sbTemp.Append(radiometerSB);
            sbTemp.Append("\r\n");
            // The write length comes from the encoded byte array itself.
            byte[] rowBytes = Encoding.UTF8.GetBytes(sbTemp.ToString());
            msgFile.Write(rowBytes, 0, rowBytes.Length);
            msgFile.Flush();
            EngrLogger.Comment("Sending 2nd Optode.doSample to test time response");
            optode1.doSample();
            // The fields go back to NaN right after the write, so any instrument that fails to
            // post next cycle shows NaN rather than stale data.
            resetSampleStrings();

            // The row text is copied to sbTemp2 because sbTemp is about to be reused for the log
            // prefix. The copy is then appended after that prefix.
            sbTemp2.Clear();
            sbTemp2.Append(sbTemp);
            sbTemp.Clear();
            sbTemp.Append("Wrote to msg file: ");
            sbTemp.Append(sbTemp2);
            // Tabs are turned into commas only in the logged copy; the file row keeps its tabs.
            EngrLogger.writeToColumns(sbTemp.Replace((char)tab, ','));

            // instrumentsToSample is still set at this point, so each requested instrument that
            // never posted adds one to its running missed counter. The counters are never reset.
            if (sampling(Instruments.Ctd)) {
                if (!posted(Instruments.Ctd)) {
                    missedCTD++;
                    sbTemp.Clear();
                    sbTemp.Append("[ERROR] Missed CTD message ");
                    sbTemp.Append(missedCTD);
                    EngrLogger.writeToColumns(sbTemp);
                }
            }
            if (sampling(Instruments.Optode)) {
                if (!posted(Instruments.Optode)) {
                    missedOptode++;
                    sbTemp.Clear();
                    sbTemp.Append("[ERROR] Missed Optode message ");
                    sbTemp.Append(missedOptode);
                    EngrLogger.writeToColumns(5, sbTemp);
                }
            }
            if (sampling(Instruments.Ph)) {
                if (!posted(Instruments.Ph)) {
                    missedPH++;
                    sbTemp.Clear();
                    sbTemp.Append("[ERROR] Missed PH message ");
                    sbTemp.Append(missedPH);
                    EngrLogger.writeToColumns(5, sbTemp);
                }
            }
            if (sampling(Instruments.NO3)) {
                if (!posted(Instruments.NO3)) {
                    missedNO3++;
                    sbTemp.Clear();
                    sbTemp.Append("[ERROR] Missed NO3 message ");
                    sbTemp.Append(missedNO3);
                    EngrLogger.writeToColumns(5, sbTemp);
                }
            }
            if (sampling(Instruments.Flbb)) {
                if (!posted(Instruments.Flbb)) {
                    missedFLBB++;
                    sbTemp.Clear();
                    sbTemp.Append("[ERROR] Missed FLBB message ");
                    sbTemp.Append(missedFLBB);
                    EngrLogger.writeToColumns(5, sbTemp);
                }
            }
            if (sampling(Instruments.Radiometer)) {
                if (!posted(Instruments.Radiometer)) {
                    missedOCR++;
                    sbTemp.Clear();
                    sbTemp.Append("[ERROR] Missed OCR message ");
                    sbTemp.Append(missedOCR);
                    EngrLogger.writeToColumns(5, sbTemp);
                }
            }
            // This snapshot is taken before the flags are cleared, so a row completed by the pH or
            // NO3 post itself still counts as done in isPHandNO3Done.
            instrumentsPostedInRow = instrumentsPosted;
            instrumentsToSample = Instruments.None;
            instrumentsPosted = Instruments.None;
        }
////////////////////////////////////////////////////////////////////////////////
        public static void setCTDValues(SBE41CTD.PTSRecord ptsRecord) {
            postedCTDPressure      = ptsRecord.pressure;
            postedCTDTemperature   = ptsRecord.temperature;
            postedCTDSalinity      = ptsRecord.salinity;
            postedCTDTimestamp     = ptsRecord.timeStamp;
        }
////////////////////////////////////////////////////////////////////////////////
        public static void postSample(Instruments instrumentNumber, byte[] sampleBytes) {
            switch (instrumentNumber) {
                case Instruments.Ctd: {
                    // Clearing both wait flags marks that the CTD reading the pH and NO3 steps
                    // were waiting for has arrived.
                    if (waitForCTDThenGetNO3) {
                        EngrLogger.writeToColumns("SciLogger: Setting get NO3 true");
                        waitForCTDThenGetNO3 = false;
                    }
                    if (waitForCTDThenGetPH) {
                        EngrLogger.writeToColumns("SciLogger: Setting get PH true");
                        waitForCTDThenGetPH = false;
                    }
                    // pH and nitrate sampling starts only once the CTD reply has arrived, because
                    // the MSC is first given the stored pressure, temperature and salinity. Those
                    // values come from setCTDValues, so it has to be called before the CTD sample
                    // is posted here; otherwise the MSC gets the float.MaxValue starting values or
                    // the previous cycle's values.
                    if (sampling(Instruments.Ph) || sampling(Instruments.NO3)) {
                        EngrLogger.writeToColumns("SciLogger: Setting MSC CTD values");
                        // The timestamp is converted to POSIX time before it goes to the MSC,
                        // along with temperature, salinity and pressure.
                        msc1.SetCTDValues(SWModules.Utils.dateTimeToPosixTime(postedCTDTimestamp), postedCTDTemperature, postedCTDSalinity, postedCTDPressure);

                        EngrLogger.writeToColumns("SciLogger: Starting PHandNO3 sequence");
                        // The sequence is started and then stepped once here.
                        msc1.startT1T2SampleSequence();
                        msc1.SequenceT1T2Samples();
                    }
                    // The CTD reply text becomes the three CTD columns as-is, without being
                    // parsed.
                    ctdSB.Clear();
                    ctdSB.Append(SafeEncoding.GetChars(sampleBytes));
                    instrumentsPosted |= Instruments.Ctd;
                    break;
                } case Instruments.Flbb: {
                    // Clearing first means a failed field 3 parse leaves an empty column rather
                    // than NaN.
                    flbbSB.Clear();

                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(sampleBytes));
                    try {
                        // returnBytes is shared by every parse and is 32 bytes long, so it is
                        // zeroed before each field; otherwise bytes from a longer earlier field
                        // would trail a shorter one.
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        // For FLBB only the first parsed field (field 3) sets the posted bit. If
                        // fields 5 or 6 fail to parse, the instrument still counts as posted and
                        // those columns stay empty.
                        SWModules.Utils.getField(sampleBytes, (byte)',', 3, ref returnBytes);
                        flbbSB.Append(SafeEncoding.GetChars(returnBytes));
                        instrumentsPosted |= Instruments.Flbb;
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing flbb Topt");
                    }
                    // A tab is added after each field whether or not the parse succeeded, so the
                    // FLBB text always has three fields.
                    flbbSB.Append((char)tab);

                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        SWModules.Utils.getField(sampleBytes, (byte)',', 5, ref returnBytes);
                        flbbSB.Append(SafeEncoding.GetChars(returnBytes));
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing flbb TCPhase");
                    }
                    flbbSB.Append((char)tab);

                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        SWModules.Utils.getField(sampleBytes, (byte)',', 6, ref returnBytes);
                        flbbSB.Append(SafeEncoding.GetChars(returnBytes));
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing flbb TCPhase");
                    }

                    break;
                } case Instruments.NO3: {
                    no3SB.Clear();
                    // The whole NO3 reply is stored unparsed as the single NO3 column.
                    no3SB.Append(SafeEncoding.GetChars(sampleBytes));
                    instrumentsPosted |= Instruments.NO3;
                    break;
                } case Instruments.Radiometer: {
                    radiometerSB.Clear();

                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(sampleBytes));
                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        // Radiometer fields are split on tabs, not commas. Only channel 1 controls
                        // the posted flag; a failure on channels 2 to 4 just leaves an empty
                        // column.
                        SWModules.Utils.getField(sampleBytes, tab, 1, ref returnBytes);
                        radiometerSB.Append(SafeEncoding.GetChars(returnBytes));
                        instrumentsPosted |= Instruments.Radiometer;
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing ocr Ch1");
                    }
                    // As with FLBB, a tab follows every channel, so the four OCR columns stay
                    // aligned even when a channel fails to parse.
                    radiometerSB.Append((char)tab);

                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        SWModules.Utils.getField(sampleBytes, tab, 2, ref returnBytes);
                        radiometerSB.Append(SafeEncoding.GetChars(returnBytes));
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing ocr Ch2");
                    }
                    radiometerSB.Append((char)tab);

                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        SWModules.Utils.getField(sampleBytes, tab, 3, ref returnBytes);
                        radiometerSB.Append(SafeEncoding.GetChars(returnBytes));
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing ocr Ch3");
                    }
                    radiometerSB.Append((char)tab);

                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        SWModules.Utils.getField(sampleBytes, tab, 4, ref returnBytes);
                        radiometerSB.Append(SafeEncoding.GetChars(returnBytes));
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing ocr Ch4");
                    }


                    break;
                } case Instruments.Optode: {
                    optodeSB.Clear();

                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(sampleBytes));
                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        // For the optode, fields 3, 5 and 7 fill the Topt_degC, TPhase_deg and
                        // RPhase_deg columns in that order. Only field 3 controls the posted flag.
                        SWModules.Utils.getField(sampleBytes, (byte)',', 3, ref returnBytes);
                        optodeSB.Append(SafeEncoding.GetChars(returnBytes));
                        instrumentsPosted |= Instruments.Optode;
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing optode Topt");
                    }
                    // Tabs follow fields 3 and 5 whatever the parse outcome, which keeps the three
                    // optode columns in place.
                    optodeSB.Append((char)tab);

                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        SWModules.Utils.getField(sampleBytes, (byte)',', 5, ref returnBytes);
                        optodeSB.Append(SafeEncoding.GetChars(returnBytes));
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing optode TCPhase");
                    }
                    optodeSB.Append((char)tab);

                    try {
                        Array.Clear(returnBytes, 0, returnBytes.Length);
                        SWModules.Utils.getField(sampleBytes, (byte)',', 7, ref returnBytes);
                        optodeSB.Append(SafeEncoding.GetChars(returnBytes));
                    } catch {
                        EngrLogger.writeToColumns("[ERROR] parsing optode C2RPhase");
                    }

                    break;
                } case Instruments.Ph: {
                    phSB.Clear();
                    // The whole pH reply is stored unparsed as the single pH column.
                    phSB.Append(SafeEncoding.GetChars(sampleBytes));
                    instrumentsPosted |= Instruments.Ph;
                    break;
                } default: {
                    // Any value that is not exactly one listed instrument, such as None or a
                    // combination of bits, throws before any flag is set.
                    throw(new Exception("Unknown sample type sent"));
                }
            }
            // The row is written as soon as every requested instrument has set its posted bit. A
            // partial row only reaches the file through startNewSampleCycle or endSampleCycle,
            // with NaN kept in each field that never posted.
            if (instrumentsToSample == instrumentsPosted) {
                EngrLogger.writeToColumns("Everything posted, writing sample");
                writeSample();
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static int isPHandNO3Done() {
            // The timeout clock starts on the first poll after the last result, not when the
            // sample sequence starts. A return of 1 or -1 re-arms it. Results: 1 means both
            // posted, -1 means more than 60 s since the first poll, 0 means keep polling.
            if (firstCheck == true) {
                isDoneStartTime = Utility.GetMachineTime();
                firstCheck = false;
                EngrLogger.writeToColumns("SciLogger isPHandNO3Done: first check");
            }

            // The post that completes the row clears the flags, so the row's are looked at too.
            Instruments done = instrumentsPosted | instrumentsPostedInRow;
            // Both bits must be present: pH alone, or NO3 alone, keeps returning 0 until the
            // timeout.
            if ((done & Instruments.Ph) != 0 && (done & Instruments.NO3) != 0) {
                firstCheck = true;
                EngrLogger.writeToColumns("SciLogger isPHandN03Done: got PH and NO3");
                return 1;
            } else if ((Utility.GetMachineTime() - isDoneStartTime) > isDoneWaitSpan) {
                EngrLogger.writeToColumns("SciLogger isPHandNO3Done: timed out");
                firstCheck = true;
                return -1;
            } else
                return 0;
        }
////////////////////////////////////////////////////////////////////////////////
        public static void writeMsgComment(StringBuilder inComment) {
            // Comment lines get a "$ " prefix, unlike the "# " used in the header and footer.
            // Nothing is written if the msg file is not open.
            if (msgFileOpen) {
                sbTemp.Clear();
                sbTemp.Append("$ ");
                sbTemp.Append(inComment);
                sbTemp.Append("\r\n");
                msgFile.Write(Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
                msgFile.Flush();
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void writeToLog(StringBuilder inLine) {
            // Each line gets a line break and is flushed at once. Nothing is written while the log
            // file is closed.
            if (logFileOpen) {
                sbTemp.Clear();
                sbTemp.Append(inLine);
                sbTemp.Append("\r\n");
                logFile.Write(Encoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
                logFile.Flush();
            }
        }
        /// <summary>
        /// Both files are closed first, which writes their end markers and queues them for
        /// transfer. They are then read back by name and printed. They are not reopened, so later
        /// raw writes are skipped until openNewFiles runs.
        /// </summary>
        public static void printLastIsusDuraFiles() {
            closeDuraFile();
            closeIsusFile();
            StreamReader f = new StreamReader(duraFileName.ToString() );
            Debug.Print("DURA FILE:");
            string l;
            while ((l = f.ReadLine()) != null)
                Debug.Print(l);
            f.Close();

            Debug.Print("ISUS FILE:");
            f = new StreamReader(isusFileName.ToString());
            while ((l = f.ReadLine()) != null)
                Debug.Print(l);
            f.Close();
        }

///////////////////////
        public static void printLastMsgFile() {
            // Closing writes the GPS block and footer and queues the file before it is printed. If
            // the file had been open, it is reopened in Append mode, so later rows land after that
            // footer.
            bool msgWasOpen;
            if (msgFileOpen) {
                closeMsgFile();
                msgWasOpen = true;
            } else
                msgWasOpen = false;
            StreamReader f = new StreamReader(msgFileName.ToString() );
            string l;
            while ((l = f.ReadLine()) != null)
                Debug.Print(l);
            f.Close();
            if (msgWasOpen)
                msgFile = new FileStream(msgFileName.ToString(), System.IO.FileMode.Append, System.IO.FileAccess.Write);

        }

////////////////////////////////////////////////////////////////////////////////
        public static void EnqueueFileForXfer(string name) {
            // The name is stored as UTF-8 bytes in the shared record, and Update is called on the
            // record before it is enqueued.
            _qRecord.byteArray = Encoding.UTF8.GetBytes(name);
            _qRecord.Update();
            _fileQ.Enqueue(_qRecord);
            sbTemp.Clear().Append("Enqueueing File for Transfer: ").Append(name);
            EngrLogger.writeToColumns(sbTemp);
        }
////////////////////////////////////////////////////////////////////////////////
        public static QRecord DequeueFileName {
            get {
                // Each read of this property calls Dequeue, so reading it twice takes two entries.
                return _fileQ.Dequeue();
            }
        }
////////////////////////////////////////////////////////////////////////////////
        static bool numberOfCharsInByteArray(int n, char testChar, byte[] byteArray) {
            // This returns true only if at least n copies of testChar occur. Each search starts
            // just past the previous match. When n is 0 it returns true.
            int j = 0;
            int k = -1;
            for (int i = 0; i < n; i++) {
                k = Array.IndexOf(byteArray, (byte)testChar, k + 1);
                if (k < 0)
                    break;  //Exit, because the character has not been found.
                j++;
            }
            if (j >= n) {
                return true;
            } else {
                return false;
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void updateLatLon(gpsUBlox.GPSPosition position) {
            // The block has three lines: time to first fix, a label line, and a "Fix:" line with
            // tab-separated decimal longitude and latitude to eight places, the fix date and time,
            // satellite count, the raw NMEA longitude and latitude text, and the GPS time of fix.
            gpsPositionSB.Clear();
            gpsPositionSB.Append("# GPS fix obtained in (seconds) \t");
            gpsPositionSB.Append(position.gpsTTFF.ToString());
            gpsPositionSB.Append("\r\n");
            gpsPositionSB.Append("#Fix: \tLon\tLat\tmm/dd/yyyy\tHH:mm:sssZ\tnumSats\tnmeaLon\t\tnmeaLat\t\tgpsTimeOfFix");
            gpsPositionSB.Append("\r\n");

            gpsPositionSB.Append("Fix:");
            gpsPositionSB.Append((char)tab);

            // Longitude comes before latitude, matching the label line. If the text cannot be
            // parsed, "f8" formatting of NaN is written in its place.
            gpsPositionSB.Append(convertLonToDecDeg(position.lonSB.ToString()).ToString("f8"));
            gpsPositionSB.Append((char)tab);

            gpsPositionSB.Append(convertLatToDecDeg(position.latSB.ToString()).ToString("f8"));
            gpsPositionSB.Append((char)tab);

            // The format has a tab inside it, so date and time land in two separate columns, as
            // the label line expects.
            gpsPositionSB.Append(position.cpfDateTimeOfFix.ToString("MM/dd/yyyy\tHH:mm:ss"));
            gpsPositionSB.Append((char)tab);
            gpsPositionSB.Append(position.numSats.ToString());
            gpsPositionSB.Append((char)tab);
            gpsPositionSB.Append(position.lonSB);
            gpsPositionSB.Append((char)tab);
            gpsPositionSB.Append(position.latSB);
            gpsPositionSB.Append((char)tab);
            gpsPositionSB.Append(position.gpsTimeOfFix);
        }
////////////////////////////////////////////////////////////////////////////////
        static double convertLatToDecDeg(string sLat) {
            int dotIndex = 0;
            double decDeg = double.NaN;
            try {
                dotIndex = sLat.IndexOf('.');
                // This parses ddmm.mmmm text: the two digits before the dot and everything after
                // them are minutes, and anything in front is degrees. For example, "4807.038N"
                // gives 48 + 07.038/60 = 48.1173 degrees. On a parse failure the result is NaN.
                double decMinutes = double.Parse(sLat.Substring(dotIndex - 2, sLat.Length - dotIndex));
                // Text with no dot, or with fewer than two digits before the dot, makes Substring
                // throw, and the catch returns NaN.
                double wholeDegrees = double.Parse(sLat.Substring(0, dotIndex - 2));
                decDeg = wholeDegrees + decMinutes / 60.0;
                // The hemisphere letter must be the last character; a trailing "S" makes the value
                // negative.
                if (sLat.Substring(sLat.Length - 1, 1) == "S")
                    decDeg = -1.0 * decDeg;
            } catch {
                decDeg = double.NaN;
            }

            return decDeg;
        }
////////////////////////////////////////////////////////////////////////////////
        static double convertLonToDecDeg(string sLon) {
            int dotIndex = 0;
            double decDeg = double.NaN;
            try {
                dotIndex = sLon.IndexOf('.');
                // This uses the same dddmm.mmmm split as latitude, for example "01131.000E" gives
                // 11 + 31/60 = 11.5167. A trailing "W" makes the value negative.
                double decMinutes = double.Parse(sLon.Substring(dotIndex - 2, sLon.Length - dotIndex));
                // Whole degrees are the characters before the two minute digits, so three-digit
                // longitudes are handled the same way as two-digit latitudes.
                double wholeDegrees = double.Parse(sLon.Substring(0, dotIndex - 2));
                decDeg = wholeDegrees + decMinutes / 60.0;
                if (sLon.Substring(sLon.Length - 1, 1) == "W")
                    decDeg = -1.0 * decDeg;               
            } catch {
                decDeg = double.NaN;
            }

            return decDeg;
        }

////////////////////////////////////////////////////////////////////////////////
        public static void writeToIsusFile(byte[] recordByteArray, int length = 0) {
            if (isusFileOpen == false)
                return;

            // A length of 0 means the record is NUL-terminated, so the length is the position of
            // the first zero byte. If the record starts with zero or has no zero at all, nothing
            // is written.
            if (length == 0) {
                length = Array.IndexOf(recordByteArray, (byte)0);
            }
            if (length <= 0)
                return;

            int startIndexToWrite;
            // A leading zero byte is skipped and the length is reduced by one to match. The
            // skipped byte is counted in length only when the caller passed an explicit length.
            if (recordByteArray[0] == 0)
                startIndexToWrite = 1;
            else
                startIndexToWrite = 0;
                
            // Example with an explicit length: a length of 4 and a record starting with a zero
            // byte writes 3 bytes starting at index 1.
            if (startIndexToWrite == 1)
                length--;

            isusFile.Write(recordByteArray, startIndexToWrite, length);
        }
////////////////////////////////////////////////////////////////////////////////
        public static void writeToDuraFile(byte[] recordByteArray, int length = 0) {
            if (duraFileOpen == false)
                return;

            // Same length rules as writeToIsusFile. With length 0 and record bytes [0x41, 0x42,
            // 0x00], length becomes 2 and both bytes are written.
            if (length == 0) {
                length = Array.IndexOf(recordByteArray, (byte)0);
            }
            if (length <= 0)
                return;

            int startIndexToWrite;
            if (recordByteArray[0] == 0)
                startIndexToWrite = 1;
            else
                startIndexToWrite = 0;
                
            if (startIndexToWrite == 1)
                length--;

            duraFile.Write(recordByteArray, startIndexToWrite, length);
        }
////////////////////////////////////////////////////////////////////////////////
        public static void WriteErrorCount(uint errorCount, MSC.SampleMode mode) {
            // Only the DuraFET and ISUS modes write anything; any other mode falls through and
            // does nothing. A count of 0 writes a "#" note instead of a count line.
            switch (mode) {
                case MSC.SampleMode.DuraFET:
                    if (!duraFileOpen)
                        return;
                    if (errorCount == 0)
                        sbTemp.Clear().Append("# No error records to log.\r\n");
                    else
                        sbTemp.Clear().Append("Count of DURA errors: ").Append(errorCount).Append("\r\n");
                    duraFile.Write(SafeEncoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
                    break;
                case MSC.SampleMode.ISUS:
                    if (!isusFileOpen)
                        return;
                    if (errorCount == 0)
                        sbTemp.Clear().Append("# No error records to log.\r\n");
                    else
                        sbTemp.Clear().Append("Count of ISUS errors: ").Append(errorCount).Append("\r\n");
                    isusFile.Write(SafeEncoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
                    break;
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void writeErrorRecord(byte[] bytes, MSC.SampleMode mode) {
            // The record bytes are decoded to text and encoded again before writing, and go to the
            // file that matches the mode. Other modes are ignored, as is a file that is not open.
            switch (mode) {
                case MSC.SampleMode.DuraFET:
                    if (!duraFileOpen)
                        return;
                    sbTemp.Clear().Append(SafeEncoding.UTF8.GetChars(bytes));
                    duraFile.Write(SafeEncoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
                    break;
                case MSC.SampleMode.ISUS:
                    if (!isusFileOpen)
                        return;
                    sbTemp.Clear().Append(SafeEncoding.UTF8.GetChars(bytes));
                    isusFile.Write(SafeEncoding.UTF8.GetBytes(sbTemp.ToString()), 0, sbTemp.Length);
                    break;
            }
        }
////////////////////////////////////////////////////////////////////////////////
        public static void clearFileQueue() {
            // Safe to call before openNewMsgFile has created the queue; in that case it does
            // nothing.
            if (_fileQ == null)
                return;
            _fileQ.Clear();
        }

    }
}
