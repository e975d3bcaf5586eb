/*
 * Drives CubeDeviceFactory and the ICubeHidDevice it creates against StandInWheel, whose settable
 * properties (Version, LegacyV1, OmitsReportId) shape what the wheel answers and whose recorded
 * outputs (LastLedFrame, RestartingToBootloader) show what the device sent. Open is the shared
 * setup: it builds a wheel with serial SN-42, wraps it through the factory and requires the open
 * to succeed before a test goes on. Settings round trips, LED paging, joystick parsing and
 * maintenance commands all pass through that device. The last few tests call the pack, unpack and
 * normalize methods and the byte helpers directly, with no device at all.
 */
using System;
using System.Linq;
using System.Threading;
using ObvaRo.Cube.StandIns;
using ObvaRo.HidLib.Devices;
using ObvaRo.HidLib.Helpers;
using Xunit;

namespace ObvaRo.Cube.Tests
{
    public class HidLibTests
    {
        /// <summary>
        /// Returns both objects so a test can change the wheel's behavior and then observe it
        /// through the device; the assert stops a test early if opening fails.
        /// </summary>
        private static (StandInWheel Wheel, ICubeHidDevice Device) Open(CubeWheelModel model = CubeWheelModel.Astra)
        {
            var wheel = new StandInWheel(model, "SN-42");
            ICubeHidDevice device = CubeDeviceFactory.TryCreate(wheel);
            Assert.True(device.TryOpen());
            return (wheel, device);
        }

        [Fact]
        public void TryCreate_TakesCubeWheelsByVidAndPid()
        {
            Assert.Equal(CubeWheelModel.Astra, CubeDeviceFactory.TryCreate(new StandInWheel(CubeWheelModel.Astra)).Model);
            Assert.Equal(CubeWheelModel.Phoenix, CubeDeviceFactory.TryCreate(new StandInWheel(CubeWheelModel.Phoenix)).Model);
            // An Unknown stand-in answers the Astra PID, so only a foreign VID is left to refuse here.
            Assert.Null(CubeDeviceFactory.TryCreate(new ForeignDevice()));
        }

        /// <summary>
        /// Only VendorID is overridden and the Astra PID is kept, so the factory's refusal can come
        /// only from the vendor check.
        /// </summary>
        private sealed class ForeignDevice : StandInWheel
        {
            public ForeignDevice() : base(CubeWheelModel.Astra) { }
            public override int VendorID => 0x046D;
        }

        [Fact]
        public void Identity_IsReadFromTheWheel()
        {
            var (wheel, device) = Open();
            // Version is set after opening, so reading "405" shows GetVersion asks the wheel at
            // call time and does not keep a value from the open.
            wheel.Version = 405;
            Assert.True(device.IsOpen);
            Assert.Equal("405", device.GetVersion());
            // Device name and friendly name follow the model, while the serial is the one Open
            // passed to the wheel.
            Assert.Equal("Cube Astra", device.GetDeviceName());
            Assert.Equal("SN-42", device.GetSerialNumber());
            Assert.Equal("Cube Astra Wheel", device.GetFriendlyName());
            device.Close();
            Assert.False(device.IsOpen);
        }

        [Fact]
        public void LegacyV1_VersionReadFails_WithErrorFlag()
        {
            var (wheel, device) = Open();
            // With LegacyV1 set, the version setting reads back as an empty array, and
            // TryGetVersion reports false while still filling in "Unknown".
            wheel.LegacyV1 = true;
            Assert.Empty(device.GetSetting(CubeReportId.VERSION));
            Assert.False(device.TryGetVersion(out string version));
            Assert.Equal("Unknown", version);
        }

        [Fact]
        public void FeatureRead_WithoutReportIdInByteZero_IsDetected()
        {
            var (wheel, device) = Open();
            // With OmitsReportId the wheel's feature reports lack the report id in byte 0; the
            // version read and the clutch round trip must still give correct values, so the device
            // has to notice that layout.
            wheel.OmitsReportId = true;
            wheel.Version = 36;
            Assert.Equal("36", device.GetVersion());
            device.SetClutch(new CubeClutch { Enabled = true, Mode = CubeClutchMode.BITE_R, BitePoint = 1.0 });
            Assert.Equal(CubeClutchMode.BITE_R, device.GetClutch().Mode);
        }

        [Fact]
        public void Settings_ReadDefaults_AndRoundTrip()
        {
            var (_, device) = Open();
            // A fresh wheel gives these defaults: clutch off, a 50 ms button pulse and the dynamic
            // encoder set to ENC1.
            Assert.False(device.GetClutch().Enabled);
            Assert.Equal(50, device.GetButtonPulseMs());
            Assert.Equal(CubeHidConstants.INPUT_ID_ENC1, device.GetDynamicEncoder().EncoderId);

            device.SetClutch(new CubeClutch { Enabled = true, Mode = CubeClutchMode.BITE_L, BitePoint = 0.25 });
            device.SetAxisSpan(2, new CubeAxisSpan { Min = 100, Max = 4000 });
            device.SetButtonPulseMs(300);
            // Only entries 0 and 11 are nonzero, so the read-back check covers both ends of the
            // map and also the zeros between them.
            var map = new byte[CubeHidConstants.DYNAMIC_ENCODER_POSITIONS];
            map[0] = 3;
            map[11] = 27;
            device.SetDynamicEncoder(new CubeDynamicEncoder { EncoderId = 41, PositionMap = map });

            var clutch = device.GetClutch();
            Assert.True(clutch.Enabled);
            Assert.Equal(CubeClutchMode.BITE_L, clutch.Mode);
            // The bite point travels as two bytes (see Clutch_Pack_ClampsBitePoint), so 0.25 comes
            // back only to about four decimal places.
            Assert.Equal(0.25, clutch.BitePoint, 4);
            Assert.Equal((100, 4000), (device.GetAxisSpan(2).Min, device.GetAxisSpan(2).Max));
            // Axis 1 was never written and keeps the full 0 to 65535 span, which shows that
            // setting axis 2 leaves other axes alone.
            Assert.Equal((0, 65535), (device.GetAxisSpan(1).Min, device.GetAxisSpan(1).Max));
            Assert.Equal(300, device.GetButtonPulseMs());
            var encoder = device.GetDynamicEncoder();
            Assert.Equal(41, encoder.EncoderId);
            Assert.Equal(map, encoder.PositionMap);

            // Resetting one setting restores its default of 50 without touching the others set
            // above.
            device.ResetSetting(CubeReportId.BTN_PULSE);
            Assert.Equal(50, device.GetButtonPulseMs());
        }

        [Fact]
        public void ButtonPulse_AboveUInt16_IsCapped()
        {
            var (_, device) = Open();
            // 70000 goes out as a four-byte uint; the read gives 65535 rather than the wrapped
            // 16-bit value 4464 (70000 − 65536).
            device.SetSetting(CubeReportId.BTN_PULSE, BitConverter.GetBytes(70000u));
            Assert.Equal(ushort.MaxValue, device.GetButtonPulseMs());
        }

        [Fact]
        public void LedIdleState_SpansPages_SavesFromFrame_AndResets()
        {
            var (_, device) = Open();
            // 128 colors with distinct channel values per index span more than one page, so any
            // reordering or lost page shows in the comparison.
            var colors = Enumerable.Range(0, 128).Select(i => new CubeLedColor((byte)i, (byte)(255 - i), (byte)(i * 2))).ToArray();
            device.SetLedIdleState(new CubeLedState { Colors = colors });
            Assert.Equal(colors, device.GetLedIdleState().Colors);

            // A reversed 20-LED frame is written live and then saved as the idle state, which must
            // read back exactly those 20 colors rather than the earlier 128.
            var frame = colors.Take(20).Reverse().ToArray();
            device.WriteLeds(frame);
            device.SaveLedIdleFromCurrent();
            Assert.Equal(frame, device.GetLedIdleState().Colors);

            device.ResetLedIdle();
            Assert.Empty(device.GetLedIdleState().Colors);
        }

        [Fact]
        public void WriteLeds_SendsPagesOfTwenty_CompleteOnTheLastPage()
        {
            var (wheel, device) = Open();
            // 45 LEDs take three pages of twenty, so the wheel records 60 slots; the first 45 must
            // match, and the 15 slots after them only pad the last page.
            var colors = Enumerable.Range(0, 45).Select(i => new CubeLedColor((byte)i, 1, 2)).ToArray();
            device.WriteLeds(colors);
            Assert.Equal(60, wheel.LastLedFrame.Length);
            Assert.Equal(colors, wheel.LastLedFrame.Take(45));
        }

        [Fact]
        public void WriteLedsLegacy_PacksNibblesThroughTheGammaTable()
        {
            var (wheel, device) = Open();
            device.WriteLedsLegacy(1, new[] { new CubeLedColor(0xFF, 0x00, 0x03), new CubeLedColor(0x10, 0x80, 0xE0) });
            // Page 1 holds LEDs 12-23; each 8-bit value comes back as its nearest gamma entry.
            Assert.Equal(new CubeLedColor(0xFF, 0x00, 0x04), wheel.LastLedFrame[12]);
            Assert.Equal(new CubeLedColor(0x11, 0x7E, 0xE2), wheel.LastLedFrame[13]);
            // LED 14 on the same page was not given a color and reads back black.
            Assert.Equal(new CubeLedColor(0, 0, 0), wheel.LastLedFrame[14]);
        }

        [Fact]
        public void ListenJoystick_RaisesParsedReports()
        {
            var (wheel, device) = Open();
            // SendJoystick may deliver its report after it returns, so the handler signals an
            // event and the test waits up to five seconds before reading the data.
            var received = new ManualResetEventSlim();
            CubeJoystickData data = null;
            device.JoystickDataReceived += (sender, d) => { data = d; received.Set(); };
            device.ListenJoystick();

            var buttons = new bool[128];
            // Buttons 8 and 127 are set so that both a low index and the last of the 128 buttons
            // are checked, and the Where query proves no others were set.
            buttons[8] = buttons[127] = true;
            wheel.SendJoystick(4095, 1234, buttons, 0x0107);
            Assert.True(received.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(4095, data.Axis1);
            Assert.Equal(1234, data.Axis2);
            Assert.Equal(new[] { 8, 127 }, Enumerable.Range(0, 128).Where(i => data.Buttons[i]));
            Assert.Equal(7, data.SelectorPosition);
            device.Close();
        }

        [Fact]
        public void Maintenance_DfuEntry_DevMode_FactoryReset()
        {
            var (wheel, device) = Open();
            // Dev mode and the clutch are changed before FactoryReset, so the reset is shown
            // clearing both.
            device.SetDevMode(true);
            Assert.True(device.GetDevMode());
            device.SetClutch(new CubeClutch { Enabled = true });
            device.FactoryReset();
            Assert.False(device.GetDevMode());
            Assert.False(device.GetClutch().Enabled);

            device.EnterDfu();
            Assert.True(wheel.RestartingToBootloader);
            // A Phoenix wheel is opened to check that the legacy DFU command also restarts the
            // wheel into its bootloader.
            var (legacy, legacyDevice) = Open(CubeWheelModel.Phoenix);
            legacyDevice.EnterDfuLegacy();
            Assert.True(legacy.RestartingToBootloader);
        }

        [Fact]
        public void Unpack_ShortData_GivesDefaults()
        {
            // Empty, too-short or null input gives defaults rather than an exception: the full
            // axis span, a 0.5 bite point, a zeroed 12-entry map and axis value 0.
            Assert.Equal((0, 65535), (CubeAxisSpan.Unpack(Array.Empty<byte>()).Min, CubeAxisSpan.Unpack(Array.Empty<byte>()).Max));
            Assert.Equal(0.5, CubeClutch.Unpack(new byte[3]).BitePoint);
            Assert.Equal(new byte[12], CubeDynamicEncoder.Unpack(null).PositionMap);
            Assert.Equal(0, CubeJoystickData.Parse(new byte[19]).Axis1);
        }

        [Fact]
        public void AxisSpan_Normalize_ClampsAndHandlesFlatSpan()
        {
            var span = new CubeAxisSpan { Min = 1000, Max = 3000 };
            // (2500 − 1000) / (3000 − 1000) = 0.75; raw values outside the span clamp to 0 and 1,
            // and a span with Min equal to Max gives 0.5 instead of dividing by zero.
            Assert.Equal(0.75, span.Normalize(2500));
            Assert.Equal(0.0, span.Normalize(10));
            Assert.Equal(1.0, span.Normalize(60000));
            Assert.Equal(0.5, new CubeAxisSpan { Min = 5, Max = 5 }.Normalize(5));
        }

        [Fact]
        public void Clutch_Pack_ClampsBitePoint()
        {
            // Packed as enabled flag, mode byte and two bite-point bytes; 1.7 clamps to 1.0 and
            // fills both bytes, while −0.2 clamps to 0.
            Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF }, new CubeClutch { Enabled = true, Mode = CubeClutchMode.BITE_R, BitePoint = 1.7 }.Pack());
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, new CubeClutch { BitePoint = -0.2 }.Pack());
        }

        [Fact]
        public void ByteHelpers_EncodeClampAndDecode_InBothByteOrders()
        {
            // The value is scaled to 0 to 4095: 0.5 × 4095 = 2047.5 encodes as 0x07FF, so the
            // fraction is dropped; 2.0 clamps to 0x0FFF and −1.0 clamps to zero.
            Assert.Equal(new byte[] { 0xFF, 0x07 }, Helpers.ConvertNormalizedDoubleToTwoByteArray(0.5));
            Assert.Equal(new byte[] { 0x0F, 0xFF }, Helpers.ConvertNormalizedDoubleToTwoByteArray(2.0, isLittleEndian: false));
            Assert.Equal(new byte[] { 0, 0 }, Helpers.ConvertNormalizedDoubleToTwoByteArray(-1.0));
            Assert.Equal(1.0, Helpers.ConvertTwoByteArrayToNormalizedDouble(new byte[] { 0xFF, 0x0F }));
            Assert.Equal(1.0, Helpers.ConvertTwoByteArrayToNormalizedDouble(new byte[] { 0x0F, 0xFF }, isLittleEndian: false));

            var sb = new System.Text.StringBuilder();
            // Two levels of indent become four spaces, the format arguments are applied, and a
            // newline is appended.
            Helpers.AppendIndented(sb, 2, "{0}={1}", "a", 1);
            Assert.Equal("    a=1" + Environment.NewLine, sb.ToString());
        }
    }
}
