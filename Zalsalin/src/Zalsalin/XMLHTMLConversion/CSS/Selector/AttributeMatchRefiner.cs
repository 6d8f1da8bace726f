/*
 * Passes an element when its named attribute, split on single spaces, has a part exactly equal to
 * the stored value. A missing attribute fails.
 */
using System;
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class AttributeMatchRefiner : BaseRefiningSelector
    {
        private string attributeName;
        private string attributeValue;
        public AttributeMatchRefiner(string _attributeName, string _attributeValue)
        {
            this.attributeName = _attributeName;
            this.attributeValue = _attributeValue;
        }
        public override bool IsElementSelected(XmlElement element)
        {
            XmlAttribute attr = element.GetAttributeNode(this.attributeName);
            if (attr != null)
            {
                // Every space is a separator, so "a  b" yields "a", "" and "b". The comparison is
                // ordinal and case-sensitive, so "A" does not match "a".
                string[] list = attr.Value.Split(" ".ToCharArray());
                for (int i = 0; i < list.Length; ++i)
                {
                    if (this.attributeValue == list[i])
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
