/*
 * Pairs two strings, an XML side and an HTML side. ConversionItem.AddAttributeConversion fills
 * them in, and they are read back through Xml and Html.
 */
namespace Zalsalin.XMLHTMLConversion
{
    public class AttributeConversion
    {
        private string xml;
        private string html;
        public string Xml
        {
            get { return xml; }
            set { xml = value; }
        }
        public string Html
        {
            get { return html; }
            set { html = value; }
        }
    }
}
