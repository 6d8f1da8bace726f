/*
 * Tests a selector step against the element being styled itself. Every refiner must pass on
 * baseElement, then its name must equal typeName, unless typeName is "*" or empty. A chained
 * selector, if present, is then asked with baseElement as both arguments. passedElement is not
 * read.
 */
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class TypeSelector : BaseSelector
    {
        private string typeName;
        
        public TypeSelector(string _type, BaseSelector _chainedSelector, System.Collections.ObjectModel.Collection<BaseRefiningSelector> _refinerList)
        {
            this.typeName = _type;
            chainedSelector = _chainedSelector;
            refiningSelectors = _refinerList;
        }

        public override bool IsElementSelected(XmlElement baseElement, XmlElement passedElement)
        {
            //if there are refiners, process those first, if any fail, then no match
            foreach (BaseRefiningSelector bsr in refiningSelectors)
            {
                if (!bsr.IsElementSelected(baseElement))
                {
                    return false;
                }
            }

            if (typeName == "*" || typeName.Length == 0)
            {
                // Example: "*" with no refiners and no chained selector matches every element.
                return chainedSelector == null || chainedSelector.IsElementSelected(baseElement, baseElement);
            }
            else if (baseElement.Name == typeName)
            {
                return chainedSelector == null || chainedSelector.IsElementSelected(baseElement, baseElement);
            }
            return false;
        }
    }
}
