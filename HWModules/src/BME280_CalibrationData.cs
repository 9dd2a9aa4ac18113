/*
 * Holds the BME280 trim coefficients. BoschPTH.ReadCoefficeints fills them once per successful
 * Begin, and the integer compensation formulas read them. The T and P entries are 16-bit words,
 * while H1, H3 and H6 are single bytes.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public class BME280_CalibrationData
    {
        public ushort dig_T1 { get; set; }
        public short dig_T2 { get; set; }
        public short dig_T3 { get; set; }

        public ushort dig_P1 { get; set; }
        public short dig_P2 { get; set; }
        public short dig_P3 { get; set; }
        public short dig_P4 { get; set; }
        public short dig_P5 { get; set; }
        public short dig_P6 { get; set; }
        public short dig_P7 { get; set; }
        public short dig_P8 { get; set; }
        public short dig_P9 { get; set; }

        public byte dig_H1 { get; set; }
        public short dig_H2 { get; set; }
        public byte dig_H3 { get; set; }
        /// <summary>
        /// H4 and H5 are 12-bit values built from split registers in ReadCoefficeints. Only their
        /// low 12 bits are ever set.
        /// </summary>
        public short dig_H4 { get; set; }
        public short dig_H5 { get; set; }
        public sbyte dig_H6 { get; set; }
    }
}
