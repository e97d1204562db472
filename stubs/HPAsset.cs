// STAND-IN for the asset inventory component (HPAsset), which reads the machine's hardware
// identity and is not rebuilt here. It takes this machine's values from Name=Value lines of the ini
// file that ships beside it (XMLConfig_SYSID.ini) and writes them out as XML.
using System.IO;
using System.Xml.Linq;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    public static class HPAsset
    {
        /// <summary>
        /// Opens the component's session; the stand-in has none to open.
        /// </summary>
        public static void HPAssetInit()
        {
        }

        /// <summary>
        /// Closes the component's session; the stand-in has none to close.
        /// </summary>
        public static void HPAssetRelease()
        {
        }

        /// <summary>
        /// Writes the inventory that the ini file gives to xmlout, one element per value.
        /// </summary>
        public static void HPAssetInventory(string ini, string xmlout)
        {
            XElement inventory = new XElement("HPAsset");
            foreach (string line in File.ReadAllLines(ini))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    inventory.Add(new XElement(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim()));
                }
            }
            inventory.Save(xmlout);
        }

        public static string HPAssetGetSysId(string xml)
        {
            return GetValue(xml, "SysID");
        }

        public static string HPAssetGetArchitecture(string xml)
        {
            return GetValue(xml, "Architecture");
        }

        public static string HPAssetGetCpcMachineType(string xml)
        {
            return GetValue(xml, "CpcMachineType");
        }

        private static string GetValue(string xml, string name)
        {
            XElement value = XDocument.Load(xml).Root.Element(name);
            return value == null ? null : value.Value;
        }
    }
}
