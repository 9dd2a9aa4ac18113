using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// A device on one of the motherboard's six I2C slots. The slot's enable line is selected (and
    /// the others released) before each transaction, under one lock, since the slots share the bus.
    /// </summary>
    public class I2CPortBase : I2CDevice
    {
        private static readonly object busLock = new object();
        private readonly int _slotNumber;

        public I2CPortBase(I2CDevice.Configuration config, int slotNumber)
            : base(config)
        {
            _slotNumber = slotNumber;
        }

        public new I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            return I2CDevice.CreateWriteTransaction(buffer);
        }

        public new I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            return I2CDevice.CreateReadTransaction(buffer);
        }

        public new int Execute(I2CTransaction[] xActions, int timeout)
        {
            lock (busLock)
            {
                if (_slotNumber >= 1 && _slotNumber <= 6)
                {
                    MotherBoard board = MotherBoard.Instance;
                    for (int slot = 1; slot <= 6; slot++)
                        if (slot != _slotNumber) board.DisableI2CPort(slot);
                    board.EnableI2CPort(_slotNumber);
                }
                return base.Execute(xActions, timeout);
            }
        }
    }
}
