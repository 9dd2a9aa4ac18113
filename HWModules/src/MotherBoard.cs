/*
 * Drives a single motherboard's GPIO lines through one lazily created instance. The constructor
 * opens every port once: I2C clock preset, I2C enables, per-channel power outputs, fault and
 * request interrupts, loader buttons, and the 12 V, 5 V and SD lines. Callers then switch channel
 * power, I2C enables and supply rails by number or enum, and read back state. Interrupt handlers
 * run on their own and share the static ports and the Ldr flags with the public methods. Fault
 * handlers cut the matching channel's power, and button handlers set flags that WaitForLdr0 polls
 * and resets.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Threading;
using GHI.Processor;

namespace HWModules
{
  /// <summary>
  /// provides access to all motherboard functions.
  /// I2C
  /// LEDs
  /// BUTTONS
  /// </summary>

  public sealed class MotherBoard
  {
    /// <summary>
    /// Created in a static initializer, so the LED exists before the constructor runs and before
    /// any handler that toggles it can fire; it starts low.
    /// </summary>
    private static OutputPort DebugLED = new OutputPort((Cpu.Pin)85, false);

    /// <summary>
    /// Six enable outputs set up by InitI2CEnableLines and addressed by number 1 to 6 through
    /// I2CPORT.
    /// </summary>
    private static OutputPort I2C_ENA1;
    private static OutputPort I2C_ENA2;
    private static OutputPort I2C_ENA3;
    private static OutputPort I2C_ENA4;
    private static OutputPort I2C_ENA5;
    private static OutputPort I2C_ENA6;

    /// <summary>
    /// Rail controls, opened last in the constructor and started low, so both rails stay off until
    /// Enable12V or Enable5V is called.
    /// </summary>
    private static OutputPort V12_RUN;
    private static OutputPort V5_RUN;

    // motherboard fault interrupts
    private static InterruptPort CH01_NFLT;
    /// <summary>
    /// There is no channel 13 field here or in any list below; the switches in this class skip 13
    /// as well.
    /// </summary>
    private static InterruptPort CH02_NFLT;
    private static InterruptPort CH03_NFLT;
    private static InterruptPort CH04_NFLT;
    private static InterruptPort CH05_NFLT;
    private static InterruptPort CH06_NFLT;
    private static InterruptPort CH07_NFLT;
    private static InterruptPort CH08_NFLT;
    private static InterruptPort CH09_NFLT;
    private static InterruptPort CH10_NFLT;
    private static InterruptPort CH11_NFLT;
    private static InterruptPort CH12_NFLT;
    private static InterruptPort CH14_NFLT;
    private static InterruptPort CH15_NFLT;
    private static InterruptPort CH16_NFLT;
    private static InterruptPort CH17_NFLT;
    private static InterruptPort CH18_NFLT;
    private static InterruptPort CH19_NFLT;

    // interrupt request lines
    private static InterruptPort CH07_NIRQ;
    /// <summary>
    /// Only channels 7 to 12 have request lines, which matches the six cases accepted by
    /// RegisterInterruptHandler and ClearInterrupt.
    /// </summary>
    private static InterruptPort CH08_NIRQ;
    private static InterruptPort CH09_NIRQ;
    private static InterruptPort CH10_NIRQ;
    private static InterruptPort CH11_NIRQ;
    private static InterruptPort CH12_NIRQ;

    /// <summary>
    /// Level-low button inputs with pull-ups; their handlers set Ldr0Pushed or Ldr1Pushed.
    /// </summary>
    private static InterruptPort LDR0_BUTTON;
    private static InterruptPort LDR1_BUTTON;

    /// <summary>
    /// Declared but never opened in this class, so these stay null unless set elsewhere.
    /// </summary>
    private static OutputPort PUMP_ENA;
    private static InterruptPort PUMP_FLT;

    private static InputPort SD_DETECT;
    /// <summary>
    /// The valve command and status pins are opened in static initializers, so they exist as soon
    /// as the class is first touched. The command starts low, and the two status inputs have
    /// pull-ups and the glitch filter on.
    /// </summary>
    private static OutputPort MVOpenCommandBit = new OutputPort((Cpu.Pin)101, false);
    private static InputPort MVOpenedStatusBit = new InputPort((Cpu.Pin)99, true, Port.ResistorMode.PullUp);
    private static InputPort MVReadyStatusBit = new InputPort((Cpu.Pin)3, true, Port.ResistorMode.PullUp);



    /// <summary>
    /// just easier to reference these guys by name
    /// values are the actual channel number
    /// </summary>
    public enum ChannelNames
    {
      /// <summary>
      /// Each value is the physical channel number that is passed straight to the int overloads.
      /// Value 13 is absent, and lastChannel (20) serves only as an exclusive loop bound.
      /// </summary>
      CTDChannel = 1,
      PumpMotorControllerElexChannel = 2,
      BluetoothChannel = 3,
      IridiumChannel = 4,
      MSCChannel = 5,
      OptodeChannel = 6,
      Channel7 = 7,
      RadiometerChannel = 8,
      FLBBChannel = 9,
      Channel10 = 10,
      Channel11 = 11,
      Channel12 = 12,
      PositionSensorChannel = 14,
      GPSChannel = 15,
      MotorizedValve = 16,
      Spare1I2C = 17,
      Spare2I2C = 18,
      Spare3SPI = 19,
      lastChannel = 20,
    }


    /// <summary>
    /// Set to true by the button interrupt handlers on their own thread. WaitForLdr0 polls and
    /// clears Ldr0Pushed, but nothing in this class clears Ldr1Pushed.
    /// </summary>
    public bool Ldr0Pushed { get; set; }
    public bool Ldr1Pushed { get; set; }

    //---singleton instance
    public static MotherBoard Instance
    {
      get
      {
        // The first access builds the object and opens every port. Later calls return the same
        // object, and the private constructor keeps other code from opening the same pins a second
        // time.
        if (_instance == null)
          _instance = new MotherBoard();

        return _instance;
      }
    }

    private static MotherBoard _instance;
    /// <summary>
    /// Null until InitSlotOutputs runs; any power call before construction would dereference null.
    /// </summary>
    static OutputPort CH01_PWR = null;
    static OutputPort CH02_PWR = null;
    static OutputPort CH03_PWR = null;
    static OutputPort CH04_PWR = null;
    static OutputPort CH05_PWR = null;
    static OutputPort CH06_PWR = null;
    static OutputPort CH07_PWR = null;
    static OutputPort CH08_PWR = null;
    static OutputPort CH09_PWR = null;
    static OutputPort CH10_PWR = null;
    static OutputPort CH11_PWR = null;
    static OutputPort CH12_PWR = null;
    static OutputPort CH14_PWR = null;
    static OutputPort CH15_PWR = null;
    static OutputPort CH16_PWR = null;
    static OutputPort CH17_PWR = null;
    static OutputPort CH18_PWR = null;
    static OutputPort CH19_PWR = null;


    private MotherBoard()
    {
      // The clock-line preset runs before any other port is opened here.
      this.InitI2cClockLine();
      MotherBoard.InitI2CEnableLines();
      // The slot outputs must exist before InitSlotFaults registers its handlers, because every
      // fault handler calls DisableChannelPower. A fault interrupt arriving earlier would write to
      // a null port.
      MotherBoard.InitSlotOutputs();
      this.InitSlotFaults();
      
      this.InitIRQLines();
      this.InitButtons();

      V12_RUN = new OutputPort((Cpu.Pin)82, false);
      V5_RUN = new OutputPort((Cpu.Pin)49, false);
      SD_DETECT = new InputPort((Cpu.Pin)103, false, Port.ResistorMode.PullUp);
    }


    /// <summary>
    /// drives the i2c clock line high first thing,
    /// then releases the port again
    /// </summary>
    private void InitI2cClockLine()
    {
      // The clock pin is driven high, then the reference is dropped and a full garbage collection
      // is forced. The 250 ms sleep holds up the rest of construction after that.
      OutputPort i2c_clock_port = new OutputPort((Cpu.Pin)31, true);
      i2c_clock_port = null;
      Debug.GC(true);
      System.Threading.Thread.Sleep(250);
    }

    private static void InitSlotOutputs()
    {
      // Every channel output is opened low, so all channels start unpowered until
      // EnableChannelPower is called.
      CH01_PWR = new OutputPort((Cpu.Pin)91, false);
      CH02_PWR = new OutputPort((Cpu.Pin)68, false);
      CH03_PWR = new OutputPort((Cpu.Pin)41, false);
      CH04_PWR = new OutputPort((Cpu.Pin)90, false);
      CH05_PWR = new OutputPort((Cpu.Pin)77, false);
      CH06_PWR = new OutputPort((Cpu.Pin)67, false);
      CH07_PWR = new OutputPort((Cpu.Pin)64, false);
      CH08_PWR = new OutputPort((Cpu.Pin)42, false);
      CH09_PWR = new OutputPort((Cpu.Pin)37, false);
      CH10_PWR = new OutputPort((Cpu.Pin)38, false);
      CH11_PWR = new OutputPort((Cpu.Pin)50, false);
      CH12_PWR = new OutputPort((Cpu.Pin)65, false);
      CH14_PWR = new OutputPort((Cpu.Pin)98, false);
      CH15_PWR = new OutputPort((Cpu.Pin)26, false);
      CH16_PWR = new OutputPort((Cpu.Pin)2, false);
      CH17_PWR = new OutputPort((Cpu.Pin)87, false);
      CH18_PWR = new OutputPort((Cpu.Pin)29, false);
      CH19_PWR = new OutputPort((Cpu.Pin)96, false);
    }

    /// <summary>
    /// enables power by channel number,
    /// ranging from 1 to 19
    /// </summary>
    /// <param name="channelnum"></param>
    public void EnableChannelPower(int channelnum)
    {
      // This goes through the same switch as every other power call, so numbers outside 1 to 19,
      // and 13, do nothing.
      turnChannelPowerOnOff(channelnum, true);

    }

    public void EnableChannelPower(ChannelNames channel)
    {
      turnChannelPowerOnOff((int)channel, true);
    }

    public void EnableChannelPowerAll()
    {
      // The loop runs i from 1 to 19 because lastChannel is 20. For i = 13 turnChannelPowerOnOff
      // matches no case, so 18 channels actually switch on.
      for (int i = 1; i < (int)ChannelNames.lastChannel; i++)
        EnableChannelPower(i);
    }

    public void DisableChannelPower(int channelnum)
    {
      turnChannelPowerOnOff(channelnum, false);
    }

    public void DisableChannelPower(ChannelNames channel)
    {
      turnChannelPowerOnOff((int)channel, false);
    }


    /// <summary>
    /// turns a channel's power on or off
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="state"></param>
    public void turnChannelPowerOnOff(int channel, bool state)
    {
      // Any unlisted number, such as 0, 13 or 20, falls through the switch without effect or
      // error.
      switch (channel)
      {
            case 1: { CH01_PWR.Write(state); break; }
            case 2: { CH02_PWR.Write(state); break; }
            case 3: { CH03_PWR.Write(state); break; }
            case 4: { CH04_PWR.Write(state); break; }
            case 5: { CH05_PWR.Write(state); break; }
            case 6: { CH06_PWR.Write(state); break; }
            case 7: { CH07_PWR.Write(state); break; }
            case 8: { CH08_PWR.Write(state); break; }
            case 9: { CH09_PWR.Write(state); break; }
            case 10: { CH10_PWR.Write(state); break; }
            case 11: { CH11_PWR.Write(state); break; }
            case 12: { CH12_PWR.Write(state); break; }
            case 14: { CH14_PWR.Write(state); break; }
            case 15: { CH15_PWR.Write(state); break; }
            case 16: { CH16_PWR.Write(state); break; }
            case 17: { CH17_PWR.Write(state); break; }
            case 18: { CH18_PWR.Write(state); break; }
            case 19: { CH19_PWR.Write(state); break; }
        }
    }


    /// <summary>
    /// return's power state of channel
    /// </summary>
    /// <param name="channel"></param>
    /// <returns></returns>
    public bool QueryChannelPower(int channel)
    {
      // This reads back the output latch of the power port, not a measured supply. After a fault
      // handler has run, the channel reads false.
      switch (channel)
      {
                case 1: { return CH01_PWR.Read(); }
                case 2: { return CH02_PWR.Read(); }
                case 3: { return CH03_PWR.Read(); }
                case 4: { return CH04_PWR.Read(); }
                case 5: { return CH05_PWR.Read(); }
                case 6: { return CH06_PWR.Read(); }
                case 7: { return CH07_PWR.Read(); }
                case 8: { return CH08_PWR.Read(); }
                case 9: { return CH09_PWR.Read(); }
                case 10: { return CH10_PWR.Read(); }
                case 11: { return CH11_PWR.Read(); }
                case 12: { return CH12_PWR.Read(); }
                case 14: { return CH14_PWR.Read(); }
                case 15: { return CH15_PWR.Read(); }
                case 16: { return CH16_PWR.Read(); }
                case 17: { return CH17_PWR.Read(); }
                case 18: { return CH18_PWR.Read(); }
                case 19: { return CH19_PWR.Read(); }
            }
            // Unknown channels, including 13, report false, the same as a channel that is switched
            // off.
            return false;
    }

    /// <summary>
    /// return's power state of channel
    /// </summary>
    /// <param name="channel"></param>
    /// <returns></returns>
    public bool QueryChannelPower(ChannelNames channel)
    {
      return QueryChannelPower((int)channel);
    }


    /// <summary>
    /// sets the interrupts for the six request lines (fltch_sirq)
    /// </summary>
    private void InitIRQLines()
    {

      // The request lines are falling-edge interrupts with the glitch filter on and no internal
      // resistor, so each high-to-low transition raises one event.
      CH07_NIRQ = new InterruptPort((Cpu.Pin)39, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH08_NIRQ = new InterruptPort((Cpu.Pin)76, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH09_NIRQ = new InterruptPort((Cpu.Pin)75, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH10_NIRQ = new InterruptPort((Cpu.Pin)32, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH11_NIRQ = new InterruptPort((Cpu.Pin)74, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH12_NIRQ = new InterruptPort((Cpu.Pin)33, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);

      // These default handlers only toggle the debug LED. Handlers added later through
      // RegisterInterruptHandler run alongside them rather than replacing them.
      CH07_NIRQ.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
      });

      CH08_NIRQ.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
      });

      CH09_NIRQ.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
      });

      CH10_NIRQ.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
      });

      CH11_NIRQ.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
      });

      CH12_NIRQ.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
      });

    }

    private void InitButtons()
    {
      // Level-low interrupts with pull-ups; a level interrupt stays disarmed after firing until
      // ClearInterrupt is called on its port.
      LDR0_BUTTON = new InterruptPort((Cpu.Pin)24, true, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      LDR1_BUTTON = new InterruptPort((Cpu.Pin)4, true, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);

      LDR0_BUTTON.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
          ToggleDebugLED();
          EngrLogger.Comment("LDR0 Button Pushed");

          // The 1 s sleep comes before ClearInterrupt. A button held or bouncing during that
          // second therefore cannot raise a second event, and the flag is set only after
          // re-arming.
          System.Threading.Thread.Sleep(1000);

          LDR0_BUTTON.ClearInterrupt();
          // WaitForLdr0 picks up this flag on its next poll.
          Ldr0Pushed = true;
      });

      LDR1_BUTTON.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
          ToggleDebugLED();
          EngrLogger.Comment("LDR1 Button Pushed");

          System.Threading.Thread.Sleep(1000);

          LDR1_BUTTON.ClearInterrupt();
          Ldr1Pushed = true;
      });
    }

    /// <summary>
    /// initializes port lines named by the traces on the schematic
    /// </summary>
    private static void InitI2CEnableLines()
    {
      // All six enables start high, so every I2C port is enabled from construction until
      // DisableI2CPort is called.
      I2C_ENA1 = new OutputPort((Cpu.Pin)43, true);
      I2C_ENA2 = new OutputPort((Cpu.Pin)44, true);
      I2C_ENA3 = new OutputPort((Cpu.Pin)45, true);
      I2C_ENA4 = new OutputPort((Cpu.Pin)46, true);
      I2C_ENA5 = new OutputPort((Cpu.Pin)47, true);
      I2C_ENA6 = new OutputPort((Cpu.Pin)48, true);
    }

    /// <summary>
    /// sets the fault interrupts for the channels (NFLTS)
    /// </summary>
    private void InitSlotFaults()
    {
      // Each fault line is a level-low interrupt with the glitch filter off. Channel 4 alone has
      // its pull-up disabled.
      CH01_NFLT = new InterruptPort((Cpu.Pin)78, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH02_NFLT = new InterruptPort((Cpu.Pin)36, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH03_NFLT = new InterruptPort((Cpu.Pin)94, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH04_NFLT = new InterruptPort((Cpu.Pin)95, false, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLevelLow);
      CH05_NFLT = new InterruptPort((Cpu.Pin)79, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH06_NFLT = new InterruptPort((Cpu.Pin)70, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH07_NFLT = new InterruptPort((Cpu.Pin)34, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH08_NFLT = new InterruptPort((Cpu.Pin)88, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH09_NFLT = new InterruptPort((Cpu.Pin)66, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH10_NFLT = new InterruptPort((Cpu.Pin)71, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH11_NFLT = new InterruptPort((Cpu.Pin)40, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH12_NFLT = new InterruptPort((Cpu.Pin)35, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH14_NFLT = new InterruptPort((Cpu.Pin)86, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH15_NFLT = new InterruptPort((Cpu.Pin)69, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH16_NFLT = new InterruptPort((Cpu.Pin)97, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH17_NFLT = new InterruptPort((Cpu.Pin)102, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH18_NFLT = new InterruptPort((Cpu.Pin)27, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH19_NFLT = new InterruptPort((Cpu.Pin)100, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);

      //NFLT Events - automatically shut off power on a fault
      CH01_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 01 FAULTED");
        CH01_NFLT.ClearInterrupt();
        DisableChannelPower(1);
      });

      CH02_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 02 FAULTED");
        CH02_NFLT.ClearInterrupt();
        DisableChannelPower(2);
      });

      CH03_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 03 FAULTED");
        CH03_NFLT.ClearInterrupt();
        DisableChannelPower(3);
      });

      CH04_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 04 FAULTED");
        // Unlike the other channels, channel 4 is power-cycled: it is switched off and switched
        // back on 100 ms later.
        CH04_NFLT.ClearInterrupt();
        DisableChannelPower(4);
        Thread.Sleep(100);
        EnableChannelPower(4);
      });

      CH05_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 05 FAULTED");
        CH05_NFLT.ClearInterrupt();
        DisableChannelPower(5);
      });

      CH06_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 06 FAULTED");
        CH06_NFLT.ClearInterrupt();
        DisableChannelPower(6);
      });

      CH07_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 07 FAULTED");
        CH07_NFLT.ClearInterrupt();
        DisableChannelPower(7);
      });

      CH08_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 08 FAULTED");
        CH08_NFLT.ClearInterrupt();
        DisableChannelPower(8);
      });

      CH09_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 09 FAULTED");
        CH09_NFLT.ClearInterrupt();
        DisableChannelPower(9);
      });

      CH10_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 10 FAULTED");
        CH10_NFLT.ClearInterrupt();
        DisableChannelPower(10);
      });

      CH11_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 11 FAULTED");
        CH11_NFLT.ClearInterrupt();
        DisableChannelPower(11);
      });

      CH12_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 12 FAULTED");
        CH12_NFLT.ClearInterrupt();
        DisableChannelPower(12);
      });

      CH14_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 14 FAULTED");
        CH14_NFLT.ClearInterrupt();
        DisableChannelPower(14);
      });

      CH15_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 15 FAULTED");
        CH15_NFLT.ClearInterrupt();
        DisableChannelPower(15);
      });

      CH16_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 16 FAULTED");
        CH16_NFLT.ClearInterrupt();
        DisableChannelPower(16);
      });

      CH17_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 17 FAULTED");
        CH17_NFLT.ClearInterrupt();
        DisableChannelPower(17);
      });

      CH18_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 18 FAULTED");
        CH18_NFLT.ClearInterrupt();
        DisableChannelPower(18);
      });

      CH19_NFLT.OnInterrupt += ((uint x, uint y, DateTime z) =>
      {
        ToggleDebugLED();
        EngrLogger.Comment("CHANNEL 19 FAULTED");
        CH19_NFLT.ClearInterrupt();
        DisableChannelPower(19);
      });
    }

    /// <summary>
    /// query's SD_DETECT's inverted value.
    /// if true, the SD Card is physically detected
    /// </summary>
    public bool SDDetected
    {
      get
      {
        // The input has a pull-up, so the pin reads high when nothing pulls it down; a low read is
        // reported as true, meaning a card is present.
        return !SD_DETECT.Read();
      }
    }

    public void DitherDebugLED()
    {
      // Ten toggles is an even count, so the LED ends in the state it started in. With no delay
      // between writes, the flicker is very short.
      for (int i = 0; i < 10; i++)
        ToggleDebugLED();
    }

    public void ToggleDebugLED()
    {
      // Reads the output's own current level and writes the inverse, so no separate LED state
      // needs to be stored.
      DebugLED.Write(!DebugLED.Read());
    }

    public void EnableI2CPort(int portnum)
    {
      // The int is passed through unchanged; only 1 to 6 reach a port, and other values are
      // ignored.
      I2CPORT(portnum, true);
    }

    public void DisableI2CPort(int portnum)
    {
      I2CPORT(portnum, false);
    }

    private void I2CPORT(int portnum, bool state)
    {
      switch (portnum)
      {
        // Each case writes one of the enable outputs opened in InitI2CEnableLines; there is no
        // default case.
        case 1: I2C_ENA1.Write(state); break;
        case 2: I2C_ENA2.Write(state); break;
        case 3: I2C_ENA3.Write(state); break;
        case 4: I2C_ENA4.Write(state); break;
        case 5: I2C_ENA5.Write(state); break;
        case 6: I2C_ENA6.Write(state); break;
      }
    }

    //----------------voltage management

    public void Enable12V()
    {
      V12_RUN.Write(true);
    }

    public void Disable12V()
    {
      V12_RUN.Write(false);
    }

    public void Enable5V()
    {
      V5_RUN.Write(true);
    }

    public void Disable5V()
    {
      V5_RUN.Write(false);
    }


    //----------------FLIM interrupts

    /// <summary>
    /// registers an event handler for a specific interrupt line
    /// </summary>
    /// <param name="id"></param>
    /// <param name="handler"></param>
    public void RegisterInterruptHandler(MbInterrupt id, Microsoft.SPOT.Hardware.NativeEventHandler handler)
    {
      switch (id)
      {
        // The handler is added to the port's event, so it runs as well as the LED-toggle handler
        // attached in InitIRQLines. Calling this twice with the same handler attaches it twice.
        case MbInterrupt.CH07IRQ: CH07_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH08IRQ: CH08_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH09IRQ: CH09_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH10IRQ: CH10_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH11IRQ: CH11_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH12IRQ: CH12_NIRQ.OnInterrupt += handler; break;
      }
    }

    public void ClearInterrupt(MbInterrupt id)
    {
      // Only channels 7 to 12 have request ports; other ids match no case and are ignored.
      switch (id)
      {
        case MbInterrupt.CH07IRQ: CH07_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH08IRQ: CH08_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH09IRQ: CH09_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH10IRQ: CH10_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH11IRQ: CH11_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH12IRQ: CH12_NIRQ.ClearInterrupt(); break;
       }

    }

    public void openMV()
    {
      // The command bit stays at the level written until closeMV or openMV is called again.
      MVOpenCommandBit.Write(true);
    }

    public void closeMV()
    {
      MVOpenCommandBit.Write(false);
    }

    public bool getMVOpenedStatus()
    {
      // Returns the raw pin level. Because of the pull-up, a line that nothing drives reads true.
      return MVOpenedStatusBit.Read();
    }

    public bool getMVReadyStatus()
    {
      // Returns the raw pin level, with the same pull-up behaviour as the opened-status bit.
      return MVReadyStatusBit.Read();
    }

    public void WaitForLdr0()
    {
        Debug.Print("Press LDR0 Button to Continue... \n");
        // This blocks the calling thread, blinking the LED about every third of a second, until
        // the LDR0 handler sets the flag; it has no timeout.
        while(!Ldr0Pushed)
        {
            ToggleDebugLED();
            System.Threading.Thread.Sleep(333);
        }
        // Clearing the flag here means a press that came before this call counts once, and the
        // next wait needs a new press.
        Ldr0Pushed = false;
    }
  }
}
