using System;
using System.Linq;
using System.Threading;
using ObvaRo.Cube.StandIns;
using ObvaRo.HidLib.Devices;

namespace HidLibExample
{
    /// <summary>
    /// Opens the first Cube wheel found (else a stand-in wheel) and walks through the library's
    /// calls: identity, settings, LEDs and live joystick input.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Kept so that input can be injected further down when no real wheel was found.
            StandInWheel standIn = null;
            ICubeHidDevice wheel = CubeDeviceFactory.Discover().FirstOrDefault();
            if (wheel == null)
            {
                Console.WriteLine("No wheel plugged in; using the stand-in wheel.");
                standIn = new StandInWheel(CubeWheelModel.Astra);
                wheel = CubeDeviceFactory.TryCreate(standIn);
            }

            // Disposes the wheel on every exit path, including the early return when it won't
            // open.
            using (wheel)
            {
                if (!wheel.TryOpen())
                {
                    Console.WriteLine("Couldn't open the wheel.");
                    return;
                }
                Console.WriteLine($"Model:   {wheel.Model}");
                Console.WriteLine($"Version: {wheel.GetVersion()}");
                Console.WriteLine($"Name:    {wheel.GetDeviceName()}");
                Console.WriteLine($"Serial:  {wheel.GetSerialNumber()}");

                var clutch = wheel.GetClutch();
                Console.WriteLine($"Clutch:  {clutch}");
                // Writes changed settings to the wheel. Enabled is flipped, so each run toggles
                // it.
                wheel.SetClutch(new CubeClutch { Enabled = !clutch.Enabled, Mode = CubeClutchMode.BITE_L, BitePoint = 0.3 });
                Console.WriteLine($"      -> {wheel.GetClutch()}");

                Console.WriteLine($"Axis 1:  {wheel.GetAxisSpan(1)}");
                wheel.SetAxisSpan(1, new CubeAxisSpan { Min = 1000, Max = 60000 });
                Console.WriteLine($"      -> {wheel.GetAxisSpan(1)}");

                Console.WriteLine($"Pulse:   {wheel.GetButtonPulseMs()} ms");
                wheel.SetButtonPulseMs(120);
                Console.WriteLine($"      -> {wheel.GetButtonPulseMs()} ms");

                var encoder = wheel.GetDynamicEncoder();
                Console.WriteLine($"Encoder: {encoder}");
                // The map is edited in place and written back whole, so EncoderId and the other
                // slots stay as read.
                encoder.PositionMap[0] = 3;
                encoder.PositionMap[1] = 17;
                wheel.SetDynamicEncoder(encoder);
                Console.WriteLine($"      -> {wheel.GetDynamicEncoder()}");

                // 24 colours with red rising by 10: LED 0 gets 0 and LED 23 gets 230, which still
                // fits in a byte.
                var frame = Enumerable.Range(0, 24).Select(i => new CubeLedColor((byte)(i * 10), 0, 255)).ToArray();
                wheel.WriteLeds(frame);
                Console.WriteLine($"LEDs:    wrote a frame of {frame.Length}");
                wheel.SetLedIdleState(new CubeLedState { Colors = frame.Take(4).ToArray() });
                Console.WriteLine($"Idle:    {wheel.GetLedIdleState().Colors.Length} LEDs");

                // Subscribed before ListenJoystick so the first report isn't missed.
                var received = new ManualResetEventSlim();
                wheel.JoystickDataReceived += (sender, data) =>
                {
                    Console.WriteLine($"Input:   {data}, button 1 {(data.Buttons[0] ? "pressed" : "released")}");
                    received.Set();
                };
                wheel.ListenJoystick();
                if (standIn != null)
                {
                    var buttons = new bool[128];
                    buttons[0] = true;
                    standIn.SendJoystick(1024, 3072, buttons, 5);
                }
                // Five seconds when the report is injected above; thirty to leave time to press a
                // button on a real wheel.
                if (!received.Wait(TimeSpan.FromSeconds(standIn != null ? 5 : 30)))
                    Console.WriteLine("Input:   none received");
            }
        }
    }
}
