using System;
using System.IO;
using System.Linq;
using HWModules;
using Microsoft.SPOT.Hardware;
using Stubs.Board;
using SWModules;
using Xunit;

namespace Tests
{
    /// <summary>Register images (hw/i2c-0xNN): byte k = register k, given as register/value pairs.</summary>
    static class HwImage
    {
        public static string Text(params int[] pairs)
        {
            var b = new int[pairs.Where((v, i) => i % 2 == 0).Max() + 1];
            for (int i = 0; i < pairs.Length; i += 2) b[pairs[i]] = pairs[i + 1];
            return string.Join(" ", b.Select(v => v.ToString("X2")));
        }

        /// <summary>An image in the test process's own hw/ folder; disposing removes the file.</summary>
        public static IDisposable Local(string name, params int[] pairs)
        {
            Directory.CreateDirectory("hw");
            string path = Path.Combine("hw", name);
            File.WriteAllText(path, Text(pairs));
            return new Remover(path);
        }

        sealed class Remover : IDisposable
        {
            readonly string path;
            public Remover(string path) { this.path = path; }
            public void Dispose() { File.Delete(path); }
        }

        // LTC2946 at 0.025 V and 0.5 mA (hotel) or 5 mA (pump) per count, 12 bits = MSB << 4 | LSB >> 4.
        // Hotel: VIN 0x1E/0x1F = 45 80 -> 0x458 = 1112 x 0.025 = 27.8 V; dSENSE 0x14/0x15 = 0C 80 -> 0xC8 = 200 x 0.5 = 100 mA.
        public static readonly int[] Hotel = { 0x14, 0x0C, 0x15, 0x80, 0x1E, 0x45, 0x1F, 0x80 };
        // Pump: VIN 4B 00 -> 1200 x 0.025 = 30 V; dSENSE 01 90 -> 25 x 5 = 125 mA.
        public static readonly int[] Pump = { 0x14, 0x01, 0x15, 0x90, 0x1E, 0x4B, 0x1F, 0x00 };
        // Smart battery words, little-endian at command k (k, k+1), so 0x08..0x0A overlap:
        // mode 0x0380 (written back as (0x0380 | 0x6000) & 0xFCFF = 0x6080), temperature 0x0B7A = 2938,
        // voltage 0x3A0B = 14859, current 0xFF3A = -198, capacity 0x09C4 = 2500, status 0x00C0, serial 0x3039 = 12345.
        public static readonly int[] Battery = { 3, 0x80, 4, 0x03, 8, 0x7A, 9, 0x0B, 10, 0x3A, 11, 0xFF, 15, 0xC4, 16, 0x09, 22, 0xC0, 28, 0x39, 29, 0x30 };
        public const string BatteryLine = "Battery SN 12345: 14859 mV, -198 mA, 2500 mAh, temperature 2938 (0.1 K), status 0x00C0, mode 0x6080";
    }

    public class PowerConsoleTests
    {
        [Fact]
        public void PowSwitchesChannelPinsAndPumpPower()
        {
            using (var cpf = new Cpf())
            {
                string table = cpf.Command("pow");
                Assert.Contains(" 14: BellowPos", table);
                Assert.Contains("CH5:False", table);
                cpf.Command("pow 5 on");
                Assert.Contains("CH5:True\r\nCH6:False", cpf.Command("pow"));
                cpf.Command("pow 5 off");
                Assert.Contains("CH5:False", cpf.Command("pow"));
                Assert.Contains("Invalid channel number: 21", cpf.Command("pow 21 on"));
                // No PIO at 0x21: the pump bit (O6) joins the pack-select bits 0x3F and the failed write is logged.
                Assert.Contains("[ERROR] LHEBoard::setOutPuts Writing Outputs: 7F", cpf.Command("pow 20 on"));
            }
        }

        [Fact]
        public void StatusAndPumpmonReadTheMonitorsThenRebootResets()
        {
            using (var cpf = new Cpf(dir =>
            {
                File.WriteAllText(Path.Combine(dir, "hw", "i2c-0x6F"), HwImage.Text(HwImage.Hotel));
                File.WriteAllText(Path.Combine(dir, "hw", "i2c-0x6A"), HwImage.Text(HwImage.Pump));
            }))
            {
                Assert.Contains("STATUS: Volts: 27.8 Milliamps: 100", cpf.Command("status"));
                Assert.Contains("Volts: 30 Milliamps: 125", cpf.Command("pumpmon"));
                Assert.Contains("Volts: 30 Milliamps: 125", cpf.RebootAndReadLog());
                Assert.Contains("Rebooting", cpf.Program.Output);
            }
        }

        [Fact]
        public void ChargemonPrintsThePacksUntilCtrlCAndSleepChecksItsRange()
        {
            using (var cpf = new Cpf(dir =>
            {
                File.WriteAllText(Path.Combine(dir, "hw", "i2c-0x20"), HwImage.Text(0, 0x03)); // pack 3 under charge
                File.WriteAllText(Path.Combine(dir, "hw", "i2c-0x21"), HwImage.Text(3, 0));
                File.WriteAllText(Path.Combine(dir, "hw", "i2c-0x0B"), HwImage.Text(HwImage.Battery));
            }))
            {
                Assert.Contains("Sleeping system for 4 minutes.", cpf.Command("sleep 3"));
                Assert.Contains("Input failure for command sleep.", cpf.Command("sleep 9"));
                cpf.Console.Send("chargemon\r");
                string shown = cpf.Console.ReadUntil(", charging");
                cpf.Console.Send(new byte[] { 0x03 });
                shown += cpf.Console.ReadUntil("CPF> ");
                // One pass (Ctrl-C ends it after its 5 s wait): five packs read, pack 3 skipped.
                Assert.Equal(5, shown.Split(new[] { HwImage.BatteryLine }, StringSplitOptions.None).Length - 1);
            }
        }
    }

    public class PowerLibraryTests
    {
        public PowerLibraryTests() { Firmware.Start(); }

        [Fact]
        public void Ltc2946ScalesItsRegistersAndResetsTheAccumulators()
        {
            // Power 0x05..07 = 00 10 00 = 4096 x 0.0125 (0.5 mA x 0.025 V) = 51.2; time 0x34..37 = 80 00 00 00 = 2^31
            // x 16.39543 ms; charge 0x38..3B and energy 0x3C..3F = 1000 counts: 1000 x 0.5 x 16.39543 = 8197.715 uC,
            // 1000 x 0.0125 x 16.39543 = 204.942875 mJ; getVICE: 1000 x 0.5 x 16 x 0.01639542 / 1000 = 0.13116336 and
            // 1000 x 0.0125 x 65536 x 0.01639542 / 1000 = 13.431128064.
            var regs = HwImage.Hotel.Concat(new[] { 0x06, 0x10, 0x34, 0x80, 0x3A, 0x03, 0x3B, 0xE8, 0x3E, 0x03, 0x3F, 0xE8 }).ToArray();
            using (HwImage.Local("i2c-0x6F", regs))
            {
                var em = EnergyMonitorHotel.Instance;
                Assert.Equal(100, em.getMilliAmps(), 6);
                Assert.Equal(27.8, em.getVolts(), 6);
                Assert.Equal(51.2, em.getUWatts(), 6);
                Assert.Equal(2147483648.0 * 16.39543, em.getMilliSeconds(), 3);
                Assert.Equal(8197.715, em.getUCoulombs(), 6);
                Assert.Equal(204.942875, em.getMilliJoules(), 6);
                var vice = em.getVICE();
                Assert.Equal(new[] { 27.8, 100, 0.13116336, 13.431128064 }, new[] { vice.volts, vice.milliAmps, vice.uCoulombs, vice.milliJoules }.Select(v => Math.Round(v, 9)));

                // The reset bit (CTRLB 0x01 = 0x02) is read back, then cleared again.
                Assert.True(em.ResetAccumulators());
                Assert.Equal(0, ((RegisterChip)I2CBus.Chip(0x6F)).Registers[0x01]);
                Assert.Equal(2147483648.0 * 16.39543, new EnergyMonitorLTC2946(new I2CDevice.Configuration(0x6F, 20), 0).getMilliSeconds(), 3);
            }
            // No chip answers: NaN and a logged error.
            var absent = new EnergyMonitorLTC2946(new I2CDevice.Configuration(0x67, 20), EnergyMonitorLTC2946.VoltageSource.SensePlus, 0.025, 0.5);
            Assert.True(double.IsNaN(absent.getVolts()));
            Assert.Contains("***ERROR getVolts() executing 2946 Transaction = 0", Firmware.EngLog);
            Assert.False(absent.ResetAccumulators());
        }

        [Fact]
        public void BusBelow26Point5VoltsThreeTimesSendsTheFloatToRecovery()
        {
            CPFStates state = SV.CurrentState;
            using (HwImage.Local("i2c-0x6F", HwImage.Hotel))
            {
                var em = EnergyMonitorHotel.Instance;
                byte[] regs = ((RegisterChip)I2CBus.Chip(0x6F)).Registers;
                try
                {
                    SV.CurrentState = CPFStates.SMNotRunning;
                    regs[0x1E] = 0x42; regs[0x1F] = 0x40;   // 0x424 = 1060 x 0.025 = 26.5 V: not below
                    for (int i = 0; i < 3; i++) em.getVoltsAndMilliAmps();
                    regs[0x1E] = 0x3F; regs[0x1F] = 0xC0;   // 0x3FC = 1020 x 0.025 = 25.5 V
                    SV.CurrentState = CPFStates.SAFE;        // not counted in SAFE
                    for (int i = 0; i < 3; i++) em.getVoltsAndMilliAmps();
                    SV.CurrentState = CPFStates.SMNotRunning;
                    em.getVoltsAndMilliAmps();
                    em.getVoltsAndMilliAmps();
                    Assert.False(SV.ForceRecoveryState);
                    Assert.Equal(25.5, em.getVoltsAndMilliAmps().volts, 6);
                    Assert.Equal(25.5, SV.busVoltage, 6);
                    Assert.True(SV.ForceRecoveryState);
                    MessageQueue.Instance.processQ();
                    string log = Firmware.EngLog;
                    Assert.Contains("[ERROR] Bat Bus Under Voltage Error count = 3 of 3", log);
                    Assert.Contains("setRecoveryMode set SVForceRecoveryState = true because: Bat Bus Under Voltage Error", log);
                }
                finally
                {
                    regs[0x1E] = 0x45; regs[0x1F] = 0x80;
                    SV.ForceRecoveryState = false;
                    SV.CurrentState = state;
                }
            }
        }

        [Fact]
        public void LheBoardReadsThePacksAndWritesPumpAndSleepOutputs()
        {
            // No PIO at 0x20 yet: the charge sequence cannot be polled.
            var lhe = LheBoard.Instance;
            Assert.False(lhe.UpdateBatteryBank());
            Assert.Contains("[ERROR] LHEBoard::UpdateBatteryPack Couldn't Poll PIO 0x20 for Charge Sequence", Firmware.EngLog);

            using (HwImage.Local("i2c-0x20", 0, 0x03)) // pack 3 under charge
            using (HwImage.Local("i2c-0x21", 3, 0))
            using (HwImage.Local("i2c-0x0B", HwImage.Battery))
            {
                Assert.True(lhe.UpdateBatteryBank());
                Assert.True(LheBoard.BatteryBank[2].Charging);
                Assert.Equal(HwImage.BatteryLine, LheBoard.BatteryBank[5].ToString());
                lhe.PrintBatteryData();
                Assert.Contains("\t" + HwImage.BatteryLine + "\r\n", Firmware.EngLog);
                // Status 0xC0 reads healthy; mode 0x6080 is not 0x4000: every pack sets its low bit,
                // and pack 3, charging and not read (status 0), its high bit too.
                Assert.Equal(0x13F, lhe.BatteryHealth);

                byte[] pio1 = ((RegisterChip)I2CBus.Chip(0x21)).Registers, pio2 = ((RegisterChip)I2CBus.Chip(0x20)).Registers;
                Assert.True(lhe.EnablePumpPower(true));
                Assert.Equal(0x40, pio1[1] & 0x40);
                Assert.True(lhe.EnablePumpPower(false));
                Assert.Equal(0, pio1[1] & 0x40);
                // Sleep 5: wake enables O5 and O7 on 0x20 (1 and 4), all of 0x21 outputs, O7 raised last.
                Assert.True(lhe.Sleep(5));
                Assert.Equal(new[] { 0xBF, 0x00, 0xA0, 0x1F }, new int[] { pio1[1], pio1[3], pio2[1], pio2[3] });
            }
        }
    }
}
