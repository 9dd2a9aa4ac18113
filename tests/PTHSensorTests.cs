using System;
using System.Linq;
using HWModules;
using Microsoft.SPOT.Hardware;
using Stubs.Board;
using SWModules;
using Xunit;

namespace Tests
{
    public class PTHSensorTests
    {
        public PTHSensorTests() { Firmware.Start(); }

        /// <summary>Register/value pairs for bytes from register reg on.</summary>
        static int[] At(int reg, params int[] bytes)
        {
            return bytes.SelectMany((b, i) => new[] { reg + i, b }).ToArray();
        }

        [Fact]
        public void BoschPthCompensatesTheBme280AndCountsOverHumidity()
        {
            // The Bosch example trimming: T1 27504, T2 26435, T3 -1000, P1 36477, P2 -10685, P3 3024, P4 2855,
            // P5 140, P6 -7, P7 15500, P8 -14600, P9 6000; H1 75, H2 362, H3 0, H4 313, H5 50, H6 30; raw T 519888
            // (7E ED 0), P 415148 (65 5A C), H 0x6B20. By the datasheet's int32 formulas: t_fine 128422 -> 25.08 °C,
            // 100656 Pa -> 1006.56 hPa, 41616 / 1024 = 40.640625 %RH.
            int[] regs = At(0x88, 0x70, 0x6B, 0x43, 0x67, 0x18, 0xFC, 0x7D, 0x8E, 0x43, 0xD6, 0xD0, 0x0B, 0x27, 0x0B, 0x8C, 0x00, 0xF9, 0xFF, 0x8C, 0x3C, 0xF8, 0xC6, 0x70, 0x17)
                .Concat(At(0xA1, 75)).Concat(At(0xD0, 0x60)).Concat(At(0xE1, 0x6A, 0x01, 0x00, 0x13, 0x29, 0x03, 0x1E))
                .Concat(At(0xF7, 0x65, 0x5A, 0xC0, 0x7E, 0xED, 0x00, 0x6B, 0x20)).ToArray();
            using (HwImage.Local("i2c-0x76", regs))
            {
                var pth = PTHSensor.Instance;
                pth.Initialize();
                PTHData data = pth.getPTH(true);
                Assert.Equal(new[] { 1006.56, 25.08, 40.6406, 25.08 }, new[] { data.canPressure, data.canP_Temperature, data.canHumidity, data.canH_Temperature }.Select(v => Math.Round(v, 4)));
                Assert.Equal(data.canPressure, SV.canPressure);
                Assert.Equal(40.640625, SV.canHumidity);
                Assert.Contains("\t1006.559998\t25.080000\t40.640625\t25.080000\r\n", Firmware.EngLog); // floats 1006.56f, 25.08f

                // Raw H 0x9000 gives 95187 / 1024 = 92.956 %RH, over 75: the third one in 5 minutes is critical.
                byte[] chip = ((RegisterChip)I2CBus.Chip(0x76)).Registers;
                chip[0xFD] = 0x90; chip[0xFE] = 0x00;
                try
                {
                    pth.getPTH(false);
                    pth.getPTH(false);
                    Assert.False(SV.ForceRecoveryState);
                    Assert.Equal(92.956, Math.Round(pth.getPTH(false).canHumidity, 3));
                    Assert.True(SV.ForceRecoveryState);
                    Assert.Contains("because: Over Can Humidity", SV.ForceRecoveryReason.ToString());
                    Assert.Contains("PTH humidity over limit: 92.956", Firmware.EngLog);
                }
                finally { SV.ForceRecoveryState = false; }
            }

            // No chip at 0x77: the signature never matches, zeros come back, nothing throws.
            var absent = new BoschPTH(new I2CDevice.Configuration(0x77, 20));
            absent.Initialize();
            Assert.Equal(0, absent.getPTH(false).canPressure);
        }

        [Fact]
        public void Rmg185ReadsLps331AndSht21()
        {
            // No chips yet: each failed transfer is logged, the readings stay NaN.
            var sensor = new RMG185_PTHSensor();
            sensor.init();
            Assert.True(double.IsNaN(sensor.pthData.canPressure) && double.IsNaN(sensor.pthData.canHumidity));
            string log = Firmware.EngLog;
            Assert.Contains("ERROR: PTH I2C set one shot transaction", log);
            Assert.Contains("ERROR: PTH I2C get humidity TH transaction", log);

            // LPS331: pressure 0x3F5400 = 4150272 / 4096 = 1013.25 hPa; temperature 0xE020 = -8160: 42.5 - 8160 / 480 = 25.5 °C.
            // SHT21: RH 0x6000: 125 x 0.375 - 6 = 40.875 %RH; T 0x6800: 175.72 x 0.40625 - 46.85 = 24.53625 °C.
            using (HwImage.Local("i2c-0x5D", At(0x28, 0x00, 0x00, 0x00, 0x00, 0x00)))
            using (HwImage.Local("i2c-0x40", At(0xE3, 0x68, 0x00, 0x60, 0x00)))
            {
                // The LPS331 converts a while after the one-shot bit is set, then clears the bit.
                var lps = (RegisterChip)I2CBus.Chip(0x5D);
                var conversion = System.Threading.Tasks.Task.Run(() =>
                {
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (lps) return (lps.Registers[0x21] & 1) != 0; }, 20000));
                    System.Threading.Thread.Sleep(100);
                    lock (lps) { Array.Copy(new byte[] { 0x00, 0x54, 0x3F, 0x20, 0xE0 }, 0, lps.Registers, 0x28, 5); lps.Registers[0x21] = 0; }
                });
                PTHData data = sensor.getPTH(true);
                conversion.Wait();
                Assert.Equal(new[] { 1013.25, 25.5, 40.875, 24.53625 }, new[] { data.canPressure, data.canP_Temperature, data.canHumidity, data.canH_Temperature }.Select(v => Math.Round(v, 6)));
                Assert.Equal(1013.25, SV.canPressure);
                Assert.Equal(40.875, SV.canHumidity);
                Assert.Contains("\t1013.250000\t25.500000\t40.875000\t24.536250\r\n", Firmware.EngLog);
            }
        }
    }
}
