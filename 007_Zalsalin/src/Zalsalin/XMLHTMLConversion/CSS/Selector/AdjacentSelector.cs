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
            //if there are refiners, process those first, if any fail, then no match
            foreach (BaseRefiningSelector bsr in refiningSelectors)
            {
                if (!bsr.IsElementSelected(baseElement))
                {
                    return false;
                }
            }

            XmlNode previousSibling = passedElement.PreviousSibling;
            if (previousSibling != null && previousSibling.NodeType == XmlNodeType.Element)
            {
                if (adjacentName == "*" || adjacentName.Length == 0)
                {
                    XmlElement sibling = (XmlElement)previousSibling;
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
