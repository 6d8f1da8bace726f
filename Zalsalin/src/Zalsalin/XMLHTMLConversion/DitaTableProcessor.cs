/*
 * Turns a table element into an HTML table string. A title child becomes a caption. Each row under
 * thead, tbody or tfoot inside a tgroup goes to convertRowToHtml, which hands each entry to
 * convertEntryToHtml. Column specs gathered per tgroup by GetColSpecs drive cell width and
 * colspan, and other elements inside a cell are rendered recursively through the shared
 * ElementConverter. The result starts without "<" and has no closing tag, because
 * GetHtmlStringFromXmlElement writes "<" before calling ConvertToHtml and writes the closing tag
 * from the conversion item's Hmtl value afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Zalsalin.XMLHTMLConversion.CSS;


namespace Zalsalin.XMLHTMLConversion
{
    public class DitaTableProcessor : IXmlCustomProcessor
    {

        
        public DitaTableProcessor()
        {

        }

        public void SetAttachmentPath(string thePath)
        {

        }

        public string ConvertToHtml(ElementConverter converter, ConversionItem conversionItem, XmlDocument doc, ref XmlElement ele)
        {
            Collection<ColumnSpec> columns = null;
            // No "<" here, because GetHtmlStringFromXmlElement has already written it.
            StringBuilder sb = new StringBuilder("table");
            // Besides returning attribute text, ConvertPIsToAttributes removes the id and entity
            // processing-instruction children it converts from the element.
            sb.Append( converter.ConvertPIsToAttributes(ele));
            sb.Append(converter.GetStyleClass(ele));

            // The next-change converter may be null; its attributes are added only when one is
            // configured.
            NextChangeConversion conversion = converter.GetNextChangeConverter();
            if (conversion != null)
            {
                sb.Append(conversion.ConvertNextChange(ele));
            }

            sb.Append(">");

            // Only title and tgroup children produce output; any other child is dropped and then
            // deleted by the cleanup loop below.
            XmlNode node = ele.FirstChild;
            for (; node != null; node = node.NextSibling)
            {
                if(node.NodeType == XmlNodeType.Element && node.Name == "title")
                {
                    // title tag gets converted to a caption tag;
                    XmlElement titleEle = (XmlElement)node;
                    sb.Append("<caption");
                    sb.Append(converter.ConvertPIsToAttributes(titleEle));
                    sb.Append(converter.GetStyleClass(titleEle));
                    sb.Append(">");
                    
                    // Only the first direct text node of the title reaches the caption. For
                    // example, a title holding "Sizes ", then a b element, then " more" yields the
                    // caption "Sizes ".
                    XmlNode title = titleEle.FirstChild;
                    for (; title != null; title = title.NextSibling)
                    {
                        if (title.NodeType == XmlNodeType.Text)
                        {
                            sb.Append(WebUtility.HtmlEncode(title.InnerText));
                            break;
                        }
                    }
                    sb.Append("</caption>");
                }
                else if (node.NodeType == XmlNodeType.Element && node.Name == "tgroup")
                {
                    XmlElement eleTableGroup = (XmlElement)node;
                    // columns is replaced for each tgroup, so rows only see the colspecs of their
                    // own group.
                    columns = GetColSpecs(eleTableGroup);
                    // iterate through everything.
                    for(XmlNode tgroupNode = node.FirstChild; tgroupNode != null; tgroupNode = tgroupNode.NextSibling)
                    {

                        if (tgroupNode.NodeType == XmlNodeType.Element)
                        {
                            // Only tfoot gets a wrapper tag; thead and tbody rows go straight into
                            // the table. The group name is still passed down so that thead cells
                            // become th.
                            if (tgroupNode.Name == "thead" || tgroupNode.Name == "tbody" || tgroupNode.Name == "tfoot")
                            {
                                if (tgroupNode.Name == "tfoot")
                                {
                                    sb.Append("<" + tgroupNode.Name + ">");
                                }
                                for (XmlNode tabNode = tgroupNode.FirstChild; tabNode != null; tabNode = tabNode.NextSibling)
                                {
                                    if (tabNode.NodeType == XmlNodeType.Element && tabNode.Name == "row")
                                    {
                                        XmlElement rowEle = (XmlElement)tabNode;
                                        sb.Append(convertRowToHtml(converter, columns, doc, tgroupNode.Name, ref rowEle));
                                    }
                                }
                                if (tgroupNode.Name == "tfoot")
                                {
                                    sb.Append("</" + tgroupNode.Name  + ">");
                                }
                            }
                        }

                    }
                }
               
            }
            

            // Clean up!! 
            for (XmlNode child = ele.FirstChild; child != null; child = ele.FirstChild) 
            {
                // The loop reads FirstChild again after each removal until the element is empty.
                // Because GetHtmlStringFromXmlElement then walks this element's children, emptying
                // it keeps the table content from being written a second time.
                ele.RemoveChild(child);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one tr element. Entry children become cells, direct text in the row is written
        /// HTML-encoded, and any other child element is ignored.
        /// </summary>
        private string convertRowToHtml(ElementConverter converter, Collection<ColumnSpec> colspecs, XmlDocument doc, string groupType, ref XmlElement rowEle)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<tr" + converter.ConvertPIsToAttributes(rowEle));
            sb.Append(converter.GetStyleClass(rowEle));

            NextChangeConversion conversion = converter.GetNextChangeConverter();
            if (conversion != null)
            {
                sb.Append(conversion.ConvertNextChange(rowEle));
            }

            sb.Append(">");

            // iterate through entries
            for (XmlNode entryNode = rowEle.FirstChild; entryNode != null; entryNode = entryNode.NextSibling)
            {
                if (entryNode.NodeType == XmlNodeType.Element && entryNode.Name == "entry")
                {
                    XmlElement entryEle = (XmlElement)entryNode;
                    sb.Append(convertEntryToHtml(converter, colspecs, doc, groupType, ref entryEle));
                }
                else if (entryNode.NodeType == XmlNodeType.Text)
                {
                    sb.Append(WebUtility.HtmlEncode(entryNode.InnerText));
                }
            }
            sb.Append("</tr>");
            return sb.ToString();
        }

        /// <summary>
        /// Cells in a thead group become th; all other groups give td.
        /// </summary>
        private string convertEntryToHtml(ElementConverter converter, Collection<ColumnSpec> colspecs, XmlDocument doc, string groupType, ref XmlElement entryEle)
        {
            StringBuilder sb = new StringBuilder();
            string entryType = "td";
            if (groupType == "thead")
            {
                entryType = "th";
            }
            sb.Append("<");
            sb.Append(entryType);
            sb.Append(converter.ConvertPIsToAttributes(entryEle));
            sb.Append(converter.GetStyleClass(entryEle));
            
            // XmlElement.GetAttribute returns an empty string for a missing attribute, so the
            // length checks below are what actually decide each branch.
            string namestart = entryEle.GetAttribute("namest");
            string nameend = entryEle.GetAttribute("nameend");
            string colname = entryEle.GetAttribute("colname");
            string morerows = entryEle.GetAttribute("morerows");

            // support some max widths.
            ColumnSpec column = null;
            // When colname is set and colspecs exist, this branch is taken even if no colspec
            // matches, so namest and nameend are then not checked for a colspan.
            if (colname != null && colname.Length > 0 && colspecs != null)
            {
                for (int i = 0; i < colspecs.Count; ++i)
                {
                    ColumnSpec colspec = colspecs[i];
                    if (colspec.ColName == colname)
                    {
                        column = colspec;

                        double width = 0;
                        if (!double.TryParse(column.ColWidth, out width))
                        {
                            // try cleaning up the string
                            StringBuilder numbers = new StringBuilder();
                            for (int j = 0; j < column.ColWidth.Length; ++j)
                            {
                                if (Char.IsNumber(column.ColWidth[j]))
                                {
                                    numbers.Append(column.ColWidth[j]);
                                }
                                else if (column.ColWidth[j] == '.')
                                {
                                    numbers.Append(column.ColWidth[j]);
                                }
                            }
                            if (numbers.Length > 0)
                            {
                                width = Convert.ToDouble(numbers.ToString());
                            }
                            else
                            {
                                width = 0;
                            }
                        }

                        if (width > 0)
                        {
                            // The value is multiplied by 72 and truncated. For example, 2.5 gives
                            // width="180" and 0.5 gives width="36"; a width of 0 or less adds no
                            // attribute.
                            int pxWidth = (int)(width * 72);
                            sb.Append(" width=\"" + pxWidth.ToString() + "\"");
                            
                        }
                        // The first colspec whose name matches ends the search, whether or not it
                        // gave a width.
                        break;
                    }
                }
            }
            // check for col span
            // if there is no column name, but there is namest and nameend - calculate colspan!
            else if (column == null && (namestart != null && namestart.Length > 0) && (nameend != null && nameend.Length > 0 ))
            {
                int nameIndexstart = 0;
                int nameIndexend = 0;
                for (int i = 0; i < colspecs.Count; ++i)
                {
                    ColumnSpec colspec = colspecs[i];
                    if (colspec.ColName == namestart)
                    {
                        nameIndexstart = colspec.ColNumber;
                    }

                    if (colspec.ColName == nameend)
                    {
                        nameIndexend = colspec.ColNumber;
                    }

                    // The span is written once both column numbers have been found. For example,
                    // namest at column 2 and nameend at column 4 gives colspan="3". If either name
                    // is not found, no colspan is written.
                    if (nameIndexstart > 0 && nameIndexend > 0)
                    {
                        int span = (nameIndexend - nameIndexstart + 1);
                        sb.Append(" colspan=\"" + span.ToString() + "\"");
                        break;
                    }
                }

            }

            int rowSpan = 0;
            // check for row span
            if (morerows != null && morerows.Length > 0)
            {
                // The count includes the current row. For example, morerows="2" gives rowspan="3",
                // and "0" gives 1, so no attribute is added. A non-numeric value makes
                // Convert.ToInt32 throw.
                rowSpan = Convert.ToInt32(morerows) + 1;
                if (rowSpan > 1)
                {
                    sb.Append(" rowspan=\"" + rowSpan.ToString() + "\"");
                }
            }


            NextChangeConversion conversion = converter.GetNextChangeConverter();
            if (conversion != null)
            {
                sb.Append(conversion.ConvertNextChange(entryEle));
            }

            sb.Append(">");

            // For the simplicity of knowing when to put nbsp in for spaces inside of the tags that are accepting text as content, 
            // need to do a pre check on this node to see if a child or itself has text.
            XmlNode node = entryEle.FirstChild;
            // When the cell has any direct text, this flag is passed as forceSpan, so child
            // elements with no matching conversion item render as span instead of div.
            bool containsText = false;
            for (; node != null; node = node.NextSibling)
            {
                if (node.NodeType == (XmlNodeType.Text))
                {
                    containsText = true;
                    break;
                }
            }

            node = entryEle.FirstChild;
            for (; node != null; node = node.NextSibling)
            {
                if(node.NodeType == (XmlNodeType.Element) )
                {
                    XmlElement childEle = (XmlElement)node;
                    sb.Append(converter.GetHtmlStringFromXmlElement(doc, ref childEle, containsText));
                }
                else if (node.NodeType == (XmlNodeType.Text))
                {
                    // Cell text is encoded without the &nbsp; edge handling used in
                    // GetHtmlStringFromXmlElement.
                    sb.Append(WebUtility.HtmlEncode(node.InnerText));
                }
            }

            // The closing tag matches whichever of th or td was opened.
            sb.Append("</"+entryType+">");
            
            return sb.ToString();
        }



        /// <summary>
        /// Collects the tgroup's colspec children in document order. A colnum that is missing or 0
        /// is replaced by its position: three colspecs with no colnum get 1, 2 and 3. If a colspec
        /// declares colnum 3 and the next declares none, the second gets 2. Duplicate numbers are
        /// kept.
        /// </summary>
        private Collection<ColumnSpec> GetColSpecs(XmlElement eleTableGroup)
        {
            Collection<ColumnSpec> colspecs = new Collection<ColumnSpec>();
            XmlNode child = eleTableGroup.FirstChild;
            for (; child != null; child = child.NextSibling)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name == "colspec")
                {
                    ColumnSpec item = new ColumnSpec((XmlElement)child);
                    if (item.ColNumber == 0)
                    {
                        item.ColNumber = colspecs.Count + 1;
                    }
                    colspecs.Add(item);
                }
            }
            return colspecs;
        }


        #region IXMLCustomProcessor Members

        public System.Collections.ObjectModel.Collection<string> GetAttchmentFileNames()
        {
            // Returns null rather than an empty collection, so callers must check for null.
            return null;
        }

        /// <summary>
        /// Does nothing, because this processor keeps no attachments.
        /// </summary>
        public void ClearAttachmentList() 
        {
        }

        #endregion

    }

    /// <summary>
    /// Reads the colnum, colname and colwidth attributes of a colspec element. A missing colname or
    /// colwidth is stored as an empty string.
    /// </summary>
    internal class ColumnSpec
    {
        public ColumnSpec(XmlElement ele)
        {
            string sNum = ele.GetAttribute("colnum");
            if (sNum != null && sNum.Length > 0)
            {
                // A non-numeric colnum makes Convert.ToInt32 throw a FormatException.
                ColNumber = Convert.ToInt32(sNum);
            }
            else
            {
                // 0 marks a colspec with no colnum, and GetColSpecs replaces it with the colspec's
                // position.
                ColNumber = 0;
            }
            ColName = ele.GetAttribute("colname");
            ColWidth = ele.GetAttribute("colwidth");
        }

        private int colNumber;
        public int ColNumber
        {
            get { return colNumber; }
            set { colNumber = value; }
        }

        private string colName;
        public string ColName
        {
            get { return colName; }
            set { colName = value; }
        }

        private string colWidth;
        public string ColWidth
        {
            get { return colWidth; }
            set { colWidth = value; }
        }

    }
}
