/*
 * Drives one wheel over HID: feature reports carry settings, input reports carry joystick state
 * and output reports carry LED colors. The long-lived stream from TryOpen serves the joystick
 * listener and the LED writes. Every feature exchange goes through TryFeatureOp, which opens a
 * short-lived stream for each attempt. Settings use a report laid out as report ID, flags byte,
 * page byte, then payload. Larger blobs are split into 30-byte pages, and the typed getters and
 * setters pack or unpack their structures through GetSetting and SetSetting.
 */
using System;
using System.Threading;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using System.Diagnostics;
using static ObvaRo.HidLib.Helpers.Helpers;

namespace ObvaRo.HidLib.Devices
{
    public class CubeHidDevice : ICubeHidDevice
    {
        private readonly HidDevice _hidDevice;
        private HidStream _stream;
        /// <summary>
        /// Lets ListenJoystick detect a listener that is already running; Close drops it, so the
        /// next call builds a new receiver on the new stream.
        /// </summary>
        private HidDeviceInputReceiver _inputReceiver;

        public CubeWheelModel Model { get; }
        public bool IsOpen => _stream != null;

        /// <summary>
        /// Raised once for each joystick input report, from inside the receiver's Received handler.
        /// </summary>
        public event EventHandler<CubeJoystickData> JoystickDataReceived;

        public CubeHidDevice(HidDevice device, CubeWheelModel model)
        {
            _hidDevice = device ?? throw new ArgumentNullException(nameof(device));
            Model = model;
        }

        #region Lifecycle

        public bool TryOpen()
        {
            // A second call reuses the open stream instead of opening another.
            if (_stream != null)
                return true;

            try
            {
                // A false return and a thrown exception both end in false with a traced error.
                if (!_hidDevice.TryOpen(out _stream) || _stream == null)
                {
                    Trace.TraceError($"Failed to open {Model} device.");
                    return false;
                }

                Trace.WriteLine($"{Model} device opened.");
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Error opening {Model}: {ex.Message}");
                return false;
            }
        }

        public void Close()
        {
            _inputReceiver = null;
            _stream?.Dispose();
            _stream = null;

            Trace.WriteLine($"{Model} device closed.");
        }

        public void Dispose()
        {
            Close();
        }

        #endregion

        #region Device Info

        public string GetVersion()
        {
            // The success flag is discarded, so a failed read returns the text Unknown.
            TryGetVersion(out var result);
            return result;
        }

        public bool TryGetVersion(out string version)
        {
            var data = GetSetting(CubeReportId.VERSION);
            // GetSetting returns an empty array on any failure, which ends here. Otherwise the
            // first four payload bytes form a uint32 in host byte order, returned as a decimal
            // string.
            if (data.Length < 4)
            {
                version = "Unknown";
                return false;
            }

            uint v = BitConverter.ToUInt32(data, 0);
            version = v.ToString();
            return true;
        }

        public string GetDeviceName()
        {
            var data = GetSetting(CubeReportId.DEVICE_NAME);
            // The name ends at the first zero byte, or spans the whole payload if there is none.
            // An empty payload therefore gives an empty string.
            int nameLen = Array.IndexOf<byte>(data, 0);
            if (nameLen < 0)
                nameLen = data.Length;
            return System.Text.Encoding.UTF8.GetString(data, 0, nameLen);
        }

        public string GetSerialNumber() => _hidDevice.GetSerialNumber();

        public string GetFriendlyName() => _hidDevice.GetFriendlyName();

        #endregion

        #region Joystick

        public void ListenJoystick()
        {
            // The receiver reads from the shared stream, so the stream must be open; if opening
            // fails, listening is silently skipped.
            if (!TryOpen())
                return;
            // Already listening on this stream; the running receiver serves every handler.
            if (_inputReceiver != null && _inputReceiver.IsRunning)
                return;

            var descriptor = _hidDevice.GetReportDescriptor();
            if (descriptor == null ||
                descriptor.DeviceItems.Count == 0)
            {
                Trace.TraceError("No device items in report descriptor.");
                return;
            }

            // A new receiver is created only when none runs on the open stream.
            _inputReceiver = descriptor.CreateHidDeviceInputReceiver();

            int maxInputLen = _hidDevice.GetMaxInputReportLength();
            var buf = new byte[maxInputLen];

            // An infinite timeout keeps reads waiting for the next report instead of timing out
            // while the wheel is idle.
            _stream.ReadTimeout = Timeout.Infinite;

            _inputReceiver.Received += (sender, e) =>
            {
                try
                {
                    // Each Received signal drains every queued report into the one shared buffer,
                    // and reports whose ID is not JOYSTICK are skipped.
                    while (_inputReceiver.TryRead(buf, 0, out Report report))
                    {
                        if (buf[0] != (byte)CubeReportId.JOYSTICK)
                            continue;

                        // Strips the report ID and keeps at most 24 bytes; a shorter buffer yields
                        // fewer bytes, and Parse then falls back to partial or default data.
                        int dataLen = Math.Min(CubeHidConstants.JOYSTICK_REPORT_SIZE, buf.Length - 1);
                        var data = new byte[dataLen];
                        Array.Copy(buf, 1, data, 0, dataLen);

                        var joystick = CubeJoystickData.Parse(data);
                        JoystickDataReceived?.Invoke(this, joystick);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are traced and swallowed, so they never escape the receiver's
                    // callback.
                    Trace.TraceError("Joystick read error: " + ex.Message);
                }
            };

            _inputReceiver.Start(_stream);
            Trace.WriteLine("Joystick listener started.");
        }

        #endregion

        #region Settings (Raw Page I/O)

        private bool TryFeatureOp(string what, Action<HidStream> op)
        {
            // Up to three attempts, each on a freshly opened stream that the using block disposes.
            // Any exception, from opening or from op, counts as a failure and waits 100 ms.
            for (uint attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (var fs = _hidDevice.Open())
                    {
                        op(fs);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    CubeLog($"{what} attempt {attempt + 1}/3 EXCEPTION: {ex.Message}");
                    Thread.Sleep(100);
                }
            }
            return false;
        }

        /// <summary>
        /// If byte 0 still equals the requested ID after GetFeature, it is treated as an ID prefix
        /// and the flags byte is at index 1; otherwise it is at index 0.
        /// </summary>
        private static int FeatureHeaderOffset(byte[] buf, CubeReportId id) =>
            buf[0] == (byte)id ? 1 : 0;

        public byte[] GetSetting(CubeReportId id)
        {
            int featLen = _hidDevice.GetMaxFeatureReportLength();
            // Fewer than four bytes leaves no room for ID, flags, page and payload, so the method
            // returns empty without touching the device.
            if (featLen < 4)
            {
                CubeLog($"GetSetting(0x{(byte)id:X2}) — featLen={featLen} < 4");
                return Array.Empty<byte>();
            }

            var buf = new byte[featLen];
            buf[0] = (byte)id;

            if (!TryFeatureOp($"GetSetting(0x{(byte)id:X2})", fs => fs.GetFeature(buf)))
                return Array.Empty<byte>();

            int header = FeatureHeaderOffset(buf, id);
            // A set ERROR bit means the device refused the request, and callers get the same empty
            // array as for a transport failure.
            if ((buf[header] & (byte)CubeHidFlags.ERROR) != 0)
            {
                CubeLog($"GetSetting(0x{(byte)id:X2}) — device returned ERROR flag");
                return Array.Empty<byte>();
            }

            // With featLen 64 and the ID echoed, header is 1 and the 61 bytes from index 3 are
            // returned.
            int dataLen = featLen - header - CubeHidConstants.HEADER_SIZE;
            var data = new byte[dataLen];
            Array.Copy(buf, header + CubeHidConstants.HEADER_SIZE, data, 0, dataLen);
            CubeLog($"GetSetting(0x{(byte)id:X2}) OK flags=0x{buf[header]:X2} page={buf[header + 1]} data[0..7]={BitConverter.ToString(data, 0, Math.Min(8, dataLen))}");
            return data;
        }

        /// <summary>
        /// Appends a timestamped line to a fixed debug log file; any I/O error is swallowed so
        /// logging never breaks a device call.
        /// </summary>
        public static void CubeLog(string msg)
        {
            try { System.IO.File.AppendAllText(@"C:\Program Files (x86)\SimHub\Logs\cubehid_debug.log", $"{DateTime.Now:HH:mm:ss.fff} {msg}\n"); } catch { }
        }

        public void SetSetting(CubeReportId id, byte[] data)
        {
            CubeLog($"SetSetting(0x{(byte)id:X2}) data={BitConverter.ToString(data)}");
            int featLen = _hidDevice.GetMaxFeatureReportLength();
            var buf = new byte[featLen];
            // The payload starts at index 3 after flags 0 and page 0; it is truncated to featLen
            // minus 3 and zero-padded when shorter.
            buf[0] = (byte)id;
            buf[1] = 0x00;
            buf[2] = 0x00;
            int toCopy = Math.Min(data.Length, featLen - 3);
            Array.Copy(data, 0, buf, 3, toCopy);

            if (TryFeatureOp($"SetSetting(0x{(byte)id:X2})", fs => fs.SetFeature(buf)))
                CubeLog($"SetSetting(0x{(byte)id:X2}) OK");
        }

        public byte[] GetSettingMultiPage(CubeReportId id, int totalSize)
        {
            int featLen = _hidDevice.GetMaxFeatureReportLength();
            if (featLen < 4)
                return Array.Empty<byte>();

            int pageDataSize = CubeHidConstants.FEATURE_PAGE_DATA_SIZE;
            // This is ceiling division: 385 bytes at 30 per page gives (385 + 29) / 30 = 13 pages.
            int pageCount = (totalSize + pageDataSize - 1) / pageDataSize;
            var result = new byte[totalSize];

            for (int page = 0; page < pageCount; page++)
            {
                var selBuf = new byte[featLen];
                selBuf[0] = (byte)id;
                // Each page is read in two steps: a SetFeature with the SELECT flag and the page
                // number picks it, then GetFeature returns it. Any failure abandons the whole blob
                // and discards the pages already read.
                selBuf[1] = (byte)CubeHidFlags.SELECT;
                selBuf[2] = (byte)page;

                if (!TryFeatureOp($"SelectPage(0x{(byte)id:X2} p{page})", fs => fs.SetFeature(selBuf)))
                    return Array.Empty<byte>();

                var getBuf = new byte[featLen];
                getBuf[0] = (byte)id;

                if (!TryFeatureOp($"GetPage(0x{(byte)id:X2} p{page})", fs => fs.GetFeature(getBuf)))
                    return Array.Empty<byte>();

                int hdr = FeatureHeaderOffset(getBuf, id);
                if ((getBuf[hdr] & (byte)CubeHidFlags.ERROR) != 0)
                {
                    CubeLog($"GetSettingMultiPage(0x{(byte)id:X2} p{page}) — ERROR flag");
                    return Array.Empty<byte>();
                }
                int dataStart = hdr + CubeHidConstants.HEADER_SIZE;
                int pageStart = page * pageDataSize;
                int remaining = totalSize - pageStart;
                // Only 30 bytes per page are used, whatever the report length, and the last page
                // is trimmed; for example, page 12 of a 385-byte blob copies 25 bytes.
                int toCopy = Math.Min(pageDataSize, remaining);
                Array.Copy(getBuf, dataStart, result, pageStart, toCopy);
            }

            return result;
        }

        public void SetSettingMultiPage(CubeReportId id, byte[] data)
        {
            int featLen = _hidDevice.GetMaxFeatureReportLength();
            if (featLen < 4)
                return;

            int pageDataSize = CubeHidConstants.FEATURE_PAGE_DATA_SIZE;
            int pageCount = (data.Length + pageDataSize - 1) / pageDataSize;

            for (int page = 0; page < pageCount; page++)
            {
                var buf = new byte[featLen];
                buf[0] = (byte)id;
                // Writes carry no flags, just the page index and up to 30 payload bytes; an empty
                // array gives zero pages and sends nothing.
                buf[1] = (byte)CubeHidFlags.NONE;
                buf[2] = (byte)page;

                int pageStart = page * pageDataSize;
                int remaining = data.Length - pageStart;
                int toCopy = Math.Min(pageDataSize, remaining);
                Array.Copy(data, pageStart, buf, 3, toCopy);

                // Stops at the first failed page, and earlier pages stay written.
                if (!TryFeatureOp($"SetSettingMultiPage(0x{(byte)id:X2} p{page})", fs => fs.SetFeature(buf)))
                    break;
            }
        }

        public void ResetSetting(CubeReportId id)
        {
            int featLen = _hidDevice.GetMaxFeatureReportLength();
            if (featLen < 4)
                return;

            var buf = new byte[featLen];
            buf[0] = (byte)id;
            // Sends only the DEFAULT flag, with page and payload left zero.
            buf[1] = (byte)CubeHidFlags.DEFAULT;

            TryFeatureOp($"ResetSetting(0x{(byte)id:X2})", fs => fs.SetFeature(buf));
        }

        public CubeAxisSpan GetAxisSpan(int axisIndex)
        {
            // Axis indices are 1-based: index 1 maps to AXIS1_SPAN (0x20) and index 4 to
            // AXIS4_SPAN (0x23).
            var id = (CubeReportId)((byte)CubeReportId.AXIS1_SPAN + (axisIndex - 1));
            var data = GetSetting(id);
            // A failed read gives an empty array, which Unpack turns into the default span of 0 to
            // 0xFFFF.
            return CubeAxisSpan.Unpack(data);
        }

        public void SetAxisSpan(int axisIndex, CubeAxisSpan span)
        {
            var id = (CubeReportId)((byte)CubeReportId.AXIS1_SPAN + (axisIndex - 1));
            SetSetting(id, span.Pack());
        }

        public CubeClutch GetClutch()
        {
            var data = GetSetting(CubeReportId.CLUTCH);
            return CubeClutch.Unpack(data);
        }

        public void SetClutch(CubeClutch clutch) =>
            SetSetting(CubeReportId.CLUTCH, clutch.Pack());

        public ushort GetButtonPulseMs()
        {
            var data = GetSetting(CubeReportId.BTN_PULSE);
            if (data.Length < 4)
                return 0;

            uint v = BitConverter.ToUInt32(data, 0);
            // Four bytes are read, and values above 65535 saturate instead of wrapping; a failed
            // read returned 0 above.
            return v > ushort.MaxValue
                ? ushort.MaxValue
                : (ushort)v;
        }

        public void SetButtonPulseMs(ushort ms)
        {
            byte[] data = new byte[4];
            // Sent as a 4-byte little-endian field whose two upper bytes stay zero, matching what
            // GetButtonPulseMs reads.
            data[0] = (byte)(ms & 0xFF);
            data[1] = (byte)(ms >> 8);
            SetSetting(CubeReportId.BTN_PULSE, data);
        }

        public CubeDynamicEncoder GetDynamicEncoder()
        {
            var data = GetSetting(CubeReportId.DYNAMIC_ENCODER);
            return CubeDynamicEncoder.Unpack(data);
        }

        public void SetDynamicEncoder(CubeDynamicEncoder config) =>
            SetSetting(CubeReportId.DYNAMIC_ENCODER, config.Pack());

        #endregion

        #region LEDs

        public void WriteLeds(CubeLedColor[] colors)
        {
            if (!TryOpen())
                return;

            int reportLen = _hidDevice.GetMaxOutputReportLength();
            // After the ID, flags and page bytes, each LED takes 3 bytes: a 64-byte report gives
            // (64 - 3) / 3 = 20 LEDs, so 50 colors need pages of 20, 20 and 10.
            int ledsPerPage = (reportLen - 3) / 3;
            int pageCount = (colors.Length + ledsPerPage - 1) / ledsPerPage;

            for (int page = 0; page < pageCount; page++)
            {
                var buf = new byte[reportLen];
                buf[0] = (byte)CubeReportId.LED_DATA;
                // PARTIAL marks every page but the last, which carries NONE.
                buf[1] = page == pageCount - 1
                    ? (byte)CubeHidFlags.NONE
                    : (byte)CubeHidFlags.PARTIAL;
                buf[2] = (byte)page;

                int pageStart = page * ledsPerPage;
                for (int i = 0; i < ledsPerPage; i++)
                {
                    int ledIdx = pageStart + i;
                    if (ledIdx >= colors.Length)
                        break;
                    buf[3 + i * 3 + 0] = colors[ledIdx].R;
                    buf[3 + i * 3 + 1] = colors[ledIdx].G;
                    buf[3 + i * 3 + 2] = colors[ledIdx].B;
                }

                try
                {
                    _stream.Write(buf);
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"WriteLeds p{page}: {ex.Message}");
                }
            }
        }

        public void WriteLedsLegacy(byte page, CubeLedColor[] colors)
        {
            if (!TryOpen())
                return;

            // The report holds the page byte, then 12 LEDs at 12 bits each, 18 bytes in all;
            // colors past the twelfth are ignored.
            var buf = new byte[CubeHidConstants.LEGACY_LED_REPORT_SIZE];
            buf[0] = page;

            int count = Math.Min(colors.Length, CubeHidConstants.LEGACY_LEDS_PER_PAGE);
            for (int i = 0; i < count; i++)
            {
                // Two LEDs share three bytes, one byte per channel in G, R, B order. The even LED
                // takes the low nibbles and the odd one the high nibbles, so LED 3 uses the high
                // nibbles of bytes 4, 5 and 6.
                int byteIdx = 1 + (i / 2) * 3;
                bool high = (i & 1) == 1;

                byte r4 = To4Bit(colors[i].R);
                byte g4 = To4Bit(colors[i].G);
                byte b4 = To4Bit(colors[i].B);

                if (high)
                {
                    buf[byteIdx] = (byte)((buf[byteIdx] & 0x0F) | (g4 << 4));
                    buf[byteIdx + 1] = (byte)((buf[byteIdx + 1] & 0x0F) | (r4 << 4));
                    buf[byteIdx + 2] = (byte)((buf[byteIdx + 2] & 0x0F) | (b4 << 4));
                }
                else
                {
                    buf[byteIdx] = (byte)((buf[byteIdx] & 0xF0) | g4);
                    buf[byteIdx + 1] = (byte)((buf[byteIdx + 1] & 0xF0) | r4);
                    buf[byteIdx + 2] = (byte)((buf[byteIdx + 2] & 0xF0) | b4);
                }
            }

            try
            {
                _stream.Write(buf);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"WriteLedsLegacy p{page}: {ex.Message}");
            }
        }

        public CubeLedState GetLedIdleState()
        {
            // The 385 bytes cover the count byte plus 128 RGB triples, and any page failure yields
            // an empty state.
            var data = GetSettingMultiPage(CubeReportId.LED_IDLE_STATE, CubeHidConstants.LED_STATE_SIZE);
            if (data.Length == 0)
                return new CubeLedState();

            return CubeLedState.Unpack(data);
        }

        public void SetLedIdleState(CubeLedState state)
        {
            SetSettingMultiPage(CubeReportId.LED_IDLE_STATE, state.Pack());
        }

        public void SaveLedIdleFromCurrent()
        {
            SetSetting(CubeReportId.SAVE_IDLE, Array.Empty<byte>());
        }

        public void ResetLedIdle()
        {
            // Uses the DEFAULT flag on SAVE_IDLE, not on LED_IDLE_STATE.
            ResetSetting(CubeReportId.SAVE_IDLE);
        }

        #endregion

        #region Maintenance

        public void EnterDfu() => SetSetting(CubeReportId.DFU_TRIGGER, new byte[] { 0x01, 0x00, 0x00, 0x00 });

        public void EnterDfuLegacy()
        {
            int featLen = _hidDevice.GetMaxFeatureReportLength();
            // The legacy command needs only its report ID and page byte, not the flags-and-page
            // layout of the newer reports.
            if (featLen < 2)
            {
                CubeLog("EnterDfuLegacy — featLen < 2");
                return;
            }

            var buf = new byte[featLen];
            buf[0] = CubeHidConstants.LEGACY_V1_COMMAND_REPORT_ID;
            buf[1] = CubeHidConstants.LEGACY_V1_DFU_TRIGGER_PAGE;

            TryFeatureOp("EnterDfuLegacy", fs => fs.SetFeature(buf));
        }

        public bool GetDevMode()
        {
            var data = GetSetting(CubeReportId.DEV_MODE);
            // A failed read reports false, the same as dev mode off.
            return data.Length > 0 && data[0] != 0;
        }

        public void SetDevMode(bool enabled) =>
            SetSetting(CubeReportId.DEV_MODE, new byte[] { (byte)(enabled ? 1 : 0) });

        public void FactoryReset() => SetSetting(CubeReportId.FACTORY_RESET, new byte[] { 0x01, 0x00, 0x00, 0x00 });

        /// <summary>
        /// Maps an 8-bit level to the index of the nearest LegacyGamma entry. It returns the first
        /// index whose rounded-down midpoint to the next entry lies above the value, and the last
        /// index when none does.
        /// </summary>
        private static byte To4Bit(byte value8)
        {
            var gamma = CubeHidConstants.LegacyGamma;
            for (byte i = 0; i < gamma.Length - 1; i++)
            {
                int mid = (gamma[i] + gamma[i + 1]) / 2;
                if (value8 < mid)
                    return i;
            }
            return (byte)(gamma.Length - 1);
        }

        #endregion
    }
}
