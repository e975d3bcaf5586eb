/*
 * Holds the clutch settings and converts them to and from the 4-byte payload that CubeHidDevice
 * reads and writes through the CLUTCH feature report. Pack and Unpack mirror each other: Enabled
 * and Mode take one byte each, and the bite point travels as a 16-bit little-endian fraction of
 * 65535.
 */
namespace ObvaRo.HidLib.Devices
{
    /// <summary>
    /// Clutch settings.
    /// </summary>
    /// <remarks>
    /// Structure (4 bytes, little-endian):
    ///   [0]   enabled   : 0=OFF, 1=ON
    ///   [1]   mode      : 0=BITE_OFF, 1=BITE_L, 2=BITE_R
    ///   [2:3] bitePoint : uint16 LE, 0-65535 internal; -> 0.0-1.0 normalized
    /// </remarks>
    public class CubeClutch
    {
        public bool Enabled { get; set; } = false;
        public CubeClutchMode Mode { get; set; } = CubeClutchMode.BITE_OFF;
        public double BitePoint { get; set; } = 0.5;  // 0.0-1.0 normalized

        public byte[] Pack()
        {
            var data = new byte[4];
            data[0] = Enabled ? (byte)1 : (byte)0;
            data[1] = (byte)Mode;

            // Internal: 65535 = 100%, convert 0.0-1.0 to 0-65535
            ushort bp = (ushort)(Clamp(BitePoint, 0.0, 1.0) * 65535.0);
            data[2] = (byte)(bp & 0xFF);
            data[3] = (byte)((bp >> 8) & 0xFF);

            return data;
        }

        public static CubeClutch Unpack(byte[] data, int offset = 0)
        {
            // Missing or short data yields the defaults: disabled, BITE_OFF, bite point 0.5.
            if (data == null || data.Length < offset + 4)
                return new CubeClutch();

            return new CubeClutch
            {
                Enabled = data[offset + 0] != 0,
                Mode = (CubeClutchMode)data[offset + 1],
                BitePoint = (data[offset + 2] | (data[offset + 3] << 8)) / 65535.0
            };
        }

        public override string ToString() =>
            $"Clutch[Enabled={Enabled}, Mode={Mode}, BitePoint={BitePoint:F3}]";

        private static double Clamp(double v, double min, double max) =>
            v < min ? min : (v > max ? max : v);
    }
}
