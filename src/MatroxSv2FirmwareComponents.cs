/*
 * Deserializes Contents.xml, under the root element UpdatePackages, into one UpdatePackageContents
 * per package. ReadContentsFile stamps each package with its file name and keeps
 * CompleteFirmwareComponentList, a separate list holding the same components, so callers can trim
 * FirmwareComponentList and still see every component. Copy duplicates a package with new
 * component and support lists. GetModelFromList and IsComponentTargetedMatch match a board's
 * ProductInformation against a package's model list and its components' identifiers.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Utilities.Device;

namespace Matrox
{
    /// <summary>
    /// The update package's contents file (Contents.xml): one UpdatePackageContents per package.
    /// </summary>
    public class MatroxSv2FirmwareComponents
    {
        /// <summary>
        /// ReadContentsFile appends this name directly to the folder, so the folder must end with a
        /// separator.
        /// </summary>
        private const string ContentsFileName = "Contents.xml";

        public enum Importance
        {
            Primary,
            Secondary,
            Production
        }

        /// <summary>
        /// Element names follow the property names; FileName and CompleteFirmwareComponentList
        /// carry XmlIgnore and are filled after reading.
        /// </summary>
        public class UpdatePackageContents
        {
            public List<string> ProductIdentifierList { get; set; } = new List<string>();
            public string UnbrandedProductIdentifier { get; set; }
            public List<NameValuePair> ModelList { get; set; } = new List<NameValuePair>();
            public string Manufacturer { get; set; }
            public List<string> ExcludedPcbRevisionList { get; set; } = new List<string>();
            public string OriginalProductInformation { get; set; }
            public string OemProductInformation { get; set; }
            public string DevicePath { get; set; }
            public List<FirmwareComponent> FirmwareComponentList { get; set; } = new List<FirmwareComponent>();
            public List<SupportFile> SupportFileList { get; set; } = new List<SupportFile>();

            /// <summary>
            /// Not read from the XML; ReadContentsFile sets it to the contents file name.
            /// </summary>
            [XmlIgnore]
            public string FileName { get; set; }

            /// <summary>
            /// Not read from the XML; ReadContentsFile fills it, and Copy requires it to be
            /// non-null because a List cannot be built from null.
            /// </summary>
            [XmlIgnore]
            public List<FirmwareComponent> CompleteFirmwareComponentList { get; set; }
        }

        /// <summary>
        /// One entry of a package's FirmwareComponentList; an empty ProductIdentifierList makes it
        /// apply to every board.
        /// </summary>
        public class FirmwareComponent
        {
            public string Name { get; set; }
            public string FriendlyName { get; set; }
            public string UpdateFileName { get; set; }
            public string PartitionIdentifier { get; set; }
            public List<string> VersionList { get; set; } = new List<string>();
            public Importance ComponentImportance { get; set; }
            public List<string> ProductIdentifierList { get; set; } = new List<string>();
            public List<string> RequiredAfterList { get; set; } = new List<string>();
            public List<string> RequiredBeforeList { get; set; } = new List<string>();
            public int RequiredBeforeIndex { get; set; }
            public bool FileRequiredToGetVersion { get; set; }

            /// <summary>
            /// Not read from the XML, and nothing here sets it.
            /// </summary>
            [XmlIgnore]
            public bool AddedByParent { get; set; }
        }

        public class SupportFile
        {
            public string Name { get; set; }
        }

        public class NetworkAddress
        {
            public string Name { get; set; }
            public string MacAddress { get; set; }
            public string CurrentAddress { get; set; }
        }

        public List<UpdatePackageContents> ReadContentsFile(string folder)
        {
            // The root override lets a list of packages deserialize from an UpdatePackages element
            // instead of the serializer's default list element name.
            XmlSerializer serializer = new XmlSerializer(typeof(List<UpdatePackageContents>), new XmlRootAttribute("UpdatePackages"));
            List<UpdatePackageContents> packages;
            using (FileStream stream = File.OpenRead(folder + ContentsFileName))
            {
                packages = (List<UpdatePackageContents>)serializer.Deserialize(stream);
            }

            // Each package is stamped with ContentsFileName and gets its own complete list; later
            // clearing of FirmwareComponentList leaves that list at full length.
            foreach (UpdatePackageContents package in packages)
            {
                package.FileName = ContentsFileName;
                package.CompleteFirmwareComponentList = new List<FirmwareComponent>(package.FirmwareComponentList);
            }

            return packages;
        }

        /// <summary>
        /// The component and support lists of the copy are new lists, so trimming the original's
        /// lists leaves the copy's whole.
        /// </summary>
        public static UpdatePackageContents Copy(UpdatePackageContents contents)
        {
            // Only the component and support lists are new. ProductIdentifierList, ModelList and
            // ExcludedPcbRevisionList are the same instances as the original's, so a change to
            // them shows in both packages.
            return new UpdatePackageContents
            {
                ProductIdentifierList = contents.ProductIdentifierList,
                UnbrandedProductIdentifier = contents.UnbrandedProductIdentifier,
                ModelList = contents.ModelList,
                Manufacturer = contents.Manufacturer,
                ExcludedPcbRevisionList = contents.ExcludedPcbRevisionList,
                OriginalProductInformation = contents.OriginalProductInformation,
                OemProductInformation = contents.OemProductInformation,
                DevicePath = contents.DevicePath,
                FirmwareComponentList = new List<FirmwareComponent>(contents.FirmwareComponentList),
                SupportFileList = new List<SupportFile>(contents.SupportFileList),
                FileName = contents.FileName,
                CompleteFirmwareComponentList = new List<FirmwareComponent>(contents.CompleteFirmwareComponentList)
            };
        }

        /// <summary>
        /// Searches the list in order and returns the first model whose name equals the SubsysID.
        /// When none matches, currentModel comes back unchanged, e.g. "0102" against a list holding
        /// only "0101" gives "SV2".
        /// </summary>
        public static string GetModelFromList(List<NameValuePair> modelList, string subsysId, string currentModel)
        {
            foreach (NameValuePair model in modelList)
            {
                if (model.Name == subsysId)
                {
                    return model.Value;
                }
            }

            return currentModel;
        }

        /// <summary>
        /// A component with no product identifiers targets every board; otherwise an entry must
        /// match the board as packages are matched: "PCB" by prefix, "PCB:SUBSYS" by PCB prefix and
        /// exact SubsysID.
        /// </summary>
        public static bool IsComponentTargetedMatch(FirmwareComponent component, ProductInformation productInformation)
        {
            // An empty list means the component applies to every board.
            if (component.ProductIdentifierList.Count == 0)
            {
                return true;
            }

            foreach (string productIdentifier in component.ProductIdentifierList)
            {
                // For example, "SV2-1001:0101" splits into "SV2-1001" and "0101", while "SV2-10"
                // stays as a single part.
                string[] values = productIdentifier.Split(':');
                // For board SV2-1001-01 / 0101, "SV2-1001:0101" matches by PCB prefix and exact
                // SubsysID, and "SV2-10" matches by prefix alone. The first matching entry is
                // enough to return true.
                if (productInformation.PcbNumber.StartsWith(values[0]) && (values.Length == 1 || productInformation.SubsysID == values[1]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
