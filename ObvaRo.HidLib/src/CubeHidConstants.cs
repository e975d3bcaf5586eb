using System;

namespace ObvaRo.HidLib.Devices
{
    /// <summary>
    /// Bit flags in the first header byte of a feature report; several may be set at once.
    /// </summary>
    [Flags]
    public enum CubeHidFlags : byte
    {
        NONE = 0x00,
        ERROR = 0x01,
        PARTIAL = 0x02,
        DEFAULT = 0x04,
        SELECT = 0x08,
    }

    public enum CubeReportId : byte
    {
        // Input
        JOYSTICK = 0x01,
        /// <summary>
        /// Legacy pages carry no report ID of their own; WriteLedsLegacy puts the page number in
        /// byte 0 instead.
        /// </summary>
        LEGACY_LED = 0x03,
        LED_DATA = 0xF0,

        // Feature — device info
        VERSION = 0x10,
        DFU_TRIGGER = 0x11,
        DEV_MODE = 0x12,
        FACTORY_RESET = 0x13,
        DEVICE_NAME = 0x14,

        // Feature — joystick
        AXIS1_SPAN = 0x20,
        AXIS2_SPAN = 0x21,
        AXIS3_SPAN = 0x22,
        AXIS4_SPAN = 0x23,
        CLUTCH = 0x24,
        BTN_PULSE = 0x25,
        DYNAMIC_ENCODER = 0x26,

        // Feature — LED idle
        LED_IDLE_STATE = 0x40,
        SAVE_IDLE = 0x41,
    }

    public enum CubeClutchMode : byte
    {
        BITE_OFF = 0,
        BITE_L = 1,
        BITE_R = 2,
    }

    public enum CubeWheelModel
    {
        Unknown = 0,
        Astra = 1,
        Phoenix = 2,
    }

    public static class CubeHidConstants
    {
        public const ushort VID_CUBE = 0xC872;
        public const ushort PID_ASTRA = 0x2010;
        public const ushort PID_PHOENIX = 0x2011;

        public const byte REPORT_SIZE = 64;
        public const byte HEADER_SIZE = 2;
        /// <summary>
        /// GetSettingMultiPage and SetSettingMultiPage split blobs into pages of this size
        /// regardless of the real feature report length.
        /// </summary>
        public const byte FEATURE_PAGE_DATA_SIZE = 30;
        public const byte OUT_PAGE_DATA_SIZE = 62;

        // Legacy Cube idle report constants (V1 firmware only)
        public const byte LEGACY_LEDS_PER_PAGE = 12;
        public const byte LEGACY_LED_PAGES = 3;
        /// <summary>
        /// 12 LEDs x 3 channels x 4 bits = 144 bits = 18 bytes, plus the page byte gives 19.
        /// </summary>
        public const byte LEGACY_LED_REPORT_SIZE = 19; // 1 page byte + 12 LEDs × 12 bits ÷ 8

        // Legacy Cube V1 feature report constants.
        public const byte LEGACY_V1_COMMAND_REPORT_ID = 0x02;
        public const byte LEGACY_V1_DFU_TRIGGER_PAGE = 0x10;

        // Legacy 4-bit gamma → 8-bit
        public static readonly byte[] LegacyGamma = { 0x00, 0x04, 0x09, 0x11, 0x1C, 0x27, 0x35, 0x45,
                                                      0x56, 0x6A, 0x7E, 0x95, 0xAD, 0xC7, 0xE2, 0xFF };

        // Joystick input report
        public const byte JOYSTICK_AXIS_COUNT = 2;
        public const byte JOYSTICK_BYTES_PER_AXIS = 2;
        public const byte JOYSTICK_BUTTON_BYTES = 16;
        public const byte JOYSTICK_VENDOR_BYTES = 4;
        /// <summary>
        /// JOYSTICK_AXIS_COUNT x JOYSTICK_BYTES_PER_AXIS + button bytes + vendor bytes = 2x2 + 16 +
        /// 4; CubeJoystickData.Parse hard-codes these offsets, so change both together.
        /// </summary>
        public const byte JOYSTICK_REPORT_SIZE = 24; // 2*2 + 16 + 4

        // Joystick feature report bytes
        public const ushort ADC_MAX = 4095;
        public const ushort AXIS_SPAN_FULL = 65535;

        // Button pulse event modes
        public const ushort BTN_PULSE_MIN_MS = 10;
        public const ushort BTN_PULSE_MAX_MS = 1000;

        // Dynamic encoder
        public const byte DYNAMIC_ENCODER_POSITIONS = 12;

        // Input IDs reserved for dynamic encoder
        public const byte INPUT_ID_ENC1 = 40;

        // Encoder count
        public const byte ENCODER_COUNT = 24;

        // LED idle state — 385-byte blob spanning 13 pages
        public const ushort LED_STATE_SIZE = 385;
    }
}
