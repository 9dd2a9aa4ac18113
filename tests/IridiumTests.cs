/*
 * Tests the Iridium modem driver by playing the modem on COM3: each test waits for the bytes the
 * driver writes and sends back the reply a modem would give. One ModemLink fixture is shared by
 * the class; it opens the modem's port and copies every engineering console line into Log, which
 * the tests search. Exchange shows how callers poll: waitForResponse returns 0 while a command is
 * pending, processQ lets the driver take in a reply, and a nonzero result ends the wait. In these
 * tests 1 is success, -2 a resend after a timeout, and -1 giving up.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HWModules;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The COM3 link with the modem's port opened on it (the driver is a singleton: a port left open
    /// on an older link is opened again here), and the engineering log lines as they are echoed.
    /// </summary>
    public sealed class ModemLink : IDisposable
    {
        /// <summary>
        /// The test side of the modem's serial line: WaitFor reads what the driver wrote, and Send
        /// feeds the driver a reply.
        /// </summary>
        public readonly Link Link = new Link("COM3");
        /// <summary>
        /// Echo appends to it under a lock on the builder itself.
        /// </summary>
        public readonly StringBuilder Log = new StringBuilder();
        public readonly IridiumModem1 Modem;

        public ModemLink()
        {
            Firmware.Start();
            Modem = IridiumModem1.Instance;
            if (Modem.IOPort.IsOpen) Modem.IOPort.Close();
            Modem.simpleInit();
            // Subscribed only after simpleInit, so lines logged during init are not captured.
            EngrLogger.SendConsoleLine += Echo;
        }

        private void Echo(StringBuilder line) { lock (Log) Log.Append(line); }

        public void Dispose()
        {
            // Unsubscribing comes first so no line is echoed into a fixture being torn down.
            EngrLogger.SendConsoleLine -= Echo;
            Modem.IOPort.Close();
            Link.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one ModemLink for all tests in this class and disposes it after the last one.
    /// </summary>
    public class IridiumTests : IClassFixture<ModemLink>
    {
        private readonly ModemLink fixture;
        private readonly Link link;
        private readonly IridiumModem1 modem;

        public IridiumTests(ModemLink fixture)
        {
            this.fixture = fixture;
            link = fixture.Link;
            modem = fixture.Modem;
            // Runs before each test and drains messages left by the previous test, so they are not
            // handled inside this test's exchanges.
            MessageQueue.Instance.processQ();
        }

        /// <summary>Sends a command as a caller does, answers it, then polls (the queue, then
        /// waitForResponse) until the result is no longer 0.</summary>
        private int Exchange(NAL_A3LAR.commands command, string request, string reply)
        {
            // The first call issues the command, so it must still be pending (0).
            Assert.Equal(0, modem.waitForResponse(command));
            Assert.True(link.WaitFor(request));
            link.Send(reply);
            // Polls every 20 ms for up to 20 s; without processQ the reply would never reach the
            // driver. A timeout returns 0, which fails the caller's Assert.Equal(1, …).
            for (DateTime until = DateTime.Now.AddSeconds(20); DateTime.Now < until; Thread.Sleep(20))
            {
                MessageQueue.Instance.processQ();
                int result = modem.waitForResponse(command);
                if (result != 0) return result;
            }
            return 0;
        }

        [Fact]
        public void AnSbdSendRecordsTheSbdixStatusAndReadsTheMtMessage()
        {
            modem.powerUp();
            Assert.True(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.IridiumChannel));
            // The driver's power-up command sequence, checked as a single run of text.
            Assert.True(link.WaitFor("AT&D0\rAT&K0\rAT+SBDD2\rAT+GSN\r\rAT+SBDC\rATE0\rAT+CICCID\r"));
            Assert.Equal(1, Exchange(NAL_A3LAR.commands.csq, "AT+CSQ\r", "+CSQ:4\r\n\r\nOK\r\n"));
            Assert.Equal(4, NAL_A3LAR.SignalQuality);

            modem.SBDWTMsg = new StringBuilder("profile 12 at surface");
            Assert.Equal(1, Exchange(NAL_A3LAR.commands.sendSBDWT, "AT+SBDWT\r", "READY\r\n"));
            Assert.Equal(1, Exchange(NAL_A3LAR.commands.loadSBDWTBuffer, "profile 12 at surface\r", "0\r\n\r\nOK\r\n"));
            // In the reply's six fields, MO status 0, MT status 1 and MT queued 2 are the 1st, 3rd
            // and 6th. MO status 0 is counted as success, and MT status 1 means a message came in,
            // so the MT side is not empty.
            Assert.Equal(1, Exchange(NAL_A3LAR.commands.sbdix, "AT+SBDIX\r", "+SBDIX: 0, 12, 1, 3, 11, 2\r\n\r\nOK\r\n"));
            Assert.Equal(new[] { 0, 1, 2 }, new[] { modem.sbdixMOStatus, modem.sbdixMTStatus, modem.sbdixMTQueued });
            Assert.True(modem.MobileOriginationSuccess());
            Assert.False(modem.MobileSuccessAndMtEmpty());

            Assert.Equal(1, Exchange(NAL_A3LAR.commands.sbdrt, "AT+SBDRT\r", "+SBDRT:\r\nPARK 30 dbar\r\n\r\nOK\r\n"));
            // On failure the captured log is printed as the assertion message.
            Assert.True(CTDTests.Drain(() => fixture.Log.ToString().Contains("IModem Message\tPARK 30 dbar"), 20000), fixture.Log.ToString());
            modem.powerDown();
            Assert.False(MotherBoard.Instance.QueryChannelPower(MotherBoard.ChannelNames.IridiumChannel));
        }

        [Fact]
        public void ADialWaitsForConnectThenEscapesAndHangsUp()
        {
            // The 9600 bearer type produces the AT+CBST line that goes out before the dial string.
            modem.SelectBearerServiceType(NAL_A3LAR.CallSpeed.BPS9600);
            modem.dialNumber(Encoding.ASCII.GetBytes("ATDT0088160000500"));
            Assert.True(link.WaitFor("AT+CBST=7,0,1\rATDT0088160000500\r"));
            // NO CARRIER is not the CONNECT awaited.
            Assert.Equal(1, Exchange(NAL_A3LAR.commands.connected, "", "NO CARRIER\r\nCONNECT 9600\r\n"));
            Assert.Contains("IModem invalid response: IModem Looking for IModem-->CONNECT<-- IModem Got-->NO CARRIER", fixture.Log.ToString());
            Assert.Equal(1, Exchange(NAL_A3LAR.commands.escapeSeq, "+++", "OK\r\n"));
            Assert.Equal(1, Exchange(NAL_A3LAR.commands.ath0, "ATH0\r", "OK\r\n"));
        }

        [Fact]
        public void APosixSessionConnectsLogsInAndDisconnectsOverTheModem()
        {
            var session = new IridiumPosixSession(modem) { Username = "floatuser", Password = "s3cret" };
            // Connect runs on a task because it blocks until the CONNECT line arrives; Result
            // waits for it and 0 means connected.
            Task<int> connect = Task.Run(() => session.Connect(null));
            Assert.True(link.WaitFor("atd00881600000000\r"));
            link.Send("CONNECT 9600\r\n");
            Assert.Equal(0, connect.Result);
            Assert.True(session.IsConnected);

            Task<int> login = Task.Run(() => session.Login());
            link.Send("\r\nlogin: ");
            Assert.True(link.WaitFor("floatuser\r"));
            link.Send("Password: ");
            Assert.True(link.WaitFor("s3cret\r"));
            link.Send("Welcome\r\n$ ");
            Assert.Equal(0, login.Result);
            Task<int> command = Task.Run(() => session.SendCommand("ls\r"));
            Assert.True(link.WaitFor("ls\r"));
            link.Send("profile.msg\r\n$ ");
            Assert.Equal(0, command.Result);
            // While the session holds the port the modem's handler got none of it.
            MessageQueue.Instance.processQ();
            Assert.DoesNotContain("profile.msg", fixture.Log.ToString());

            session.Disconnect();
            Assert.False(session.IsConnected);
            // Sent after Disconnect, this line goes to the modem's handler again.
            link.Send("NO CARRIER\r\n");
            Assert.True(CTDTests.Drain(() => fixture.Log.ToString().Contains("IModem Message\tNO CARRIER"), 20000), fixture.Log.ToString());
        }

        [Fact]
        public void AnUnansweredCommandIsSentAgainAfterItsTimeoutThenGivenUp()
        {
            // The 40 s timeout is passed by moving the start of the wait back.
            FieldInfo start = typeof(NAL_A3LAR).GetField("wfrStartTime", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each round sends AT+CREG?, sees it pending and moves the start time 41 s back, past
            // the 40 s timeout. The first three rounds resend (-2); the fourth gives up (-1).
            foreach (int expected in new[] { -2, -2, -2, -1 })
            {
                Assert.Equal(0, modem.waitForResponse(NAL_A3LAR.commands.creg));
                Assert.True(link.WaitFor("AT+CREG?\r"));
                Assert.Equal(0, modem.waitForResponse(NAL_A3LAR.commands.creg));
                start.SetValue(modem, DateTime.Now.AddSeconds(-41));
                Assert.Equal(expected, modem.waitForResponse(NAL_A3LAR.commands.creg));
            }
            Assert.Contains("IModem waitingForResponse expended all retries", fixture.Log.ToString());
        }
    }
}
