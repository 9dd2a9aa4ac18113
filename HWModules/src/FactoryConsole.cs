/*
 * Runs a command console over one serial port. Typed bytes are echoed, collected into a line,
 * split into tokens and passed to handlers for SD card file work, Zmodem transfer, power
 * switching, serial passthrough, clock setting and buoyancy hardware tests. The caller polls read
 * or readUntilLN; a line terminator calls gotCommand, which decodes the line and hands it to
 * ProcessCommand. ProcessCommand fills cmdtok, picks a handler that reads its arguments from there
 * and answers through writeLine, then shows the prompt again. The receive buffer, the token array
 * and the working directory pwDir are shared by all handlers, and the filesystem commands set
 * pwDir up on first use through initFileSystem. While modeCMD is COM, input bytes go to a
 * passthrough port instead of the line buffer.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using GHI.IO.Storage;
using GHI.Usb.Client;
using GHI.Processor;
using HWModules;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using Zmodem;
using SWModules;

namespace HWModules{
    /// <summary>
    /// Holds the state of one console on one port. Handlers run from inside readUntilLN or read, so
    /// the next line is not read until the current handler returns.
    /// </summary>
    public class FactoryConsole{
        //Bunch of User Test Enums
        private enum UT{Iridium,Rudics,Ctd,Optode,Pump,Elmo,Pth,Flbb,Gps,Watchdog,EMonBatt,EMonPump,Msc,IncBuoy,DecBuoy,FileFlood,SurfaceOps,DualLead,MotorizedValve,
            BellowsPosition,Unknown,Ocr};


        // Class Defines for Various Commands supported by this class
        public enum CMD {HELP,PWD,DIR,SCAN,CD,MKDIR,CP,RM,MV,SZ,RZ,COM,REBOOT,POW,DATE,CPF, SLEEP, CHARGEMON, UNKNOWN, READSTRINGPOT, VALVE, PUMP,PUMPMON, TOUCH,ENABLE,DISABLE,MASSSTORAGE,STATUS};
        /// <summary>
        /// Equals COM while a passthrough session is open, which makes readUntilLN forward
        /// keystrokes. It goes back to UNKNOWN on Ctrl-C or on a write error.
        /// </summary>
        public CMD modeCMD {get; protected set;}
        /// <summary>
        /// Starts false. The word "$$$" sets it to true and "exit" sets it back to false.
        /// </summary>
        public bool Enabled {get; protected set;}

        private const bool GC_LOCALECHO = true;
        /// <summary>
        /// Passed to Split as the count, so a line yields at most ten tokens and the tenth keeps
        /// the rest of the line unsplit.
        /// </summary>
        private const byte GC_MAXTOKENS = 10;
        private const byte GC_MAXFILEN = 255; //max filename legth for io
        private const int GC_MAXPATHL = 4095; //max full path length for io
        private const int GC_MAXMESSAGESIZE = 4095;     //arbitrary max message size
        /// <summary>
        /// Spaces and commas both separate tokens, so "cp a,b" parses the same as "cp a b".
        /// </summary>
        private char[]              GC_DELIMITERS = {' ', ','};

        // Buffers for En/Decoding
        private System.Text.StringBuilder   sbTemp = new System.Text.StringBuilder(GC_MAXMESSAGESIZE);
        /// <summary>
        /// Holds the decoded command line between gotCommand and ProcessCommand.
        /// </summary>
        private System.Text.StringBuilder   sbInput = new System.Text.StringBuilder(GC_MAXMESSAGESIZE); 

        //Grounded and InPort Serial
        private SerialPort sPort;               //SerialPort for command interface
        /// <summary>
        /// Set by the optional sixth com argument and kept across sessions, because
        /// ParseSerialConfig writes this field by reference. When it is false, Ctrl-C is forwarded
        /// to the device like any other byte.
        /// </summary>
        private bool closeOnEtx = true;          //Default to closing on Etx character ctrl + C
        private SerialPort comPort;             //Passthrough Port for testing
        private I2CSerialPort i2cComport;       //Passthrough Port for testing
        /// <summary>
        /// Selects which of the two passthrough objects readUntilLN writes to and closes.
        /// </summary>
        private bool isI2cPort = false;         //True for I2C Port for test
        private MotherBoard _mb;
        private LheBoard _lhe;
        private MessageQueue _messageQueue;
        private QRecord _msgQEntry;
                
        //SD Card and File System
        private SDCard sdCard;
        private VolumeInfo viSDCard;
        /// <summary>
        /// Null until initFileSystem runs. Once it is set, mass_storage_mode refuses to start.
        /// </summary>
        private SDStorage _sdStorage;

        //Tokenization of the Rx'd Command For Parsing
        private string[] cmdtok = new string[GC_MAXTOKENS];
        

        //Buffer Variables for Rx/Tx and Filessytem info
        private System.Text.StringBuilder   srcdir = new System.Text.StringBuilder(GC_MAXPATHL);
        private System.Text.StringBuilder   desdir = new System.Text.StringBuilder(GC_MAXPATHL);
        private System.Text.StringBuilder   pwDir = new System.Text.StringBuilder(GC_MAXPATHL);
        private byte[] txbuff;
        private byte[] rxbuff;
        /// <summary>
        /// Next write index in rxbuff. Readers clamp it to the last slot, so an overlong line keeps
        /// overwriting that slot instead of running past the end.
        /// </summary>
        private int rxbuffpos;
        private int bytesAvailable;

        /// <summary>
        /// Encoded once here and sent as raw bytes by printPrompt.
        /// </summary>
        private readonly byte[] prompt = System.Text.UTF8Encoding.UTF8.GetBytes("CPF> ");

        //Constructor
        public FactoryConsole(SerialPort port){
            modeCMD = CMD.UNKNOWN;
            Enabled = false;

            sPort = port;
            txbuff = new byte[GC_MAXMESSAGESIZE];
            rxbuff = new byte[GC_MAXMESSAGESIZE];

            _mb = MotherBoard.Instance;
            _lhe = LheBoard.Instance;

            rxbuffpos = 0;

            // Opens the port only if the caller left it closed, so a port that is already open is
            // used as it is.
            if(!sPort.IsOpen)
                sPort.Open();			
			_messageQueue = MessageQueue.Instance;
            // Wraps ProcessMessage in a queue record. The record is kept in a field but is not
            // posted to the queue in this constructor.
            _msgQEntry = new QRecord(ProcessMessage);
        }

        //public Init Functions        
        private void initFileSystem(){
            // Works only once: after the first call _sdStorage is non-null and later calls return
            // at once, so pwDir keeps whatever cd last set.
            if(_sdStorage != null) return;
            _sdStorage = SDStorage.Instance;

            try{
                // If the volume cannot be opened, the failure is only printed to the console.
                viSDCard = new VolumeInfo("\\SD");
            }
            catch(Exception e){
                writeLine("Can't Load SDCard:" + e.ToString());
            }  
            
            //Start in SD Card Working Dir
            pwDir.Clear();
            // Each session starts at the SD root, so relative paths in the first commands resolve
            // against it.
            pwDir.Append(viSDCard.RootDirectory);
        }

        //Commands
        public void welcomeMessage(){
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                                       
            writeLine("\r\nCoastal Profiling Float Console \r\nAssembly: " + assembly.FullName + "\r\n\r\n");
        }

        public void printPrompt(){
            sPort.Write(prompt, 0, prompt.Length);
        }

        /// <summary>
        /// The numbers match what pow accepts. Channel 20 is not listed here and switches the pump
        /// power.
        /// </summary>
        public void printPowerTable(){
            writeLine(" 1:  CTD\r\n 2:  Elmo12\r\n 3:  BT\r\n 4:  IRIDIUM\r\n 5:  MSC\r\n 6:  Optode\r\n 7:  Slot3-J2\r\n 8:  OCR\r\n 9:  FLBB\r\n 10: Open\r\n 11: Open\r\n 12: Open\r\n 13: N/A\r\n 14: BellowPos\r\n 15: GPS\r\n 16: Valve\r\n 17: I2C ISB-J4\r\n 18: I2C ISB-J5\r\n 19: SPI ISB-J6\r\n");
        }

        public void sleep(){
            int sleepTime = 1;
            
            if(cmdtok.Length < 2){
                writeLine("usage sleep <2^(n-1) Minutes [0-7]>\r\n");
                return;
            }
            
            try{
                // Accepts 1 to 7, and the sleep lasts 2^(n-1) minutes: 1 gives 1 minute, 4 gives 8
                // and 7 gives 64. A parse failure and an out-of-range value land in the same catch
                // and only print a message.
                sleepTime = int.Parse(cmdtok[1]);
                
                if(sleepTime < 1 || sleepTime > 7)
                    throw new ArgumentException("Invalid input, please choose a value between 1 and 7");
            }
            catch(Exception e){
                writeLine("Input failure for command sleep.\r\n"+e+"\r\n");
                return;
            }
            writeLine("Sleeping system for " + (int)Math.Pow(2, sleepTime - 1) + " minutes.\r\n");
            // The board receives the exponent n, not the number of minutes.
            _lhe.Sleep((byte)sleepTime);
        }

        public void touch()
        {
            FileStream outputfile = null;

            if(cmdtok.Length < 2){
                writeLine("usage touch <filename>\r\n");
                return;
            }

            // Uses the path exactly as typed, without joining it to pwDir. File.Create truncates
            // an existing file before the fixed text is written.
            outputfile = File.Create(cmdtok[1]);

            byte[] txtBuff = (new System.Text.UTF8Encoding()).GetBytes("TEST FILE");
            outputfile.Write(txtBuff, 0, txtBuff.Length);

            outputfile.Close();

            EngrLogger.Comment(" Touch: " + cmdtok[1]);
        }


        //This is Char Level Blocking
        public void read(){
            // Handles at most one byte per call: it reads the byte, echoes it back and advances
            // the position, so the caller must keep polling.
            bytesAvailable = sPort.BytesToRead;

            if(bytesAvailable > 0){
                if(rxbuffpos >= rxbuff.Length)
                    rxbuffpos = rxbuff.Length - 1;
                sPort.Read(rxbuff, rxbuffpos, 1);
                sPort.Write(rxbuff, rxbuffpos, 1);
                rxbuffpos++;
            }
            else
                return;

            // Only a carriage return (13) ends a line here; a line feed is stored like any other
            // byte.
            if(rxbuff[rxbuffpos - 1] == 13){
                gotCommand();
            }
           
        }

        /// <summary>
        /// Reads one byte into ch and also into rxbuff at rxbuffpos, which it advances. In
        /// nonblocking mode it returns false when nothing is waiting. chargemon uses it to watch
        /// for Ctrl-C.
        /// </summary>
        public bool getch(ref byte ch, bool nonblock = true){
            bytesAvailable = sPort.BytesToRead;

            if(bytesAvailable <= 0){
                if(nonblock)
                    return false;
                else
                    getch(ref ch, false);
            }

            if(rxbuffpos >= rxbuff.Length)
                rxbuffpos = rxbuff.Length - 1;

            sPort.Read(rxbuff, rxbuffpos, 1);

            //no EOL check for now
            ch = rxbuff[rxbuffpos];
            rxbuffpos++;
            
            return true;
        }
       //This is Line Level Blocking
        public void readUntilLN() {
            // The byte count is read once, so bytes that arrive during the loop wait for the next
            // call.
            bytesAvailable = sPort.BytesToRead;
            if(bytesAvailable<=0)return;

            int idx = 0;

            while(idx < bytesAvailable){
                //A full buffer keeps overwriting its last slot until the line ends
                if(rxbuffpos >= rxbuff.Length)
                    rxbuffpos = rxbuff.Length - 1;

                sPort.Read(rxbuff, rxbuffpos, 1);

                //Local Echo
                sPort.Write(rxbuff, rxbuffpos, 1);

                // In passthrough mode the byte is forwarded, not stored, and rxbuffpos is not
                // advanced. The method returns after this one byte, so any other waiting bytes are
                // left for later calls.
                if(modeCMD == CMD.COM){
                    try{
                        // Ctrl-C (0x03) ends the session only when closeOnEtx is set. The echo has
                        // already gone to the console before the byte is checked.
                        if(rxbuff[rxbuffpos] == 0x03 && closeOnEtx){
                            writeLine("CTRL-C Received, exiting program...\r\n\r\n");
                            modeCMD = CMD.UNKNOWN;      
                            
                            if(isI2cPort)
                                i2cComport.Close();
                            else
                                comPort.Close();
                        }
                        else if(isI2cPort)
                            i2cComport.WriteByte(rxbuff[rxbuffpos]);
                        else
                            comPort.WriteByte(rxbuff[rxbuffpos]);
                    }
                    catch{
                        // A failed write closes the passthrough port and returns the console to
                        // command mode.
                        writeLine("Error writing to com port, exiting com program.\r\n");
                        if(isI2cPort)
                            i2cComport.Close();
                        else
                            comPort.Close();

                        modeCMD = CMD.UNKNOWN;
                    }
                        

                    return;
                }

                rxbuffpos++;

                // A backspace removes itself and the character before it. After typing a, b and
                // backspace, rxbuffpos goes 1, 2, 3 and then back to 1, leaving only a. A
                // backspace on an empty line would take the position to -1, so it is floored at 0.
                if(rxbuff[rxbuffpos - 1] == 0x08){
                    rxbuffpos -= 2;

                    if(rxbuffpos < 0)
                        rxbuffpos = 0;
                    
                    // The echoed backspace has already moved the terminal cursor left. Writing a
                    // space and then another backspace blanks the erased character and puts the
                    // cursor back on it.
                    sPort.WriteByte(0x20); //space 
                    sPort.WriteByte(0x08); //backspace
                }
                else if(rxbuff[rxbuffpos - 1] == 0x0D || rxbuff[rxbuffpos - 1] == 0x0A){
                    gotCommand();
                }
                idx++;
            }
        }

        public void writeLine(string s){
            // Sends the string's UTF-8 bytes with no line ending added, so callers put \r\n in
            // themselves. txbuff is replaced by a new array on each call.
            txbuff = System.Text.UTF8Encoding.UTF8.GetBytes(s);
            sPort.Write(txbuff, 0, txbuff.Length);
        }

        public void writeLine(StringBuilder s){
            writeLine(s.ToString());
        }
        
        //Do the Command
        public void gotCommand(){
            // A position of 1 means only the terminator was received, so the line is empty. The
            // buffer is reset and a fresh prompt is shown.
            if(rxbuffpos == 1){
                rxbuffpos = 0;
                Array.Clear(rxbuff, 0, rxbuff.Length);
                
                writeLine("\r\n");
                printPrompt();
            }
            else{
                this.sbInput.Clear();
                try{
                    // Decoding rxbuffpos - 1 bytes drops the terminating CR or LF from the text.
                    sbInput.Append(SafeEncoding.GetChars(rxbuff, 0, rxbuffpos-1));
                    Debug.Print("GOT LINE: " + sbInput.ToString());
                    // Any exception from decoding or from a handler is swallowed by the catch
                    // below. The console keeps running, but the prompt at the end of
                    // ProcessCommand is skipped for that line.
                    ProcessCommand();
                }
                catch{
                    
                }

                // The buffer is reset on both paths, so each line starts writing at index 0.
                rxbuffpos = 0;
                Array.Clear(rxbuff, 0, rxbuff.Length);
            }
        }

        public void ProcessMessage(QRecord qRecord){

        }

        private void ProcessCommand(){
            CMD cmd = CMD.UNKNOWN;
            byte tokctr = 0;
            Array.Clear(cmdtok, 0, cmdtok.Length);
                       
            // Trimming first means leading and trailing spaces add no tokens. A line made only of
            // spaces becomes a single empty token, which decodeCommand maps to UNKNOWN.
            cmdtok = sbInput.ToString().Trim().Split(GC_DELIMITERS, GC_MAXTOKENS);
            cmd = decodeCommand(cmdtok[0]);

            foreach(string token in cmdtok){
                if(tokctr == 0){
                    //skip first tok that we already know
                }
                else{
                    Debug.Print("GOT TOK: " + token);
                    tokctr++;
                }
            }

            // Puts the handler's output on its own line below the echoed command.
            writeLine("\r\n"); //Newline
            switch(cmd){
                case CMD.HELP:
                    printHelp();
                    break;
                case CMD.PWD:
                    presentWorkingDirectory();
                    break;
                case CMD.DIR:
                    dir();
                    break;
                case CMD.SCAN:
                    scanFiles();
                    break;
                case CMD.CD:
                    cd();
                    break;
                case CMD.MKDIR:
                    mkdir();
                    break;
                case CMD.CP:
                    cpormv(CMD.CP);
                    break;
                case CMD.RM:
                    rm();
                    break;
                case CMD.MV:
                    cpormv(CMD.MV);
                    break;
                case CMD.SZ:
                    sz();
                    break;
                case CMD.RZ:
                    rz();
                    break;
                case CMD.COM:
                    com();
                    break;
                case CMD.POW:
                    pow();
                    break;
                case CMD.REBOOT:
                    reboot();
                    break;
                case CMD.DATE:
                    date();
                    break;
                case CMD.CPF:
                    cpfChange();
                    break;
                
                case CMD.SLEEP:
                    sleep();
                    break;
					
                case CMD.READSTRINGPOT:
                    readStringPot();
                    break;

                case CMD.TOUCH:
                    touch();
                    break;

                case CMD.VALVE:
                    valve();
                    break;

                case CMD.PUMP:
                    pump();
                    break;

                case CMD.CHARGEMON:
                    chargemon();
                    break;
                case CMD.PUMPMON:
                    monitor_pump();
                    break;
                case CMD.STATUS:
                    status();
                    break;
                case CMD.ENABLE:
                    // ENABLE and DISABLE only change the flag; they print nothing except the
                    // prompt.
                    Enabled = true;
                    break;
                case CMD.DISABLE:
                    Enabled = false;
                    break;
                case CMD.MASSSTORAGE:
                    mass_storage_mode();
                    break;

                case CMD.UNKNOWN:
                default:
                    writeLine("ERROR: Unknown CMD\r\n");
                    break;
            }
            // Printed after every handler that returns normally. mass_storage_mode never returns,
            // so no prompt follows it.
            printPrompt();
        }

        private void status()
        {
            // Reads total system voltage and current from the hotel energy monitor and prints its
            // string form, with no line ending added.
            EnergyMonitorLTC2946.EM_VandI totalSystem = EnergyMonitorHotel.Instance.getVandI();
            sbTemp.Clear().Append("STATUS: ").Append(totalSystem);
            writeLine(sbTemp);
        }

        private void chargemon(){
            MotherBoard mb = MotherBoard.Instance;

            // The 5V rail is switched on before polling and is left on when the loop ends.
            mb.Enable5V();

            Boolean continueCharging = true;
            LheBoard lhe = LheBoard.Instance;

            writeLine("Beginning Charge Monitor, press CTRL-C to end program...\r\n");
            while(continueCharging){
                // A failed poll logs an error, waits 5 s and tries again without checking the
                // keyboard. Keys are read only after a successful poll.
                if(!lhe.UpdateBatteryBank()){
                    EngrLogger.Comment("[Error] Polling Battery Pack\r\n");
                    Thread.Sleep(5000);
                }
                else{
                    //clear scren
                    writeLine("----------------\r\n");
                    lhe.PrintBatteryData();
                    Thread.Sleep(5000);

                    //exit
                    byte ch=0;
                    // Drains every waiting byte, and each byte overwrites continueCharging, so
                    // only the last one counts: Ctrl-C followed by another key keeps the loop
                    // running.
                    while(getch(ref ch,true))
                        continueCharging=(ch!=0x03);
                }
            }
        }

        private void mass_storage_mode()
        {
            // _sdStorage is set by initFileSystem, so this mode is refused once any filesystem
            // command has run in this session.
            if(_sdStorage != null)
            {
                sbTemp.Clear().Append("Cannot enter USB Mass Storage Mode, SD Card has been initialized.\r\n");
                SendLine(sbTemp);
                return;
            }

            sbTemp.Clear().Append("Entering USB Mass Storage Mode, make sure the Mode pin is set on the bulkhead...\r\n");
            SendLine(sbTemp);

            MassStorage ms = new MassStorage();
            // Makes mass storage the active USB client device before the card is opened.
            Controller.ActiveDevice = ms;
            Thread.Sleep(250);
            
            SDCard sd;
            try
            {
                sd = new SDCard();
            }
            catch
            {
                // A missing card throws out of the handler, and gotCommand swallows the exception
                // after the USB device has already been switched.
                throw new Exception("SD card not detected");
            }
            
            Thread.Sleep(250);
            // Attaches the card as logical unit 0 and then enables it, with 250 ms pauses between
            // the steps.
            ms.AttachLogicalUnit(sd, 0, " ", " ");
            Thread.Sleep(250);
            ms.EnableLogicalUnit(0);

            // Blocks this thread forever, so the console stops reading input from this point.
            Thread.Sleep(Timeout.Infinite);
        }

        private void monitor_pump(){
            EnergyMonitorPump em = EnergyMonitorPump.Instance;
            // Sends the pump's voltage and current reading to the engineering log rather than to
            // the console.
            EngrLogger.Comment(em.getVoltsAndMilliAmps().ToString());
        }

        private void cpfChange(){
            if(cmdtok.Length < 2){
                writeLine("usage: cpf <action> \r\n\t Actions: \r\n\t   GO: Start profiling operations\r\n\t   RECOVERYTRUE: Enable recovery mode\r\n\t   RECOVERYFALSE: Disable recovery mode\r\n\t   STARTDOG: Start watchdog timer\r\n\t   FAKEMTSBD: Send fase MTSBD using Iridium\r\n\t   EXIT: Halt state machine\r\n");
                return;
            }

            // Actions are matched without regard to case. The "exit" action here sets the state
            // machine to Fault, unlike the top-level "exit" word, which only clears Enabled.
            switch(cmdtok[1].ToLower()){
                case "go":
                    SV.SurfaceOpsGo = true;
                    break;
                case "recoverytrue":
                    SV.ManualProfileMode = true;
                    EngrLogger.writeToColumns(new object []{"Recovery mode set true"});
                    break;
                case "recoveryfalse":
                    SV.ManualProfileMode = false;
                    EngrLogger.writeToColumns(new object[] { "Recovery mode set false" });
                    break;
                case "startdog":
                    WatchDog.startWatchdog();
                    EngrLogger.writeToColumns(new object []{"Starting watchdog"});
                    break;
                case "fakemtsbd":
                    NAL_A3LAR.fakeMTSBD();
                    break;
                case "exit":
                    SV.CurrentState = CPFStates.Fault;
                    break;
                default:
                    writeLine("ERROR: Unknown cpf action requested\r\n");
                    break;
            }
        }

        private void date(){
            // Needs the year through the second as six numbers after the word; with fewer, it
            // prints the current time and the usage. A non-numeric field or an impossible date
            // throws before any clock is set, and gotCommand swallows the exception.
            if(cmdtok.Length < 7){
                writeLine(System.DateTime.Now.ToString() + "\r\n");
                writeLine("usage: date <year> <month> <day> <hour> <minute> <second> [NUMERIC]\r\n");
                return;
            }

            int year, month, day, hour, minute, second;

            year = int.Parse(cmdtok[1]);
            month = int.Parse(cmdtok[2]);
            day = int.Parse(cmdtok[3]);
            hour = int.Parse(cmdtok[4]);
            minute = int.Parse(cmdtok[5]);
            second = int.Parse(cmdtok[6]);

            System.DateTime now = new System.DateTime(year, month, day, hour, minute, second);
            // Sets both the running system clock and the hardware real-time clock, then opens a
            // new engineering log file after the change.
            Utility.SetLocalTime(now);
            RealTimeClock.SetDateTime(now);
            EngrLogger.openNewEngFile();
        }

        private void pow(){
            int channel = -1;
            // With no arguments it prints the table and queries channels 1 to 19 one by one; the
            // pump channel is not queried.
            if(cmdtok.Length < 3){
                writeLine("usage: pow <channel [1..19] [20=pump]> <on/off>\r\n");
                printPowerTable();
                for(int c = 1; c <= 19; c ++){
                    writeLine("CH" + c + ":" + _mb.QueryChannelPower(c) + "\r\n");    
                }
                return;
            }

            try{
                channel = int.Parse(cmdtok[1]);

                // Accepts 1 to 20. Channels up to 19 go to the motherboard and 20 goes to the pump
                // power on the LHE board.
                if(channel < 1 || channel > 20)
                    throw new ArgumentOutOfRangeException();
            }
            catch{
                writeLine("Invalid channel number: " + cmdtok[1] + "\r\n");
                return;
            }

            // The match is case-sensitive: only lowercase "on" and "off" act, and any other word
            // does nothing and prints nothing.
            if(string.Equals("on", cmdtok[2])){
                if(channel <= 19)
                    _mb.EnableChannelPower(channel);
                else
                    _lhe.EnablePumpPower(true);
            }
            else if(string.Equals("off", cmdtok[2])){
                if(channel <= 19)
                    _mb.DisableChannelPower(channel);
                else
                    _lhe.EnablePumpPower(false);
            }
        }

        private void com(){
            if(cmdtok.Length < 2){
                writeLine("usage: com <portnum [2-12]> <baudrate> <databits 8/7/6/5> <parity O/E/N/M/S> <stopbits 1/1.5/2/0> <close on ETX> \r\n\t defaults are 9600 8 N 1 1\r\n\r\n");
                return;
            }
            
            // These defaults apply to any trailing argument left out, because ParseSerialConfig
            // overwrites only the values given. For example, "com 3 9600" keeps 8 data bits, no
            // parity and one stop bit.
            int portnum = 2;
            int baud = 19200;
            int databits = 8;

            Parity parity = Parity.None;
            StopBits stopbits = StopBits.One;

            if(!ParseSerialConfig(ref portnum, ref baud, ref databits, ref parity, ref stopbits, ref closeOnEtx))
                return;

            //Use Serialports 2-6
            if(portnum <= 6){
                try{
                    comPort = new SerialPort("COM" + portnum.ToString(), baud, parity, databits, stopbits);
                
                    if(!comPort.IsOpen)
                        comPort.Open();

                    // ComPortOnDataReceived pushes bytes from the device to the console, while
                    // readUntilLN carries keystrokes the other way.
                    comPort.DataReceived += new SerialDataReceivedEventHandler(ComPortOnDataReceived);
                    isI2cPort = false;
                }
                catch(Exception e){
                    writeLine("Error Opening SerialPort " + portnum.ToString() + ":" + e.ToString() + "\r\n\r\n");
                    return;
                }
            }

            //Use I2C UART Ports [7-12, check HDW when those ports become available)
            if(portnum > 6){
                i2cComport = new I2CSerialPort("COM" + portnum.ToString(), baud, databits, parity, stopbits);
                
                i2cComport.Open();
                i2cComport.DataReceived += new UartDataReceivedEventHandler(I2CPortOnDataReceived);

                isI2cPort = true;
            }

            writeLine(closeOnEtx ? "Serial Port Connected, press CTRL-C to exit program...\r\n\r\n" : 
                                   "Serial Port Connected, reboot to exit...\r\n\r\n");

            // Set last, so passthrough mode starts only after a port has opened.
            modeCMD = CMD.COM;
        }

        /// <summary>
        /// Copies every byte waiting on the I2C passthrough port to the console, stopping early if
        /// ReadByte returns -1.
        /// </summary>
        private void I2CPortOnDataReceived(object sender, Microsoft.SPOT.EventArgs e){
            int bytesToRead = i2cComport.BytesToRead;

            if(bytesToRead == 0)
                return;

            int recv;

            for(int i = 0; i < bytesToRead; i ++){
                recv = i2cComport.ReadByte();
                
                if(recv == -1) 
                    return;
                else
                    sPort.WriteByte((byte)recv);
            }
        }

        /// <summary>
        /// Native-port counterpart of I2CPortOnDataReceived: it forwards each waiting byte to the
        /// console until ReadByte returns -1.
        /// </summary>
        private void ComPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs){
            int bytesToRead = comPort.BytesToRead;
            
            if(bytesToRead == 0) return;
            int recv;
        
            for(int i = 0; i < bytesToRead; i ++){
                recv = comPort.ReadByte();
                if(recv == -1) return;
                
                sPort.WriteByte((byte)recv);
            }
        }

        /// <summary>
        /// Walks only the tokens that are present, by index, and validates each one into its ref
        /// parameter. The first bad value prints a message and returns false, so later tokens are
        /// not parsed and com aborts. Tokens beyond index 6 are ignored.
        /// </summary>
        private bool ParseSerialConfig(ref int portnum, ref int baud, ref int databits, ref Parity parity, ref StopBits stopbits, ref bool closeOnEtx){
            for(int i = 1; i < cmdtok.Length; i ++){
                switch(i){
                    case 1: //portnum
                        try{
                            portnum = int.Parse(cmdtok[1]);
                            
                            //dont use our lf portnum
                            if(string.Equals("COM" + portnum.ToString(), sPort.PortName) || portnum < 1 || portnum > 12)
                                throw new System.ArgumentOutOfRangeException("invalid portnum");
                        }
                        catch{
                            writeLine("Invalid Portnum Specified " + cmdtok[1] + "\r\n");
                            return false;
                        }
                        break;
                    case 2: //baud
                        try{
                            baud = int.Parse(cmdtok[2]);
                        }
                        catch{
                            writeLine("Invalid Baud Rate Specified: " + cmdtok[2] + "\r\n");   
                            return false;
                        }
                        break;
                    case 3: //databits
                        try{
                            databits = int.Parse(cmdtok[3]);

                            // Only 5 to 8 data bits are accepted.
                            if(databits < 5 || databits > 8)
                                throw new System.ArgumentOutOfRangeException("invalid databits");
                        }
                        catch{
                            writeLine("Invalid Databits Specified: " + cmdtok[3] + "\r\n");
                            return false;
                        }
                        break;
                    case 4: //parity
                        try{
                            // Parity letters are matched in lowercase, so N and n both select no
                            // parity.
                            if(string.Equals(cmdtok[4].ToLower(), "n"))
                                parity = Parity.None;
                            else if(string.Equals(cmdtok[4].ToLower(), "e"))
                                parity = Parity.Even;
                            else if(string.Equals(cmdtok[4].ToLower(), "o"))
                                parity = Parity.Odd;
                            else if(string.Equals(cmdtok[4].ToLower(), "m"))
                                parity = Parity.Mark;
                            else if(string.Equals(cmdtok[4].ToLower(), "s"))
                                parity = Parity.Space;
							else
                                throw new System.ArgumentOutOfRangeException("Invalid parity");
                        }
                        catch{
                            writeLine("Invalid Parity Specified: " + cmdtok[4] + "\r\n");
                             return false;
                        }
                        break;
                    case 5: //stopbits
                        try{
                            // Parsed as a double so that 1.5 can match exactly. 0 maps to
                            // StopBits.None, and any other value throws and is reported.
                            double s = double.Parse(cmdtok[5]);
                            if(s == 1)
                                stopbits = StopBits.One;
                            else if(s == 1.5)
                                stopbits = StopBits.OnePointFive;
                            else if(s == 2)
                                stopbits = StopBits.Two;
                            else if(s == 0)
                                stopbits = StopBits.None;
                            else
                                throw new System.ArgumentOutOfRangeException("Invalid stopbits");
                        }
                        catch{
                            writeLine("Invalid Stopbits Specified: " + cmdtok[5] + "\r\n");
                            return false;
                        }
                        break;
                    case 6:
                        try{
                            int s = int.Parse(cmdtok[6]);

                            // 1 turns close-on-Ctrl-C on and 0 turns it off; anything else is
                            // rejected.
                            if(s == 1 || s == 0)
                                closeOnEtx = (s == 1);
                           else throw new ArgumentOutOfRangeException("0 or 1 for close on etx");
                        }
                        catch{
                            writeLine("Invalid CloseOnEtx Specified, use a 0 or 1\r\n");
                            return false;
                        }
                        break;

                }
                
            }
            return true;
        }

        private void mkdir(){
            initFileSystem();
            if(cmdtok.Length < 2){
                writeLine("usage: mkdir <dir>\r\n\r\n");
                return;
            }
            
            // Resolves token 1 against pwDir unless it starts with a backslash.
            changeWorkingDir(ref desdir, 1);

            //Begin Checks
            DirectoryInfo destDirInfo = null;

            try{
                if(Directory.Exists(desdir.ToString())){
                    writeLine("ERROR: directory already exists.\r\n");
                    return;
                }

                destDirInfo = Directory.CreateDirectory(desdir.ToString());

                if(destDirInfo == null){
                    writeLine("ERROR: directory creation failed.\r\n");
                    return;
                }
            }
            catch{
                writeLine("ERROR: directory creation failed.\r\n");
                return;
            }

            // The confirmation shows the new directory's creation time in UTC.
            writeLine("Directory successfully created at " + destDirInfo.CreationTimeUtc.ToString() + "\r\n");
        }

        private void rm(){
            initFileSystem();

            int offset = 0;

            if(cmdtok.Length < 2){
                writeLine("usage: rm <file> or rm -f <dir>\r\n");
                return;
            }

            // A leading '-' on token 1, whatever letter follows, moves the path to token 2 and
            // switches to deleting a directory.
            if(cmdtok[1][0] == '-')
                offset = 1;

            // A '*' at the start of token 1 deletes every file directly in pwDir rather than at
            // the resolved path, and leaves subdirectories alone. A file that cannot be deleted is
            // reported and the loop goes on.
            bool gwc = cmdtok[1][0] == '*';

            //Begin Checks 
            changeWorkingDir(ref srcdir, 1 + offset);

            try{
                if(gwc)
                {
                    string[] srcfiles = Directory.GetFiles(pwDir.ToString());
                    foreach(string srcfile in srcfiles){
                        writeLine("Deleting: " + srcfile+ "\r\n");
                        try {
                            File.Delete(srcfile);
                        } catch (IOException) {
                            writeLine("Cannot delete file.\r\n");
                        }
                    }
                    return;
                }
                else
                {
                    if(!File.Exists(srcdir.ToString()) && !Directory.Exists(srcdir.ToString()))
                    {
                        writeLine("ERROR: file/dir does not exist\r\n");
                        return;
                    }
                }
            }
            catch{
                writeLine("ERROR: file/dir does not exist\r\n");
                return;
            }

            if(offset == 0){
                try{
                    File.Delete(srcdir.ToString());
                }
                catch{
                    writeLine("ERROR: File delete failed.\r\n");
                    return;
                }
                writeLine("File(s) deleted.\r\n");
            }
            else if (offset == 1){
                try{
                    Directory.Delete(srcdir.ToString());
                }
                catch{
                    writeLine("ERROR: Directory delete failed.\r\n");
                    return;
                }
                writeLine("Directory deleted. \r\n");
            }

        }

        private void rz(){
            initFileSystem();

            writeLine("Beginning Zmodem Receive.\r\n");

            // Received files go under \SD\ regardless of pwDir. doTasks is polled until it returns
            // non-zero, and the console reads no commands meanwhile.
            ZmodemReceiver rzreader = new ZmodemReceiver(sPort, false);
            rzreader.filePrefix = "\\SD\\";

            int result = 0;
            do{
                result = rzreader.doTasks();
            }while(result == 0);
        }

        private void sz(){
            initFileSystem();
            if(cmdtok.Length < 2){
                writeLine("usage sz <srcfile>\r\n");
                return;
            }

            changeWorkingDir(ref srcdir, 1);
            
            //Begin Checks
            try{
                if(!File.Exists(srcdir.ToString())){
                    writeLine("ERROR: No such source file.\r\n");
                    return;
                }
            }
            catch{
                writeLine("ERROR: No such source file.\r\n");
                return;
            }

            // Sends the resolved file over the console port, polling doTasks until it returns
            // non-zero, then prints that result code.
            ZmodemSender szSender = new ZmodemSender(sPort, srcdir.ToString());

            int result = 0;
            do{
                result = szSender.doTasks();
            }while(result == 0);

            writeLine("Zmodem Finished... Result code: " + result + "\r\n");
        }

        private void reboot(){
            // Passing false asks for a hard reboot rather than a soft one, so this call does not
            // return to the console.
            PowerState.RebootDevice(false);
        }

        private void readStringPot(){
            BuoyancyEngine buoyEng = BuoyancyEngine.Instance;
            // The position sensor is powered before either reading is taken.
            _mb.EnableChannelPower(MotherBoard.ChannelNames.PositionSensorChannel);
                        
            int bellowADCVal = buoyEng.getBellowsADCValue();
            // uVs is the raw reading with its top bit flipped by the XOR. It is printed next to
            // the raw value shown in hex.
            int uVs = (int)(bellowADCVal ^ (0x80000000));
            double bellowsPosVal = buoyEng.getBellowsPositionStringPot(false);

            EngrLogger.Comment("\tUnit Test Bellows Position = "+bellowsPosVal.ToString("f3")+" Volts = "+uVs+" Raw = "+bellowADCVal.ToString("X"));
        }

        private void valve(){
            if(cmdtok.Length < 2){
                writeLine("usage valve <open/close>\r\n");
                return;
            }

            bool openVal = false;

            // The words are matched case-sensitively: only lowercase "open" and "close" are
            // accepted.
            if(string.Equals(cmdtok[1], "open"))
                openVal = true;
            else if(string.Equals(cmdtok[1], "close"))
                openVal = false;
            else{
                writeLine("Please enter open or close\r\n");
                return;
            }

            BuoyancyEngine buoyEng = BuoyancyEngine.Instance;
            _mb.EnableChannelPower(MotherBoard.ChannelNames.MotorizedValve);
            // Because of the pre-decrement, the loop runs at most 9 times with a 2 s sleep each,
            // capping the wait near 18 s. The valve command is sent after that whatever the
            // status.
            int attempts = 10;

            //ensure or wait for the mv to be ready
            while(--attempts > 0 && _mb.getMVReadyStatus()){
                EngrLogger.Comment("MV Not Ready");
                Thread.Sleep(2000);
            }

            if(openVal) buoyEng.openMV();
            else buoyEng.closeMV();
        }
        
        private void pump(){
            if(cmdtok.Length < 2){
                writeLine("usage: pump <jog velocity +/- =  inc/dec buoyancy>\r\n");
                return;
            }

            int speed;

            try{
                speed = int.Parse(cmdtok[1]);
            }
            catch(Exception){
                writeLine("bad int value\r\nusage: pump <jog velocity +/- =  inc/dec buoyancy> \r\n");
                return;
            }

            //Turn on power to motor
            _mb.EnableChannelPower(MotherBoard.ChannelNames.PumpMotorControllerElexChannel);
            Thread.Sleep(250);
            LheBoard lhe = LheBoard.Instance;
            lhe.EnablePumpPower(true);
            Thread.Sleep(250);
            BuoyancyEngine buoy = BuoyancyEngine.Instance;
            Thread.Sleep(250);
            buoy.initPumpMotor();

            // The sign chooses the direction and 0 stops the motor. A negative speed is passed to
            // decreaseBuoyancy unchanged and printed as its magnitude, so "pump -50" reports 50.
            if(speed == 0){
                buoy.stopMotor();
            }
            else if(speed > 0){
                buoy.increaseBuoyancy(speed, true);
                writeLine("Increasing buoyancy at "+speed+" bellows at " + buoy.getBellowsPositionStringPot(false)+"\r\n");
            }
            else if(speed < 0){
                buoy.decreaseBuoyancy(speed);
                writeLine("Decreasing buoyancy at "+(-1*speed)+" bellows at " + buoy.getBellowsPositionStringPot(false)+"\r\n");
            }
        }

        private void cpormv(CMD type){
            initFileSystem();
            int offset = 0;
            bool force = false;

            if(cmdtok.Length < 3){
                writeLine("usage: cp <src> <dest>\r\n");
                return;
            }

            // A leading '-' on token 1 turns on force and moves the source and destination to
            // tokens 2 and 3.
            offset = (cmdtok[1][0] == '-') ? 1 : 0;
            force = (offset == 1);

            changeWorkingDir(ref srcdir, 1+offset);
            
            //Begin Checks
            try{
                if(!File.Exists(srcdir.ToString())){
                    writeLine("ERROR: No such source file.\r\n");
                    return;
                }
            }
            catch{
                writeLine("ERROR: No such source file.\r\n");
                return;
            }

            changeWorkingDir(ref desdir, 2 + offset);
            // A destination with no directory part is rejected before any file is touched.
            if(Path.GetDirectoryName(desdir.ToString()) == string.Empty || 
                Path.GetDirectoryName(desdir.ToString()) == null){
                writeLine("ERROR: No such destination directory.\r\n");
                return;
            }

            //File Exists and not forcing
            try{
                // An existing destination is refused unless the force flag was given.
                if(File.Exists(desdir.ToString()) && !force){
                    writeLine(Path.GetFileName(desdir.ToString()) + ":exists, use -f flag to overwrite\r\n");
                    return;
                }
            }
            catch{
                writeLine("ERROR: No such destination directory.\r\n");
                return;
            }

            try{
                // Force is passed only to Copy; Move is called with just the two paths.
                if(type == CMD.CP)
                    File.Copy(srcdir.ToString(), desdir.ToString(), force);
                else if(type == CMD.MV)
                    File.Move(srcdir.ToString(), desdir.ToString());
            }
            catch{
                if(type == CMD.CP)
                    writeLine("ERROR: Copy Failed\r\n");
                else if(type == CMD.MV)
                    writeLine("ERROR: Move Failed\r\n");
                return;
            }

            if(type == CMD.CP)
                writeLine("1 File(s) copied.\r\n");
            else if(type == CMD.MV)
                writeLine("1 File(s) moved.\r\n");
        }

        private void cd(){
            initFileSystem();
            changeWorkingDir(ref srcdir, 1);

            //Checks
            try{
                if(!Directory.Exists(srcdir.ToString())){
                    writeLine("ERROR: No such directory.\r\n");
                    return;
                }
            }
            catch{
                writeLine("ERROR: No such directory.\r\n");
                return;
            }

            pwDir.Clear();
            // pwDir changes only after the existence check passes. "cd" with no argument resolves
            // to pwDir itself and changes nothing.
            pwDir.Append(srcdir);

            writeLine("Changed working directory to " + pwDir.ToString() + "\r\n");
        }

        private void dir(){
            initFileSystem();
            changeWorkingDir(ref srcdir, 1);

            //Checks
            try{
                if(!Directory.Exists(srcdir.ToString())){
                    writeLine("ERROR: No such directory.\r\n");
                    return;
                }
            }
            catch{
                writeLine("ERROR: Invalid Input\r\n");
                return;
            }

            string[] sourceFiles = Directory.GetFiles(srcdir.ToString());

            writeLine("\r\nFiles in " + srcdir.ToString() + "\r\n");

            for(int i = 0; i < sourceFiles.Length; i++){
                FileInfo file = new FileInfo(sourceFiles[i]);
                if(file.Exists){
                    // Sizes use integer division, so 2500 bytes shows as 2 KB and 999 shows as 999
                    // B.
                    if(file.Length > 999)
                        writeLine("\t" + Path.GetFileName(sourceFiles[i]) + "\t" + (file.Length/1000) +" KB\r\n");
                    else
                        writeLine("\t" + Path.GetFileName(sourceFiles[i]) + "\t" + file.Length + " B\r\n");
                }
            }

            // The same array is reused for subdirectories, which are printed as full paths.
            sourceFiles = Directory.GetDirectories(srcdir.ToString());

            writeLine("\r\nDirectories in " + srcdir.ToString() + "\r\n");
            
            for(int i = 0; i < sourceFiles.Length; i ++){
                writeLine("\t" + sourceFiles[i] + "\r\n");
                Debug.Print(sourceFiles.Length.ToString());
            }
        }

        private void scanFiles(){
            initFileSystem();
            changeWorkingDir(ref srcdir, 1);

            //Checks
            try{
                if(!Directory.Exists(srcdir.ToString())){
                    writeLine("ERROR: No such directory.\r\n");
                    return;
                }
            }
            catch{
                writeLine("ERROR: Invalid Input\r\n");
                return;
            }

            // Reads up to 1000 lines of a fixed file name to debug output only. The name is opened
            // as written, not through srcdir, and any failure is reported only to debug output.
            string srcfile = "2011-6-1T0-0-34.eng";

            try{
                StreamReader rdr = new StreamReader(@srcfile);

                string line;
                int filelines = 1000;
                for(int c = 0; c < filelines; c ++){
                    line = rdr.ReadLine();
                    Debug.Print(line);
                }
                rdr.Close();
            }
            catch{
                Debug.Print("Couldn't open "+srcfile);
            }
        }

        /// <summary>
        /// Builds a path into sb. A one-token command yields pwDir, a token starting with a
        /// backslash is used as it is, and any other token is appended to pwDir with a backslash.
        /// For example, pwDir "\SD" with token "logs" gives "\SD\logs".
        /// </summary>
        private void changeWorkingDir(ref StringBuilder sb, int offset){
            initFileSystem();
            sb.Clear();
            if(cmdtok.Length == 1){
                sb.Append(pwDir);
            }
            else{
                if(cmdtok[offset][0] == '\\')
                    sb.Append(cmdtok[offset]);
                else{
                    sb.Append(pwDir);
                    sb.Append("\\");
                    sb.Append(cmdtok[offset]);
                }
            }
        }

        private void presentWorkingDirectory(){
            initFileSystem();
            writeLine(pwDir.ToString() + "\r\n");
        }

        private void printHelp(){
            writeLine("AVAILABLE COMMANDS:\r\n");
            writeLine("HELP          - This message\r\n");
            writeLine("PWD           - Present Working Dir\r\n");
            writeLine("DIR           - List files in PWD\r\n");
            writeLine("CD            - Change Directory\r\n");
            writeLine("MKDIR         - Make Directory\r\n");
            writeLine("CP            - Copy\r\n");
            writeLine("RM            - Delete/Remove\r\n");
            writeLine("TOUCH         - Create a file\r\n");
            writeLine("MV            - Move\r\n");
            writeLine("SZ            - Send via ZMODEM\r\n");
            writeLine("RZ            - Receive via ZMODEM\r\n");
            writeLine("REBOOT        - Hard Reboot Processor\r\n");
            writeLine("COM           - Open an native or i2c serial port\r\n");
            writeLine("                (enable power first)\r\n");
            writeLine("POW           - Switch power on available channels.\r\n");
            writeLine("CHARGEMON     - Print status of the batteries.\r\n");
            writeLine("PUMPMON       - Read out the energymonitor for the pump\r\n");
            writeLine("SLEEP         - Sleep the system for a fixed time.\r\n");
            writeLine("READSTRINGPOT - Read the position of the bellows.\r\n");
        }

        /// <summary>
        /// Same output as writeLine for a builder.
        /// </summary>
        public void SendLine(StringBuilder builder)
        {
            writeLine (builder.ToString());
        }

        /// <summary>
        /// Matches the lowercased first token exactly against the command words. "$$$" enables,
        /// "exit" disables, "usb" enters mass storage, and an empty or unmatched word gives
        /// UNKNOWN.
        /// </summary>
        private CMD decodeCommand(string s){
            s = s.ToLower();

            if(string.Equals(s, "help"))            return CMD.HELP;    //Help
            else if(string.Equals(s, "pwd"))        return CMD.PWD;     //Present Working Directory
            else if(string.Equals(s, "dir"))        return CMD.DIR;     //List Files in Directory
            else if(string.Equals(s, "scan"))        return CMD.SCAN;     //Scan File Contents
            else if(string.Equals(s, "cd"))         return CMD.CD;      //Change Dir
            else if(string.Equals(s, "mkdir"))      return CMD.MKDIR;   //Make Directory
            else if(string.Equals(s, "cp"))         return CMD.CP;      //Copy File 
            else if(string.Equals(s, "rm"))         return CMD.RM;      //Delete File 
            else if(string.Equals(s, "mv"))         return CMD.MV;      //Move File
            else if(string.Equals(s, "sz"))         return CMD.SZ;      //Send via ZMODEM
            else if(string.Equals(s, "rz"))         return CMD.RZ;      //Receive via ZMODEM
            else if(string.Equals(s, "com"))        return CMD.COM;    //Talk thru SerialPort
            else if(string.Equals(s, "pow"))        return CMD.POW;     //Power on and off Channel
            else if(string.Equals(s, "reboot"))     return CMD.REBOOT;  //Reboot/Reset Processor    
            else if(string.Equals(s, "date"))       return CMD.DATE;    //Get and Set Date
            else if(string.Equals(s, "cpf"))        return CMD.CPF;     //cpf control
            else if(string.Equals(s, "sleep"))      return CMD.SLEEP;   //Sleep System
            else if(string.Equals(s, "chargemon"))  return CMD.CHARGEMON; //Loop on LHE board batteries
            else if(string.Equals(s, "pumpmon"))    return CMD.PUMPMON;
            else if(string.Equals(s, "status"))     return CMD.STATUS;
			else if(string.Equals(s, "readstringpot")) return CMD.READSTRINGPOT;
            else if(string.Equals(s, "touch"))      return CMD.TOUCH;
            else if(string.Equals(s, "valve"))      return CMD.VALVE;
            else if(string.Equals(s, "pump"))       return CMD.PUMP;
            else if(string.Equals(s, "$$$"))        return CMD.ENABLE;
            else if(string.Equals(s, "exit"))       return CMD.DISABLE;
            else if(string.Equals(s, "usb"))        return CMD.MASSSTORAGE;           
        
            else                                    return CMD.UNKNOWN; //Anything else
        }
    }
}
