using System;
using System.Linq;
using System.Reflection;
using System.Text;
using HWModules;
using SensorModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The GPS link, made once (the I2C stand-in keeps the chip it opened on it for the process), and
    /// the engineering log lines as they are echoed.
    /// </summary>
    public sealed class GpsLink : IDisposable
    {
        /// <summary>
        /// As a class fixture, one link is shared by all tests in GPSTests and disposed after the
        /// last one.
        /// </summary>
        public readonly Link Link = new Link("GPS");
        public readonly StringBuilder Log = new StringBuilder();

        public GpsLink()
        {
            Firmware.Start();
            Stubs.Board.I2CBus.Chip(0x42);
            // The handler is detached in Dispose, so later lines are not appended to this
            // fixture's log.
            EngrLogger.SendConsoleLine += Echo;
        }

        /// <summary>
        /// Appends are serialized because lines may be echoed from other threads while a test runs.
        /// </summary>
        private void Echo(StringBuilder line) { lock (Log) Log.Append(line); }

        public void Dispose()
        {
            EngrLogger.SendConsoleLine -= Echo;
            Link.Dispose();
        }
    }

    public class GPSTests : IClassFixture<GpsLink>
    {
        private readonly GpsLink fixture;
        private readonly Link link;
        /// <summary>
        /// GPS1 is a singleton, so latestPosition and the try count carry over from one test to the
        /// next.
        /// </summary>
        private readonly GPS1 gps = GPS1.Instance;

        public GPSTests(GpsLink fixture) { this.fixture = fixture; link = fixture.Link; }

        /// <summary>
        /// This reads a private static field; a renamed field makes GetField return null and
        /// GetValue throw.
        /// </summary>
        private static string Private(Type type, string name)
        {
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString();
        }

        [Fact]
        public void AFixGivesLatLonSatellitesAndDecimalDegrees()
        {
            gps.powerUp();
            Assert.True(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.GPSChannel));
            link.Send("$PUBX,00,184133.00,3646.21831,N,12152.28182,W,12.300,G3,4.4,1.5,0.049,0.00,-0.011,,1.6,2.2,2.0,09,0,0*6C\r\n");
            // On a fix the call returns the satellite count, which is the "09" field of the
            // sentence.
            Assert.Equal(9, gps.getGPSPosition(3));
            // The firmware polls with $PUBX,00 after reading the fix.
            Assert.True(link.WaitFor("$PUBX,00*33\r\n"));
            Assert.Equal("3646.21831\tN", gps.latestPosition.latSB.ToString());
            Assert.Equal("12152.28182\tW", gps.latestPosition.lonSB.ToString());
            Assert.Equal("184133.00", gps.latestPosition.gpsTimeOfFix.ToString());
            Assert.InRange(gps.latestPosition.gpsTTFF, TimeSpan.FromTicks(1), TimeSpan.FromSeconds(30));
            Assert.InRange(DateTime.Now - gps.latestPosition.cpfDateTimeOfFix, TimeSpan.Zero, TimeSpan.FromSeconds(30));

            // 121 + 52.28182/60 = 121.87136367 (west: negative), 36 + 46.21831/60 = 36.77030517.
            SciLogger.updateLatLon(gps.latestPosition);
            // 121 + 52.28182/60 gives -121.87136367 and 36 + 46.21831/60 gives 36.77030517, as the
            // comment above works out.
            Assert.Contains("Fix:\t-121.87136367\t36.77030517\t", Private(typeof(SciLogger), "gpsPositionSB"));
            gps.powerDown();
            Assert.False(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.GPSChannel));
        }

        [Fact]
        public void TooFewSatellitesTryAgainUpToTheLimitAndAReplyWithoutPubx00IsNoFix()
        {
            const string threeSats = "$PUBX,00,184207.00,3646.21790,N,12152.28101,W,10.800,G3,25.1,30.2,0.120,0.00,0.000,,4.9,6.1,3.8,03,0,0*40\r\n";
            link.Send(threeSats);
            // Three satellites give -1, but numSats is still recorded.
            Assert.Equal(-1, gps.getGPSPosition(1));
            Assert.Equal(3, gps.latestPosition.numSats);
            // Within 30 s of a try: the limit of 1 try is reached, then counting starts again.
            Assert.Equal(-2, gps.getGPSPosition(1));
            Assert.Equal(0, gps.getGPSPosition(1));
            Assert.Contains("GPS get position exceeded max number of tries", fixture.Log.ToString());
            // A fix starts the count of tries again.
            FieldInfo tryTime = typeof(gpsUBlox).GetField("gpsTryTime", BindingFlags.NonPublic | BindingFlags.Static);
            // Moving the last try time far back puts the next call outside the 30 s window.
            tryTime.SetValue(null, new DateTime(1900, 1, 1));
            link.Send(threeSats);
            Assert.Equal(-1, gps.getGPSPosition(2));
            tryTime.SetValue(null, new DateTime(1900, 1, 1));
            link.Send("$PUBX,00,184133.00,3646.21831,N,12152.28182,W,12.300,G3,4.4,1.5,0.049,0.00,-0.011,,1.6,2.2,2.0,09,0,0*6C\r\n");
            // A fix resets the try count, so with a limit of 2 one more short reply gives -1 and
            // the next gives 0.
            Assert.Equal(9, gps.getGPSPosition(2));
            link.Send(threeSats);
            Assert.Equal(-1, gps.getGPSPosition(2));
            Assert.Equal(0, gps.getGPSPosition(2));

            // Only GPTXT lines arrive, so the reply holds no PUBX,00.
            for (int i = 0; i < 3; i++) link.Send("$GPTXT,01,01,02,ANTSTATUS=OK*3B\r\n");
            gpsUBlox.GPSPosition kept = gps.getPUBX00Position();
            // latestPosition keeps the last three-satellite sentence; only the returned position
            // reports no fix.
            Assert.Equal("3646.21790\tN", gps.latestPosition.latSB.ToString());
            Assert.Equal(-1, kept.numSats); // no fix this time
            Assert.Contains("[ERROR] Try Number: 2;  getting GPS Position with PUBX,00", fixture.Log.ToString());
            // The try time back as at power-on, so that another test's first try is not held back.
            tryTime.SetValue(null, new DateTime(1900, 1, 1));
        }

        [Fact]
        public void TimeSyncSetsLocalTimeAndRtcFromADateOf2018OnOnly()
        {
            // Both clock offsets are saved so the finally block can restore them.
            TimeSpan local0 = Stubs.Board.LocalClock.Offset, rtc0 = GHI.Processor.RealTimeClock.GetDateTime() - DateTime.Now;
            try
            {
                // Date 091224 with time 073731.00 is 9 Dec 2024 07:37:31, the gpsTime below.
                link.Send("$PUBX,04,073731.00,091224,113851.00,2343,18,1930035,-2660.664,43*35\r\n");
                gps.synchToGPSTime();
                Assert.True(link.WaitFor("$PUBX,04*37\r\n"));
                DateTime gpsTime = new DateTime(2024, 12, 9, 7, 37, 31);
                // The 5 s range allows for time passing since the sentence was sent.
                Assert.InRange(Stubs.Board.LocalClock.Now - gpsTime, TimeSpan.Zero, TimeSpan.FromSeconds(5));
                Assert.InRange(GHI.Processor.RealTimeClock.GetDateTime() - gpsTime, TimeSpan.Zero, TimeSpan.FromSeconds(5));
                Assert.Contains("GPS minus Local Time = ", Private(typeof(SciLogger), "msgFileFooter"));
                Assert.Contains("GPS minus RTC Time = ", Private(typeof(SciLogger), "msgFileFooter"));
                Assert.Contains("Set system time to: ", fixture.Log.ToString());

                // 2017: local time is taken from the RTC, which stays at the GPS time set above.
                Stubs.Board.LocalClock.Offset = TimeSpan.Zero;
                // Date 091217 means 2017, which is before 2018, so the GPS time is not used.
                link.Send("$PUBX,04,073735.00,091217,113855.00,1983,18,1930035,-2660.664,43*30\r\n");
                gps.synchToGPSTime();
                Assert.InRange(GHI.Processor.RealTimeClock.GetDateTime() - gpsTime, TimeSpan.Zero, TimeSpan.FromSeconds(10));
                Assert.InRange(Stubs.Board.LocalClock.Now - gpsTime, TimeSpan.Zero, TimeSpan.FromSeconds(10));
                Assert.Contains("RTC minus Local Time = ", Private(typeof(SciLogger), "msgFileFooter"));
                Assert.Contains("Time from GPS <2018; Adjust from RTC: ", fixture.Log.ToString());

                // Blank time fields are no time: local time is taken from the RTC.
                Stubs.Board.LocalClock.Offset = TimeSpan.Zero;
                link.Send("$PUBX,04,,,113855.00,1983,18,1930035,-2660.664,43*1D\r\n");
                gps.synchToGPSTime();
                Assert.InRange(Stubs.Board.LocalClock.Now - gpsTime, TimeSpan.Zero, TimeSpan.FromSeconds(20));
            }
            finally
            {
                Stubs.Board.LocalClock.Offset = local0;
                // The RTC is put back as now plus its saved offset.
                GHI.Processor.RealTimeClock.SetDateTime(DateTime.Now + rtc0);
            }
        }

        [Fact]
        public void SatelliteStatusIsKeptAndTheColdStartFrameGoesOut()
        {
            link.Send("$PUBX,03,03,2,U,160,45,42,000,5,U,234,12,38,000,9,-,050,33,21,000*07\r\n");
            Assert.StartsWith("UBX,03,03,2,U,160,45,42,000,5,U,234", gps.getSatStatus().rawMessage.ToString());
            Assert.Contains("GPS Sat Status: UBX,03,03,2,U,160", fixture.Log.ToString());
            gps.forceColdstart();
            // The $PUBX,03 poll is followed directly by the cold-start UBX frame on the link.
            Assert.True(link.WaitFor("$PUBX,03*30\r\n\xB5\x62\x06\x04\x04\x00\xFF\xB9\x02\x00\xC8\x8F"));

            // A NAV-ORB reply is a binary UBX frame: sync B5 62, class 01, id 34, 8 payload bytes, checksum.
            link.Send(new byte[] { 0xB5, 0x62, 0x01, 0x34, 0x08, 0x00, 0x10, 0x27, 0, 0, 0x01, 0, 0, 0, 0x75, 0x2D });
            Assert.Equal(new byte[] { 0xB5, 0x62, 0x01, 0x34 }, gps.getNavOrb().Take(4));
            // The NAV-ORB request itself is also seen going out on the link.
            Assert.True(link.WaitFor("\xB5\x62\x01\x34\x00\x00\x35\xA0"));
        }
    }
}
