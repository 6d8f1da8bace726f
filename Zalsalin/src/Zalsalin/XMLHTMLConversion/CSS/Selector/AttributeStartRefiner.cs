/*
 * Passes an element whose named attribute equals the stored value, has that value as its first
 * hyphen-separated part, or starts with the value plus a hyphen. RefiningSelectorFactory builds
 * this refiner for [name|="value"].
 */
using System;
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class AttributeStartRefiner : BaseRefiningSelector
    {
        private string attributeName;
        private string attributeValue;

        public AttributeStartRefiner(string _attributeName, string _attributeValue)
        {
            this.attributeName = _attributeName;
            this.attributeValue = _attributeValue;
        }
        
        public override bool IsElementSelected(XmlElement element)
        {
            XmlAttribute attr = element.GetAttributeNode(this.attributeName);
            if (attr != null)
            {
                // With value "en": "en-US" passes through its first part "en", " en " passes
                // through the trimmed whole value, and "english" fails all three tests.
                string[] list = attr.Value.Split("-".ToCharArray());
                if (list.Length > 0)
                {
                    // A value that itself holds a hyphen is matched whole or as the start of a longer value.
                    if (list[0].Trim() == this.attributeValue || attr.Value.Trim() == this.attributeValue ||
                        attr.Value.StartsWith(this.attributeValue + "-"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
