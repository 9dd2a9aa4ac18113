/*
 * Runs the service-mode console over a serial link. A NativeUART on COM4 at 115200 baud is built
 * with processMessage as its handler, and each received record's bytes go to
 * processConsoleCommand. Commands end in CR and take two forms: "name,value", which sets a mission
 * or simulation parameter after a range check, or a bare name, which raises SV flags, changes
 * state or starts the watchdog. powerUp attaches SendLine to EngrLogger.SendConsoleLine so log
 * output is echoed to the console, and powerDown detaches it before cutting power. One static
 * StringBuilder is reused as scratch space by every command, so its contents are overwritten on
 * each call.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using SWModules;

namespace HWModules {
    /// <summary>
    /// Class BTConsole - Owns the serial port used by the service mode console
    /// </summary>
    public sealed class BTConsole {
        public NativeUART IOPort;
        static readonly byte[] setCommandResponse = Encoding.UTF8.GetBytes("ATS10=0\r\n");
        static BTConsole instance = null;

        readonly MotherBoard motherboard = MotherBoard.Instance;

        static StringBuilder sbCommand = new StringBuilder(64);
        static StringBuilder sbInBytes = new StringBuilder(256);
        static byte[] commandBytes = new byte[64];

        BTConsole() {
            // The port is created once, in the singleton constructor. processMessage is registered
            // here as the handler for inbound records.
            IOPort = new NativeUART("BTconsole",
                      QRecordType.BTConsole,
                      processMessage, "COM4", 115200, Parity.None,
                      8, StopBits.One, 5000, 20, true, 36, 10);
        }

        /// <summary>Provides external entities access to the singleton service.</summary>
        public static BTConsole Instance {
            get {
                // The instance is created on first access and then reused, so every caller shares
                // one port.
                instance = instance == null ? new BTConsole() : instance;
                return instance;
            }
        }

        /// <summary>
        /// The finalizer only prints a message. The port is closed only through CloseConsolePort.
        /// </summary>
        ~BTConsole() {
            Debug.Print("CLOSING BTCONSOLE");
        }
        #region Descend Table Properties

        /// <summary>
        /// Only PARKTIME and PARKPRESSURE use this table. It must be assigned before either command
        /// arrives, or those commands dereference null.
        /// </summary>
        public PressureTable DescendTable;

        /// <summary>
        /// Scratch builder shared by all log and reply text in processConsoleCommand. It is cleared
        /// before each new message is built.
        /// </summary>
        static StringBuilder sbTemp = new StringBuilder(2048);
        #endregion

        #region simPressure
        static double simPressure = 0;
        #endregion

        #region uploadEngrFileNum
        /// <summary>Engineering file number to be uploaded</summary>
        public static int uploadEngrFileNum = -1;
        #endregion

        public bool IsOpen {
            get {
                return IOPort.IsOpen;
            }
        }


        public void init() {
            if (!IOPort.IsOpen) {
                IOPort.Open();
            }
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            Thread.Sleep(3000);
        }

        public void powerUp() {
            // Both steps are guarded by the power state, so calling powerUp again while powered
            // does not subscribe SendLine a second time.
            if (!motherboard.QueryChannelPower(MotherBoard.ChannelNames.BluetoothChannel)) {
                motherboard.EnableChannelPower(MotherBoard.ChannelNames.BluetoothChannel);
                EngrLogger.SendConsoleLine += SendLine;
                init();
                EngrLogger.writeToColumns("Powering up BT Module");
            }
        }

        public void powerDown() {
            if (motherboard.QueryChannelPower(MotherBoard.ChannelNames.BluetoothChannel)) {
                EngrLogger.writeToColumns("Powering down BT Module");
                // The handler is detached before power is removed, so the logger stops writing to
                // an unpowered module.
                EngrLogger.SendConsoleLine -= SendLine;
                motherboard.DisableChannelPower(MotherBoard.ChannelNames.BluetoothChannel);
            }
        }

        static readonly StringBuilder sbConsoleCommand = new StringBuilder(32);

        // EngrLogger dispatches for outbound messages to BT Console
        public void SendLine(StringBuilder sbLineToSend) {
            // The line is encoded as UTF-8 and written whole. No terminator is added, so callers
            // must include any CR/LF they need.
            byte[] lineBytes = Encoding.UTF8.GetBytes(sbLineToSend.ToString());
            IOPort.Write(lineBytes, 0, lineBytes.Length);
        }

        // EngrLogger dispatches for outbound messages to BT Console
        public void SendLine(byte[] outBytes) {
            IOPort.Write(outBytes, 0, outBytes.Length);
        }

        public void CloseConsolePort() {
            IOPort.Close();
        }

        /// <summary>
        /// Set true by the GETDIR command after getDirectory returns. Nothing in this class resets
        /// it.
        /// </summary>
        public static bool DirectoryValid { get; set; }

        /// <summary>Processes inbound Commands from the BT Console.</summary>
        public void processConsoleCommand(byte[] consoleCommandMessage) {
            int bI = -1; // bI = index to ','
            double dV = -1; // dV = value in ','
            int lI = Array.IndexOf(consoleCommandMessage, (byte)'\r');

            // lI is -1 when no CR is present, and 0 when the CR is the first byte. Both cases are
            // rejected, and only the received text is logged.
            if (lI <= 0) { // CR-termination not found or empty command
                sbTemp.Clear().Append("Received non-CR terminated Console Command: ");
                int zI = Array.IndexOf(consoleCommandMessage, (byte)0x00);
                // Without a zero byte, the whole array is treated as received text.
                if (zI < 0) zI = consoleCommandMessage.Length;
                sbTemp.Append(SafeEncoding.GetChars(consoleCommandMessage, 0, zI > 0 ? zI - 1 : 0));
                EngrLogger.writeToColumns(sbTemp);
            }
            else {
                sbTemp.Clear().Append("Processing Console Command: ");
                sbTemp.Append(SafeEncoding.GetChars(consoleCommandMessage, 0, lI));
                EngrLogger.writeToColumns(sbTemp);

                bI = Array.IndexOf(consoleCommandMessage, (byte)',');
                // Commas at index 0 or later than the CR are not handled here. A comma at index 0
                // falls through to the bare-command branch.
                if (bI > 0) {
                    sbTemp.Clear();
                    // For "$SIMP,12.5\r": bI=5 and lI=10, so the value is read from index 6 with
                    // length 10-5-1=4, giving "12.5".
                    sbTemp.Append(SafeEncoding.GetChars(consoleCommandMessage, bI + 1, lI - bI - 1));
                    try {
                        dV = double.Parse(sbTemp.ToString());
                    }
                    catch {
                        sbTemp.Clear().Append("[ERROR] parsing console command argument: ");
                        sbTemp.Append(SafeEncoding.GetChars(consoleCommandMessage, 0, lI));
                        EngrLogger.writeToColumns(sbTemp);
                        // An unparsable value returns early, so the sbConsoleCommand reset at the
                        // end is skipped.
                        return;
                    }

                    sbTemp.Clear();
                    // The name starts at index 1, so the first byte is never part of it. In the
                    // example above, chars 1..4 give "SIMP".
                    sbTemp.Append(SafeEncoding.GetChars(consoleCommandMessage, 1, bI - 1 ));
                    // ToUpper makes names case-insensitive. An unknown name with a value matches
                    // no case and gets no reply.
                    switch (sbTemp.ToString().ToUpper()) {
                        case "SIMP":
                            simPressure = dV;
                            sbTemp.Clear().Append("Sim P = ").Append(simPressure.ToString());
                            break;
                        case "UPENGR":
                            SV.UploadEngrFile = true;
                            // The cast truncates toward zero, so 3.9 becomes file 3.
                            uploadEngrFileNum = (int) dV;
                            break;
                        case "MAXPROFILES":
                            // After truncation only 1..199 pass, so 0.5 becomes 0 and is rejected.
                            if ((int)dV > 0 && (int)dV < 200) {
                                sbTemp.Clear().Append("Setting Max Number of Profiles to: ").Append(((float)dV).ToString());
                                EngrLogger.writeToColumns(sbTemp);
                                SV.MaxProfiles = (int)dV;
                            }
                            else {
                                EngrLogger.writeToColumns("MaxProfiles value out of range");
                            }
                            break;
                        case "MISSIONTIMEOUT":
                            if ((int)dV > 0 && (int)dV < 120) {
                                // The arguments are (days, hours, minutes, seconds), so a value of
                                // 5 gives five hours; 1..119 are accepted. The timed-out flag is
                                // cleared so the new limit takes effect.
                                SV.MissionTimeoutTS = new TimeSpan(0, (int)dV, 0, 0); // hours
                                SV.MissionTimedOut = false;
                                sbTemp.Clear().Append("Set MissionTimeout hours to: ").Append(SV.MissionTimeoutTS.ToString());
                                EngrLogger.writeToColumns(sbTemp.ToString());
                            }
                            else {
                                EngrLogger.writeToColumns("MissionTimeout value out of range");
                            }
                            break;
                        case "PARKTIME":
                            if ((int)dV > 0 && (int)dV < 172800) {
                                // The value is in minutes: 90 gives 01:30:00. Accepted values are
                                // 1..172799.
                                DescendTable.parkTime = new TimeSpan(0, 0, (int)dV, 0); // minutes
                                sbTemp.Clear().Append("Park time minutes to: ").Append(DescendTable.parkTime.ToString());
                                EngrLogger.writeToColumns(sbTemp);
                            }
                            else {
                                EngrLogger.writeToColumns("ParkTime value out of range");
                            }
                            break;
                        case "PARKPRESSURE":
                            // The bounds are exclusive, so exactly 4 or 300 is rejected.
                            if ((float)dV > 4 && (float)dV < 300) {
                                sbTemp.Clear().Append("Setting Park Pressure to: ").Append(((float)dV).ToString());
                                EngrLogger.writeToColumns(sbTemp);
                                DescendTable.pressure = (float)dV;
                            }
                            else {
                                EngrLogger.writeToColumns("ParkPressure value out of range");
                            }
                            break;
                    }
                }
                else {
                    sbTemp.Clear();
                    // Without a comma, the name runs from index 1 up to the byte before the CR.
                    sbTemp.Append(SafeEncoding.GetChars(consoleCommandMessage, 1, lI - 1));
                    switch (sbTemp.ToString().ToUpper()) {
                        case "GETDIR":
                            EngrLogger.getDirectory();
                            DirectoryValid = true;
                            break;
                        case "GO":
                            SV.SurfaceOpsGo = true;
                            break;
                        case "RECOVERYTRUE":
                            SV.ForceRecoveryState = true;
                            // The reason text is stored in SV and also written as a log comment.
                            SV.ForceRecoveryReason.Clear().Append("[ERROR] RECOVERYTRUE cmd from console");
                            EngrLogger.Comment(SV.ForceRecoveryReason.ToString());
                            break;
                        case "RECOVERYFALSE":
                            SV.ForceRecoveryState = false;
                            SV.ForceRecoveryReason.Clear().Append("Console set SV.ForceRecoveryState false");
                            EngrLogger.Comment(SV.ForceRecoveryReason.ToString());
                            break;
                        case "STARTDOG":
                            sbTemp.Clear().Append("Starting Watchdog");
                            EngrLogger.writeToColumns(sbTemp);
                            WatchDog.startWatchdog();
                            break;
                        case "FAKEMTSBD":
                            NAL_A3LAR.fakeMTSBD();
                            break;
                        case "SURFACEOPS":
                            sbTemp.Clear().Append("Changing State to SurfaceOps");
                            EngrLogger.writeToColumns(sbTemp);
                            SV.CurrentState = CPFStates.SurfaceOps;
                            SV.DoStateEntry = true;
                            break;
                        case "EXIT":
                            sbTemp.Clear().Append("Console Exit Requested");
                            EngrLogger.writeToColumns(sbTemp);
                            SV.DoStateEntry = true;
                            SV.CurrentState = CPFStates.Exiting;
                            break;
                        // Unknown bare commands are answered on the console itself rather than
                        // only logged.
                        default: // unknown command, report it back to the console
                            sbTemp.Clear();
                            sbTemp.Append("Invalid command, try again\r\n");
                            SendLine(sbTemp);
                            break;
                    }
                }
                // Reached after every CR-terminated command except one whose value failed to
                // parse.
                sbConsoleCommand.Clear();
                sbConsoleCommand.Append("NONE");
            }
        }

        public void processMessage(QRecord qRecord) {
            Debug.Print("Processing...");
            // This is the handler given to NativeUART. It passes the record's raw byte array
            // through unchanged.
            processConsoleCommand(qRecord.byteArray);
        }

    }

}
