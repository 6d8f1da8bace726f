/*
 * Holds one style rule: a selector, a style class name, style text and a settable Used flag.
 * Matching an element and computing specificity are both handed to the selector. A rule built with
 * a null selector matches no element and reports specificity 0.
 */
using System.Xml;
using Zalsalin.XMLHTMLConversion.CSS.Selector;

namespace Zalsalin.XMLHTMLConversion.CSS
{
    public class CssRule
    {
        // Stuff data structures.
        private bool used;
        private BaseSelector selector;
        private string styleClassName;
        private string styleData;


        public string StyleClassName
        {
            get { return styleClassName; }
            set { styleClassName = value; }
        }


       
        
        public string StyleData
        {
            get { return styleData; }
            set { styleData = value; }
        }

        public CssRule(BaseSelector _selector, string _styleClassName, string _data)
        {
            selector = _selector;
            styleData = _data;
            styleClassName = _styleClassName;
        }


        /// <summary>
        /// Only stored here; nothing in this class reads or sets the flag.
        /// </summary>
        public bool Used
        {
            get { return used; }
            set { used = value; }
        }


      

        public bool ElementMatchesRule(XmlElement ele)
        {
            if (selector != null)
            {
                // The element is passed as both arguments to IsElementSelected.
                return selector.IsElementSelected(ele,ele);
            }
            return false;
        }


        public int GetSpecificity()
        {
            if (selector != null)
            {
                return selector.GetSpecificity();
            }
            return 0;
        }
    }
}
