using System.Linq;

namespace ObvaRo.HidLib.Devices
{
    /// <summary>
    /// Per-slot dynamic encoder configuration.
    /// </summary>
    /// <remarks>
    /// Structure (13 bytes):
    ///   [0]    encoder_id : base Input ID for dynamic encoder 0
    ///   [1:12] pos_map    : 12 input IDs, one per encoder position
    ///
    /// Semantics: each position fires a standard Input ID.
    /// Input ID 0 = position disabled.
    /// </remarks>
    public class CubeDynamicEncoder
    {
        public byte EncoderId { get; set; } = CubeHidConstants.INPUT_ID_ENC1;
        public byte[] PositionMap { get; set; } = new byte[CubeHidConstants.DYNAMIC_ENCODER_POSITIONS];

        public byte[] Pack()
        {
            var data = new byte[1 + CubeHidConstants.DYNAMIC_ENCODER_POSITIONS];

            data[0] = EncoderId;
            for (int i = 0; i < CubeHidConstants.DYNAMIC_ENCODER_POSITIONS; i++)
                data[1 + i] = i < PositionMap.Length ? PositionMap[i] : (byte)0;

            return data;
        }

        public static CubeDynamicEncoder Unpack(byte[] data, int offset = 0)
        {
            var enc = new CubeDynamicEncoder();
            // Needs 13 bytes from offset; otherwise default ID 40 with all positions disabled.
            if (data == null || data.Length < offset + 1 + CubeHidConstants.DYNAMIC_ENCODER_POSITIONS)
                return enc;

            enc.EncoderId = data[offset];
            for (int i = 0; i < CubeHidConstants.DYNAMIC_ENCODER_POSITIONS; i++)
                enc.PositionMap[i] = data[offset + 1 + i];

            return enc;
        }

        public override string ToString() =>
            $"DynamicEncoder[Enc={EncoderId}, Map={string.Join(",", PositionMap)}]";
    }
}
