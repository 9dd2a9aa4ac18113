using System;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Processor;
using GHI.Utilities;
using SWModules;
using SensorModules;
using System.Text;

namespace HWModules
{

    /// <summary>
    /// This is a class for using the gps on the EMP-A v2 and later boards.
    /// There should be only one instance per processor
    /// </summary>
    public class gpsUBlox: I2CPortBase
    {
        //GPS constatnts
        private const byte dPoint = 0x2e;
        private const byte comma = 0x2C;
        private const byte nullByte = 0x00;
        private const byte north = 0x4E;
        private const byte south = 0x53;
        private const byte east = 0x45;
        private const byte west = 0x57;

        public struct GPSPosition
        {
            public StringBuilder latSB ;    // $PUBX,00 latitude, use ddmm.mmmmm format
            public StringBuilder lonSB ;       // $PUBX,00 longitude, use dddmm.mmmmm format
            public int numSats ;             // $PUBX,00 numSV, number of sats in solution
            public StringBuilder gpsTimeOfFix ;
            public DateTime cpfDateTimeOfFix;
            public TimeSpan gpsTTFF;
            public StringBuilder rawMessage;
        }
        //latest position solution
        public gpsUBlox.GPSPosition latestPosition = new gpsUBlox.GPSPosition();
        MotherBoard motherboard = MotherBoard.Instance;

        /// <summary>
        /// Returns latest satellite status info 
        /// </summary>
        public struct SVStatus
        {
            public StringBuilder rawMessage;

        }

        //latest satellite status
        public gpsUBlox.SVStatus latestSVStatus = new gpsUBlox.SVStatus();


        /// <summary>
        /// Constructor of GPS class
        /// </summary>
        public gpsUBlox(I2CDevice.Configuration config, int slotNum) : base(config, slotNum)
        {
            latestPosition.latSB = new StringBuilder(16);
            latestPosition.lonSB = new StringBuilder(16);
            latestPosition.numSats = -1;
            latestPosition.gpsTimeOfFix = new StringBuilder(16);
            latestPosition.gpsTTFF = new TimeSpan(); 
            latestPosition.rawMessage = new StringBuilder(256);

            latestSVStatus.rawMessage = new StringBuilder(512);
        }//end constructor 

        /// <summary>
        /// Power up GPS
        /// </summary>
        public void powerUp()
        {
            EngrLogger.writeToColumns("Powering up GPS");
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.GPSChannel);
            gpsPowerupTime = DateTime.Now; 
        }//end powerUp method

        /// <summary>
        /// Power down GPS
        /// </summary>
        public void powerDown()
        {
            EngrLogger.writeToColumns("Powering down GPS");
            motherboard.DisableChannelPower(MotherBoard.ChannelNames.GPSChannel);
        }//end powerDown method

        static readonly byte[] commandPUBX04 = System.Text.Encoding.UTF8.GetBytes("$PUBX,04*37" + "\r\n");
        static readonly byte[] bytesPUBX04 = System.Text.Encoding.UTF8.GetBytes("UBX,04");
        static DateTime gpsPowerupTime = new DateTime(1900,1,1);
        static DateTime pubx04DateTime = new DateTime();
        static StringBuilder pubx04ReturnSB = new StringBuilder(128);
        static byte[] pubx04ReturnBytes = new byte[128];
        static TimeSpan GPSminusRTCTimeSpan = new TimeSpan();
        static TimeSpan GPSminusLocalTimeSpan = new TimeSpan();
        static TimeSpan RTCminusLocalTimeSpan = new TimeSpan();
        static TimeSpan nanTimeSpan = new TimeSpan(long.MaxValue);

        /// <summary>
        /// Sends PUBX,04 up to three times. The first response that holds "UBX,04" sets the clocks
        /// and ends the method, whatever the date it carries.
        /// </summary>
        public void synchToGPSTime() //gets "date is valid" PUBX04 message and sets RTC and local time to PUBX04
        {
            // Marks both offsets as not measured. They keep this value if no valid GPS date is
            // received.
            GPSminusRTCTimeSpan = nanTimeSpan;
            GPSminusLocalTimeSpan = nanTimeSpan;
            int hour, minute, second, day, month, year;

            for (int i=0; i<3; i++)  //loop try to synchronize
            {
                sbTemp.Clear();
                sbTemp.Append("Response to GPS PUBX04 message");
                Array.Clear(pubx04ReturnBytes, 0, pubx04ReturnBytes.Length);
                pubx04ReturnSB.Clear();
                // The returned array is the shared driver buffer. The Array.Clear above only
                // empties it before the command overwrites it anyway.
                pubx04ReturnBytes = sendI2CCmd(commandPUBX04);
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.TimeStampCol, DateTime.Now, EngrLiterals.ColumnNums.SvCpfStateCol, SV.CurrentState,
                                              EngrLiterals.ColumnNums.MessageCol, sbTemp, EngrLiterals.ColumnNums.PressureCol, SV.Pressure,
                                             EngrLiterals.ColumnNums.GPSResponseCol, pubx04ReturnBytes);
                
                if (Arrays.Contains(pubx04ReturnBytes, bytesPUBX04) >= 0)  //good response to PUBX,04 => populate PUBX04 response
                {
                    pubx04ReturnSB.Append(SafeEncoding.GetChars(pubx04ReturnBytes)) ;

                    //parse response (buffer starts at 'U' of "$PUBX")
                        //$PUBX,04,hhmmss.ss,ddmmyy,[week]...*CS<CR><LF>
                        //$PUBX,04,021522.00,181009,06:00:00*1D
                        //$PUBX,04,hhmmss.ss,ddmmyy,[timezone]*CS<CR><LF>
                        //$PUBX,04,065522.00,171222,06:00:00*18
                        //$PUBX,04,172205.00,271222,06:00:00*1F<CR><LF>
                    // timestamp according to UBlox M&NG Protocols manual

                    //note we are assuming UTC time here - for now, using zero for ms

                    hour = (pubx04ReturnSB[7] - 48) * 10 + (pubx04ReturnSB[8] - 48);
                    minute = (pubx04ReturnSB[9] - 48) * 10 + (pubx04ReturnSB[10] - 48);
                    second = (pubx04ReturnSB[11] - 48) * 10 + (pubx04ReturnSB[12] - 48);
                    day = (pubx04ReturnSB[17] - 48) * 10 + (pubx04ReturnSB[18] - 48);
                    month = (pubx04ReturnSB[19] - 48) * 10 + (pubx04ReturnSB[20] - 48);
                    // Only two year digits are sent, so the century is fixed at 2000.
                    year = 2000 + (pubx04ReturnSB[21] - 48) * 10 + (pubx04ReturnSB[22] - 48);
                    // A year before 2018 is treated as a date the receiver has not yet set. The
                    // 2009 example above would fall to the RTC branch.
                    if (year >= 2018)
                    {
                        //time of valid position from GPS
                        // Blank or partial fields give no date: taken as a bad response.
                        try { pubx04DateTime = new DateTime(year, month, day, hour, minute, second); }  // though second can be fractional, skip this now
                        catch { Utility.SetLocalTime(RealTimeClock.GetDateTime()); continue; }

                        // Synchronize the local time to the given GPS time.
                        GPSminusLocalTimeSpan = pubx04DateTime - DateTime.Now;  //calculate before setting time - not sure this is all that important to know
                        Utility.SetLocalTime(pubx04DateTime);  //set the local time = GPS time

                        sbTemp.Clear();
                        sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
                        sbTemp.Append('\t');
                        sbTemp.Append("GPS minus Local Time = ");
                        sbTemp.Append(GPSminusLocalTimeSpan.ToString());
                        SciLogger.appendToMsgFooter(sbTemp);

                        // Taken before RealTimeClock.SetDateTime for the same reason, so the
                        // logged value is the backup clock's drift.
                        GPSminusRTCTimeSpan = pubx04DateTime - RealTimeClock.GetDateTime(); //calculate before setting time
                        RealTimeClock.SetDateTime(pubx04DateTime);  //synchronize the RTC module (for important time keeping for backup)
                        RealTimeClock.GetDateTime();

                        sbTemp.Clear();
                        sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
                        sbTemp.Append('\t');
                        sbTemp.Append("GPS minus RTC Time = ");
                        sbTemp.Append(GPSminusRTCTimeSpan.ToString());
                        SciLogger.appendToMsgFooter(sbTemp);

                        sbTemp.Clear();
                        sbTemp.Append("Attempting GPS time synch, try number: ").Append(i);
                        sbTemp.Append(";  Set system time to: ").Append(pubx04DateTime);
                        EngrLogger.writeToColumns(1, sbTemp);
                    }
                    else //GPS date is uninitialized; try synchronizing local time based on RTC
                    {
                        // Read before the system clock is reset from the RTC.
                        RTCminusLocalTimeSpan = RealTimeClock.GetDateTime() - DateTime.Now;  //calculate before setting time - not sure this is all that important to know
                        Utility.SetLocalTime(RealTimeClock.GetDateTime());  //set the local time = RTC time

                        sbTemp.Clear();
                        sbTemp.Append(DateTime.Now.ToString("yyyy-MMM-ddTHH:mm:ssZ"));
                        sbTemp.Append('\t');
                        sbTemp.Append("RTC minus Local Time = ");
                        sbTemp.Append(RTCminusLocalTimeSpan.ToString());
                        SciLogger.appendToMsgFooter(sbTemp);

                        sbTemp.Clear().Append("Time from GPS <2018; Adjust from RTC: ");
                        sbTemp.Append(RealTimeClock.GetDateTime()).Append(" + ").Append(RTCminusLocalTimeSpan);
                        EngrLogger.writeToColumns(1, sbTemp);
                    }
                    return; // done synchronizing, return to calling routine
                }//end good response to PUBX,04 and parsing
                else //bad response from GPS, set local time from RTC
                {
                    // A bad response still sets system time from the RTC on every failed try. If
                    // all three tries fail, the method returns with the offsets still marked as
                    // not measured.
                    Utility.SetLocalTime(RealTimeClock.GetDateTime());  //set the local time = RTC time
                    pubx04ReturnSB.Clear();
                    pubx04ReturnSB.Append(SafeEncoding.GetChars(pubx04ReturnBytes));
                }
            }//end loop for tries: some error in reading GPS PUBX04 message, will not synchronize, return
        }//end synchToGPSTime method

        // to help avoid piling up continuous requests before GPS has powered up and has a fix, throttle it
        private static TimeSpan gpsTryTimeSpan = new TimeSpan(0, 0, 30);  // ss, # seconds to try GPS positioning after powerup
        private static DateTime gpsTryTime = new DateTime(1900, 1, 1);  // will be update, so init to 1900 projects this far in past
        private static int gpsTryNum = 0;

        /// <summary>
        /// Get latest GPS position to the latestPosition struct
        /// </summary>
        public int getGPSPosition(int maxNumTries)  //gets the numSats and updates the latestPosition variables, returns numSats on success, 0:wait, -1:need to try, -2:tried too many times
        {
            if (DateTime.Now - gpsTryTime >= gpsTryTimeSpan)  //see if it is time to try (give GPS a break initially)
            {
                sbTemp.Clear().Append("Trying GPS get position try num: ");
                sbTemp.Append(gpsTryNum.ToString()).Append(" of ");
                sbTemp.Append(maxNumTries.ToString());
                gpsPosition = this.getPUBX00Position();

                // Four satellites is the least that gives a full position and time solution. A
                // failed parse gives -1 and also lands here.
                if (gpsPosition.numSats >= 4)
                {
                    //got position, return from this routine
                    latestPosition.gpsTTFF = DateTime.Now - gpsPowerupTime;

                    EngrLogger.writeToColumns("Succesful GPS getPosition");
                    gpsTryNum = 0;
                    return gpsPosition.numSats;
                }
                else //got position, but there are too few sats; set try time and retry num and return 
                {
                    gpsTryTime = DateTime.Now;  //not to be confused with UBlox GPS timing
                    gpsTryNum = gpsTryNum + 1;
                    return -1;  
                }
            }
            else
            {
                // The try limit is only checked between tries. The call that reaches the limit
                // still returns -1, and the next call inside the 30 s gap returns -2.
                if (gpsTryNum >= maxNumTries)
                {
                    EngrLogger.writeToColumns("GPS get position exceeded max number of tries");
                    // Resetting lets a later cycle start a fresh set of tries.
                    gpsTryNum = 0;  //reset in case, over the (loooong) term of this deployment, SV regains power (battery condition)?
                    return -2;
                }
                else //max number not reached, return to try again
                {
                    return 0;
                }
            }
        }//end getGPSPosition method

        

        //GPS position variables and constants
        static byte[] pubx00ReturnBytes = new byte[128];
        static readonly byte[] commandPUBX00 = System.Text.Encoding.UTF8.GetBytes("$PUBX,00*33" + "\r\n");
        public static byte[] latBytes = new byte[16];
        public static byte[] lonBytes = new byte[16];
        public static byte[] numSatsBytes = new byte[16];
        static readonly byte[] bytesPUBX00 = System.Text.Encoding.UTF8.GetBytes("UBX,00");
        static StringBuilder pubx00ReturnSB = new StringBuilder(128);
        static byte[] fieldBytes = new byte[16] ;
        static byte[] decMinBytes = new byte[16];
        static byte[] degMinBytes = new byte[16];
        public static StringBuilder positionSB = new StringBuilder(64);

        static GPSPosition gpsPosition = new GPSPosition();

        /// <summary>
        /// Returns the latest position information
        /// </summary>
        public gpsUBlox.GPSPosition getPUBX00Position()
        {
            const int maxTries = 3;
            bool gotPUBX00 = false;

            for (int t = 0; t < maxTries;  t++)
            {
                pubx00ReturnBytes = this.sendI2CCmd(commandPUBX00);
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.TimeStampCol, DateTime.Now, EngrLiterals.ColumnNums.SvCpfStateCol, SV.CurrentState,
                                                                 EngrLiterals.ColumnNums.MessageCol, sbTemp, EngrLiterals.ColumnNums.PressureCol, SV.Pressure,
                                                                 EngrLiterals.ColumnNums.GPSResponseCol, pubx00ReturnBytes);

                //at worst, this will just lead to a misparsing
                pubx00ReturnSB.Clear();
                pubx00ReturnSB.Append(SafeEncoding.GetChars(pubx00ReturnBytes));

                // Parsing happens only when the response holds "UBX,00". Otherwise latestPosition
                // keeps its older values, and the position returned has numSats -1.
                if (Arrays.Contains(pubx00ReturnBytes, bytesPUBX00) >= 0)
                {

                    sbTemp.Clear();
                    parsePUBX00(pubx00ReturnBytes, ref latestPosition);
                    gotPUBX00 = true;
                    break; //done with loop; PUBX00 bytes available and parsed
                }
                else
                {
                    sbTemp.Clear().Append("[ERROR] Try Number: ").Append(t.ToString()).Append(";  getting GPS Position with PUBX,00");
                    EngrLogger.writeToColumns(sbTemp);
                } //end got pubx00; parse

            }//end for tries to get PUBX00 message
            sbTemp.Clear().Append("Got Position: lat = ").Append(latestPosition.latSB).Append("  lon = ").Append(latestPosition.lonSB).Append("   num sats = ").Append(latestPosition.numSats.ToString());
            EngrLogger.writeToColumns(sbTemp);
            if (!gotPUBX00)
            {
                GPSPosition noFix = latestPosition;
                noFix.numSats = -1;
                return noFix;
            }
            return latestPosition;
        }//end getPUBX00Position method

        static readonly byte[] commandPUBX03 = System.Text.Encoding.UTF8.GetBytes("$PUBX,03*30" + "\r\n");
        static readonly byte[] bytesPUBX03 = System.Text.Encoding.UTF8.GetBytes("UBX,03");
        static StringBuilder pubx03ReturnSB = new StringBuilder(512);
        static byte[] pubx03ReturnBytes = new byte[512];
        /// <summary>
        /// Tries PUBX,03 up to three times. The raw text is stored even when no try got a matching
        /// header.
        /// </summary>
        public SVStatus getSatStatus()
        {
            Array.Clear(pubx03ReturnBytes, 0, pubx03ReturnBytes.Length);
            for (int i=0; i < 3; i++)
            {
                pubx03ReturnBytes = this.sendI2CCmd(commandPUBX03);
                pubx03ReturnSB.Clear();
                pubx03ReturnSB.Append(SafeEncoding.GetChars(pubx03ReturnBytes));  //consider just printing the byte buffers

                if (Arrays.Contains(pubx03ReturnBytes,bytesPUBX03) >= 0)
                {
                    sbTemp.Clear().Append("GPS Sat Status: ").Append(pubx03ReturnSB);
                    EngrLogger.writeToColumns(sbTemp);
                    break;  //done with loop, response from GPS received
                }
                else
                {
                    sbTemp.Clear().Append("Try Number: ").Append(i.ToString()).Append(";  Error getting GPS Sat Status with PUBX,03");
                    EngrLogger.writeToColumns(sbTemp);
                }
            }
            latestSVStatus.rawMessage.Clear();
            // Copies 256 bytes, half of the 512 byte array. sendI2CCmd never fills more than 256
            // bytes.
            latestSVStatus.rawMessage.Append(SafeEncoding.GetChars(pubx03ReturnBytes,0,256));  // UGH, char count vs char buffer length, so 

            return latestSVStatus;
        }//end getSatStatus

        /// <summary>
        /// A UBX binary frame: sync bytes 0xB5 0x62, class 0x01, id 0x34, zero-length payload, then
        /// two checksum bytes.
        /// </summary>
        static readonly byte[] commandNavOrb = new byte[] { 0xB5, 0x62, 0x1, 0x34, 0x0, 0x0, 0x35, 0xA0 };
        /// <summary>
        /// Class and id as they appear in the response frame, used to recognise the reply.
        /// </summary>
        static readonly byte[] bytesNavOrb = new byte[] {0x01, 0x34};
        static StringBuilder navorbReturnSB = new StringBuilder(512);
        static byte[] navOrbReturnBytes = new byte[512];

        /// <summary>
        /// Returns the shared driver buffer, so its contents are only valid until the next command
        /// is sent.
        /// </summary>
        public byte[] getNavOrb()
        {
            Array.Clear(navOrbReturnBytes, 0, navOrbReturnBytes.Length);
            for (int i = 0; i < 3; i++)
            {
                Array.Clear(navOrbReturnBytes, 0, navOrbReturnBytes.Length);
                navOrbReturnBytes = this.sendI2CCmd(commandNavOrb);
                navorbReturnSB.Clear();
                navorbReturnSB.Append(SafeEncoding.GetChars(navOrbReturnBytes));  //consider just printing the byte buffers

                if (Arrays.Contains(navOrbReturnBytes, bytesNavOrb) >= 0)
                {
                    sbTemp.Clear().Append("GPS Sat Status: ").Append(pubx03ReturnSB);
                    EngrLogger.writeToColumns(sbTemp);
                    break;  //done with loop, response from GPS received
                }
                else
                {
                    sbTemp.Clear().Append("Try Number: ").Append(i.ToString()).Append(";  Error getting GPS Sat Status with PUBX,03");
                    EngrLogger.writeToColumns(sbTemp);
                }
            }
            latestSVStatus.rawMessage.Clear();
            latestSVStatus.rawMessage.Append(SafeEncoding.GetChars(pubx03ReturnBytes, 0, 256));  // UGH, char count vs char buffer length, so 

            return navOrbReturnBytes;
        }//end getNavOrb method


        /// <summary>
        /// A UBX frame with class 0x06, id 0x04 and a four-byte payload, ending in its two checksum
        /// bytes. Changing any payload byte requires recomputing the checksum.
        /// </summary>
        static readonly byte[] forceColdstartCmd = new byte[] {0xB5, 0x62, 0x6, 0x4, 0x4, 0x0, 0xFF, 0xB9, 0x2, 0x0, 0xC8, 0x8F};
        static byte[] coldstartReturnBytes = new byte[64];
        /// <summary>
        /// Sends once with no retries and no check of the response. The returned array is the
        /// shared driver buffer.
        /// </summary>
        public byte[] forceColdstart()
        {
            Array.Clear(coldstartReturnBytes, 0, coldstartReturnBytes.Length);
            coldstartReturnBytes = this.sendI2CCmd(forceColdstartCmd);
            return coldstartReturnBytes;
        }
        /// <summary>
        /// Parse an HPP/UBX,00 position packet 
        ///"$PUBX,00,184133.00,4041.21662,N,11140.72606,W,1665.611,G3,4.4,1.5,0.049,0.00,-0.011,,1.6,2.2,2.0,09,0,0*7C<CR><LF>
        ///byte[] 0123456789012345678901234567890123456789012345678901234567890123456789012
        ///inBytes format: 
        ///0    $
        ///1    P
        ///2    U
        ///3    B
        ///4    X
        ///5    ,
        ///6    0
        ///7    0
        ///8    ,
        ///9    Zulu_time[0] Z = Zulu_time;// "hhmmss.ss";
        ///10    Zulu_time[1] u = Zulu_time;
        ///11    Zulu_time[2] l = Zulu_time;
        ///12    Zulu_time[3] u = Zulu_time;
        ///13    Zulu_time[4] _ = Zulu_time;
        ///14    Zulu_time[5] t = Zulu_time;
        ///15    Zulu_time[6] i = Zulu_time;
        ///16    Zulu_time,[7] m = Zulu_time,[7] e =[9];
        ///17    0
        ///18    .
        ///19    0
        ///20    0
        ///21    ,
        ///22    Lat_dd[0];
        ///                Lat_dd[1];
        ///                ,//"ddmm.mmmmm";  
        ///                  Latitude[0];    Lat_mm[0];
        ///                  Latitude[1];    Lat_mm[1];
        ///                  Latitude[2];//"ddmm.mmmmm";  
        ///                  Latitude[3];//"ddmm.mmmmm";  
        ///                  Latitude[4];//"ddmm.mmmmm";  
        ///                  Latitude[5];//"ddmm.mmmmm";  
        ///                  Latitude[6];//"ddmm.mmmmm";  
        ///                  Latitude[7];//"ddmm.mmmmm";  
        ///                  Latitude[8];//"ddmm.mmmmm";  
        ///                  Latitude[9];//"ddmm.mmmmm"; 
        ///                  NS_dir;//"N/S";

        ///                  Lon_ddd[0];
        ///                  Lon_ddd[1];
        ///                  Lon_ddd[2];
        ///                  Lon_dddmm[3] = Longitude[0];
        ///                  Lon_dddmm[4] = Longitude[0];
        ///                  Longitude[1];  ,   //"ddmm.mmmmm";  
        ///                  Longitude[2];//"ddmm.mmmmm";  
        ///                  Longitude[3];//"ddmm.mmmmm";  
        ///                  Longitude[4];//"ddmm.mmmmm";  
        ///                  Longitude[5];//"ddmm.mmmmm";  
        ///                  Longitude[6];//"ddmm.mmmmm";  
        ///                  Longitude[7];//"ddmm.mmmmm";  
        ///                  Longitude[8];//"ddmm.mmmmm";  
        ///                  EW_dir; // N/S";
        /// </summary>
        public void parsePUBX00(byte[] inBytes, ref GPSPosition position)
        {

            try
            {
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 2, ref fieldBytes);  //get bytes for time
                position.gpsTimeOfFix.Clear();
                position.gpsTimeOfFix.Append(SafeEncoding.GetChars(fieldBytes));
                position.cpfDateTimeOfFix = DateTime.Now;

                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 3, ref fieldBytes);  //get bytes for lat
                position.latSB.Clear();
                position.latSB.Append(SafeEncoding.GetChars(fieldBytes));
                // Stores latitude and hemisphere joined by a tab, for example "4041.21662\tN".
                position.latSB.Append('\t');

                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 4, ref fieldBytes);  //get bytes for lat
                position.latSB.Append(SafeEncoding.GetChars(fieldBytes));

                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 5, ref fieldBytes);  //get bytes for lon
                position.lonSB.Clear();
                position.lonSB.Append(SafeEncoding.GetChars(fieldBytes));
                position.lonSB.Append('\t');

                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 6, ref fieldBytes);   //get bytes for lon
                position.lonSB.Append(SafeEncoding.GetChars(fieldBytes));

                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 18, ref fieldBytes);  //get bytes for number of sats

                // In the example the count field "09" gives 9. An empty field gives -1.
                position.numSats = bytesToInt32(fieldBytes);

                position.rawMessage.Clear();
                // Copies at most the raw message capacity, which is 256 characters.
                position.rawMessage.Append(SafeEncoding.GetChars(inBytes, 0, latestPosition.rawMessage.Capacity));
            }//try

            //if parsing fails, reset all the results to NaN.  This is so that cpfDR won't mistake
            //old good GPS fixes for new fixes
            catch
            {
                EngrLogger.writeToColumns("[ERROR] parsing GPS PUBX00 message");
                position.latSB.Clear();
                position.latSB.Append("NaN");

                position.lonSB.Clear();
                position.lonSB.Append("NaN");


                position.numSats = -1;

                //try to get message stream that was dropped into msgFooter buffer
                position.rawMessage.Clear();
                position.rawMessage.Append(SafeEncoding.GetChars(inBytes, 0, latestPosition.rawMessage.Capacity));
            }

        }//end parsePUBX00 method

        /// <summary>
        /// Convert up to four ASCII digits before the null terminator into an integer, -1 if there are none
        /// </summary>
        /// <param name="inBytes"></param>
        private int bytesToInt32(byte[] inBytes)
        {
            int convResult = 0;
            double digitMult = 1;
            int byteRange = 1;
            bool numberFound = false;  //key is to count back four from comma or null char for start, but inBytes may be shorter, so find range 
            // When the first byte is already zero, byteRange is 0 and the loop reads nothing, so
            // the result is -1.
            if (Array.IndexOf(inBytes, nullByte) > 3) byteRange = 4; else byteRange = Array.IndexOf(inBytes, nullByte);

            for (int i = byteRange-1; i > -1; i--)
            {
                if ((inBytes[i] >= '0') && (inBytes[i] <= '9'))
                {
                    // Digits are taken from right to left, each one ten times the weight of the
                    // one before. For "123" the result is 3 + 20 + 100 = 123.
                    convResult = (int)(convResult + (inBytes[i] - '0') * digitMult);
                    digitMult = digitMult * 10;
                    numberFound = true;
                }
            }//end for

            //if no numbers, return -1
            if (numberFound) return convResult; else return -1;

        }//end bytesToInt32 method

        /// <summary>
        /// The transaction arrays and byte buffers are static, so every instance shares them and
        /// calls into sendI2CCmd must not overlap.
        /// </summary>
        static I2CDevice.I2CTransaction[] cmdXaction = new I2CDevice.I2CTransaction[1] ;
        static I2CDevice.I2CTransaction[] numBytesXAction = new I2CDevice.I2CTransaction[2] ;
        readonly byte[] numBytesAddr = new byte[] { 0xFD, 0xFE };
        static I2CDevice.I2CTransaction[] readFFXAction = new I2CDevice.I2CTransaction[2] ;
        readonly byte[] ffAddr = new byte[] { 0xFF };
        static byte[] numBytesValue = new byte[2] {0, 0} ;
        static byte[] dummyReadArray = new byte[2] { 0, 0 };
        static byte[] evk7Bytes = new byte[256] ;
        static byte[] ffValue = new byte[1] ;
        /// <summary>
        /// Shared scratch text for log lines. Several methods clear and refill it, so its contents
        /// are only good until the next call.
        /// </summary>
        static StringBuilder sbTemp = new StringBuilder(128);

        /// <summary>
        /// Send a command to the GPS and return the bytes of its response
        /// </summary>
        /// <param name="command">Array of bytes containing command plus chksum</param>
        private byte[] sendI2CCmd(byte[] command)
        {
            int i;
            int numBytes;       //number of bytes to read from gps
            int bytesRead;         //counter for the number of bytes read

            //First send command to GPS to request PUBX from GPS
            cmdXaction[0] = this.CreateWriteTransaction(command);
            if (Execute(cmdXaction, 2000) == 0)
            {
                EngrLogger.writeToColumns("[ERROR] Timeout error gpsUBlox sendI2CCmd method first Execute command");
            }

            //Second, read how many bytes the GPS has in the queue

            numBytesXAction[0] = this.CreateWriteTransaction(this.numBytesAddr);
            numBytesXAction[1] = this.CreateReadTransaction(numBytesValue);

            numBytesValue[0] = 0x00;
            numBytesValue[1] = 0x00;
            // Cleared first so bytes left from a longer earlier response cannot follow a shorter
            // new one.
            Array.Clear(evk7Bytes, 0, evk7Bytes.Length);
            numBytes = 0;
            bytesRead = 0;
            // Polls the byte-count registers up to 10 times, 200 ms apart, giving the receiver
            // about two seconds plus any bus timeouts to queue its answer.
            for (int j = 0; j < 10; j++)  //I'm not sure why this is necessary, but seems to be
            {
                if (Execute(numBytesXAction, 2000) == 0)
                {
                    EngrLogger.writeToColumns("[ERROR] Timeout gpsUBlox sendI2CCmd method second Execute command");
                }
                else
                {
                    // Register 0xFD is the high byte and 0xFE the low byte of the queued count.
                    // For example 0x01, 0x2C gives 256 + 44 = 300 bytes.
                    numBytes = 256 * (int)numBytesValue[0] + (int)numBytesValue[1];
                    // Zero means nothing is queued yet. 65535 (both bytes 0xFF) is rejected as not
                    // a valid count.
                    if ((numBytes > 0) && (numBytes < 65535))
                    {
                        break;
                    }
                }
                Thread.Sleep(200);
            }
            // If no valid count arrives after all polls, nothing is read and the cleared buffer is
            // returned, so callers' header checks fail.
            if ((numBytes > 0) && (numBytes < 65535))
            {
                //Finaly third, read the bytes 1 by 1 from the GPS
                readFFXAction[0] = this.CreateWriteTransaction(this.ffAddr);
                readFFXAction[1] = this.CreateReadTransaction(ffValue);

                bytesRead = 0;
                for (i = 0; i < numBytes; i++)
                {
                    if (Execute(readFFXAction, 2000) == 0)
                    {
                        EngrLogger.writeToColumns("[ERROR] Timeout error gpsUBlox sendI2CCmd method third Execute command");
                    }
                    else 
                    {
                        // Bytes before the first 0x55 ('U') or UBX sync byte 0xB5 are dropped. This
                        // also drops the leading '$', so a stored message starts at the 'U' of
                        // "$PUBX", and the header checks look for "UBX,0n" without the '$'.
                        if (bytesRead == 0)
                        {
                            if (ffValue[0] == 0x55 || ffValue[0] == 0xB5)  //start byte expected
                            {
                                evk7Bytes[bytesRead] = ffValue[0];
                                bytesRead++;
                            }
                        }
                        else
                        {
                            // A line feed ends the read even if the count says more bytes are
                            // queued. Any remaining bytes stay in the receiver's queue for the
                            // next command.
                            if (ffValue[0] == 0x0a)  //position terminator => should be end of message
                            {
                                evk7Bytes[bytesRead] = ffValue[0];
                                bytesRead++;
                                break;
                            }
                            else
                            {
                                evk7Bytes[bytesRead] = ffValue[0];
                                bytesRead++;
                            }
                        }

                        // Stops at 256 bytes so a long response cannot overrun evk7Bytes. The rest
                        // is left unread.
                        if (bytesRead >= evk7Bytes.Length)
                        {
                            break;
                        }
                    }
                }//end for()
            }
            return evk7Bytes;
        }//end sendCmd method

    }//end gps class

    /// <summary>
    /// This class implements the singleton gpsUBlox of the board
    /// </summary>
    public sealed class GPS1 : gpsUBlox
    {

        static GPS1 instance = null;

        /// <summary>
        /// I2C address 0x42 at a 20 kHz clock, on slot 6.
        /// </summary>
        GPS1() : base(new I2CDevice.Configuration(0x42, 20), 6)
        {
        }

        /// <summary>
        /// Returns the singleton GPS1 instance for this processor
        /// </summary>
        public static GPS1 Instance
        {
            get
            {
                // Created on first use. The check is not locked, so this relies on the first
                // access coming from a single thread.
                return instance ?? (instance = new GPS1());
            }
        }
    }//end GPS1 class

}//end GPS namespace
