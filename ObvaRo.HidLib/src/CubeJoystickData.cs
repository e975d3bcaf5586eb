/*
 * Decodes the joystick input report that ListenJoystick receives, with its report ID removed. The
 * result holds two raw axes, 128 button states and a vendor word whose low byte is exposed as the
 * selector position.
 */
using static ObvaRo.HidLib.Helpers.Helpers;

namespace ObvaRo.HidLib.Devices
{
    public class CubeJoystickData
    {
        /// <summary>Parse a joystick input report (24 bytes, report ID stripped).</summary>
        public static CubeJoystickData Parse(byte[] raw)
        {
            var j = new CubeJoystickData();
            // Fewer than 20 bytes (axes plus button bitmap) yields an all-zero object; the vendor
            // word also needs the full 24 bytes.
            if (raw == null || raw.Length < 20) return j;

            j.Axis1 = (ushort)(raw[0] | (raw[1] << 8));
            j.Axis2 = (ushort)(raw[2] | (raw[3] << 8));

            for (int i = 0; i < 128; i++)
            {
                // Bits run LSB first from byte 4, so button 10 is bit 2 of byte 5.
                int byteIdx = 4 + i / 8;
                int bitIdx = i % 8;
                j.Buttons[i] = (raw[byteIdx] & (1 << bitIdx)) != 0;
            }

            if (raw.Length >= CubeHidConstants.JOYSTICK_REPORT_SIZE)
            {
                j.VendorData = (uint)(raw[20] | (raw[21] << 8) | (raw[22] << 16) | (raw[23] << 24));
            }

            return j;
        }

        public ushort Axis1 { get; set; }
        public ushort Axis2 { get; set; }
        public bool[] Buttons { get; set; } = new bool[128];
        public uint VendorData { get; set; }

        /// <summary>Selector position extracted from vendor data, low byte of VendorData.</summary>
        public byte SelectorPosition => (byte)(VendorData & 0xFF);

        public override string ToString() =>
            $"Joystick[Axis1={Axis1}, Axis2={Axis2}, Selector={SelectorPosition}]";
    }
}
