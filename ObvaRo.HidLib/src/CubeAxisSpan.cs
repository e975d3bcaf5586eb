namespace ObvaRo.HidLib.Devices
{
    public class CubeAxisSpan
    {
        /// <summary>
        /// Structure (4 bytes, little-endian):
        ///   [0:1] min : uint16 LE, 0-65535
        ///   [2:3] max : uint16 LE, 0-65535
        /// </summary>
        public ushort Min { get; set; }

        /// <summary>
        /// Defaults to the full 0-65535 range so an unread span normalizes without clipping.
        /// </summary>
        public ushort Max { get; set; } = 0xFFFF;

        public byte[] Pack()
        {
            return new byte[]
            {
                (byte)(Min & 0xFF),
                (byte)((Min >> 8) & 0xFF),
                (byte)(Max & 0xFF),
                (byte)((Max >> 8) & 0xFF)
            };
        }

        public static CubeAxisSpan Unpack(byte[] data, int offset = 0)
        {
            // Short or null input, including the empty array a failed read returns, gives the
            // full-range default.
            if (data == null || data.Length < offset + 4)
                return new CubeAxisSpan();

            return new CubeAxisSpan
            {
                Min = (ushort)(data[offset] | (data[offset + 1] << 8)),
                Max = (ushort)(data[offset + 2] | (data[offset + 3] << 8)),
            };
        }

        /// <summary>
        /// Normalize a raw uint16 value to 0.0-1.0 using this span.
        /// Returns 0.5 if Min >= Max (uncalibrated / flat span).
        /// </summary>
        public double Normalize(ushort raw)
        {
            // Also guards the division below against zero.
            if (Min >= Max) return 0.5;
            ushort clamped = raw < Min ? Min : (raw > Max ? Max : raw);
            // Example: Min 1000, Max 3000, raw 2500 gives 1500 / 2000 = 0.75.
            return (clamped - (double)Min) / (Max - Min);
        }

        public override string ToString() => $"Span[Min={Min}, Max={Max}]";
    }
}
