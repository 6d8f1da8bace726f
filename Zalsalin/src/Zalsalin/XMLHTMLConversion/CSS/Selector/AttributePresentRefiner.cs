/*
 * Passes an element that has an attribute with the stored name, whatever its value, even an empty
 * one. RefiningSelectorFactory builds this refiner for a bracket with no '='.
 */
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class AttributePresentRefiner : BaseRefiningSelector
    {
        private string attributeName;

        public AttributePresentRefiner(string _attributeName)
        {
            this.attributeName = _attributeName;
        }
        
        public override bool IsElementSelected(XmlElement element)
        {
            XmlAttribute attr = element.GetAttributeNode(this.attributeName);
            if (attr != null)
            {
                return true;
            }
            return false;
        }
    }
}
