using System;

namespace RenesasManager.Models
{
	public class RenesasVersion
	{
		/// <summary>
		/// ToString prints three Firmware components and two Hardware components. A Version with
		/// fewer defined components makes it throw ArgumentException.
		/// </summary>
		public Version Firmware { get; set; }
		public Version Hardware { get; set; }
		public string SerialNumber { get; set; }
		public string StandardMode { get; set; }

		/// <summary>
		/// Placeholders shown until real values are set: all-zero versions and "n/a".
		/// </summary>
		public RenesasVersion()
		{
			Firmware = new Version(0, 0, 0, 0);
			Hardware = new Version(0, 0, 0, 0);
			SerialNumber = "n/a";
			StandardMode = "n/a";
		}

		/// <summary>
		/// Returns a System.String that represents this Renesas Version instance.
		/// </summary>
		/// <returns>System.String that represents this Renesas Version instance.</returns>
		public override string ToString()
			=> $"FW: {Firmware.ToString(3)}, HW: {Hardware.ToString(2)}, SN: {SerialNumber}, Standard Mode: {StandardMode}.";
	}
}
