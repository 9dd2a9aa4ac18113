/*
 * Turns raw bytes from an I2C-bridged serial port into messages on the shared MessageQueue. When
 * the base class raises DataReceived, one of two handlers drains the port into bytesRead and
 * assembles bytes in messageBytes at messageIndex. The handler is chosen once by useSTX. Each
 * finished frame goes to EnqueueMessage, which copies it into the single reused QRecord and resets
 * the index. Without STX, frames end on LF or CR; with STX, they start with the STX byte and end
 * on LF. Buffer overruns, read failures and native UART errors are written to EngrLogger.
 */
using System;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using EventArgs = Microsoft.SPOT.EventArgs;
using SWModules;

namespace HWModules
{
    public class ExarUart : I2CSerialPort
    {
        private const int bufferLength = 2056;

        private const byte ETX1 = 0x0A;
        private const byte ETX2 = 0x0D;
        
        private SWModules.MessageQueue messageQ;
        /// <summary>
        /// One record object is refilled and enqueued for every message, and its byteArray is
        /// cleared and rewritten each time.
        /// </summary>
        private SWModules.QRecord msgQEntry;
        private bool _handlerAttached; //To assure that we never get stranded Callback Handlers
        
        private static readonly string bufferOverrunMsg = "[ERROR] BUFFER OVERRUN: ";

        private byte STX;
        private string qID;
        private bool _useSTX;
        
        private StringBuilder portNameSB = new StringBuilder(5);
        
        // Local variables
        private byte[] bytesRead = new byte[bufferLength];
        private int bytesToRead;
        private byte[] messageBytes = new byte[bufferLength];
        private int messageIndex = 0;
        private int _storedTimeout;
        
        private StringBuilder sbTemp = new StringBuilder(64); 
      
        // Contructor
        public ExarUart(string id, QRecordType type, ProcessMessage processMessage, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte inSTX)
            : base(portName, baudRate, dataBits, parity, stopBits)
        {
            _storedTimeout = readTimeout;
            STX = inSTX;
            qID = id;
            _useSTX = useSTX;
            portNameSB.Append(portName);
            msgQEntry = new SWModules.QRecord(512, processMessage);
            msgQEntry.type = type;
            
            // The handler kind is fixed by _useSTX, which ReleaseDefaultDataHandler relies on to
            // remove the same delegate it added here.
            AttachDefaultDataHandler();
            ErrorReceived += new UartDataReceivedEventHandler(errorReceived);
            messageQ = SWModules.MessageQueue.Instance;
        }

        public void AttachDefaultDataHandler()
        {
            // The flag keeps repeated calls from adding a second subscription.
            if(!_handlerAttached)
            {
                if(_useSTX) DataReceived += new UartDataReceivedEventHandler(dataReceivedSTX);
                else DataReceived += new UartDataReceivedEventHandler(dataReceivedNoSTX);
                
                _handlerAttached = true;
            }
        }
        
        public void ReleaseDefaultDataHandler()
        {
            if(_handlerAttached)
            {
                if(_useSTX) DataReceived -= new UartDataReceivedEventHandler(dataReceivedSTX);
                else DataReceived -= new UartDataReceivedEventHandler(dataReceivedNoSTX);
                _handlerAttached = false;
            }
        }

        public void dataReceivedNoSTX(object sender, EventArgs e)
        {
            ReadPort();
            for (int i = 0; i < bytesToRead; i++)
            {
                messageBytes[messageIndex] = bytesRead[i];
                // A terminator is stored at messageIndex but the index is not advanced, so
                // EnqueueMessage's length of messageIndex + 1 includes it. For example, "AB\r"
                // leaves the index at 2 and gives a 3-byte message. A terminator at index 0, such
                // as the LF after that CR, is not enqueued and is overwritten by the next byte.
                if (messageBytes[messageIndex] == ETX1 || messageBytes[messageIndex] == ETX2) //0x0A or 0x0D, EOT. 
                {
                    if (messageIndex != 0) //Makes sure message at least has a length greater than 0;
                    {
                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(messageBytes));
                    EnqueueMessage();
                    }
                }
                else messageIndex++;

                // On overrun the partial message has already been discarded, and the remaining
                // bytes of this read are skipped.
                if (CheckForOverrun())
                {
                    break;
                }
                
            }
            // Bytes may have arrived during processing, or the loop may have stopped early. The
            // handler calls itself until the port's buffer is empty, and each call reads a fresh
            // batch.
            if(BytesToRead != 0) dataReceivedNoSTX(this, EventArgs.Empty);
            // A fragment with no terminator is enqueued as it is, so a message does not carry over
            // to the next event.
            if (messageIndex != 0) EnqueueMessage();
        }
        
        public void dataReceivedSTX(object sender, EventArgs e)
         { 
            ReadPort();
            for (int i = 0; i < bytesToRead; i++)
            {
                messageBytes[messageIndex++] = bytesRead[i];
                // The index was just advanced, so index 0 is the byte just stored. A first byte
                // other than STX resets the index, so noise before STX is dropped one byte at a
                // time.
                if (messageIndex - 1 == 0)
                {
                    if (messageBytes[0] != STX)
                        messageIndex = 0; //Clear buffer if first char is not the STX   
                }
                else
                {
                    // Only LF ends an STX frame, and CR is kept as data. The frame is enqueued
                    // with its STX and LF included.
                    if (messageBytes[messageIndex - 1] == ETX1)
                    {
                        EnqueueMessage();
                    }
                }
                 
                if(CheckForOverrun())
                {
                    break;
                }
                 
             }
             if(BytesToRead != 0) dataReceivedSTX(this, EventArgs.Empty);
             if (messageIndex != 0) EnqueueMessage();
         }
        

        public override bool Open()
        {
            bool ok = base.Open();
            // TimeOut writes to the bridge that base.Open creates, so it must be set afterwards.
            // The value stored in the constructor is reapplied on every open.
            TimeOut = _storedTimeout;
            return ok;
        }

        private bool CheckForOverrun()
        {
            // The limit of 2054 is below the 2056-byte buffer, so the write at messageIndex for
            // the next byte stays inside messageBytes.
            if (messageIndex >= bufferLength - 2) //Buffer overrun!!!
            {
                LogBufferOverrun();
                return true;
            }
            return false;
        }

        private void ReadPort()
        {
            bytesToRead = BytesToRead;
            try
            {
                Read(bytesRead, 0, bytesToRead);
            }
            catch
            {
                LogReadError();
            }
        }
        
        private void EnqueueMessage()
        {
            msgQEntry.Update();
            msgQEntry.errorCode = RecordError.NoProblems;
            Array.Clear(msgQEntry.byteArray, 0, msgQEntry.byteArray.Length);
            // The length is clamped to the record's array so Array.Copy cannot overflow it, and
            // longer messages are truncated.
            msgQEntry.length = System.Math.Min(messageIndex + 1, msgQEntry.byteArray.Length);
            Array.Copy(messageBytes, msgQEntry.byteArray, msgQEntry.length);
            messageQ.Enqueue(msgQEntry);
            messageIndex = 0; //Reset ready for the next message
            Array.Clear(messageBytes, 0, messageBytes.Length);
        }

        private void LogReadError()
        {
            sbTemp.Clear();
            sbTemp.Append("ERROR: Read at port: ");
            sbTemp.Append(portNameSB);
            sbTemp.Append(" " + qID);
            EngrLogger.writeToColumns(new object[]
                                      { sbTemp.ToString()});
        }
        
        private void LogBufferOverrun()
        {
            msgQEntry.Update();
            // This marks the reused record with error -1 without enqueuing it. The next
            // EnqueueMessage resets it to NoProblems.
            msgQEntry.errorCode = -1;
            sbTemp.Clear();
            sbTemp.Append(bufferOverrunMsg);
            sbTemp.Append(" ");
            sbTemp.Append(portNameSB);
            sbTemp.Append(" ");
            sbTemp.Append(qID);
            sbTemp.Append(" ");
            sbTemp.Append(SafeEncoding.GetChars(messageBytes));
            EngrLogger.writeToColumns(new object[] {sbTemp});
            messageIndex = 0; //Reset ready for the next message
            Array.Clear(messageBytes, 0, messageBytes.Length);
        }
        
        public void errorReceived(object sender, EventArgs e)
        {
            sbTemp.Clear();
            sbTemp.Append("Native UART Error Received, at port: ");
            sbTemp.Append(portNameSB);
            EngrLogger.writeToColumns(new object[] {sbTemp});
        }

    }
    
}
