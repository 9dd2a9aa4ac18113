/*
 * Declares a UART contract: pending byte counts, buffered and single-byte reads and writes, open
 * and close, and data and error events.
 */
namespace HWModules
{
    interface IUart
    {
        int BytesToRead { get; }
        int BytesToWrite { get; }

        void Write(byte[] buffer, int offset, int count);
        void WriteByte(byte value);
        int Read(byte[] buffer, int offset, int count);
        byte ReadByte();

        bool Open();
        void Close();

        event UartDataReceivedEventHandler DataReceived;
        event UartDataReceivedEventHandler ErrorReceived;

    }
}
