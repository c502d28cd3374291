// Stand-in for the Rssdp package (SSDP device publishing), which is not served here:
// the root device and its UPnP device description document.
using System.Xml.Linq;

namespace Rssdp;

public sealed class SsdpRootDevice
{
    private static readonly XNamespace DeviceNamespace = "urn:schemas-upnp-org:device-1-0";

    public TimeSpan CacheLifetime { get; set; }
    public string? FriendlyName { get; set; }
    public string? Manufacturer { get; set; }
    public Uri? ManufacturerUrl { get; set; }
    public string? ModelName { get; set; }
    public string? ModelNumber { get; set; }
    public string? ModelDescription { get; set; }
    public Uri? ModelUrl { get; set; }
    public string? SerialNumber { get; set; }
    public string Uuid { get; set; } = "";
    public Uri? Location { get; set; }
    public int DeviceVersion { get; set; } = 1;
    public Uri? PresentationUrl { get; set; }

    internal string Udn => $"uuid:{Uuid}";

    /// <summary>
    /// The device type here is always Basic in the schemas-upnp-org namespace. Rssdp instead builds
    /// it from its settable DeviceType and DeviceTypeNamespace properties.
    /// </summary>
    internal string FullDeviceType => $"urn:schemas-upnp-org:device:Basic:{DeviceVersion}";

    public string ToDescriptionDocument()
    {
        XElement Element(string name, object? value) => new(DeviceNamespace + name, value?.ToString() ?? "");

        var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(DeviceNamespace + "root",
                new XElement(DeviceNamespace + "specVersion", Element("major", 1), Element("minor", 0)),
                new XElement(DeviceNamespace + "device",
                    Element("deviceType", FullDeviceType),
                    Element("friendlyName", FriendlyName),
                    Element("manufacturer", Manufacturer),
                    Element("manufacturerURL", ManufacturerUrl),
                    Element("modelDescription", ModelDescription),
                    Element("modelName", ModelName),
                    Element("modelNumber", ModelNumber),
                    Element("modelURL", ModelUrl),
                    Element("serialNumber", SerialNumber),
                    Element("UDN", Udn),
                    Element("presentationURL", PresentationUrl))));
        return document.Declaration + document.ToString(SaveOptions.DisableFormatting);
    }
}
