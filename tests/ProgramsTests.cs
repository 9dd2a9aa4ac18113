/*
 * Tests the GPS parser and USB mass-storage programs, running each executable through Child and
 * reading its Output. The parser is also tested through its static members: parsePUBX00 fills a
 * GPSPosition, and the private updateLatLon and gpsPositionSB are reached by reflection to read
 * the Fix line. The USB tests depend on /SD. One makes sure it exists; the other moves it aside
 * under a unique name and moves it back in finally.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using GPSParser;
using Xunit;

namespace Tests
{
    public class GPSParserTests
    {
        [Fact]
        public void PrintsTheFixOfItsSentence()
        {
            using (var child = new Child(Child.Exe("GPSParser.exe")))
            {
                Assert.True(child.WaitForExit());
                // The fix is printed in decimal degrees, lon before lat. Lon is 121 + 52.28182/60
                // = 121.87136367, negated for W. Lat is 36 + 46.21831/60 = 36.77030517.
                Assert.Contains("Fix:\t-121.87136367\t36.77030517\t", child.Output);
                Assert.Contains("\t12\t12152.28182\tW\t3646.21831\tN\t150208.00", child.Output);
            }
        }

        /// <summary>
        /// Gives each StringBuilder of the position a fresh instance, so parsing and reporting
        /// write into empty buffers.
        /// </summary>
        private static Program.GPSPosition NewPosition()
        {
            var p = new Program.GPSPosition();
            p.latSB = new StringBuilder(); p.lonSB = new StringBuilder();
            p.gpsTimeOfFix = new StringBuilder(); p.rawMessage = new StringBuilder();
            return p;
        }

        private static string Report(Program.GPSPosition p)
        {
            // updateLatLon is private, so it is called by reflection; its result is read from the
            // static gpsPositionSB.
            typeof(Program).GetMethod("updateLatLon", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { p });
            return typeof(Program).GetField("gpsPositionSB", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString();
        }

        [Fact]
        public void ParsesAnySentenceAndMarksWhatIsMissing()
        {
            var p = NewPosition();
            Program.parsePUBX00(Encoding.UTF8.GetBytes("$PUBX,00,081350.00,4717.11399,S,00833.91590,E,546.589,G3,2.1,2.0,0.007,77.52,0.007,,0.92,1.19,0.77,9,0,0*5F\r\n"), ref p);
            Assert.Equal(9, p.numSats);
            Assert.Equal("081350.00", p.gpsTimeOfFix.ToString());
            // S and E give -(47 + 17.11399/60) = -47.28523317 for lat and 8 + 33.91590/60 =
            // 8.565265 for lon.
            Assert.Contains("Fix:\t8.56526500\t-47.28523317\t", Report(p));

            p = NewPosition();
            // The latitude is unreadable and the sentence stops before the satellite count:
            // numSats comes out -1, lon still parses, and lat alone is NaN.
            Program.parsePUBX00(Encoding.UTF8.GetBytes("$PUBX,00,081350.00,47x17,S,00833.91590,E"), ref p);
            Assert.Equal(-1, p.numSats);
            Assert.Contains("Fix:\t8.56526500\tNaN\t", Report(p));
        }

        [Fact]
        public void GetFieldCountsFromZeroAndStopsAtTheNextToken()
        {
            byte[] field = new byte[8];
            byte[] line = Encoding.UTF8.GetBytes("a,bc,,d\r\n");
            // Field numbers count from zero. Index 2, between two commas, gives length 0, and the
            // last field stops before \r\n.
            Assert.Equal(1, Program.getField(line, (byte)',', 0, ref field));
            Assert.Equal(2, Program.getField(line, (byte)',', 1, ref field));
            Assert.Equal("bc", Encoding.UTF8.GetString(field, 0, 2));
            Assert.Equal(0, Program.getField(line, (byte)',', 2, ref field));
            Assert.Equal(1, Program.getField(line, (byte)',', 3, ref field));
            Assert.Equal((byte)'d', field[0]);
        }
    }

    public class USBMSCTests
    {
        [Fact]
        public void ExposesTheCardAsLogicalUnitZeroAndBlocks()
        {
            Directory.CreateDirectory("/SD");
            using (var child = new Child(Child.Exe("USB_MSC.exe")))
            {
                Assert.True(child.WaitFor("logical unit 0 enabled"));
                Assert.Contains("active device = MassStorage", child.Output);
                Assert.Contains("logical unit 0 = SD card", child.Output);
                // The program must still be running after one more second rather than exit.
                Assert.False(child.WaitForExit(1000));
            }
        }

        [Fact]
        public void StopsWithoutACard()
        {
            // A GUID in the name keeps the moved-aside directory clear of any leftover one.
            string aside = "/SD.aside-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory("/SD");
            Directory.Move("/SD", aside);
            try
            {
                using (var child = new Child(Child.Exe("USB_MSC.exe")))
                {
                    Assert.True(child.WaitForExit());
                    Assert.Contains("SD card not detected", child.Output);
                    Assert.DoesNotContain("enabled", child.Output);
                }
            }
            finally { Directory.Move(aside, "/SD"); }
        }
    }
}
