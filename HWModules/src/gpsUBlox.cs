/*
 * Queries a u-blox GPS receiver over I2C with PUBX request sentences and turns the replies into
 * system time, a position and a raw satellite status. Every query goes through sendI2CCmd, which
 * writes the command, polls a two-byte length and then reads the reply one byte at a time into one
 * static 256-byte buffer. It returns that buffer and clears it on its next call. Callers look for
 * the UBX tag in the reply and retry up to three times. The retry timing for getGPSPosition and
 * all working buffers are static, so every instance shares them.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware ;
using SWModules;
using GHI.Utilities;
using GHI.Processor;

namespace HWModules
{
    public class gpsUBlox : I2CPortBase
    {
        /// <summary>
        /// Holds references to StringBuilders, so a copy of this struct, such as the one
        /// getPosition returns, shares its builders with latestPosition and changes on the next
        /// query.
        /// </summary>
        public struct GPSPosition
        {
            public StringBuilder latSB;
            public StringBuilder lonSB;
            public int numSats;
            public StringBuilder gpsTimeOfFix;
            public StringBuilder rawMessage;
        }
        public GPSPosition latestPosition = new GPSPosition();

        public struct SVStatus
        {
            public StringBuilder rawMessage;
        }
        public SVStatus latestSVStatus = new SVStatus();

        const byte dPoint = 0x2E;
        const byte comma = 0x2C;
        const byte nullByte = 0x00;

        const byte north = 0x4E;
        const byte south = 0x53;
        const byte east = 0x45;
        const byte west = 0x57;

        private static DateTime pubx04DateTime = new DateTime();
        private static StringBuilder pubx04ReturnSB = new StringBuilder(128);
        private static byte[] pubx04ReturnBytes = new byte[128];
        private static readonly byte[] commandPUBX04 = Encoding.UTF8.GetBytes("$PUBX,04*37\r\n");
        private static readonly byte[] bytesPUBX04 = Encoding.UTF8.GetBytes("UBX,04");

        /// <summary>
        /// Starting in 1900 makes the first getGPSPosition call try at once; with gpsTryNum this
        /// state is static and so shared across instances.
        /// </summary>
        private static DateTime gpsTryTime = new DateTime(1900, 1, 1);
        private static TimeSpan gpsTryTimeSpan = new TimeSpan(0, 0, 30);
        private static int gpsTryNum = 0;
        private static GPSPosition gpsPosition = new GPSPosition();

        private static StringBuilder pubx00ReturnSB = new StringBuilder(128);
        private static byte[] pubx00ReturnBytes = new byte[128];
        private static readonly byte[] commandPUBX00 = Encoding.UTF8.GetBytes("$PUBX,00*33\r\n");
        private static readonly byte[] bytesPUBX00 = Encoding.UTF8.GetBytes("UBX,00");

        private static StringBuilder pubx03ReturnSB = new StringBuilder(512);
        private static byte[] pubx03ReturnBytes = new byte[512];
        private static readonly byte[] commandPUBX03 = Encoding.UTF8.GetBytes("$PUBX,03*30\r\n");
        private static readonly byte[] bytesPUBX03 = Encoding.UTF8.GetBytes("UBX,03");

        public static byte[] latBytes = new byte[16];
        public static byte[] lonBytes = new byte[16];
        public static byte[] numSatsBytes = new byte[16];

        private static readonly byte[] numBytesAddr = { 0xFD, 0xFE };
        private static readonly byte[] ffAddr = { 0xFF };

        private static byte[] fieldBytes = new byte[16];
        private static byte[] decMinBytes = new byte[16];
        private static byte[] degMinBytes = new byte[16];

        public static StringBuilder positionSB = new StringBuilder(64);

        private static StringBuilder sbTemp = new StringBuilder(128);

        /// <summary>
        /// Allocates the builders, which a new struct leaves null; numSats of -1 marks no position
        /// yet.
        /// </summary>
        public gpsUBlox(I2CDevice.Configuration config, int slotNum) : base(config, slotNum)
        {
            latestPosition.latSB = new StringBuilder(16);
            latestPosition.lonSB = new StringBuilder(16);
            latestPosition.numSats = -1;
            latestPosition.gpsTimeOfFix = new StringBuilder(16);
            latestPosition.rawMessage = new StringBuilder(256);
            latestSVStatus.rawMessage = new StringBuilder(512);
        }

        /// <summary>
        /// Sets the system clock from the PUBX,04 reply, and the RTC too when the year is 2018 or
        /// later, trying up to three times. Whenever the reply is missing or unusable, the system
        /// clock is reloaded from the RTC instead.
        /// </summary>
        public void synchToGPSTime()
        {
            for (int i = 0; i < 3; i++)
            {
                Array.Clear(pubx04ReturnBytes, 0, pubx04ReturnBytes.Length);
                pubx04ReturnSB.Clear();

                // From here on pubx04ReturnBytes refers to the buffer sendI2CCmd returns, not its
                // own array.
                pubx04ReturnBytes = sendI2CCmd(commandPUBX04);

                if (Arrays.Contains(pubx04ReturnBytes, bytesPUBX04) >= 0)
                {
                    // Each character minus 48 ('0') gives its digit value. The indices below
                    // assume the stored reply begins with the tag UBX,04 and a comma, which puts
                    // hhmmss at 7 to 12 and ddmmyy at 17 to 22; for example "123456" gives hh =
                    // 1*10 + 2 = 12.
                    pubx04ReturnSB.Append(Encoding.UTF8.GetChars(pubx04ReturnBytes));
                    //Get date/time from NMEA message
                    int hh = (pubx04ReturnSB[7] - 48) * 10 + (pubx04ReturnSB[8] - 48);
                    int mm = (pubx04ReturnSB[9] - 48) * 10 + (pubx04ReturnSB[10] - 48);
                    int ss = (pubx04ReturnSB[11] - 48) * 10 + (pubx04ReturnSB[12] - 48);

                    int day = (pubx04ReturnSB[17] - 48) * 10 + (pubx04ReturnSB[18] - 48);
                    int month = (pubx04ReturnSB[19] - 48) * 10 + (pubx04ReturnSB[20] - 48);
                    int year = 2000 + (pubx04ReturnSB[21] - 48) * 10 + (pubx04ReturnSB[22] - 48);
                    // Only a two-digit year of 18 or more counts as valid; otherwise the system
                    // clock is loaded from the RTC.
                    if (year >= 2018)
                    {
                        //Set system clock and RTC to UTC from gps (GPS returns time in UTC)
                        try { pubx04DateTime = new DateTime(year, month, day, hh, mm, ss); }
                        catch { Utility.SetLocalTime(RealTimeClock.GetDateTime()); break; }
                        // The try above catches values DateTime rejects, such as month 13, falls
                        // back to the RTC and stops trying. On success both the system time and
                        // the RTC take the GPS time.
                        Utility.SetLocalTime(pubx04DateTime);
                        RealTimeClock.SetDateTime(pubx04DateTime);
                        RealTimeClock.GetDateTime();
                    }
                    else
                    {
                        Utility.SetLocalTime(RealTimeClock.GetDateTime());
                    }
                    break;
                }
                else
                {
                    // No tag in the reply: keep the RTC time and try again; after three such tries
                    // the RTC time stays.
                    Utility.SetLocalTime(RealTimeClock.GetDateTime());
                    pubx04ReturnSB.Clear();
                    pubx04ReturnSB.Append(Encoding.UTF8.GetChars(pubx04ReturnBytes));
                }
            }
        }




        /// <summary>
        /// Non-blocking retry step meant to be called again and again. It returns the satellite
        /// count on success, -1 after a failed try, 0 while waiting for the 30 s gap, and -2 once
        /// maxNumTries is used up. On success or -2 the counter is reset.
        /// </summary>
        public int getGPSPosition(int maxNumTries)
        {
            // Tries only once 30 s have passed since the last failed try. For example, with
            // maxNumTries 3, failures at t, t+30 and t+60 leave gpsTryNum at 3, and a call before
            // t+90 returns -2. A call that first arrives after the gap tries again instead of
            // checking the count.
            if ((DateTime.Now - gpsTryTime) >= gpsTryTimeSpan)
            {
                sbTemp.Clear();
                sbTemp.Append("Trying GPS get position try num: ");
                sbTemp.Append(gpsTryNum.ToString());
                sbTemp.Append(" of ");
                sbTemp.Append(maxNumTries.ToString());
               EngrLogger.writeToColumns(sbTemp);

                gpsPosition = getPosition();
                // Fewer than 4 satellites, including -1 from a failed parse, counts as a failed
                // try.
                if (gpsPosition.numSats >= 4)
                {   //Gottem
                    gpsTryNum = 0;
                    return gpsPosition.numSats;
                }
                else
                {   //Failed, but keep trying
                    gpsTryTime = System.DateTime.Now;
                    gpsTryNum++;
                    return -1;
                }
            }
            else
            {
                if (gpsTryNum >= maxNumTries)
                {   //Failed, out of tries
                    gpsTryNum = 0;
                    return -2;
                }
                else
                    return 0;
            }
        }


        /// <summary>
        /// Clears the shared position fields, sends PUBX,00 up to three times and parses the first
        /// reply holding the tag. If no try succeeds, the returned position has empty text and
        /// numSats -1, while rawMessage keeps the last parsed reply.
        /// </summary>
        public GPSPosition getPosition()
        {
            latestPosition.latSB.Clear();
            latestPosition.lonSB.Clear();
            latestPosition.gpsTimeOfFix.Clear();
            latestPosition.numSats = -1;

            for (int i = 0; i < 3; i++)
            {
                pubx00ReturnBytes = sendI2CCmd(commandPUBX00);
                pubx00ReturnSB.Clear();
                pubx00ReturnSB.Append(Encoding.UTF8.GetChars(pubx00ReturnBytes));
                if (Arrays.Contains(pubx00ReturnBytes, bytesPUBX00) >= 0)
                {
                    parsePUBX00(pubx00ReturnBytes, ref latestPosition);
                    break;
                }
                else
                {
                    sbTemp.Clear();
                    sbTemp.Append("Try Number: ");
                    sbTemp.Append(i.ToString());
                    sbTemp.Append(";  Error getting GPS Position with PUBX,00");
                    EngrLogger.writeToColumns(sbTemp);
                }
            }

            sbTemp.Clear();
            sbTemp.Append("Got Position: lat = ");
            sbTemp.Append(latestPosition.latSB);
            sbTemp.Append("  lon = ");
            sbTemp.Append(latestPosition.lonSB);
            sbTemp.Append("   num sats = ");
            sbTemp.Append(latestPosition.numSats.ToString());
            EngrLogger.writeToColumns(sbTemp);
            return latestPosition;
        }

        /// <summary>
        /// Sends PUBX,03 up to three times and logs the first reply holding the tag. rawMessage is
        /// then filled from the first 256 bytes of the last reply, whether or not a try succeeded.
        /// </summary>
        public SVStatus getSatStatus()
        {
            Array.Clear(pubx03ReturnBytes, 0, pubx03ReturnBytes.Length);

            for (int i = 0; i < 3; i++)
            {
                pubx03ReturnBytes = sendI2CCmd(commandPUBX03);
                pubx03ReturnSB.Clear();
                pubx03ReturnSB.Append(Encoding.UTF8.GetChars(pubx03ReturnBytes));
                if (Arrays.Contains(pubx03ReturnBytes, bytesPUBX03) >= 0)
                {
                    sbTemp.Clear();
                    sbTemp.Append("GPS Sat Status: ");
                    sbTemp.Append(pubx03ReturnSB);
                    EngrLogger.writeToColumns(sbTemp);
                    break;
                }
                else
                {
                    sbTemp.Clear();
                    sbTemp.Append("Try Number: ");
                    sbTemp.Append(i.ToString());
                    sbTemp.Append(";  Error getting GPS Sat Status with PUBX,03");
                    EngrLogger.writeToColumns(sbTemp);
                }
            }
            latestSVStatus.rawMessage.Clear();
            // 256 matches the length of the buffer sendI2CCmd returns.
            latestSVStatus.rawMessage.Append(Encoding.UTF8.GetChars(pubx03ReturnBytes, 0, 256));

            return latestSVStatus;
        }


        /// <summary>
        /// Splits the reply on commas. Field 2 becomes the time of fix, fields 3 and 4 are joined
        /// with a space into latitude, fields 5 and 6 likewise into longitude, and field 18 is read
        /// as the satellite count. Text is appended, so the caller clears the builders first. Any
        /// exception replaces the position with "Error" text and numSats -1; both paths store raw
        /// reply bytes up to rawMessage's capacity.
        /// </summary>
        public void parsePUBX00(byte[] inBytes, ref GPSPosition position)
        {
            try
            {
                // Clearing before each field leaves any byte getField does not write as zero,
                // which bytesToInt32 uses to find the end of the number.
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 2, ref fieldBytes);
                position.gpsTimeOfFix.Append(Encoding.UTF8.GetChars(fieldBytes));
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 3, ref fieldBytes);
                position.latSB.Append(Encoding.UTF8.GetChars(fieldBytes));
                position.latSB.Append(" ");
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 4, ref fieldBytes);
                position.latSB.Append(Encoding.UTF8.GetChars(fieldBytes));

                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes,comma, 5, ref fieldBytes);
                position.lonSB.Append(Encoding.UTF8.GetChars(fieldBytes));
                position.lonSB.Append(" ");
                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes,comma, 6, ref fieldBytes);
                position.lonSB.Append(Encoding.UTF8.GetChars(fieldBytes));

                Array.Clear(fieldBytes, 0, fieldBytes.Length);
                Utils.getField(inBytes, comma, 18, ref fieldBytes);
                position.numSats = bytesToInt32(fieldBytes);
                position.rawMessage.Clear();
                position.rawMessage.Append(Encoding.UTF8.GetChars(inBytes, 0, latestPosition.rawMessage.Capacity));
            }
            catch
            {
                position.latSB.Clear();
                position.latSB.Append("Error");
                position.lonSB.Clear();
                position.lonSB.Append("Error");
                position.numSats = -1;
                position.rawMessage.Clear();
                position.rawMessage.Append(Encoding.UTF8.GetChars(inBytes, 0, latestPosition.rawMessage.Capacity));
            }
        }

        /// <summary>
        /// Reads a decimal number from the digits before the first zero byte, using at most the
        /// first four bytes, right to left with a growing multiplier; non-digit bytes are skipped
        /// without moving the multiplier. Example: "12" then 0 gives 2*1 + 1*10 = 12, and "12345"
        /// gives 1234. No digits, a zero first byte, or no zero byte at all (IndexOf gives -1, so
        /// the loop is skipped) return -1.
        /// </summary>
        private int bytesToInt32(byte[] inBytes)
        {
            int outNum = 0;
            double multiplier = 1.0;
            int numBytes = 1;

            bool containsNumber = false;

            if (Array.IndexOf(inBytes, nullByte) > 3)
                numBytes = 4;
            else
                numBytes = Array.IndexOf(inBytes, nullByte);

            for (int j = numBytes - 1; j > -1; j--)
            {
                if (inBytes[j] >= 0x30 && inBytes[j] <= 0x39)
                {
                    outNum += (int)((inBytes[j] - 48) * multiplier);
                    multiplier *= 10;
                    containsNumber = true;
                }
            }
            if (containsNumber)
                return outNum;
            else
                return -1;
        }



        /// <summary>
        /// Transaction arrays and byte buffers are static and reused on every call, so they are not
        /// allocated per command, and all instances share them.
        /// </summary>
        private static I2CDevice.I2CTransaction[] cmdXaction = new I2CDevice.I2CTransaction[1];
        private static I2CDevice.I2CTransaction[] numBytesXAction = new I2CDevice.I2CTransaction[2];
        private static I2CDevice.I2CTransaction[] readFFXAction = new I2CDevice.I2CTransaction[2];

        private static byte[] numBytesValue = new byte[2];
        private static byte[] dummyReadArray = new byte[2];

        private static byte[] evk7Bytes = new byte[256];
        private static byte[] ffValue = new byte[1];

        /// <summary>
        /// Sends one PUBX command and returns its reply line. Timeouts, seen as Execute returning
        /// 0, are only logged and the following steps still run.
        /// </summary>
        private byte[] sendI2CCmd(byte[] command)
        {
            //Send command
            cmdXaction[0] = CreateWriteTransaction(command);
            if (Execute(cmdXaction, 2000) == 0)
                EngrLogger.writeToColumns(new object[]{"ERROR: Timeout error gpsUBlox sendI2CCmd method first Execute command"});

            //Get number of bytes in response message
            int bytesRead = 0;
            int numBytes = 0;
            numBytesXAction[0] = CreateWriteTransaction(numBytesAddr);
            numBytesXAction[1] = CreateReadTransaction(numBytesValue);

            Array.Clear(numBytesValue, 0, numBytesValue.Length);
            Array.Clear(evk7Bytes, 0, evk7Bytes.Length);

            for (int i = 0; i < 10; i++)
            {
                if (Execute(numBytesXAction, 2000) == 0)
                    EngrLogger.writeToColumns(new object[]{"ERROR: Timeout gpsUBlox sendI2CCmd method second Execute command"});

                // Big-endian: 0x01 then 0x2C gives 256 + 44 = 300. A count of 0 or 0xFFFF is
                // treated as no reply yet and polled again after 200 ms, up to 10 times.
                numBytes = 256 * numBytesValue[0] + numBytesValue[1];
                if (numBytes > 0 && numBytes < 65535)
                {
                    break;
                }

                Thread.Sleep(200);
            }

            //Get response message
            if (numBytes > 0 && numBytes < 65535)
            {
                readFFXAction[0] = CreateWriteTransaction(ffAddr);
                readFFXAction[1] = CreateReadTransaction(ffValue);

                bytesRead = 0;

                for (int i = 0; i < numBytes; i++)
                {
                    if (Execute(readFFXAction, 1000) == 0)
                        EngrLogger.writeToColumns(new object[]{"ERROR: Timeout error gpsUBlox sendI2CCmd method third Execute command"});
                    if (bytesRead == 0)
                    {
                        // Bytes before the first 0x55 are dropped, so the stored text starts at
                        // that byte; those reads still count toward numBytes.
                        if (ffValue[0] == 0x55)
                        {
                            evk7Bytes[bytesRead] = ffValue[0];
                            bytesRead++;
                        }
                    }
                    else
                    {
                        // 0x0A, the line-feed byte, is stored and ends the reply.
                        if (ffValue[0] == 0x0A)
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
                    // Stops at 256 stored bytes so the index never runs past evk7Bytes.
                    if (bytesRead >= evk7Bytes.Length)
                        break;
                }
            }
            // Callers get the shared static buffer, which is cleared at the start of the next
            // call. With no valid count it comes back all zeros and holds no tag.
            return evk7Bytes;
        }
    
    }
}
