/*
 * Holds an ordered list of RGB colors and packs it into the count-prefixed blob that CubeHidDevice
 * reads and writes as the LED idle state, with three bytes per LED after a one-byte count.
 */
using System;

namespace ObvaRo.HidLib.Devices
{
    public struct CubeLedColor
    {
        public byte R;
        public byte G;
        public byte B;

        public CubeLedColor(byte r, byte g, byte b) { R = r; G = g; B = b; }
    }

    public class CubeLedState
    {
        /// <summary>
        /// 385-byte blob spanning 13 feature pages.
        ///   Byte  0:     count (uint8, number of LEDs to save)
        ///   Bytes 1-384: LED colors, 3 RGB bytes per LED
        /// </summary>
        public CubeLedColor[] Colors { get; set; } = Array.Empty<CubeLedColor>();

        public byte[] Pack()
        {
            int count = Colors.Length;
            var data = new byte[1 + count * 3];
            // The count is cast to a byte, so it wraps above 255; 128 colors pack to 1 + 384 = 385
            // bytes, the full idle-state size.
            data[0] = (byte)count;
            for (int i = 0; i < count; i++)
            {
                data[1 + i * 3] = Colors[i].R;
                data[1 + i * 3 + 1] = Colors[i].G;
                data[1 + i * 3 + 2] = Colors[i].B;
            }

            return data;
        }

        public static CubeLedState Unpack(byte[] data)
        {
            // The data must hold at least 1 + 3 × count bytes.
            int count = data[0];
            var state = new CubeLedState { Colors = new CubeLedColor[count] };
            for (int i = 0; i < count; i++)
            {
                state.Colors[i] = new CubeLedColor(
                    data[1 + i * 3],
                    data[1 + i * 3 + 1],
                    data[1 + i * 3 + 2]);
            }

            return state;
        }
    }
}
