/*
 * Drives a remote shell over a serial port by writing text lines and scanning the reply for
 * expected substrings. Login, CheckForPrompt and SendCommand classify replies with ExpectEither,
 * which returns the index of the first string found; WaitForPrompt retries Expect until the
 * command prompt appears. The ZMODEM methods start rz or sz on the remote side and wait for a
 * ZMODEM header. They then hand the port to a sender or receiver and poll doTasks until it returns
 * non-zero. Expect and ExpectEither share buff, buffl and MAXERR, so calls must not overlap.
 */
using System;
using Microsoft.SPOT;
using ZMODEM;
using System.IO.Ports;
using System.Text;


namespace SWModules
{
  public class PosixSession
  {
    public delegate void ExpectedHandler();
    public delegate void ExpectedHandlerWithOutput(string output);
    /// <summary>
    /// All codes are negative, so they never collide with SUCCESS (0) or with the non-negative
    /// match indexes from ExpectEither.
    /// </summary>
    public enum ERROR { NOLOGIN = -1, NOCARRIER = -2, NOZMODEM = -3, NORESP = -4 }
    protected const int SUCCESS = 0;
    /// <summary>
    /// Not const because the ExpectEither overload with a maxattempts argument swaps it for one
    /// call.
    /// </summary>
    protected ushort MAXERR = 10;
    protected const ushort MAXLOGINS = 5;
    protected const ushort MAXCALLS = 2;
    protected const ushort MAXZMODEM = 5;
    protected const ushort MAXBUFF = 1024;
    protected const ushort READTIMEOUT = 10;

    protected const byte CR = 13;
    protected const byte LF = 10;

    protected bool bLoggedIn = false;
    protected bool bSendExtraCRLF = true;
    /// <summary>
    /// Receives the masked bytes of the current wait; buffl counts them, and reaching MAXBUFF ends
    /// the wait with NOCARRIER.
    /// </summary>
    protected byte[] buff = new byte[MAXBUFF];
    protected byte[] txbuff;

    protected ushort _callatt;
    protected ushort _loginatt;
    protected ushort _zmodematt;

    protected string _username;
    protected string _password;
    private string _loginprompt;
    private string _cmdprompt;
    private string _pwprompt;

    public string Username { get { return _username; } set { _username = value; } }
    public string Password { set { _password = value; } }
    public string LoginPrompt { get { return _loginprompt; } set { _loginprompt = value; } }
    public string CommandPrompt { get { return _cmdprompt; } set { _cmdprompt = value; } }
    public string PasswordPrompt { get { return _pwprompt; } set { _pwprompt = value; } }

    protected SerialPort sp;

    protected ushort buffl = 0;

    readonly char[] _trimChars = new char[] { '\r', '\n' };

    public PosixSession(SerialPort sPort)
    {

      sp = sPort;
      this.LoginPrompt = "login:";
      this.CommandPrompt = "$ ";
      this.PasswordPrompt = "Password:";
    }

    /// <summary>
    /// Writes rz once, then allows up to MAXZMODEM waits for '*' followed by ZDLE (0x18), the start
    /// of a ZMODEM header. It returns NOZMODEM after five misses; otherwise it returns the first
    /// non-zero doTasks result.
    /// </summary>
    public int ZModemSendTransaction(string filename)
    {

      _zmodematt = 0;
      writeLine("rz -t 50 -B 1024 -w 1024 -r\r");
      while (_zmodematt < MAXZMODEM)
      {
        if (Expect("*\u0018", delegate
        {
          Debug.Print("GOT ZMODEM ZRINIT");
        }) < 0)
        {
          _zmodematt++;
        }
        else
          break;

      }
      if (_zmodematt >= MAXZMODEM)
        return (int)ERROR.NOZMODEM;

      Zmodem.ZmodemSender ss = new Zmodem.ZmodemSender(sp, filename);
      int xsr = 0;

      do
      {
        xsr = ss.doTasks();
      } while (xsr == 0);

      return xsr;
    }

    public int ZModemReceiveTransaction(string remotefilename, string localdirectory)
    {

      // Unlike the send path, each failed wait resends the sz command. After five misses this
      // returns the last Expect code (NOCARRIER or NOLOGIN), not NOZMODEM.
      int rcv = 0;
      _zmodematt = 0;
      WaitForPrompt();
      while (_zmodematt < MAXZMODEM)
      {
        writeLine("sz " + remotefilename + "\r\n");

        if ((rcv = Expect("*\u0018", delegate
        {
          Debug.Print("GOT ZMODEM ZRQINIT");
        })) < 0)
        {
          _zmodematt++;
        }
        else
          break;

      }
      if (rcv < 0)
        return rcv;

      Zmodem.ZmodemReceiver zrr = new Zmodem.ZmodemReceiver(sp, true);
      zrr.filePrefix = localdirectory;

      int xrr = 0;

      do
      {
        xrr = zrr.doTasks();
      } while (xrr == 0);

      return xrr;

    }

    /// <summary>
    /// Returns NORESP when WaitForPrompt gives up; otherwise it sends exit without waiting for a
    /// reply.
    /// </summary>
    public int Logout()
    {
      if (!WaitForPrompt())
        return (int)ERROR.NORESP;

      Debug.Print("Logging Out.");
      writeLine("exit " + "\r\n");

      return SUCCESS;
    }

    public int Broadcast(string msg)
    {
      if (!WaitForPrompt())
        return (int)ERROR.NORESP;

      // Example: msg "hi\r\nthere\n" is trimmed to "hi\r\nthere" and sent as "broadcast hi
      // there\r\n".
      StringBuilder txt = new StringBuilder("broadcast ");

      // CR and LF at the ends are trimmed and those inside become spaces, so the message stays
      // on the one command line.
      txt.Append(msg.Trim(_trimChars)).Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
      txt.Append("\r\n");
      Debug.Print("Broadcasting Message: " + txt);
      writeLine(txt.ToString());

      return SUCCESS;
    }


    /// <summary>
    /// Sends CRLF, then waits for the prompt up to five times, sending another CRLF after each
    /// miss. Five misses send six CRLFs in total and return false.
    /// </summary>
    public bool WaitForPrompt()
    {
      int pcount = 0;

      writeCRLF();

      while (pcount < 5)
      {

        if (Expect(CommandPrompt, delegate
        {
          Debug.Print("GOT PROMPT");
        }) < 0)
        {
          pcount++;
          writeCRLF();
        }
        else
          break;
      }

      if (pcount >= 5)
        return false;

      return true;
    }

    protected void writeLine(string msg)
    {
      // Overwritten on every call; the whole string goes out UTF-8 encoded with no line ending
      // added.
      txbuff = Encoding.UTF8.GetBytes(msg);
      sp.Write(txbuff, 0, txbuff.Length);
      Debug.Print("Sending:::");
      Debug.Print(msg);
    }

    protected void writeCRLF()
    {
      sp.WriteByte(CR);
      sp.WriteByte(LF);
    }
    /// <summary>
    /// A single CRLF and a single wait; any negative result from ExpectEither, whether a timeout or
    /// a full buffer, is reported as NORESP.
    /// </summary>
    public int CheckForPrompt()
    {

      // Send CRLF to test
      writeCRLF();
      switch (this.ExpectEither("NO CARRIER", this.CommandPrompt))
      {

        case 0:
          Debug.Print("Connection Dropped");
          return (int)ERROR.NOCARRIER;
        case 1:
          Debug.Print("GOT CONSOLE PROMPT, LOGGED IN.");
          bLoggedIn = true;
          return SUCCESS;
        default:
          return (int)ERROR.NORESP;

      }

    }

    /// <summary>
    /// Returns SUCCESS at once if bLoggedIn is already set. The command-prompt case does not count
    /// as an attempt, but it sets bLoggedIn, which ends the loop.
    /// </summary>
    public int Login()
    {
      bool gotlogin = false;
      int rx = 0;

      _loginatt = 0;
      while (_loginatt < MAXLOGINS && !bLoggedIn)
      {

        // The extra CRLF goes out only on retries before any login prompt is seen. The error case
        // clears gotlogin so the retries resume.
        if (!gotlogin && bSendExtraCRLF && _loginatt > 0)
        {
          writeCRLF();
          Debug.Print("SENDING CR LF");
        }

        // Argument order fixes the case numbers below. If two strings are both present, the lower
        // index wins.
        rx = this.ExpectEither("NO CARRIER", this.LoginPrompt, this.PasswordPrompt, this.CommandPrompt);

        switch (rx)
        {

          case 0:
            Debug.Print("Connection Dropped");
            return (int)ERROR.NOCARRIER;
          case 1:
            // Got Login Prompt
            gotlogin = true;
            Debug.Print("LOGIN PROMPT RECEIVED");
            Debug.Print("Sending UserName: " + _username);
            writeLine(_username + "\r");

            // Login prompts, password prompts and errors all count toward MAXLOGINS, so a host
            // that keeps asking again ends the loop.
            _loginatt++;
            break;

          case 2:
            // Got Password Prompt
            Debug.Print("GOT PASSWORD PROMPT");
            Debug.Print("Sending Password.");
            writeLine(_password + "\r");
            _loginatt++;

            break;

          case 3:
            // Got Command Prompt, no login required
            Debug.Print("GOT CONSOLE PROMPT, LOGGED IN.");
            bLoggedIn = true;

            break;

          default:
            // We got some error.
            _loginatt++;
            gotlogin = false;
            Debug.Print("LOGIN ERROR: " + rx);

            break;
        }
      }

      if (!bLoggedIn)
      {
        return (int)ERROR.NOLOGIN;
      }

      return SUCCESS;
    }

    /// <summary>
    /// Reads one byte per call with READTIMEOUT, masks it to 7 bits, and rescans the whole text
    /// after each byte. The err counter is never reset by received data. With MAXERR 10, the
    /// eleventh empty read returns NOLOGIN even if bytes arrived in between.
    /// </summary>
    public int Expect(string query, ExpectedHandler handler)
    {
      StringBuilder rxb = new StringBuilder();
      int err = 0;

      buffl = 0; Array.Clear(buff, 0, MAXBUFF);

      while (true)
      {
        int rxByte;
        if ((rxByte = Zmodem.Zmodem.readline(sp, READTIMEOUT)) > 0)
        {
          buff[buffl++] = (byte)(rxByte & 0x7f);
          // Decodes only the byte just stored and appends it to the text being searched.
          rxb.Append(SafeEncoding.GetChars(buff, buffl - 1, 1));
        }
        else
          err++;

        if (buffl > 0)
        {
          if (rxb.ToString().IndexOf(query) >= 0)
          {
            Debug.Print(rxb.ToString());
            // Bytes after the match are dropped so the next wait starts from fresh input.
            if (sp.BytesToRead > 0)
              sp.DiscardInBuffer();
            handler();
            return SUCCESS;

          }
        }

        if (buffl >= MAXBUFF)
        {
          return (int)ERROR.NOCARRIER;
        }

        if (err > MAXERR)
        {
          Debug.Print("MAX Attempts reached, This came in:" + rxb.ToString());
          return (int)ERROR.NOLOGIN;
        }
      }

    }

    public int ExpectEither(ushort maxattempts, params string[] queries)
    {
      // The caller's limit applies only to this call; the saved value is restored before
      // returning.
      ushort orig = MAXERR;
      MAXERR = maxattempts;

      int rc = ExpectEither(queries);

      MAXERR = orig;

      return rc;
    }

    /// <summary>
    /// Returns the index of the first query, in argument order, that occurs anywhere in the
    /// received text. On failure it returns the same negative codes as Expect.
    /// </summary>
    public int ExpectEither(params string[] queries)
    {
      StringBuilder rxb = new StringBuilder();
      int err = 0;

      buffl = 0; Array.Clear(buff, 0, MAXBUFF);

      while (true)
      {
        int rxByte, i;
        if ((rxByte = Zmodem.Zmodem.readline(sp, READTIMEOUT)) > 0)
        {
          buff[buffl++] = (byte)(rxByte & 0x7f);
          rxb.Append(SafeEncoding.GetChars(buff, buffl - 1, 1));
          Debug.Print(rxb.ToString());
        }
        else
          err++;

        if (buffl > 0)
        {
          for (i = 0; i < queries.Length; i++)
          {
            if (rxb.ToString().IndexOf(queries[i]) >= 0)
            {
              Debug.Print("ExpectEither(): " + rxb.ToString());
              if (sp.BytesToRead > 0)
                sp.DiscardInBuffer();
              return i;
            }
          }
        }

        if (buffl >= MAXBUFF)
        {
          return (int)ERROR.NOCARRIER;
        }

        if (err > MAXERR)
        {
          Debug.Print("MAX Attempts reached, This came in:" + rxb.ToString());
          return (int)ERROR.NOLOGIN;
        }
      }

    }

    /// <summary>
    /// The command is written as given, so the caller must include its line ending. A reply that
    /// fills the buffer or runs out of reads maps to NORESP.
    /// </summary>
    public int SendCommand(string cmd)
    {

      writeLine(cmd);
      switch (this.ExpectEither("NO CARRIER", this.CommandPrompt))
      {

        case 0:
          Debug.Print("NO CARRIER RECEIVED");
          return (int)ERROR.NOCARRIER;
        case 1:
          return SUCCESS;
        default:
          return (int)ERROR.NORESP;

      }

    }

  }
}
