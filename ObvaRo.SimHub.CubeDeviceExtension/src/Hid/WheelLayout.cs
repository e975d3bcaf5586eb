/*
 * Describes where a wheel's encoders, selector and context points sit, read from a JSON resource
 * embedded in the assembly and chosen by wheel model. For returns null for models other than Astra
 * and Phoenix, or when the resource is missing. Encoders may omit coordinates, which HasPosition
 * reports.
 */
using ObvaRo.HidLib.Devices;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ObvaRo.SimHub.CubeDeviceExtension.Hid
{
	public class LayoutEncoder
	{
		public byte Id { get; set; }
		public string Name { get; set; } = "";
		public double? X { get; set; }
		public double? Y { get; set; }

		/// <summary>
		/// JsonIgnore keeps this computed flag out of the JSON.
		/// </summary>
		[JsonIgnore]
		public bool HasPosition => X.HasValue && Y.HasValue;
	}

	public class LayoutPoint
	{
		public double X { get; set; }
		public double Y { get; set; }
	}

	public class WheelLayout
	{
		public string Model { get; set; } = "";
		public List<LayoutEncoder> Encoders { get; set; } = new List<LayoutEncoder>();
		public LayoutPoint Selector { get; set; }
		public List<LayoutPoint> Context { get; set; } = new List<LayoutPoint>();

		public static WheelLayout For(CubeWheelModel model)
		{
			var key = model == CubeWheelModel.Astra ? "astra"
				: model == CubeWheelModel.Phoenix ? "phoenix" : null;
			if (key == null) return null;

			var asm = typeof(WheelLayout).Assembly;
			// For example, Phoenix reads the resource ending in layouts.phoenix.json.
			var name = $"ObvaRo.SimHub.CubeDeviceExtension.Resources.layouts.{key}.json";
			using (var stream = asm.GetManifestResourceStream(name))
			{
				if (stream == null) return null;
				using (var reader = new StreamReader(stream))
					return JsonConvert.DeserializeObject<WheelLayout>(reader.ReadToEnd());
			}
		}
	}
}
