/*
 * Reads the bundle's package list once, at construction, from an XML file. The parameterless
 * constructor points at the file beside this assembly, the path constructor loads it, and Parse
 * turns the matching elements into BundlePackage records held in Data, which never changes
 * afterwards.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SetupServerBootsrapGui.Bootstrapper
{
    /// <summary>
    /// The bundle's packages as Burn lays them out beside the bootstrapper application in
    /// <c>BootstrapperApplicationData.xml</c>; without that file the list is empty.
    /// </summary>
    public class BootstrapperBundleData
    {
        public const string DefaultFileName = "BootstrapperApplicationData.xml";

        /// <summary>
        /// When the assembly location has no directory part, the combined path is the bare file
        /// name, resolved against the current directory.
        /// </summary>
        public BootstrapperBundleData()
            : this(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, DefaultFileName))
        {
        }

        public BootstrapperBundleData(string path)
        {
            // File.Exists is false for an invalid or unreachable path, which also gives empty
            // data; a file that exists but holds malformed XML still throws from XDocument.Load.
            Data = File.Exists(path) ? BundleData.Parse(XDocument.Load(path)) : new BundleData();
        }

        public BundleData Data { get; }
    }

    public class BundleData
    {
        public BundlePackage[] Packages { get; set; } = new BundlePackage[0];

        /// <summary>
        /// One package for each <c>WixPackageProperties</c> element.
        /// </summary>
        public static BundleData Parse(XDocument document)
        {
            // Elements match by local name, so any XML namespace is ignored; an absent attribute
            // casts to null rather than throwing.
            return new BundleData
            {
                Packages = document.Descendants()
                    .Where(e => e.Name.LocalName == "WixPackageProperties")
                    .Select(e => new BundlePackage
                    {
                        Id = (string)e.Attribute("Package"),
                        DisplayName = (string)e.Attribute("DisplayName"),
                    })
                    .ToArray()
            };
        }
    }

    public class BundlePackage
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }
    }
}
