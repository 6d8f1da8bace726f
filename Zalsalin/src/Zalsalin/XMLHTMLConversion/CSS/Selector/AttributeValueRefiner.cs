/*
 * Passes an element only when the named attribute is present and its whole value equals the stored
 * one exactly. There is no trimming, and the comparison is ordinal and case-sensitive.
 * RefiningSelectorFactory builds this refiner for [name="value"].
 */
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class AttributeValueRefiner : BaseRefiningSelector
    {
        private string attributeName;
        private string attributeValue;

        public AttributeValueRefiner(string _attributeName, string _attributeValue)
        {
            this.attributeName = _attributeName;
            this.attributeValue = _attributeValue;
        }
        
        public override bool IsElementSelected(XmlElement element)
        {
            XmlAttribute attr = element.GetAttributeNode(this.attributeName);
            if (attr != null && attr.Value == attributeValue)
            {
                return true;
            }
            return false;
        }
    }
}
