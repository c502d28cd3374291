/*
 * Holds the values that describe this server as a discoverable device. Every property has a
 * default except Uuid, which stays Guid.Empty until it is set.
 */
using System;

namespace TelreRex.Enterprise.App.Infrastructure
{
	public class SsdpDescription
	{
		public Guid Uuid { get; set; }

		public string ModelName { get; set; } = "";

		public string Manufacturer { get; set; } = "Example Video Systems";

		public string ManufacturerUrl { get; set; } = "http://vendor.example";

		public string ModelNumber { get; set; } = "";

		public string SerialNumber { get; set; } = "";

		public string ModelDescription { get; set; } = "";

		public string ModelUrl { get; set; } = "http://vendor.example/products";

		/// <summary>
		/// This is a relative path with no leading slash.
		/// </summary>
		public string DescriptionLocationPostfix { get; set; } = "api/discovery/dcms.xml";

		public string PresentationUri { get; set; } = "/";

		public int DeviceVersion { get; set; } = 1;

		public string DeviceName { get; set; } = "";
	}
}
