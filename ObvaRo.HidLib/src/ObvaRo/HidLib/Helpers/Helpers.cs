using System;
using ObvaRo.HidLib.Devices;

namespace ObvaRo.HidLib.Helpers
{
    public static class Helpers
    {
        /// <summary>
        /// Encodes a normalized [0.0, 1.0] value to a 2-byte array.
        /// </summary>
        /// <param name="value">The value to encode, must be between 0.0 and 1.0.</param>
        /// <param name="bitResolution">The resolution of output bits.</param>
        /// <param name="isLittleEndian">Indicates byte order in the output.</param>
        /// <returns>A 2-element <see cref="byte[]"/> representing the encoded value split across 16-bits.</returns>
        public static byte[] ConvertNormalizedDoubleToTwoByteArray(double value, ushort bitResolution = CubeHidConstants.ADC_MAX, bool isLittleEndian = true)
        {
            // Out-of-range input is clamped first, so the cast below never wraps; NaN passes
            // through both Max and Min unchanged and the cast result is then unspecified.
            value = Math.Max(0.0, Math.Min(1.0, value));
            // Truncates toward zero: 0.5 at resolution 4095 gives 2047 (0x07FF), little-endian
            // output { 0xFF, 0x07 }.
            ushort valueBits = (ushort)(bitResolution * value);

            if (!isLittleEndian)
                return new byte[] { (byte)((valueBits >> 8) & 0xFF), (byte)(valueBits & 0xFF) };
            else
                return new byte[] { (byte)(valueBits & 0xFF), (byte)((valueBits >> 8) & 0xFF) };
        }

        /// <summary>
        /// Decodes a normalized [0.0, 1.0] value from a 2-byte array.
        /// </summary>
        /// <param name="data">The input 2-element <see cref="byte[]"/> representing the encoded value split across 16-bits</param>
        /// <param name="bitResolution">The resolution of the input bits.</param>
        /// <param name="isLittleEndian">Indicates byte order in the input.</param>
        /// <returns>The decoded value as a <see cref="double"/> between [0.0, 1.0]</returns>
        public static double ConvertTwoByteArrayToNormalizedDouble(byte[] data, ushort bitResolution = CubeHidConstants.ADC_MAX, bool isLittleEndian = true)
        {
            // Reads data[0] and data[1] without a length check, so a shorter array throws
            // IndexOutOfRangeException.
            ushort valueBits = isLittleEndian ? (ushort)(data[0] | data[1] << 8) : (ushort)(data[0] << 8 | data[1]);
            // Not clamped: a stored value above bitResolution decodes to more than 1.0, and a
            // resolution of 0 gives Infinity or NaN.
            return valueBits / (double)bitResolution;
        }

        public static void AppendIndented(System.Text.StringBuilder sb, int indent, string format, params object[] args)
        {
            // Two spaces per indent level.
            sb.Append(new string(' ', indent * 2));
            sb.AppendLine(string.Format(format, args));
        }
    }
}
