using System;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using System.Threading;
using SWModules;
using GHI.IO;
using GHI.Pins;
using GHI.IO.Storage;

namespace HWModules
{
    //*************************************************************************
    // EngrLogger: The EngrLogger consist of a set of static members to manage
    //  log file I/O.  The static init member initializes needed
    //  variables.
    //    hw_easyFATProfileLogger.cs Date: 10/4/2010
    //
    // Elements:
    //  public VolumeInfo sdVol - file system for disk
    //  private bool SDMounted - is the SD card mounted AND available
    //  public bool engFileOpen - is the engLogFile open
    //  private System.IO.FileStream engrLogFile - engineering data file
    //  private static DateTime timeNow - time recorded on any file write
    //  private static StringBuilder columnName[] - hdr names
    //  private static StringBuilder columnType[] - hdr types
    //  public delegate void SendLineDelegate(StringBuilder sb);
    //  public static event SendLineDelegate SendConsoleLine - send a console msg
    //  public static bool init(StringBuilder currentstate) - initializes EngrLogger
    //  public static void writeToColumns(params object[] values) - write values
    //  public static void getDirectory() - parses the run's data/ directory on uSD card
    //  public static void closeEngrLogFile()
    //  public static void openNewEngFile()
    //

    public static class EngrLogger
    {
        private const string FmtDate = "dd-MMM-yyyy";
        private const string FmtTime = "HH:mm:ss.fff";

        //bluetooth verbosity setpoint for mission logging
        // 0=none; 1=normal; 3=abbreviated
        private const int BTVerbositySetPoint = 1;

        private const int numFilesToGet = 20;
        //-------
        //Variables that DON'T depend on language literals
        public static VolumeInfo sdVol;
        private static FileStream engrLogFile;
        public static bool engFileOpen
        {
            get;
            private set;
        }
        private static DateTime timeNow;
        private static bool SDMounted;

        public static event SendLineDelegate SendConsoleLine;

        public static StringBuilder CurrentState
        {
            get { return _currentState; }
            // The setter copies the text into the one shared builder, so the returned reference
            // stays the same for as long as the program runs.
            set { _currentState.Clear().Append(value); }
        }

        private static StringBuilder columnNames = new StringBuilder();
        private static StringBuilder columnTypes = new StringBuilder();
        private static StringBuilder sbTemp = new StringBuilder(4096);
        private static StringBuilder sbWrite = new StringBuilder(4096);
        private static Object loggerLock = new Object();
        private static byte[] writeArray = new byte[4096];   // Use for file writes
        private static char token = '\t';
        private static StringBuilder[] columnName = new StringBuilder[EngrLiterals.NumColumns];
        private static StringBuilder[] columnType = new StringBuilder[EngrLiterals.NumColumns];
        private static readonly StringBuilder _currentState = new StringBuilder(32);

        // file management fields...
        private static GHI.Processor.Register resetControllerStatus = 
            new GHI.Processor.Register(0xfffffe04);  // address of reset controller status register.

        public static StringBuilder[] sbFileNames = new StringBuilder[numFilesToGet];

        public static StringBuilder fileName = new StringBuilder(128);
        public static StringBuilder dirName = new StringBuilder(128);
        public static int dirNameCount = 1;
        public static StringBuilder fileNameBase = new StringBuilder(128);
        public static int numFilesOnDisk = 0;



        private static void debugLine(StringBuilder sb)
        {
        }

        //*****************************************************************
        // init(): Set up the engineering log file, write headers. 
        //         
        // Inputs:
        //   currentstate - text of the current state
        // Returns true if successful, false otherwise
        public static bool init(StringBuilder currentstate)
        {
            int i;

            CurrentState = currentstate;

            SDStorage dev = SDStorage.Instance;

            // Attaching the empty handler means SendConsoleLine is never null after init. It is
            // added again on every init call.
            SendConsoleLine += new SendLineDelegate(debugLine);
            SafeEncoding.Notify += new EncodingNotifier(EncoderNotification);

            // The header arrays are refilled on each init. The column count, 54, sets how many
            // tab-separated fields every data row has.
            for (i = 0; i < columnName.Length; i++)
            {
                columnName[i] = new StringBuilder(32);
                columnType[i] = new StringBuilder(32);
            }
            
            EngrLiterals.CreateEngrHeaderLines(columnName, columnType);

            columnNames.Clear();
            columnTypes.Clear();

            // The joined header lines end each name with a tab, and they are written verbatim as
            // the first two lines of every new file.
            for (i = 0; i < columnName.Length; i++)
            {
                columnNames.Append(columnName[i]);
                columnNames.Append(token);
                columnTypes.Append(columnType[i]);
                columnTypes.Append(token);
            }
            columnNames.Append("\r\n");
            columnTypes.Append("\r\n");

            for (i = 0; i < numFilesToGet; i++) sbFileNames[i] = new StringBuilder(128);


            sdVol = new VolumeInfo("\\SD");

            // This is set without checking the card; the test at the end of init asks whether the
            // log file opened.
            SDMounted = true;

            // The directory must exist before openNewEngFile, because the file path is built from
            // dirName.
            CreateDirName();
            openNewEngFile();

            // report reset controller status register contents to engineering log...
            uint status = resetControllerStatus.Value;
            sbTemp.Clear().Append("Reset Controller Status Register Value = ");
            sbTemp.Append(status.ToString());
            // A single-argument call, so this is logged as a dated note.
            writeToColumns(sbTemp);
            sbTemp.Clear().Append("File Name = ");
            sbTemp.Append(fileName);
            writeToColumns(sbTemp);

            printVolInfo();

            sbTemp.Clear().Append("PlatVel PID K = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.K.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID Ti = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.Ti.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID Td = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.Td.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID Tf = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.Tf.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID Tt = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.Tt.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID B = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.B.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID uLow = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.uLow.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID uHigh = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.uHigh.ToString());
            writeToColumns(sbTemp);

            sbTemp.Clear().Append("PlatVel PID h = ");
            sbTemp.Append(BuoyancyEngine.PlatVel.h.ToString());
            writeToColumns(sbTemp);
  
            if (SDMounted && engFileOpen)
            {
                sbTemp.Clear().Append("Engr Logger Initialized");
                // Verbosity 1 meets the setpoint, so this line is also echoed to the console.
                writeToColumns(BTVerbositySetPoint, sbTemp);
                return true;
            }
            else
            {
                sbTemp.Clear().Append("***ERROR: Engr Logger Failed to Initialize");
                writeToColumns(BTVerbositySetPoint, sbTemp);
                return false;
            }

        }// init


        public static void BTSendLine(StringBuilder msg)
        {
            if (SendConsoleLine != null) SendConsoleLine(msg);
        }

        //*****************************************************************
        // Comment(): Write a string to an eng file as a comment
        //
        // Inputs:
        //  str - string containing the message
        public static void Comment(string msg)
        {
            writeToColumns(msg);
        } // Comment

        //*****************************************************************
        // Comment(): Write a string to an eng file as a comment
        //
        // Inputs:
        //  str - string containing the message
        public static void Comment(int btVerbosity, string msg)
        {
            writeToColumns(btVerbosity, msg);
        } // Comment


        //////////////////////////////////////////////////////////////////////
        /// engineering log file routines...

        //**************************************************************
        // writeToColumns: Write a quantity of values to their respective 
        // engineering log columns.  Typically called from a tick event dispatch.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void writeToColumns(params object[] values)
        {
            writeToColumns(1, values);
        }

        //**************************************************************
        // writeToColumns: Write a quantity of values to their respective 
        // engineering log columns.  Typically called from a tick event dispatch.
        // A single value is written as a note; otherwise values are an
        // alternating sequence of column number and data.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void writeToColumns(int BTVerbosity, params object[] values)
        {
            if (values == null) return;

            try
            {
                // The time is stored in a static field because the catch below reuses it to stamp
                // its error note.
                timeNow = DateTime.Now;
                
                // Every record, notes included, starts with '$' and a tab.
                sbWrite.Clear().Append('$');
                sbWrite.Append(token);

                // A single value is treated as a free-text note: it gets the '$' marker, date,
                // time and current state, and is not looked up against column numbers.
                if (values.Length == 1)
                {
                    sbWrite.Append(timeNow.ToString(FmtDate));
                    sbWrite.Append(token);
                    sbWrite.Append(timeNow.ToString(FmtTime));
                    sbWrite.Append(token);
                    sbWrite.Append(SV.CurrentState);
                    sbWrite.Append(token);
                    sbWrite.Append(values[0]);
                }
                else
                {
                    int lastValueIndex = values.Length - 1;
                    try
                    {
                        // Walks every header column in order and emits one tab per column, whether
                        // or not a value was supplied. This keeps each data row aligned with the
                        // header lines written by openNewEngFile.
                        for (int columnNum = 0; columnNum < columnName.Length; columnNum++)
                        {
                            // Values come as (column, data) pairs. The loop stops before the last
                            // index, so an odd trailing value is never read as a column number.
                            // Example: 5 values are read as pairs at 0 and 2, and values[4] is
                            // ignored.
                            for (int valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                            {
                                // The column number is taken by an int unbox (an int-based enum
                                // unboxes too). Any other value in an even position throws, and
                                // the inner catch then replaces the whole record with a dated
                                // error note.
                                if ((int)values[valueNum] == columnNum)
                                {
                                    if (columnNum == (int)EngrLiterals.ColumnNums.DateTime) // time in two pieces
                                    {
                                        // Column 0 takes the DateTime passed in, not the current
                                        // time, and it fills two fields: date, then time. The
                                        // header therefore must also give column 0 two fields.
                                        timeNow = (DateTime)values[valueNum + 1];
                                        sbWrite.Append(timeNow.ToString(FmtDate));
                                        sbWrite.Append(token);
                                        sbWrite.Append(timeNow.ToString(FmtTime));
                                    }
                                    else if (columnNum == (int)EngrLiterals.ColumnNums.CurrentState) // Current State
                                    {
                                        sbWrite.Append(SV.CurrentState);
                                    }
                                    else if (columnNum == (int)EngrLiterals.ColumnNums.Notes) //Notes
                                    {
                                        sbWrite.Append(values[valueNum + 1]);
                                    }
                                    else if (columnNum == (int)EngrLiterals.ColumnNums.MissionComplete)
                                        sbWrite.Append(values[valueNum + 1]);

                                    else if (columnNum == (int)EngrLiterals.ColumnNums.Error || // string
                                        columnNum == (int)EngrLiterals.ColumnNums.parseErrorLine ||
                                        columnNum == (int)EngrLiterals.ColumnNums.subsurfaceEvent ||
                                        columnNum == (int)EngrLiterals.ColumnNums.GPSHeader ||
                                        columnNum == (int)EngrLiterals.ColumnNums.GPSFix ||
                                        columnNum == (int)EngrLiterals.ColumnNums.FNU)
                                    {
                                        // These columns must be passed a byte[] and are decoded
                                        // with SafeEncoding. Passing a string here throws the cast
                                        // error and ends in the catch below.
                                        sbWrite.Append(SafeEncoding.GetChars((byte[])values[valueNum + 1]));
                                    }
                                    else
                                    {
                                        if (values[valueNum + 1] is double)
                                            sbWrite.Append(((double)values[valueNum + 1]).ToString("f6"));
                                        else if (values[valueNum + 1] is int)
                                            sbWrite.Append((int)values[valueNum + 1]);
                                    }
                                    // Only the first pair that names this column is used. Later
                                    // duplicates for the same column are ignored.
                                    break;
                                }
                            } // value loop
                            sbWrite.Append(token); // separator
                        } // column loop
                    }
                    catch
                    {
                        sbWrite.Append(timeNow.ToString(FmtDate));
                        sbWrite.Append(token);
                        sbWrite.Append(timeNow.ToString(FmtTime));
                        sbWrite.Append(token);
                        sbWrite.Append(SV.CurrentState);
                        sbWrite.Append(token);
                        sbWrite.Append("[ERROR] putting values in columns in EngrLogger.writeToColumns");
                    }
                } // else

                // Any CR or LF inside a value is replaced by a space, so one call always produces
                // one line in the file. terminateSBWrite adds the real line end afterwards.
                sbWrite.Replace('\r', ' '); // sanitize the eng log file
                sbWrite.Replace('\n', ' ');

                if (MissionConfig.DebuggerVerbosityLevel > 3) Debug.Print(sbWrite.ToString());

                terminateSBWrite();

                
                if (SDMounted)
                {
                    // writeArray is fixed at 4096 bytes. A record whose UTF-8 size is larger makes
                    // the copy throw, and the outer catch then handles it.
                    Array.Clear(writeArray, 0, writeArray.Length);
                    byte[] recordBytes = Encoding.UTF8.GetBytes(sbWrite.ToString());
                    Array.Copy(recordBytes, writeArray, recordBytes.Length);
                    try
                    {
                        // If the file was never opened, or has been closed, this write throws and
                        // the line goes only to the console and the debug output.
                        engrLogFile.Write(writeArray, 0, recordBytes.Length);
                        // Console echo happens only after a successful file write and only when
                        // the caller's verbosity reaches the setpoint. The one-argument overload
                        // passes 1, which meets the setpoint of 1.
                        if (BTVerbosity >= BTVerbositySetPoint)
                            if (SendConsoleLine != null) SendConsoleLine(sbWrite);
                    }
                    catch
                    {
                         sbTemp.Clear().Append("[ERROR] No File Open: ");
                         sbTemp.Append(sbWrite);
                         if (SendConsoleLine != null) SendConsoleLine(sbTemp);
                       
                         Debug.Print(sbTemp.ToString()); 
                    }
                }
                else
                {
                    sbTemp.Clear().Append("No SD: ");
                    sbTemp.Append(sbWrite);
                    if (SendConsoleLine != null) SendConsoleLine(sbTemp);
                    
                    Debug.Print(sbTemp.ToString());
                }
            }
            catch
            {
                 sbTemp.Clear().Append("[ERROR] in EngrLogger.WriteToColumns ");
                 sbTemp.Append(sbWrite);
                 // The error text replaces sbWrite so the next call does not keep the partial
                 // record. The record itself is not written to the file.
                 sbWrite.Clear().Append(sbTemp); // log the error
                 if (SendConsoleLine != null) SendConsoleLine(sbTemp);
                 Debug.Print(sbTemp.ToString());
            }
        }//WrtToColumns
 
       
        //*****************************************************************
        //terminateSBWrite(): Completes a sbWrite record.  Removes tab
        //separators from the end of a record and terminates the line(s)
        //with the proper line terminator characters.
        private static void terminateSBWrite()
        {
             // Scans back from the last character and removes trailing tab separators, so a record
             // whose final columns had no value does not end in empty fields. It stops at index 1,
             // so the leading '$' is always kept.
             for (int i = (sbWrite.Length - 1); i > 0; i--)
             {
                 if (sbWrite[i] == token)
                     sbWrite.Remove(i, 1);
                 else
                 {
                     break;
                 }
             }
             sbWrite.Append("\r\n");
        }// terminateSBWrite


        private static void printVolInfo()
        {
            sbTemp.Clear().Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            // This passes two values, an enum and a StringBuilder, so they are handled as a
            // column/data pair: the boxed enum unboxes to its int column number and the text goes
            // into the Notes column.
            writeToColumns(EngrLiterals.ColumnNums.Notes, sbTemp);

            sbTemp.Clear().Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            writeToColumns(EngrLiterals.ColumnNums.Notes, sbTemp);
        }

        //*****************************************************************
        //getDirectory: Reads the run's data directory (dirName) within the SD drive.  On serial
        //console logger, the sorted file list comes up.
        public static void getDirectory()
        {

            sbTemp.Clear().Append(dirName);
            string[] fileList = Directory.GetFiles(sbTemp.ToString());
            sbTemp.Clear().Append("Processing GETDIR Console message");
            writeToColumns(sbTemp);
            FileInfo fileInfo;
            
            numFilesOnDisk = fileList.Length;

            int fileNum = 19;
            // Only the newest numFilesToGet entries are reported. Example: 25 files gives start 5,
            // and indexes 5 through 24 map to file IDs 19 down to 0, so ID 0 is the last entry in
            // the list.
            int start = numFilesOnDisk - numFilesToGet;
            if (start < 0) start = 0;
            if (numFilesOnDisk > 0)
            {
                for (int didx = start; didx < numFilesOnDisk; didx++)
                {
                    try
                    {
                        fileNum = numFilesOnDisk - (didx + 1);
                        fileInfo = new FileInfo(fileList[didx]);
                        sbFileNames[fileNum].Clear().Append(fileList[didx]);
                        sbTemp.Clear().Append("File ID = " + fileNum.ToString() + " File Name = " +
                            fileInfo.Name + "  Creation Date = " +
                            fileInfo.CreationTime.ToString() + "  Length = " +
                            fileInfo.Length.ToString()+ "  FileNum = " + didx.ToString());

                        Debug.Print(sbTemp.ToString());
                        sbTemp.AppendLine();

                        if (SendConsoleLine != null) SendConsoleLine(sbTemp);

                        

                    }
                    catch
                    {
                        writeToColumns("[ERROR] in getDir get FileInfo");
                    }
                }
            }
            else
            {
                sbTemp.Clear().Append("No files on disk!");
                Debug.Print(sbTemp.ToString());
                sbTemp.AppendLine();
                if (SendConsoleLine != null) SendConsoleLine(sbTemp);

            }
        }// getDir

        //*****************************************************************
        public static void closeEngrLogFile()
        {
            if (engFileOpen)
            {
                engrLogFile.Flush();
                engrLogFile.Close();
                sdVol.FlushAll();
            }
            // The flag is cleared even when no file was open, so calling this twice does nothing
            // the second time.
            engFileOpen = false;
        } //closeEngrLogFile

        //*****************************************************************
        public static void openNewEngFile()
        {
            if (engFileOpen) closeEngrLogFile();

            timeNow = System.DateTime.Now;

            try
            {
                fileName.Clear();
                fileName.Append(dirName);
                fileName.Append(MissionConfig.PlatformName);
                fileName.Append('.');
                // The file number is the next profile number, padded to three digits. Example:
                // ProfileNum 6 gives ".007". fileNameBase keeps the path without the ".eng"
                // ending.
                fileName.Append((SV.ProfileNum + 1).ToString("d3"));
                fileNameBase.Clear();
                fileNameBase.Append(fileName);
                fileName.Append(".eng");

                // Reopening an existing name (a new file after `date` keeps the folder and the
                // profile number) continues it after its old content.
                engrLogFile = new FileStream(fileName.ToString(), FileMode.Append, FileAccess.Write);

                if (!engrLogFile.CanWrite)
                {
                    throw new System.IO.IOException("Cannot Open ENG File:" + fileName);
                }

                // allow drive to recover after mounting...
                Thread.Sleep(100);

                lock (loggerLock)
                {
                    // The write length is the character count, which matches the byte count only
                    // for ASCII header text.
                    engrLogFile.Write(Encoding.UTF8.GetBytes(columnNames.ToString()), 0, columnNames.Length); 
                    engrLogFile.Write(Encoding.UTF8.GetBytes(columnTypes.ToString()), 0, columnTypes.Length); 
                }

                sbTemp.Clear().Append("Opened new engr log file: ");
                sbTemp.Append(fileName);
                // This runs before engFileOpen is set to true, but it does not depend on that
                // flag, because writeToColumns only checks SDMounted.
                writeToColumns(sbTemp);
                engFileOpen = true;
            }
            catch(Exception ex)
            {
                sbTemp.Clear().Append(ex);
                if (SendConsoleLine != null) SendConsoleLine(sbTemp);
                if (engrLogFile != null) engrLogFile.Close();
                engFileOpen = false;
            }

        }//openNewEngFile

        private static void CreateDirName()
        {
            timeNow = System.DateTime.Now;

            dirName.Clear();
            dirName.Append(sdVol.RootDirectory);
            dirName.Append(@"\data\");
            // Parts are not zero-padded. Example: 9:05:03 on 4 March 2015 gives "2015-3-4T9-5-3".
            // Dashes replace colons because colons are not allowed in FAT names.
            dirName.Append(timeNow.Year.ToString());  // creates date time format yyyy-mm-ddThh:mm:ss
            dirName.Append("-");                      // for url strings
            dirName.Append(timeNow.Month.ToString());
            dirName.Append("-");
            dirName.Append(timeNow.Day.ToString());
            dirName.Append("T");
            dirName.Append(timeNow.Hour.ToString());
            dirName.Append("-");
            dirName.Append(timeNow.Minute.ToString());
            dirName.Append("-");
            dirName.Append(timeNow.Second.ToString());
            dirName.Append(@"\");

            // When the timestamped folder already exists, a numbered subfolder is added under it.
            // dirNameCount is never reset, so more than 9 such collisions throw, which makes init
            // fail.
            if (Directory.Exists(dirName.ToString()))
            {
                dirName.Append(dirNameCount.ToString());
                dirName.Append(@"\");
                dirNameCount++;
                if (dirNameCount > 10)
                {
                    throw new IOException("Too many directories with same name:" + dirName);
                }
                Directory.CreateDirectory(dirName.ToString());
            }
            else
                Directory.CreateDirectory(dirName.ToString());
        }

        static void EncoderNotification(StringBuilder sb)
        {
            writeToColumns(sb);
        }


    }//EngrLogger
}
