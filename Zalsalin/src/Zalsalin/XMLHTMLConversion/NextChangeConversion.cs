/*
 * Reads an optional nextchange.conversion child of the document root, then uses it to copy one
 * attribute of an XML element into an HTML attribute. Until SetNextChangeConversion finds a valid
 * section, every getter and ConvertNextChange returns empty strings. A section is valid only when
 * both xmlattribute and htmlattribute have text, and attribute.value is optional.
 * ConvertNextChange reads the named attribute from an element. If it is non-empty and equals the
 * required value, or no value was set, it returns the attribute HTML-encoded as a name="value"
 * pair padded with spaces.
 */
using System.Net;
using System.Xml;

namespace Zalsalin.XMLHTMLConversion
{
    public class NextChangeConversion
    {
        private string xmlAttribute = "";
        private string htmlAttribute = "";
        private string attributeValue = "";
        
        public NextChangeConversion()
        {

        }

        /// <summary>
        /// Fields are only ever written, never reset, so a later call with a document lacking a
        /// valid section keeps the earlier settings.
        /// </summary>
        public void SetNextChangeConversion(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;

            if (root != null)
            {
                XmlNode nextChange = root.SelectSingleNode("./nextchange.conversion");
                if (nextChange != null)
                {
                    XmlNode xmlAtt = nextChange.SelectSingleNode("./xmlattribute");
                    XmlNode htmlAtt = nextChange.SelectSingleNode("./htmlattribute");

                    //both attributes required, else not a valid nextchange section
                    if ((xmlAtt!=null && htmlAtt!=null) && (xmlAtt.InnerText.Length > 0) && (htmlAtt.InnerText.Length >0))
                    {
                        xmlAttribute = xmlAtt.InnerText;
                        htmlAttribute = htmlAtt.InnerText;

                        // The required value is read only when both names were accepted, and an
                        // empty value element leaves any earlier value in place.
                        XmlNode value = nextChange.SelectSingleNode("./attribute.value");
                        if (value != null && value.InnerText.Length > 0)
                        {
                            attributeValue = value.InnerText;
                        }
                    }
                }
            }
        }

        public bool IsNextChangeSectionPresent()
        {
            return xmlAttribute.Length > 0;
        }

        public string GetXmlAttributeName()
        {
            return xmlAttribute;
        }
        public string GetHtmlAttributeName()
        {
            return htmlAttribute;
        }
        public string GetAttributeValue()
        {
            return attributeValue;
        }

        public string ConvertNextChange(XmlElement ele)
        {
            string html="";
            //process the attributes
            if (xmlAttribute.Length > 0)
            {
                // GetAttribute yields an empty string for a missing attribute, so missing and
                // empty attributes both give an empty result.
                string attribute = ele.GetAttribute(xmlAttribute);
                if (attribute != null && attribute.Length > 0)
                {
                    bool valueOK = false;

                    //validate the value
                    if (attributeValue != null && attributeValue.Length > 0)
                    {
                        // The match is exact and case-sensitive, with no trimming.
                        if (attribute == attributeValue)
                        {
                            valueOK = true;
                        }
                    }
                    else
                    {
                        valueOK = true;
                    }

                    if (valueOK)
                    {
                        // Example: htmlAttribute data-x and attribute value a<b give
                        // data-x="a&lt;b"  with a space on each side.
                        html = " " + htmlAttribute + "=\"" + WebUtility.HtmlEncode(attribute) + "\" ";
                    }
                }
            }
            return html;
        }
        
    }
}
