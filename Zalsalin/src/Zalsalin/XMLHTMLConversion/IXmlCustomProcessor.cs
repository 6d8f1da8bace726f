using System.Collections.ObjectModel;
using System.Xml;


namespace Zalsalin.XMLHTMLConversion
{
        /// <summary>
        /// An interface for allowing the system to handle a custom set of tasks/conversions of an XmlElement when generating
        /// HTML from that specific XmlElement type.  This is best used for instances where an action tag should be added - like an
        /// "expander" link, or a tooltip.
        /// </summary>
        public interface IXmlCustomProcessor
        {
            /// <summary>
            /// Returns everything after "&lt;" up to and including the start tag's closing "&gt;",
            /// plus any content. The caller adds the closing tag using conversionItem.Hmtl. ele may
            /// be changed.
            /// </summary>
            string ConvertToHtml(ElementConverter converter, ConversionItem conversionItem, XmlDocument doc, ref XmlElement ele);

            Collection<string> GetAttchmentFileNames();
            void ClearAttachmentList();
            void SetAttachmentPath(string thePath);
        }
}
