/*
 * Tests one selector step against the node directly before the element under test. That node must
 * be an element, must pass RefinersSelect, and must carry adjacentName, where "*" or an empty name
 * accepts any name. On success the chained selector, if any, is asked about that sibling, with
 * baseElement passed on unchanged, so the chain walks backwards through earlier siblings.
 */
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class AdjacentSelector : BaseSelector
    {
        private string adjacentName;

        public AdjacentSelector(string _adjacent, BaseSelector _chainedSelector, System.Collections.ObjectModel.Collection<BaseRefiningSelector> _refinerList)
        {
            this.adjacentName = _adjacent;
            chainedSelector = _chainedSelector;
            refiningSelectors = _refinerList;
        }

        public override bool IsElementSelected(XmlElement baseElement, XmlElement passedElement)
        {
            // The refiners are tested on the sibling, the element at this point in the chain.
            XmlNode previousSibling = passedElement.PreviousSibling;
            // Only the immediately preceding node counts: a text node or comment between the two
            // elements makes the result false.
            if (previousSibling != null && previousSibling.NodeType == XmlNodeType.Element && RefinersSelect((XmlElement)previousSibling))
            {
                if (adjacentName == "*" || adjacentName.Length == 0)
                {
                    XmlElement sibling = (XmlElement)previousSibling;
                    // With no chained selector the match ends here as true.
                    return chainedSelector == null || chainedSelector.IsElementSelected(baseElement, sibling);
                }
                else if (previousSibling.Name == adjacentName)
                {
                    XmlElement sibling = (XmlElement)previousSibling ;
                    return chainedSelector == null || chainedSelector.IsElementSelected(baseElement, sibling);
                }
            }
            return false;
        }
    }
}
