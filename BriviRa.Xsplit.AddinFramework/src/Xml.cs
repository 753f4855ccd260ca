/*
 * Static pass-throughs to the Utils attribute helpers, plus entity escaping of text for XML.
 */
using System.Security;
using System.Xml;

namespace BriviRa.Xsplit.AddinFramework
{
    public static class Xml
    {
        public static void SetAttribute(XmlDocument doc, XmlNode node, string name, string value)
        {
            Utils.SetAttribute(doc, node, name, value);
        }

        public static string GetXmlValueDef(XmlNode node, string name, string def)
        {
            return Utils.GetXmlValueDef(node, name, def);
        }

        public static string XmlEscape(string value)
        {
            // Replaces <, >, &, double quote and apostrophe with entities.
            return SecurityElement.Escape(value);
        }
    }
}
