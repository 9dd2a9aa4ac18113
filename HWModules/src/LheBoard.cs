/*
 * Polls six battery packs over a shared I2C bus, reports charging and pump status, switches pump
 * power and runs a sleep sequence, using two port expanders and an SMBus controller. A pack is
 * selected by clearing one of the low six output bits of the first expander, read over SMBus, then
 * deselected before the next pack. A lazily created singleton builds the devices, enables 5 V on
 * the motherboard, resets both expanders through ResetSleepFunctions and polls every pack once.
 * Every output change is a read-modify-write of a cached output byte that is updated only after
 * the expander write succeeds, so the cache holds the last value successfully written.
 */
using System.Threading;


namespace HWModules
{
    /// <summary>
    /// The expander and SMBus objects live in static fields assigned by the private constructor, so
    /// they exist only after Instance has been read once.
    /// </summary>
    public sealed class LheBoard
    {
        // Fields

        #region PIO Default Configuration

        private const LhePio.RegOutput DefaultPio1Output = LhePio.RegOutput.O0
                                                            | LhePio.RegOutput.O1
                                                            | LhePio.RegOutput.O2
                                                            | LhePio.RegOutput.O3
                                                            | LhePio.RegOutput.O4
                                                            | LhePio.RegOutput.O5;

        /// <summary>
        /// In normal running only bit 7 of the first expander is an input (1 = input), and bits 0-6
        /// drive outputs.
        /// </summary>
        private const LhePio.RegConfiguration DefaultPio1Config = LhePio.RegConfiguration.C7;

        /// <summary>
        /// In normal running all eight pins of the second expander are inputs; its input register
        /// carries the charging-pack code in bits 0-2 and the pump status in bit 3.
        /// </summary>
        private const LhePio.RegConfiguration DefaultPio2Config = LhePio.RegConfiguration.C0
                                                                   | LhePio.RegConfiguration.C1
                                                                   | LhePio.RegConfiguration.C2
                                                                   | LhePio.RegConfiguration.C3
                                                                   | LhePio.RegConfiguration.C4
                                                                   | LhePio.RegConfiguration.C5
                                                                   | LhePio.RegConfiguration.C6
                                                                   | LhePio.RegConfiguration.C7;

        #endregion

        #region PIO Sleep Functions Configuration

        // sleep timer control enabled
        private const LhePio.RegConfiguration SleepTimerPio1Config = 0;

        // sleep timer control config and sleep wake enables
        private const LhePio.RegConfiguration SleepTimerPio2Config = LhePio.RegConfiguration.C0
                                                                      | LhePio.RegConfiguration.C1
                                                                      | LhePio.RegConfiguration.C2
                                                                      | LhePio.RegConfiguration.C3
                                                                      | LhePio.RegConfiguration.C4;

        // enabled, but not connected
        private const LhePio.RegOutput DefaultPio2Output = 0;

        #endregion

        private static LheBoard instance;
        private static LhePio pio1;
        private static LhePio pio2;
        /// <summary>
        /// Used for every battery reading; it is only read from while one pack's select bit is low
        /// on the first expander.
        /// </summary>
        private static SMBusController smbus;
        /// <summary>
        /// Holds packs 1-6 at indexes 0-5; entries are overwritten in place by UpdateBatteryBank
        /// and read by BatteryHealth and PrintBatteryData.
        /// </summary>
        public static SWModules.BatteryState[] BatteryBank; 

        /// <summary>
        /// The Current Configuration State of PIO1's Outputs
        /// </summary>
        private LhePio.RegOutput _currentPio1Output;
        /// <summary>
        /// Holds either 0 or the sleep wake bits; like the first-expander cache it changes only
        /// after a successful write.
        /// </summary>
        private LhePio.RegOutput _currentPio2Output;

        #region Initialization

        private LheBoard()
        {
            var mother = MotherBoard.Instance;
            mother.Enable5V();

            // Address 0x21 is the expander that selects packs and drives pump power and bit 7;
            // 0x20 is the one whose inputs report the charging pack and pump status.
            const ushort LHE_PIO_2_ADDRESS = 0x20;
            const ushort LHE_PIO_1_ADDRESS = 0x21;
            const ushort LHE_SMBUS_ADDRESS = 0x0B;

            var LHE_I2C_CLOCK_KHZ = 20; // kHz
            // Both expanders and the SMBus controller are given this same slot and clock, so all
            // their transfers go over one bus.
            const int LHE_I2C_SLOT = 6;

            pio1 = new LhePio(new Microsoft.SPOT.Hardware.I2CDevice.Configuration(LHE_PIO_1_ADDRESS, LHE_I2C_CLOCK_KHZ),
                              LHE_I2C_SLOT);
            pio2 = new LhePio(new Microsoft.SPOT.Hardware.I2CDevice.Configuration(LHE_PIO_2_ADDRESS, LHE_I2C_CLOCK_KHZ),
                              LHE_I2C_SLOT);
            var configuration = new Microsoft.SPOT.Hardware.I2CDevice.Configuration(LHE_SMBUS_ADDRESS,
                                                                                     LHE_I2C_CLOCK_KHZ);
            smbus = new SMBusController(configuration, LHE_I2C_SLOT);
            BatteryBank = new SWModules.BatteryState[6];
            // After a 200 ms wait the expanders are reset before the first poll, so that poll
            // starts with every pack deselected.
            Thread.Sleep(200);
            this.InitPIO();
            this.UpdateBatteryBank();

        }


        /// <summary>
        /// This function selects I2C and Reads every Battery Pack.
        /// </summary>
        /// <returns></returns>
        public bool UpdateBatteryBank()
        {
            // With a delay of 0 each Thread.Sleep below only yields the thread; raising this value
            // spaces out every bus step of the poll.
            var m_delayTime = 0;
            var hotelMonitor = EnergyMonitorHotel.Instance;
            // run on each battery pack
            for (int i = 0; i < 6; i++)
            {
                // wait
                Thread.Sleep(m_delayTime);

                // check to see if currently charging, if charging leave I2C disabled...
                var currentPack = this.CurrentBatteryUnderCharge;
                // A failed read of the charge code stops the whole poll: packs already read keep
                // fresh values and later ones keep their old values.
                if (currentPack == -1)
                {
                    EngrLogger.Comment("[ERROR] LHEBoard::UpdateBatteryPack Couldn't Poll PIO 0x20 for Charge Sequence");
                    hotelMonitor.getVoltsAndMilliAmps();
                    return false;
                }
                // The charge code counts packs from 1, so code i+1 means index i; for example an
                // input byte 0x0B gives code 3, and index 2 is marked charging without touching
                // its other fields or the bus.
                if (currentPack == i + 1)
                {
                    BatteryBank[i].Charging = true;
                    continue;
                }

                // Selecting rewrites bits 0-5 of the first expander so only this pack's bit is
                // low; if that write fails the cached outputs stay unchanged.
                Thread.Sleep(m_delayTime);

                // select I2C
                if (!this.SelectBatteryI2C(i + 1))
                {
                    EngrLogger.Comment("[ERROR] LHEBoard::UpdateBatteryPack Couldn't Enable PIO 0x21 for Battery Update");
                    hotelMonitor.getVoltsAndMilliAmps();
                    return false;
                }

                Thread.Sleep(m_delayTime);

                smbus.SetModeDefaults();

                Thread.Sleep(m_delayTime);

                // read statistics
                BatteryBank[i].Voltage = smbus.ReadVoltage();

                Thread.Sleep(m_delayTime);

                BatteryBank[i].Current = (short)smbus.ReadCurrent();

                Thread.Sleep(m_delayTime);

                BatteryBank[i].SerialNumber = smbus.ReadSerialNumber();

                Thread.Sleep(m_delayTime);

                BatteryBank[i].RemainingCapacity = smbus.ReadRemainingCapacity();

                Thread.Sleep(m_delayTime);

                BatteryBank[i].Temperature = smbus.ReadTemperature();

                Thread.Sleep(m_delayTime);

                BatteryBank[i].BatteryStatus = smbus.ReadBatteryStatus();

                Thread.Sleep(m_delayTime);

                BatteryBank[i].BatteryMode = smbus.ReadBatteryMode();

                Thread.Sleep(m_delayTime);

                // Charging is cleared only for packs actually read, so a pack skipped while
                // charging stays marked until a later poll reads it.
                BatteryBank[i].Charging = false;

                // disable I2C
                if (!this.DisableBatteryI2C())
                {
                    // A failed deselect returns with this pack's select bit still low in the
                    // cached outputs.
                    EngrLogger.Comment("[ERROR] LHEBoard::UpdateBatteryPack Couldn't Poll PIO 0x21 for Switch Disable");
                    hotelMonitor.getVoltsAndMilliAmps();
                    return false;
                }
            }
            // Reached only after every pack was either read or skipped as charging.
            return true;
        }

        // returns a 12-bit Battery Health Code...

        public ushort BatteryHealth
        {
            // Bit i (0-5) is set when pack i's BatteryMode differs from 0x4000, and bit i+6 when
            // its BatteryStatus is neither 0xE0 nor 0xC0; for example, if only pack 2 has status
            // 0x80 the result is 0x0100. The value never exceeds 0x0FFF and uses whatever
            // BatteryBank last held, including stale entries of packs skipped while charging.
            get
            {
                // last 6 bits show INdicates a calibration error (Internal Err)
                // first 6 bits indicate Full discharge Occurred.
                ushort ec = 0;
                for (int i = 0; i < 6; i++)
                {
                    if (BatteryBank[i].BatteryMode != 0x4000)
                        ec |= (ushort)(1 << i);

                    if (BatteryBank[i].BatteryStatus != 0xE0 && BatteryBank[i].BatteryStatus != 0xC0)
                        ec |= (ushort)(1 << (i + 6));

                }
                return ec;
            }
        }
        /// <summary>
        /// Logs all six entries in index order through BatteryState.ToString.
        /// </summary>
        public void PrintBatteryData()
        {
            for (int i = 0; i < 6; i++)
            {
                EngrLogger.Comment(BatteryBank[i].ToString());
            }

        }

        #endregion

        #region Battery Accessors

        public int CurrentBatteryUnderCharge
        {
            get
            {
                byte b = 0x00;
                if (!LheBoard.pio2.readRegister(LhePio.Command.InputPort, ref b))
                    return -1;
                // Only bits 0-2 form the charge code, so the result is 0-7, and 0 and 7 match no
                // pack in UpdateBatteryBank; a failed register read gives -1 instead.
                return (b & 0x07);
            }
        }
        #endregion


        /// <summary>
        ///   Probably not a long term solution, need better on/off control over PIO 1.
        /// </summary>
        private void InitPIO()
        {
            // The caches are set without writing; ResetSleepFunctions then writes both expanders,
            // leaving the first at 0xBF after its sleep sequence and the second at 0.
            this._currentPio1Output = DefaultPio1Output;

            this._currentPio2Output = DefaultPio2Output;

            ResetSleepFunctions();
        }

        /// <summary>
        /// This function returns the current PSU 5v Channel State 
        /// <br>1 == On</br>
        /// <br>0 == OFF</br>
        /// -1 designates an Error
        /// </summary>
        public int isPumpPowerNotFaulted
        {
            get
            {
                byte b = 0;
                if (!LheBoard.pio2.readRegister(LhePio.Command.InputPort, ref b))
                    return -1;
                // Reads bit 3 of the same input register that carries the charge code; for example
                // 0x0B gives 1 and 0x03 gives 0.
                return ((b & 0x08) == 0x08 ? 1 : 0);
            }
        }
        #region Accessors

        /// <summary>
        /// 	Return the singleton HWModules.LheBoard instance
        /// </summary>
        /// <value> The instance. </value>
        public static LheBoard Instance
        {
            // Created on first access with no locking; that first access also pays for the 200 ms
            // wait, the expander reset and a full battery poll.
            get { return instance ?? (instance = new LheBoard()); }
        }



        #endregion

        /// <summary>
        /// This function disables the mux I2C, meaning that communication with
        /// any of the Battery Packs is not possible.
        /// </summary>
        /// <returns></returns>
        public bool DisableBatteryI2C()
        {
            // Sets bits 0-5 high so no pack is selected, keeping bits 6 and 7 as cached; the cache
            // changes only if the write succeeds.
            var current_outputs = _currentPio1Output;

            // remove I2C channel select from current state
            current_outputs |= LhePio.RegOutput.O0;
            current_outputs |= LhePio.RegOutput.O1;
            current_outputs |= LhePio.RegOutput.O2;
            current_outputs |= LhePio.RegOutput.O3;
            current_outputs |= LhePio.RegOutput.O4;
            current_outputs |= LhePio.RegOutput.O5;

            if (!pio1.setOutputs(current_outputs))
                return false;

            _currentPio1Output = current_outputs;
            return true;
        }

        /// <summary>
        /// This Function Acknowledges I2C on a given battery pack.
        /// Improper Usage of This function May result in negative voltages
        /// for battery operation of this board.
        /// </summary>
        /// <param name="p_n"> 1-6 battery pack id</param>
        /// <returns></returns>
        public bool SelectBatteryI2C(int p_n)
        {
            // Starts from all select bits high, then clears the one bit for p_n, so at most one
            // pack is selected at a time: from the default 0x3F, p_n = 3 gives 0x3B.
            var current_outputs = _currentPio1Output;

            // remove I2C channel select from current state
            current_outputs |= LhePio.RegOutput.O0;
            current_outputs |= LhePio.RegOutput.O1;
            current_outputs |= LhePio.RegOutput.O2;
            current_outputs |= LhePio.RegOutput.O3;
            current_outputs |= LhePio.RegOutput.O4;
            current_outputs |= LhePio.RegOutput.O5;

            switch (p_n)
            {
                case 1:
                    current_outputs &= ~LhePio.RegOutput.O0;
                    break;
                case 2:
                    current_outputs &= ~LhePio.RegOutput.O1;
                    break;
                case 3:
                    current_outputs &= ~LhePio.RegOutput.O2;
                    break;
                case 4:
                    current_outputs &= ~LhePio.RegOutput.O3;
                    break;
                case 5:
                    current_outputs &= ~LhePio.RegOutput.O4;
                    break;
                case 6:
                    current_outputs &= ~LhePio.RegOutput.O5;
                    break;
                default:
                    // Any p_n outside 1-6 returns false before anything is written.
                    return false;
            }

            if (!pio1.setOutputs(current_outputs))
                return false;

            _currentPio1Output = current_outputs;
            return true;
        }

        public bool EnablePumpPower(bool enable)
        {
            // Only bit 6 changes, so the current pack selection and bit 7 are written back as
            // cached.
            var current_outputs = this._currentPio1Output;

            if (enable)
                current_outputs |= LhePio.RegOutput.O6;
            else
                current_outputs &= ~LhePio.RegOutput.O6;

            if (!LheBoard.pio1.setOutputs(current_outputs))
                return false;

            this._currentPio1Output = current_outputs;
            return true;
        }

        /// <summary>
        /// Sets up the sleep timeout ANd Keyboard 'O' Sleep Wake Controls
        /// (up to 8 WakeUp Functions)
        /// </summary>
        /// <param name="n"> 3-bit code (0 - 7) for wake up functions</param>
        /// <returns></returns>
        public bool SetupSleep(byte n)
        {
            // n is a 3-bit mask, so values above 7 are rejected before any write.
            if (n > 7)
                return false;

            // Works on copies of both caches; each cache is updated right after its own write
            // succeeds, so a failure part way leaves the earlier writes in place in both hardware
            // and cache.
            var current_outputs1 = _currentPio1Output;
            var current_outputs2 = _currentPio2Output;

            // impose a hard powerdown on system
            current_outputs1 &= ~LhePio.RegOutput.O7;
            
            // Bit 7 of the first expander is driven low before the second expander is cleared and
            // before any pin direction changes.
            if (!pio1.setOutputs(current_outputs1))
                return false;

            _currentPio1Output = current_outputs1;
            // The second expander's outputs are zeroed and written before its directions change,
            // so no wake bit from an earlier call stays high.
            current_outputs2 = 0;

            if (!pio2.setOutputs(current_outputs2))
                return false;

            _currentPio2Output = current_outputs2;

            // setup keyboard and sleep timer pin direction (1 input, 0 output)
            if (!pio1.setPortDirections(SleepTimerPio1Config))
                return false;

            // In sleep setup the first expander becomes all outputs, and the second has bits 0-4
            // as inputs and bits 5-7 as outputs for the wake enables.
            if(!pio2.setPortDirections(SleepTimerPio2Config))
                return false;

            // enable sleep wake backs
            //   Mouse .. O0
            //   Key   .. O1
            //   Pump  .. O2
            if ((byte)(n & 0x01) > 0)
                current_outputs2 |= LhePio.RegOutput.O5;

            if ((byte)(n & 0x02) > 0)
                current_outputs2 |= LhePio.RegOutput.O6;

            if ((byte)(n & 0x04) > 0)
                current_outputs2 |= LhePio.RegOutput.O7;

            // Bits 0, 1 and 2 of n become outputs 5, 6 and 7; for example n = 5 writes 0xA0.
            if (!pio2.setOutputs(current_outputs2))
                return false;

            _currentPio2Output = current_outputs2;
            
            return true;
        }

        /// <summary>
        /// This function sleeps the current system.
        /// </summary>
        /// <returns></returns>
        public bool Sleep(byte n)
        {
            // SetupSleep leaves bit 7 low and this step raises it, giving a low-then-high sequence
            // on that pin; with no pack selected and pump power off the final write is 0xBF.
            if (!SetupSleep(n))
                return false;

            var current_outputs = _currentPio1Output;
            current_outputs |= LhePio.RegOutput.O7;

            if (!pio1.setOutputs(current_outputs))
                return false;

            _currentPio1Output = current_outputs;
            return true;
        }
        /// <summary>
        /// Resets the LHE PIOs to default stand off.
        /// </summary>
        /// <returns></returns>
        public bool ResetSleepFunctions()
        {
            // Runs the full sleep sequence with no wake bits, then restores the normal directions,
            // which makes bit 7 of the first expander an input again while its cached output bit
            // stays high.
            if (!Sleep(0))
                return false;
            // return to normal operational.
            if (!pio1.setPortDirections(DefaultPio1Config))
                return false;

            return pio2.setPortDirections(DefaultPio2Config);
        }




    }
}
