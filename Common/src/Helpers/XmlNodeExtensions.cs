using System.Xml;
using System.Xml.Linq;

namespace Zenvibex.ObraNia.ChargingStation.Common.Helpers
{
    public static class XmlNodeExtensions
    {
        /// <summary>
        /// Returns the node with its children as an XElement.
        /// </summary>
        public static XElement GetXElement(this XmlNode node)
        {
            XDocument document = new XDocument();
            using (XmlWriter writer = document.CreateWriter())
            {
                node.WriteTo(writer);
            }
            return document.Root;
        }
    }
}
