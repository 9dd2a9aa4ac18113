/*
 * Runs a RUDICS data session over an Iridium modem's serial port, built on the base POSIX session.
 * Connect takes the data handler off the modem, dials, and waits for one of three modem replies.
 * On any failure it puts the handler back. Disconnect puts the handler back only if Connect has
 * run, and the finalizer calls Disconnect.
 */
using System.IO.Ports;
#pragma warning disable
namespace HWModules
{
    public class IridiumPosixSession : SWModules.PosixSession
    {
        private readonly IridiumModem1 _iModem;
        private bool _isConnected = false;
        private bool _hasHandler = false;

        /// <summary>
        /// The base session is given the modem's own IOPort, so session reads and writes share the
        /// port the modem dials on.
        /// </summary>
        public IridiumPosixSession(IridiumModem1 imodem): base(imodem.IOPort)
        {
            _iModem = imodem;

            this.bSendExtraCRLF = true;

        }

        public bool IsConnected
        {
            get => _isConnected;
            protected set { _isConnected = value; }
        }

        public bool hasHandler
        {
            get => _hasHandler;
            protected set { _hasHandler = value; }
        }

        public int Connect(byte[] phonenumber)
        {
            _iModem.ReleaseDataHandler();
            // Set before dialing, so a later Disconnect puts the handler back whatever the dial
            // outcome.
            hasHandler = true;
            //creates rudics session
            _iModem.dialDefaultRudics();
            int status = 0;
            //waits for 'NO CARRIER', 'CONNECT' or 'ERROR'; 'CONNECT' indicates a successful connection
            int response = ExpectEither(120, new string[] { "NO CARRIER", "CONNECT", "ERROR" });
            //a response was received from the modem.
            if (response >= 0)
            {
                EngrLogger.Comment("IRIDIUM Modem Response: " + response);
                // The index follows the array order: 0 is NO CARRIER, 1 is CONNECT and 2 is ERROR.
                // A negative value means no match.
                if (response == 0)
                {
                    EngrLogger.Comment("PS001 Connect: NO CARRIER received.");
                    status = -2;
                }
                else if (response == 1)
                {
                    EngrLogger.Comment("Unit Connected! ");
                    IsConnected = true;
                    status = 0;
                }
                else if (response == 2)
                {
                    // For example, "ERROR" gives response 2, so status becomes -2 and the handler
                    // is attached again.
                    EngrLogger.Comment("PS005 Connect: ERROR Received");
                    status = -2;
                }
            }
            else
            {
                //Failed no response from modem
                EngrLogger.Comment("PS006 Connect: No Response from modem");
                status = -2;
            }
            //attach a useful data handler if error occurs.
            if (status < 0)
                _iModem.AttachDataHandler();

            return status; //0 means success. negative values denote error.
        }

        public void Disconnect()
        {
            
            // This is false until Connect runs.
            if (hasHandler)
            {
                _iModem.AttachDataHandler();
            }
            IsConnected = false;
        }

        ~IridiumPosixSession()
        {
            Disconnect();
        }
    }
}
