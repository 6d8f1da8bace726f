using System;
using System.IO;
using System.Text;
using System.Xml;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using Zalsalin.XMLHTMLConversion;

namespace Zalsalin.XMLHTMLConversion
{
    public class HtmlToXmlConverter
    {
        //************************** Methods

        public static XmlDocument ConvertHTMLFileToXMLFile(string htmlFullPathFileName, ref string errors)
        {
            try
            {
                if (!System.IO.File.Exists(htmlFullPathFileName))
                {
                    errors = "htmlFullPathFileName file " + htmlFullPathFileName + " does not exist";
                    return null;
                }

                string myHTML;

                using (StreamReader sr = new StreamReader(htmlFullPathFileName))
                {
                    StringBuilder sb = new StringBuilder();
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // ReadLine drops the line breaks, so one is put back between lines.
                        sb.Append(line).Append('\n');
                    }
                    myHTML = sb.ToString();
                }

                // This will repair attributes that are missing quotes, for example, the google analytics script:
                // <script charset="utf-8" src=//www.google-analytics.com/ga.js type=text/javascript>
                // The src doesn't have a closing quote, so we need to add that, so that when we parse the attribs it all works out.
                myHTML = RepairAttributeQuotes(myHTML);

                XmlDocument aDoc = new XmlDocument();
                // Whitespace is kept because the text nodes are used when comparing documents.
                aDoc.PreserveWhitespace = true;
                // The HTML must already be well-formed XML, or LoadXml throws and null is returned
                // with the message.
                aDoc.LoadXml(myHTML);

                return aDoc;
            }
            catch (Exception ex)
            {
                errors = "Error while calling ConvertHTMLFileToXMLFile: " + ex.Message;
            }

            return null;
        }

        // This will repair attributes that are missing quotes, for example, the google analytics script:
        // <script charset="utf-8" src=//www.google-analytics.com/ga.js type=text/javascript>
        // The src doesn't have a closing quote, so we need to add that, so that when we parse the attribs it all works out.
        public static string RepairAttributeQuotes(string html)
        {
            // Matches from a '<' up to an '=' that is not followed by a quote, where no '>' or quote
            // comes in between, so a value already in double or single quotes is left alone.
            Regex r = new Regex(@"<([^""'>]+)=(?![""'])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Regex r2 = new Regex(@" |/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Match m = r.Match(html);
            while (m.Success)
            {
                string before = html.Substring(0, m.Index + m.Length);
                string after = html.Substring(m.Index + m.Length);
                Match m2 = r2.Match(after);
                if (m2.Success)
                {
                    // The closing quote goes before the first space, '>' or '/>' after the value,
                    // so a value containing '/', such as a URL, is kept whole.
                    after = after.Substring(0, m2.Index) + "\"" + after.Substring(m2.Index);
                }
                html = before + "\"" + after;
                // Searches again from the start of the text after every insertion. The loop ends
                // only when no tag is left with an unquoted '=' in that position.
                m = r.Match(html);
            }
            return html;
        }

        /// <summary>
        /// Adds a space to a text node for each nbsp entity reference right before or after it. The
        /// references themselves are not removed.
        /// </summary>
        public static void ConvertHTMLEntitiesToText(ref XmlElement ele)
        {
            for (XmlNode aChildNode = ele.FirstChild; aChildNode != null; aChildNode = aChildNode.NextSibling)
            {
                if (aChildNode.NodeType == XmlNodeType.Text)
                {
                    // Deal with &nbsp at the end of the text
                    XmlNode aNextNode = aChildNode.NextSibling;
                    if (aNextNode != null && aNextNode.NodeType == XmlNodeType.EntityReference)
                    {
                        XmlEntityReference anEntity = (XmlEntityReference)aNextNode;
                        if (anEntity.Name == "nbsp")
                        {
                            aChildNode.InnerText = aChildNode.InnerText + " ";
                        }
                    }

                    // Deal with &nbsp at the beginning of the text
                    XmlNode aPreviousNode = aChildNode.PreviousSibling;
                    if (aPreviousNode != null && aPreviousNode.NodeType == XmlNodeType.EntityReference)
                    {
                        XmlEntityReference anEntity = (XmlEntityReference)aPreviousNode;
                        if (anEntity.Name == "nbsp")
                        {
                            aChildNode.InnerText = " " + aChildNode.InnerText;
                        }
                    }
                }
                else if (aChildNode.NodeType == XmlNodeType.Element)
                {
                    XmlElement anElement = (XmlElement)aChildNode;
                    ConvertHTMLEntitiesToText(ref anElement);
                }
            }
        }

        public static void ConvertHTMLEntitiesToText(ref XmlDocument doc)
        {
            XmlElement anElement = doc.DocumentElement;
            ConvertHTMLEntitiesToText(ref anElement);
        }
    }
}
