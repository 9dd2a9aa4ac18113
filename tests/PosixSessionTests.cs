/*
 * Exercises PosixSession through a socat link: the session owns a serial port on the link's near
 * end, and the test answers as the remote shell through the far end. Each blocking session call
 * runs on a task while the test sends prompts and waits for the session's text; WaitFor drops what
 * it matched, so each later wait sees only newer bytes. For the ZMODEM tests the far end is handed
 * to lrzsz run by sh, and the transferred file is compared byte for byte. xUnit makes a new
 * instance per test, so each test gets a fresh link and port, closed in Dispose.
 */
extern alias stubs;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SWModules;
using Xunit;
using StubSerialPort = stubs::System.IO.Ports.SerialPort;

namespace Tests
{
    public class PosixSessionTests : IDisposable
    {
        /// <summary>The session with fewer empty reads allowed per wait, so silence ends sooner.</summary>
        private class QuickSession : PosixSession
        {
            public QuickSession(StubSerialPort port) : base(port) { MAXERR = 1; }
        }

        private readonly Link link = new Link("COMPX");
        private readonly StubSerialPort port;

        public PosixSessionTests()
        {
            // The session uses the near end, the one the program would open; the Link keeps the
            // .dev end.
            port = new StubSerialPort(link.Path, 9600);
            port.Open();
        }

        public void Dispose()
        {
            port.Close();
            link.Dispose();
        }

        [Fact]
        public void LogsInWithUserAndPasswordThenCommandsBroadcastsAndLogsOut()
        {
            var session = new PosixSession(port) { Username = "floatuser", Password = "s3cret" };
            // Login blocks until it sees a prompt, so it runs on a task while the test feeds it
            // prompts one at a time.
            Task<int> login = Task.Run(() => session.Login());
            link.Send("\r\nlogin: ");
            Assert.True(link.WaitFor("floatuser\r"));
            link.Send("Password: ");
            Assert.True(link.WaitFor("s3cret\r"));
            link.Send("Last login\r\n$ ");
            Assert.Equal(0, login.Result);

            Task<int> command = Task.Run(() => session.SendCommand("ls -l\r"));
            Assert.True(link.WaitFor("ls -l\r"));
            link.Send("total 0\r\n$ ");
            Assert.Equal(0, command.Result);

            // The session first sends a line break and waits for the prompt, and only then the
            // broadcast. The message's line breaks become single spaces and the leading ones go:
            // "\r\nsurfaced at 36.77N\r\nnext dive 18:00\r\n" ends up as "broadcast surfaced at
            // 36.77N next dive 18:00\r\n".
            Task<int> broadcast = Task.Run(() => session.Broadcast("\r\nsurfaced at 36.77N\r\nnext dive 18:00\r\n"));
            Assert.True(link.WaitFor("\r\n"));
            link.Send("$ ");
            Assert.True(link.WaitFor("broadcast surfaced at 36.77N next dive 18:00\r\n"));
            Assert.Equal(0, broadcast.Result);

            Task<int> logout = Task.Run(() => session.Logout());
            Assert.True(link.WaitFor("\r\n"));
            link.Send("$ ");
            Assert.True(link.WaitFor("exit \r\n"));
            Assert.Equal(0, logout.Result);
        }

        [Fact]
        public void APromptAloneLogsInWithoutCredentials()
        {
            var session = new PosixSession(port) { Username = "floatuser", Password = "s3cret" };
            Task<int> login = Task.Run(() => session.Login());
            link.Send("$ ");
            Assert.Equal(0, login.Result);
            // Nothing has consumed Received here, so it holds everything the session wrote, and
            // the username never appears.
            Assert.DoesNotContain("floatuser", link.Received);
        }

        [Fact]
        public void NoCarrierAndSilenceEndTheLogin()
        {
            Task<int> login = Task.Run(() => new PosixSession(port).Login());
            link.Send("\r\nNO CARRIER\r\n");
            Assert.Equal((int)PosixSession.ERROR.NOCARRIER, login.Result);

            // With MAXERR of 1, a port that stays silent gives NOLOGIN after a single empty read.
            Assert.Equal((int)PosixSession.ERROR.NOLOGIN, new QuickSession(port).Login());
        }

        /// <summary>Hands the far end of the link to an lrzsz command, as a remote shell would.</summary>
        private Process FarEndRuns(string command, string dir)
        {
            // Closing Far frees the .dev pty for the shell, which opens it as both stdin and
            // stdout of the command.
            link.Far.Close();
            var info = new ProcessStartInfo("sh", "-c \"" + command + " < '" + link.Path + ".dev' > '" + link.Path + ".dev'\"") { UseShellExecute = false, WorkingDirectory = dir };
            return Process.Start(info);
        }

        [Fact]
        public void ZmodemSendsAndReceivesFilesWhole()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                byte[] data = new byte[20000];
                // A fixed seed gives the same 20000 bytes on every run.
                new Random(7).NextBytes(data);
                string local = Path.Combine(dir, "profile.msg");
                File.WriteAllBytes(local, data);
                Directory.CreateDirectory(Path.Combine(dir, "remote"));

                var session = new PosixSession(port);
                Task<int> send = Task.Run(() => session.ZModemSendTransaction(local));
                // The far end starts rz only after the session has asked for it, so the session's
                // ZMODEM start meets a receiver that is running.
                Assert.True(link.WaitFor("rz -t 50 -B 1024 -w 1024 -r\r"));
                using (Process rz = FarEndRuns("rz -y", Path.Combine(dir, "remote")))
                {
                    Assert.True(send.Wait(60000));
                    Assert.True(rz.WaitForExit(30000));
                }
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "remote", "profile.msg")));
            }
            finally { Directory.Delete(dir, true); }
        }
        [Fact]
        public void ZmodemReceivesARemoteFileIntoTheFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "remote"));
            Directory.CreateDirectory(Path.Combine(dir, "local"));
            try
            {
                byte[] data = new byte[12345];
                new Random(11).NextBytes(data);
                File.WriteAllBytes(Path.Combine(dir, "remote", "mission.cfg"), data);

                var session = new PosixSession(port);
                Task<int> receive = Task.Run(() => session.ZModemReceiveTransaction("mission.cfg", Path.Combine(dir, "local")));
                // Before sending sz, the session writes a line break and waits for the shell
                // prompt.
                Assert.True(link.WaitFor("\r\n"));
                link.Send("$ ");
                Assert.True(link.WaitFor("sz mission.cfg\r\n"));
                using (Process sz = FarEndRuns("sz mission.cfg", Path.Combine(dir, "remote")))
                {
                    Assert.True(receive.Wait(60000));
                    Assert.True(sz.WaitForExit(30000));
                }
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "local", "mission.cfg")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AFarEndThatNeverStartsZmodemGivesNoZmodem()
        {
            Assert.Equal((int)PosixSession.ERROR.NOZMODEM, new QuickSession(port).ZModemSendTransaction("/SD/none"));
            // With no one answering, the rz request is still written before the session gives
            // NOZMODEM.
            Assert.Contains("rz -t 50", link.Received);
        }
    }
}

