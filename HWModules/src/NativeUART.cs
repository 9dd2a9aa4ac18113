using System;
using System.Text;
using Microsoft.SPOT;
using System.IO.Ports;
using SWModules;


namespace HWModules
{
    /** Implements the native UART.
     * A queue record is created upon startup containing:
     *  o pre-allocated buffer
     *  o call back function
     *  o type
     * 
     * The port is read for incoming data and each complete message is added to the queue. 
     * There are two methods for reading and parsing messages.
     *      dataReceivedNoSTX()
     *      dataReceivedSTX()
     */

    public class NativeUART : System.IO.Ports.SerialPort
    {
        //When a buffer overrun occurs a key is printed to the log file. "[ERROR] BUFFER OVERRUN:"  
        private static readonly string bufferOverrunMsg = "[ERROR] BUFFER OVERRUN: ";

        /// <summary>
        /// Holds a copy of the port name so log lines can append it without building a new string
        /// each time.
        /// </summary>
        private StringBuilder portNameSB = new StringBuilder(8);
        private const int bufferLength = 2048;
        /// <summary>
        /// Raw bytes from one ReadPort call; reads are capped at this length, so any surplus stays
        /// in the port for the next event.
        /// </summary>
        private byte[] bytesRead = new byte[bufferLength];
        /// <summary>
        /// Accumulates the message being framed; messageIndex is the next write position and
        /// returns to 0 after each enqueue or overrun.
        /// </summary>
        private byte[] messageBytes = new byte[bufferLength];
        private int messageIndex = 0;

        private MessageQueue messageQ;
        private QRecord msgQEntry;
        private string qID;

        private byte STX;
        private byte ETX = (byte)'\x0A';
        private bool UseSTX;
        private bool handlerAttached = false;
        private int bytesToRead;

        StringBuilder sbTemp = new StringBuilder(512);
        private static Type thisType;

        /**
         * This sets up one instance of a UART supported by the GHI Fez Raptor board.
         */
        public NativeUART(string id, QRecordType type, ProcessMessage processMessage, 
                          string portName, int baudRate, Parity parity, int dataBits, 
                          StopBits stopBits, int readTimeout, int writeTimeout,
                          bool useSTX, Byte inSTX, Byte newETX = (byte)'\x0A')
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
            ReadTimeout = readTimeout;
            WriteTimeout = writeTimeout;
            UseSTX = useSTX;
            STX = inSTX;
            ETX = newETX;
            qID = id;

            portNameSB.Append(portName);

            // A single record is reused for every message, so its contents are overwritten on each
            // enqueue.
            msgQEntry = new QRecord(512, processMessage);
            msgQEntry.type = type;

            AttachDefaultDataHandler();

            ErrorReceived += errorReceived;

            messageQ = MessageQueue.Instance;
        }

        public void AttachDefaultDataHandler()
        {
            // The guard keeps the handler from being attached twice, which would run the framing
            // twice on each event and corrupt messageIndex.
            if (!handlerAttached)
            {
                if (UseSTX)
                    DataReceived += dataReceivedSTX;
                else
                    DataReceived += dataReceivedNoSTX;

                handlerAttached = true;
            }
        }

        public void ReleaseDefaultDataHandler()
        {
            if (handlerAttached)
            {
                // UseSTX is fixed at construction, so this always detaches the same handler that
                // was attached.
                if (UseSTX)
                    DataReceived -= dataReceivedSTX;
                else
                    DataReceived -= dataReceivedNoSTX;

                handlerAttached = false;
            }
        }

        /** Event handler called when data is ready to be read.
         * This method is used when no start character is expected in the UART bytes received for a particular data packet.  The ETX is a default received character defining the end of a data packet, that default may be overridden when a NativeUART object is instantiated. 
         */
        public void dataReceivedNoSTX(object sender, SerialDataReceivedEventArgs e)
        {
            // Get the number of bytes to read
            // then read them from the port
            // at the same time - dump the bytes into the buffer
            // and check for a terminator
            ReadPort();
            // The loop bound is bytesToRead, which ReadPort set from the number of bytes Read
            // actually returned, not the number requested.
            for (int index = 0; index < bytesToRead; index++)
            {
                // Start gathering of message
                messageBytes[messageIndex] = bytesRead[index];

                // Check if message is complete
                if (messageBytes[messageIndex] == ETX)
                {
                    // The ETX byte is kept in the record; the length includes it.
                    EnqueueMessage();
                } // end if there's a complete message
                else
                {
                    messageIndex++;
                }
                // Returning on overrun drops the rest of this read batch as well as the partial
                // message.
                if (CheckForOverrun())
                    return;
            } // end for
        }

        /** Event handler called when data is ready to be read.
         * This method is used when a start character is expected in the UART bytes received for a particular data packet. The STX is the default start character defining the start of a data packet, while the ETX is default received character defining the end of a data packet, ... these defaults may be overridden when a NativeUART object is instantiated. .
         */
        public void dataReceivedSTX(object sender, SerialDataReceivedEventArgs e)
        {
            // Get the number of bytes to read
            // then read them from the port
            // at the same time - dump the bytes into the buffer
            // and check for a terminator
            ReadPort();
            // Bytes before STX are written to slot 0 and then overwritten, so any noise between
            // frames is discarded.
            for (int index = 0; index < bytesToRead; index++)
            {
                // Check for start of message STX
                messageBytes[messageIndex] = bytesRead[index];

                // Start gathering of message
                if (messageIndex == 0)
                {
                    // messageIndex advances only on STX, so the STX byte stays at position 0 of
                    // the enqueued message.
                    if (messageBytes[0] == STX)
                        messageIndex++;
                }
                // Search for end - then add bytes to message queue
                else
                {
                    if (messageBytes[messageIndex] == ETX)
                    {
                        EnqueueMessage();
                    } // end if there's a complete message
                    else
                    {
                        messageIndex++;
                    }
                }
                if (CheckForOverrun())
                    return;
            } // end for
        }

        private bool CheckForOverrun()
        {
            // Two slots are kept spare in both buffers; with the 512-byte record an overrun is
            // reported when messageIndex reaches 510.
            if (messageIndex >= bufferLength - 2 || messageIndex >= msgQEntry.byteArray.Length - 2)
            {
                LogBufferOverrun();
                return true;
            }
            return false;
        }

        private void ReadPort()
        {
            // Get the number of bytes to read
            // then read them from the port
            bytesToRead = BytesToRead;
            // Clamps to the buffer size so Read cannot write past bytesRead; the loops rely on
            // this bound.
            if (bytesToRead > bytesRead.Length)
                bytesToRead = bytesRead.Length;
            if (bytesToRead < 0)
                bytesToRead = 0;
            try
            {
                bytesToRead = Read(bytesRead, 0, bytesToRead);
            }
            catch
            {
                // After a failed read nothing is framed, and any partial message is kept for the
                // next event.
                bytesToRead = 0;
                LogReadError();
            }
        }

        private void EnqueueMessage()
        {
            msgQEntry.Update();
            msgQEntry.errorCode = RecordError.NoProblems;
            // Clearing first leaves the bytes after length at zero rather than holding the
            // previous message.
            Array.Clear(msgQEntry.byteArray, 0, msgQEntry.byteArray.Length);
            // messageIndex points at the ETX byte, so adding 1 includes the terminator; for
            // example, 4 data bytes plus ETX gives length 5.
            msgQEntry.length = messageIndex + 1;
            Array.Copy(messageBytes, msgQEntry.byteArray, msgQEntry.length);
            messageQ.Enqueue(msgQEntry);

            // Resetting here starts the next frame at index 0, which in STX mode means waiting for
            // a new STX.
            messageIndex = 0;
            Array.Clear(messageBytes, 0, messageBytes.Length);
        }

        private void LogReadError()
        {
            sbTemp.Clear();
            sbTemp.Append("[ERROR] Read Error at port: ");
            sbTemp.Append(portNameSB);
            sbTemp.Append(" " + qID);

            EngrLogger.writeToColumns(sbTemp.ToString());
        }

        private void LogBufferOverrun()
        {
            // Sets the error code on the shared record without enqueuing it.
            msgQEntry.Update();
            msgQEntry.errorCode = RecordError.BufferOverrun;
            sbTemp.Clear();
            sbTemp.Append(bufferOverrunMsg);
            sbTemp.Append(" ");
            sbTemp.Append(portNameSB);
            sbTemp.Append(" ");
            sbTemp.Append(qID);
            sbTemp.Append(" ");
            // Logs only the first 128 bytes of the partial message so the log line stays short.
            sbTemp.Append(SafeEncoding.GetChars(messageBytes, 0, 128));
            EngrLogger.writeToColumns(sbTemp);
            messageIndex = 0;
            Array.Clear(messageBytes, 0, messageBytes.Length);
        }

        public void errorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            sbTemp.Clear();
            sbTemp.Append("Native UART Error Received, at port: ");
            sbTemp.Append(portNameSB);
            EngrLogger.writeToColumns(sbTemp);
        }
    }
}
