/*
 * Parses one comma-separated PUBX,00 GPS sentence and prints the fix as a tab-separated text block
 * through the .NET Micro Framework debug output. Main fills a GPSPosition with allocated
 * StringBuilders. parsePUBX00 then pulls fields out by comma index through getField into a
 * reusable 16-byte buffer and decodes them with GetChars and bytesToInt32. updateLatLon turns the
 * stored ddmm.mmmmm strings into signed decimal degrees and writes everything into the shared
 * static gpsPositionSB, which Main prints. parsePUBX00 has to run first, because updateLatLon only
 * reads what it stored.
 */
using System;
using System.Text;
using Microsoft.SPOT;

namespace GPSParser
{
    public class Program
    {
        #region Variables
        private const byte dPoint = 0x2e;   //byte representation of '.'
        private const byte comma = 0x2c;    //byte representation of ','
        private const byte nullByte = 0x00; //byte representation of null
        private const byte north = 0x4e;    //byte representation of 'N'
        private const byte south = 0x53;    //byte representation of 'S'
        private const byte east = 0x45;     //byte representation of 'E'
        private const byte west = 0x57;     //byte representation of 'W'

        public const char tabChar = '\t';     //char representation of tab
        public const char spaceChar = ' ';    //char representation of space
        public const string spaceString = " "; //char representation of space
        public const char commaChar = ',';    //char representation of comma
        public const string crlfString = "\r\n";  //char representation of <CRLF>
        public const string nanString = "NaN";

        private const byte Nonprintreplacement = 0x0D; //Character that replaces non-ASCII bytes

        // Message Framing
        public static readonly byte[] spaceBytes = { 0x20 };
        public static readonly byte[] crlfBytes = { 0x0D, 0x0A };
        public static readonly byte[] lfBytes = { 0x0A };
        public static readonly byte[] dollarSignBytes = { 0x24 };
        #endregion //Variables

        public struct GPSPosition //position recieved from GPS
        { 
            /// <summary>
            /// Holds the coordinate, a tab and the hemisphere letter, e.g. "3646.21831\tN"; the
            /// converters depend on that two-character suffix.
            /// </summary>
            public StringBuilder latSB; // Latitude (As NMEA String - Raw Format)
            public StringBuilder lonSB; // Longitude (As NMEA String - Raw Format)
            public int numSats; // Number of Satellites
            public StringBuilder gpsTimeOfFix;  // UTC Time (From GPS)
            public System.DateTime cpfDateOfFix; // UTC Time (Adjusted from CPU Clock)
            public TimeSpan gpsTTFF;  // Time From Acquisition to First Fix
            public StringBuilder rawMessage; // The raw, unparsed message
        }

        /// <summary>
        /// Shared output buffer: updateLatLon clears it on every call, so it only ever holds the
        /// latest fix.
        /// </summary>
        private static StringBuilder gpsPositionSB = new StringBuilder();

        //Latest recieved position
        public GPSPosition latestPosition = new GPSPosition();

        public static void Main()
        {
            // Every StringBuilder must be allocated before parsePUBX00 runs, since it calls Clear
            // and Append on them without null checks, including in its catch block.
            GPSPosition gpsPosition = new GPSPosition();
            gpsPosition.latSB = new StringBuilder();
            gpsPosition.lonSB = new StringBuilder();
            // -1 is the same "no satellite count" value that bytesToInt32 and the parse-failure
            // path use.
            gpsPosition.numSats = -1;
            gpsPosition.gpsTimeOfFix = new StringBuilder();
            gpsPosition.cpfDateOfFix = new DateTime();
            gpsPosition.gpsTTFF = new TimeSpan(0, 0, 0);
            gpsPosition.rawMessage = new StringBuilder();

            // The sample has no leading '$', so field 0 is "UBX", field 1 is "00", time is field
            // 2, lat/N are 3/4, lon/W are 5/6, and counting commas past the empty field 14 gives
            // "12" as field 18.
            StringBuilder gpsTest = new StringBuilder("UBX,00,150208.00,3646.21831,N,12152.28182,W,0.000,D3,2.6,4.6,2.582,208.67,-0.041,,0.78,1.18,0.74,12,0,0*6A");

            parsePUBX00(Encoding.UTF8.GetBytes(gpsTest.ToString()), ref gpsPosition);

            updateLatLon(gpsPosition);

            Debug.Print(gpsPositionSB.ToString());
        }

        /// <summary>
        /// Output is a TTFF line, a header line and one data row with no trailing CRLF. The date
        /// format puts a tab between date and time, and each NMEA coordinate carries its own tab,
        /// which is why the header has two tabs after nmeaLon and nmeaLat.
        /// </summary>
        private static void updateLatLon(GPSPosition position)
        {
            Double lat = Double.NaN;
            Double lon = Double.NaN;

            gpsPositionSB.Clear();
            gpsPositionSB.Append("# GPS fix obtained in (seconds) \t");
            gpsPositionSB.Append(position.gpsTTFF.ToString());
            gpsPositionSB.Append(crlfString);
            gpsPositionSB.Append("#Fix: \tLon\tLat\tmm/dd/yyyy\tHH:mm:sss\tnumSats\tnmeaLon\t\tnmeaLat\t\tgpsTimeOfFix");
            gpsPositionSB.Append(crlfString);

            gpsPositionSB.Append("Fix:");
            gpsPositionSB.Append(tabChar);
            // For the sample, "12152.28182\tW" becomes -(121 + 52.28182/60) = -121.87136367.
            lon = convertLonToDecDeg(position.lonSB.ToString());
            gpsPositionSB.Append(lon.ToString("f8"));
            gpsPositionSB.Append(tabChar);
            // For the sample, "3646.21831\tN" becomes 36 + 46.21831/60 = 36.77030517.
            lat = convertLatToDecDeg(position.latSB.ToString());
            gpsPositionSB.Append(lat.ToString("f8"));
            gpsPositionSB.Append(tabChar);
            gpsPositionSB.Append(position.cpfDateOfFix.ToString("MM/dd/yyyy\tHH:mm:ss"));
            gpsPositionSB.Append(tabChar);
            gpsPositionSB.Append(position.numSats.ToString());
            gpsPositionSB.Append(tabChar);
            gpsPositionSB.Append(position.lonSB);
            gpsPositionSB.Append(tabChar);
            gpsPositionSB.Append(position.latSB);
            gpsPositionSB.Append(tabChar);
            gpsPositionSB.Append(position.gpsTimeOfFix);
        }

        /// <summary>
        /// Field indices count from the sentence id with no '$' prefix. Each StringBuilder is
        /// cleared and refilled, so a reused GPSPosition keeps nothing from the previous sentence.
        /// cpfDateOfFix comes from the device clock at parse time, not from the sentence.
        /// </summary>
        public static void parsePUBX00(byte[] inBytes, ref GPSPosition position)
        {
            byte[] returnField = new byte[16];

            try 
            {
                System.Array.Clear(returnField, 0, returnField.Length);
                // Each field is copied into a 16-byte buffer, so longer fields are cut at 16 bytes
                // and shorter ones keep trailing zero bytes, where GetChars stops decoding.
                getField(inBytes, comma, 2, ref returnField);
                position.gpsTimeOfFix.Clear();
                position.gpsTimeOfFix.Append(GetChars(returnField));
                position.cpfDateOfFix = DateTime.Now;

                System.Array.Clear(returnField, 0, returnField.Length);
                getField(inBytes, comma, 3, ref returnField);
                position.latSB.Clear();
                position.latSB.Append(GetChars(returnField));
                position.latSB.Append(tabChar);
                System.Array.Clear(returnField, 0, returnField.Length);
                getField(inBytes, comma, 4, ref returnField);
                position.latSB.Append(GetChars(returnField));

                System.Array.Clear(returnField, 0, returnField.Length);
                getField(inBytes, comma, 5, ref returnField);
                position.lonSB.Clear();
                position.lonSB.Append(GetChars(returnField));
                position.lonSB.Append(tabChar);
                System.Array.Clear(returnField, 0, returnField.Length);
                getField(inBytes, comma, 6, ref returnField);
                position.lonSB.Append(GetChars(returnField));

                System.Array.Clear(returnField, 0, returnField.Length);
                getField(inBytes, comma, 18, ref returnField);
                // For the sample, field 18 is "12" followed by zero bytes, so bytesToInt32 returns
                // 12.
                position.numSats = bytesToInt32(returnField);

                position.rawMessage.Clear();
                // GetChars replaces bytes above 127 in inBytes itself, so the caller's array
                // changes too.
                position.rawMessage.Append(GetChars(inBytes));
            }
            catch
            {
                // Time fields set before the failure keep their values; the "NaN" strings make
                // both converters return NaN later, because they contain no '.'.
                position.latSB.Clear();
                position.latSB.Append(nanString);
                position.lonSB.Clear();
                position.lonSB.Append(nanString);
                position.numSats = -1;
                position.rawMessage.Clear();
            }
        }

        /// <summary>
        /// Expects "ddmm.mmmmm" plus a two-character suffix such as "\tN". The minutes start two
        /// characters before the point, and the count Length - indx stops two characters before the
        /// end, which leaves out the tab and the letter. Any parse or index error, including a
        /// missing '.', gives NaN.
        /// </summary>
        private static double convertLatToDecDeg(string sLat)
        {
            int indx = 0;
            double returnVal = Double.NaN;

            try
            {
                indx = sLat.IndexOf('.');
                double partial;
                partial = Double.Parse(sLat.Substring((indx - 2), sLat.Length - indx)); 
                returnVal = Double.Parse(sLat.Substring(0, (indx - 2)));
                returnVal = returnVal + (partial / 60);

                // Only a trailing "S" makes the result negative; any other last character leaves
                // it positive.
                if (sLat.Substring((sLat.Length - 1), 1) == "S")
                    returnVal = -1 * returnVal;
            }
            catch 
            {
                returnVal = Double.NaN;
            }

            return returnVal;
        }

        /// <summary>
        /// Same layout and arithmetic as convertLatToDecDeg with three degree digits before the
        /// minutes, e.g. "12152.28182\tW" gives degrees "121" and minutes "52.28182".
        /// </summary>
        private static double convertLonToDecDeg(string sLon)
        {
            int indx = 0;
            double returnVal = Double.NaN;

            try
            {
                indx = sLon.IndexOf('.');
                double partial;
                partial = Double.Parse(sLon.Substring((indx - 2), sLon.Length - indx)); 
                returnVal = Double.Parse(sLon.Substring(0, (indx - 2)));
                returnVal = returnVal + (partial / 60);

                if (sLon.Substring((sLon.Length - 1), 1) == "W")
                    returnVal = -1 * returnVal;
            }
            catch 
            {
                returnVal = Double.NaN;
            }
            return returnVal;
        }

        /// <summary>
        /// Counts tokens until desiredField is reached, then copies bytes until the next token, CR,
        /// LF or a full buffer. It returns the copied length, but returns 0 when the field runs to
        /// the end of the input, even though its bytes are already in returnField. Because
        /// headerFound starts true for field 0, a leading token ends an empty field 0 instead of
        /// being counted.
        /// </summary>
        public static int getField(byte[] inBytes, byte token, int desiredField, ref byte[] returnField)
        {
            int currentFieldIdx = 0;
            int outputIndx = 0;
            bool headerFound = desiredField == 0;

            Array.Clear(returnField, 0, returnField.Length);
            for (int i = 0; i < inBytes.Length; i++)
            {
                // While the wanted field has not been entered, consecutive tokens each advance the
                // count.
                if (inBytes[i] == token && !headerFound)
                {
                    currentFieldIdx += 1;
                }
                else if (currentFieldIdx == desiredField)
                {
                    headerFound = true;
                    if (inBytes[i] == token || (inBytes[i] == '\n') || (inBytes[i] == '\r'))
                        return outputIndx;
                    returnField[outputIndx++] = inBytes[i];
                    // A field longer than the buffer is cut at returnField.Length, and the rest of
                    // it is ignored.
                    if (outputIndx >= returnField.Length)
                        return outputIndx;
                }
            }

            return (0);
        }

        /// <summary>
        /// Works the same way as the byte version, but appends characters to a StringBuilder and
        /// stops when the count reaches its MaxCapacity.
        /// </summary>
        public static int getField(StringBuilder inSB, char token, int desiredField, ref StringBuilder returnField)
        {
            int currentFieldIdx = 0;
            int outputIndx = 0;
            bool headerFound = desiredField == 0;

            returnField.Clear();
            for (int i = 0; i < inSB.Length; i++)
            {
                if (inSB[i] == token && !headerFound)
                {
                    currentFieldIdx += 1;
                }
                else if (currentFieldIdx == desiredField)
                {
                    headerFound = true;
                    if (inSB[i] == token || (inSB[i] == '\n') || (inSB[i] == '\r'))
                        return outputIndx;
                    returnField.Append(inSB[i]);
                    if (++outputIndx >= returnField.MaxCapacity)
                        return outputIndx;
                }
            }

            return (0);
        }

        /// <summary>
        /// Changes the caller's array in place: every byte above 127 becomes 0x0D before decoding.
        /// Decoding ends at the first zero byte, as NETMF's decoder does with zero-padded fields.
        /// Returns null if decoding throws.
        /// </summary>
        public static char[] GetChars(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
                if (bytes[i] > 127)
                    bytes[i] = Nonprintreplacement;
            try
            {
                // Fields copied into a cleared buffer end in zero bytes, so only the part before
                // the first zero is decoded.
                int end = Array.IndexOf(bytes, nullByte);
                return Encoding.UTF8.GetChars(bytes, 0, end < 0 ? bytes.Length : end);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads at most the first four bytes, up to the first zero byte, and builds the number
        /// from right to left. For "12": i=1 adds 2, i=0 adds 1*10, giving 12.
        /// </summary>
        private static int bytesToInt32(byte[] inBytes)
        {
            int returnVal = 0;
            double counter = 1;
            int arrayMax = 1;
            bool isVal = false;

            // If there is no zero byte, IndexOf gives -1, the loop never runs and the result is
            // -1; a zero at index 0 does the same.
            if (Array.IndexOf(inBytes, nullByte) <= 3)
                arrayMax = Array.IndexOf(inBytes, nullByte);
            else
                arrayMax = 4;

            for (int i = arrayMax - 1; i > -1; i--)
            {
                // Non-digit bytes are skipped without advancing the place value, so "1.2" reads as
                // 12.
                if ((inBytes[i] >= 0x30) && (inBytes[i] <= 0x39))
                {
                    returnVal = returnVal + (int)((inBytes[i] - 0x30) * counter);
                    counter = counter * 10;
                    isVal = true;
                }
            }

            // -1 marks "no digits found", which is the same value used for an unknown satellite
            // count.
            if (isVal)
                return returnVal;
            else
                return -1;
        }
    }
}
