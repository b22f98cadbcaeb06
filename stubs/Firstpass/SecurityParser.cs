// Replacement for Mono.Xml.SecurityParser: parses with System.Xml into a SecurityElement tree,
// since SecurityElement.FromString returns null on .NET.
using System.Security;
using System.Xml;

namespace Mono.Xml
{
    public class SecurityParser
    {
        SecurityElement m_root;

        // Throws XmlException on malformed text, as the original parser throws on bad input.
        public void LoadXml(string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            m_root = Convert(doc.DocumentElement);
        }

        public SecurityElement ToXml()
        {
            return m_root;
        }

        static SecurityElement Convert(XmlElement node)
        {
            var element = new SecurityElement(node.Name);
            foreach (XmlAttribute attr in node.Attributes)
            {
                element.AddAttribute(attr.Name, SecurityElement.Escape(attr.Value));
            }
            string text = null;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement) element.AddChild(Convert((XmlElement)child));
                else if (child is XmlText || child is XmlCDataSection) text += child.Value;
            }
            if (text != null) element.Text = SecurityElement.Escape(text);
            return element;
        }
    }
}
