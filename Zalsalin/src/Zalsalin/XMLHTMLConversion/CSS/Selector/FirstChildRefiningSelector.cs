/*
 * Passes an element that has no earlier sibling element, which is the test behind :first-child.
 */
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class FirstChildRefiningSelector : BaseRefiningSelector
    {
        public FirstChildRefiningSelector()
        {
        }
        
        public override bool IsElementSelected(XmlElement element)
        {
            if (element.PreviousSibling == null)
            {
                return true;
            }
            else
            {
                // Walks back through every preceding sibling. An element preceded only by
                // whitespace text or a comment still passes, while any earlier element fails it.
                for (XmlNode previousSibling = element.PreviousSibling; previousSibling != null; previousSibling = previousSibling.PreviousSibling)
                {
                    if (previousSibling.NodeType == XmlNodeType.Element)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
