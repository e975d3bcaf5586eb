// Stand-in for a Cube wheel (Astra or Phoenix): a HidSharp HidDevice that plays the wheel's firmware
// as CubeHidDevice speaks to it, so the library runs with no wheel plugged in.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using HidSharp;
using ObvaRo.HidLib.Devices;

namespace ObvaRo.Cube.StandIns
{
    public class StandInWheel : HidDevice
    {
        // Feature and output reports: [report id][flags][page][data…].
        private const int HeaderLength = 3;
        // An input report: the joystick report ID and its 24 bytes.
        private const int InputLength = 1 + CubeHidConstants.JOYSTICK_REPORT_SIZE;

        /// <summary>
        /// Joystick application collection: report 0x01 with two 16-bit axes, 128 buttons and four
        /// vendor bytes.
        /// </summary>
        private static readonly byte[] ReportDescriptor =
        {
            0x05, 0x01, 0x09, 0x04, 0xA1, 0x01,                   // Generic Desktop, Joystick, Application
            0x85, 0x01,                                           //   Report ID 1
            0x09, 0x30, 0x09, 0x31, 0x15, 0x00, 0x27, 0xFF, 0xFF, 0x00, 0x00,
            0x75, 0x10, 0x95, 0x02, 0x81, 0x02,                   //   X, Y: 2 x 16 bits
            0x05, 0x09, 0x19, 0x01, 0x29, 0x80, 0x15, 0x00, 0x25, 0x01,
            0x75, 0x01, 0x95, 0x80, 0x81, 0x02,                   //   Buttons 1-128: 128 x 1 bit
            0x06, 0x00, 0xFF, 0x09, 0x01, 0x15, 0x00, 0x26, 0xFF, 0x00,
            0x75, 0x08, 0x95, 0x04, 0x81, 0x02,                   //   Vendor data: 4 x 8 bits
            0xC0,
        };

        private readonly object _lock = new object();
        private readonly Dictionary<CubeReportId, byte[]> _settings = new Dictionary<CubeReportId, byte[]>();
        private readonly Dictionary<CubeReportId, byte> _selectedPage = new Dictionary<CubeReportId, byte>();
        private readonly Queue<byte[]> _input = new Queue<byte[]>();
        private readonly List<CubeLedColor> _frame = new List<CubeLedColor>();
        private readonly CubeLedColor[] _legacyFrame = new CubeLedColor[CubeHidConstants.LEGACY_LEDS_PER_PAGE * CubeHidConstants.LEGACY_LED_PAGES];
        private byte[] _idleState = new byte[CubeHidConstants.LED_STATE_SIZE];
        private readonly string _serialNumber;

        public StandInWheel(CubeWheelModel model, string serialNumber = "CUBE-0001")
        {
            Model = model;
            _serialNumber = serialNumber;
            DeviceName = "Cube " + model;
        }

        public CubeWheelModel Model { get; }
        public uint Version { get; set; } = 36;
        public string DeviceName { get; set; }
        /// <summary>HID v1 firmware: VERSION answers with the ERROR flag.</summary>
        public bool LegacyV1 { get; set; }
        /// <summary>Answers feature reads without the report ID in byte 0, as some HID stacks do.</summary>
        public bool OmitsReportId { get; set; }
        /// <summary>Set by DFU_TRIGGER or the legacy command report: the wheel restarts into its bootloader.</summary>
        public bool RestartingToBootloader { get; private set; }
        /// <summary>The last complete LED frame written by output reports.</summary>
        public CubeLedColor[] LastLedFrame { get; private set; } = Array.Empty<CubeLedColor>();

        /// <summary>Queues one joystick input report for the open stream to read.</summary>
        public void SendJoystick(ushort axis1, ushort axis2, bool[] buttons, uint vendorData)
        {
            var report = new byte[InputLength];
            report[0] = (byte)CubeReportId.JOYSTICK;
            BitConverter.GetBytes(axis1).CopyTo(report, 1);
            BitConverter.GetBytes(axis2).CopyTo(report, 3);
            for (int i = 0; i < buttons.Length && i < 128; i++)
            {
                if (buttons[i])
                    report[5 + i / 8] |= (byte)(1 << (i % 8));
            }
            BitConverter.GetBytes(vendorData).CopyTo(report, 21);
            lock (_lock)
            {
                _input.Enqueue(report);
                Monitor.PulseAll(_lock);
            }
        }

        #region Feature reports

        private void GetFeature(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                var id = (CubeReportId)buffer[offset];
                _selectedPage.TryGetValue(id, out byte page);
                byte[] data = Read(id, page);
                Array.Clear(buffer, offset, count);
                int at = offset;
                if (!OmitsReportId)
                    buffer[at++] = (byte)id;
                buffer[at++] = (byte)(data == null ? CubeHidFlags.ERROR : CubeHidFlags.NONE);
                buffer[at++] = page;
                if (data != null)
                    Array.Copy(data, 0, buffer, at, Math.Min(data.Length, offset + count - at));
            }
        }

        /// <summary>The payload a read of id answers; null for the ERROR flag.</summary>
        private byte[] Read(CubeReportId id, byte page)
        {
            switch (id)
            {
                case CubeReportId.VERSION:
                    return LegacyV1 ? null : BitConverter.GetBytes(Version);
                case CubeReportId.DEVICE_NAME:
                    return Encoding.UTF8.GetBytes(DeviceName);
                case CubeReportId.LED_IDLE_STATE:
                    int start = page * CubeHidConstants.FEATURE_PAGE_DATA_SIZE;
                    if (start >= _idleState.Length)
                        return null;
                    var slice = new byte[Math.Min(CubeHidConstants.FEATURE_PAGE_DATA_SIZE, _idleState.Length - start)];
                    Array.Copy(_idleState, start, slice, 0, slice.Length);
                    return slice;
                default:
                    return _settings.TryGetValue(id, out var data) ? data : Default(id);
            }
        }

        private static byte[] Default(CubeReportId id)
        {
            switch (id)
            {
                case CubeReportId.AXIS1_SPAN:
                case CubeReportId.AXIS2_SPAN:
                case CubeReportId.AXIS3_SPAN:
                case CubeReportId.AXIS4_SPAN:
                    return new byte[] { 0x00, 0x00, 0xFF, 0xFF };  // the full 0-65535 range
                case CubeReportId.CLUTCH:
                    return new byte[] { 0, (byte)CubeClutchMode.BITE_OFF, 0x00, 0x80 };  // off, bite point half way
                case CubeReportId.BTN_PULSE:
                    return new byte[] { 50, 0, 0, 0 };  // 50 ms
                case CubeReportId.DYNAMIC_ENCODER:
                    var encoder = new byte[1 + CubeHidConstants.DYNAMIC_ENCODER_POSITIONS];
                    encoder[0] = CubeHidConstants.INPUT_ID_ENC1;  // every position disabled
                    return encoder;
                case CubeReportId.DEV_MODE:
                    return new byte[] { 0 };
                default:
                    return null;
            }
        }

        private void SetFeature(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                if (buffer[offset] == CubeHidConstants.LEGACY_V1_COMMAND_REPORT_ID)
                {
                    if (buffer[offset + 1] == CubeHidConstants.LEGACY_V1_DFU_TRIGGER_PAGE)
                        RestartingToBootloader = true;
                    return;
                }

                var id = (CubeReportId)buffer[offset];
                var flags = (CubeHidFlags)buffer[offset + 1];
                byte page = buffer[offset + 2];
                var data = new byte[count - HeaderLength];
                Array.Copy(buffer, offset + HeaderLength, data, 0, data.Length);

                if ((flags & CubeHidFlags.SELECT) != 0)
                    _selectedPage[id] = page;
                else if ((flags & CubeHidFlags.DEFAULT) != 0)
                    Reset(id);
                else if (id == CubeReportId.LED_IDLE_STATE)
                {
                    int start = page * CubeHidConstants.FEATURE_PAGE_DATA_SIZE;
                    if (start < _idleState.Length)
                        Array.Copy(data, 0, _idleState, start, Math.Min(CubeHidConstants.FEATURE_PAGE_DATA_SIZE, _idleState.Length - start));
                }
                else if (id == CubeReportId.SAVE_IDLE)
                    SaveIdleFromFrame();
                else if (id == CubeReportId.FACTORY_RESET)
                {
                    _settings.Clear();
                    _idleState = new byte[CubeHidConstants.LED_STATE_SIZE];
                }
                else if (id == CubeReportId.DFU_TRIGGER)
                    RestartingToBootloader = true;
                else
                    _settings[id] = data;
            }
        }

        /// <summary>DEFAULT on the idle state, or on its SAVE_IDLE command, clears the idle state.</summary>
        private void Reset(CubeReportId id)
        {
            if (id == CubeReportId.LED_IDLE_STATE || id == CubeReportId.SAVE_IDLE)
                _idleState = new byte[CubeHidConstants.LED_STATE_SIZE];
            else
                _settings.Remove(id);
        }

        private void SaveIdleFromFrame()
        {
            _idleState = new byte[CubeHidConstants.LED_STATE_SIZE];
            int count = Math.Min(LastLedFrame.Length, (_idleState.Length - 1) / 3);
            _idleState[0] = (byte)count;
            for (int i = 0; i < count; i++)
            {
                _idleState[1 + i * 3] = LastLedFrame[i].R;
                _idleState[2 + i * 3] = LastLedFrame[i].G;
                _idleState[3 + i * 3] = LastLedFrame[i].B;
            }
        }

        #endregion

        #region Output and input reports

        private void Write(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                if (buffer[offset] == (byte)CubeReportId.LED_DATA)
                {
                    // A page 0 starts a new frame; the first page without PARTIAL completes it.
                    if (buffer[offset + 2] == 0)
                        _frame.Clear();
                    for (int at = offset + HeaderLength; at + 2 < offset + count; at += 3)
                        _frame.Add(new CubeLedColor(buffer[at], buffer[at + 1], buffer[at + 2]));
                    if (((CubeHidFlags)buffer[offset + 1] & CubeHidFlags.PARTIAL) == 0)
                        LastLedFrame = _frame.ToArray();
                }
                else if (count == CubeHidConstants.LEGACY_LED_REPORT_SIZE && buffer[offset] < CubeHidConstants.LEGACY_LED_PAGES)
                {
                    // 12 LEDs of 4-bit G, R, B: the even LED in the low nibbles, the odd one in the
                    // high nibbles of the same three bytes.
                    int page = buffer[offset];
                    var gamma = CubeHidConstants.LegacyGamma;
                    for (int i = 0; i < CubeHidConstants.LEGACY_LEDS_PER_PAGE; i++)
                    {
                        int at = offset + 1 + (i / 2) * 3;
                        int shift = (i & 1) * 4;
                        _legacyFrame[page * CubeHidConstants.LEGACY_LEDS_PER_PAGE + i] = new CubeLedColor(
                            gamma[(buffer[at + 1] >> shift) & 0x0F],
                            gamma[(buffer[at] >> shift) & 0x0F],
                            gamma[(buffer[at + 2] >> shift) & 0x0F]);
                    }
                    LastLedFrame = (CubeLedColor[])_legacyFrame.Clone();
                }
            }
        }

        /// <summary>Blocks until a joystick report is queued or the stream closes (then 0).</summary>
        private int ReadInput(StandInStream stream, byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                while (_input.Count == 0)
                {
                    if (stream.IsClosed)
                        return 0;
                    if (!Monitor.Wait(_lock, stream.ReadTimeout))
                        throw new TimeoutException("No input report.");
                }
                // All open streams share this one queue, so each report goes to whichever stream
                // reads first, and the queue grows without limit; on Windows each open handle gets
                // its own copy of every input report and the HID driver buffers only a few, 32 by
                // default, dropping the oldest.
                byte[] report = _input.Dequeue();
                int length = Math.Min(count, report.Length);
                Array.Copy(report, 0, buffer, offset, length);
                return length;
            }
        }

        #endregion

        #region HidDevice

        public override string DevicePath => $"standin://cube/{Model}/{_serialNumber}";
        public override int VendorID => CubeHidConstants.VID_CUBE;
        public override int ProductID => Model == CubeWheelModel.Phoenix ? CubeHidConstants.PID_PHOENIX : CubeHidConstants.PID_ASTRA;
        public override int ReleaseNumberBcd => 0x0100;

        public override string GetFileSystemName() => DevicePath;
        public override string GetProductName(GetStringFlags flags) => $"Cube {Model} Wheel";
        public override string GetSerialNumber(GetStringFlags flags) => _serialNumber;
        public override int GetMaxFeatureReportLength() => CubeHidConstants.REPORT_SIZE;
        public override int GetMaxOutputReportLength() => CubeHidConstants.REPORT_SIZE;
        public override int GetMaxInputReportLength() => InputLength;
        public override byte[] GetRawReportDescriptor() => (byte[])ReportDescriptor.Clone();

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new StandInStream(this);

        private sealed class StandInStream : HidStream
        {
            private readonly StandInWheel _wheel;

            public StandInStream(StandInWheel wheel) : base(wheel)
            {
                _wheel = wheel;
            }

            public bool IsClosed { get; private set; }
            public override int ReadTimeout { get; set; } = 3000;
            /// <summary>
            /// WriteTimeout is stored but never used: writes and feature reports in this stub
            /// finish at once, while HidSharp throws TimeoutException when a device doesn't take a
            /// report within it.
            /// </summary>
            public override int WriteTimeout { get; set; } = 3000;

            public override void Flush() { }
            public override void GetFeature(byte[] buffer, int offset, int count) => _wheel.GetFeature(buffer, offset, count);
            public override void SetFeature(byte[] buffer, int offset, int count) => _wheel.SetFeature(buffer, offset, count);
            public override void Write(byte[] buffer, int offset, int count) => _wheel.Write(buffer, offset, count);
            public override int Read(byte[] buffer, int offset, int count) => _wheel.ReadInput(this, buffer, offset, count);

            protected override void Dispose(bool disposing)
            {
                lock (_wheel._lock)
                {
                    IsClosed = true;
                    Monitor.PulseAll(_wheel._lock);
                }
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
