/*
 * Finds supported wheels among the local HID devices and wraps each in a CubeHidDevice. Discover
 * passes every enumerated device through TryCreate, which accepts only the Cube vendor ID with the
 * Astra or Phoenix product ID. Create instead looks up the IDs for one model and takes the first
 * match, or returns null if there is none.
 */
using System.Linq;
using HidSharp;

namespace ObvaRo.HidLib.Devices
{
    public static class CubeDeviceFactory
    {
        /// <summary>
        /// Each matching HID device entry becomes its own object, and the result is an empty array,
        /// not null, when nothing matches.
        /// </summary>
        public static ICubeHidDevice[] Discover()
        {
            return DeviceList.Local.GetHidDevices()
                .Select(d => TryCreate(d))
                .Where(d => d != null)
                .ToArray();
        }

        public static ICubeHidDevice Create(CubeWheelModel model)
        {
            var (vid, pid) = GetIds(model);
            var device = DeviceList.Local.GetHidDevices(vid, pid).FirstOrDefault();
            if (device == null) return null;
            return new CubeHidDevice(device, model);
        }

        public static ICubeHidDevice TryCreate(HidDevice device)
        {
            if (device.VendorID != CubeHidConstants.VID_CUBE)
                return null;

            var model = device.ProductID switch
            {
                CubeHidConstants.PID_ASTRA => CubeWheelModel.Astra,
                CubeHidConstants.PID_PHOENIX => CubeWheelModel.Phoenix,
                _ => CubeWheelModel.Unknown
            };

            if (model == CubeWheelModel.Unknown)
                return null;

            return new CubeHidDevice(device, model);
        }

        /// <summary>
        /// Any model other than Astra or Phoenix, including Unknown, falls back to the Astra IDs.
        /// </summary>
        private static (ushort Vid, ushort Pid) GetIds(CubeWheelModel model) => model switch
        {
            CubeWheelModel.Astra => (CubeHidConstants.VID_CUBE, CubeHidConstants.PID_ASTRA),
            CubeWheelModel.Phoenix => (CubeHidConstants.VID_CUBE, CubeHidConstants.PID_PHOENIX),
            _ => (CubeHidConstants.VID_CUBE, CubeHidConstants.PID_ASTRA)
        };
    }
}
