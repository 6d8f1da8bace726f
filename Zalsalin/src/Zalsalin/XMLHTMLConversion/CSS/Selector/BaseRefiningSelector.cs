/*
 * Base for conditions tested on a single element. Each refiner adds a fixed 10 toward specificity.
 */
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public abstract class BaseRefiningSelector
    {
        public abstract bool IsElementSelected(XmlElement element);

        public int GetSpecificity()
        {
            return 10; //10 points added for each refiner
        }
    }
}
