using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.InteropServices;
using Zalsalin.XMLHTMLConversion.CSS;
using Zalsalin.XMLHTMLConversion;

namespace Zalsalin.XMLHTMLConversion
{
    /// <summary>
    /// This is the base class for making the system aware how to convert
    /// XML element to HTML.
    /// </summary>
    public class ElementConverter
    {

        // Daldara elements with attributes to indicate specific conversion processing methods.
        private Collection<ConversionItem> conversions;
        private Collection<ProtectionItem> protections;
        private Collection<IXmlCustomProcessor> conversionProcessors;
        private NextChangeConversion nextChangeConverter;
        /// <summary>
        /// Stores the collections and converter by reference. A null conversions collection makes
        /// GetHtmlStringFromXmlElement return an empty string, and protections and
        /// conversionProcessors are dereferenced without null checks, so they must not be null.
        /// </summary>
        public ElementConverter(Collection<ConversionItem> _conversions, Collection<ProtectionItem> _protections, Collection<IXmlCustomProcessor> _conversionProcessors, NextChangeConversion _nextChangeConverter)
        {
            conversions = _conversions;
            protections = _protections;
            conversionProcessors = _conversionProcessors;
            nextChangeConverter = _nextChangeConverter;
        }

        public NextChangeConversion GetNextChangeConverter()
        {
            return this.nextChangeConverter;
        }

        // specifically for pre processing xml just before converting to html.
        // most dita data is marked up using processing instructions.  Most html attribute conversion is done from
        // processing instructions.  This method will dig through an xml element and pull out processing instructions and
        // convert them to attributes as html would expect to see them.
        public void InsertEntityAttributesFromPIs(XmlDocument doc, ref XmlElement ele)
        {
            // Only the first entity-ID instruction inside the element is taken; later ones stay as
            // children.
            bool needPI = true;
            if (ele.HasChildNodes)
            {
                for (int i = 0; i < ele.ChildNodes.Count; ++i)
                {
                    XmlNode node = ele.ChildNodes.Item(i);
                    if (node.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction processing = (XmlProcessingInstruction)node;
                        if (processing.Target == BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType)
                        {
                            if (needPI == true)
                            {
                                // need to actually remove the entity processing instruction and change it to an attribute.
                                XmlAttribute entityAttr = doc.CreateAttribute(BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType);
                                entityAttr.Value = processing.Data;
                                ele.Attributes.Append(entityAttr);
                                needPI = false;
                                // Removing a child shifts ChildNodes, so the loop has to stop here
                                // rather than keep indexing.
                                ele.RemoveChild(processing);
                                break;
                            }
                        }
                    }
                }
            }

            // still need the entity (and there was not one in the actual start tag)
            // There may be some situations when the XML has an empty element tag -- and we are trying to convert
            // into a start and end tag with the entity id inside of the start tag.
            // In this situation, we need to look for processing instructions immediately following and pull it in - souhow though this is difficult.
            if (needPI == true)
            {
                // An empty element has no children, so its entity ID can only sit beside it: after
                // it when empty, before it otherwise.
                if (ele.IsEmpty)
                {
                    
                    // see if there is any processing instructions after this.  If so, assume they are the
                    // associated entity IDs and pull them in.
                    if(ele.NextSibling != null && ele.NextSibling.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction processing = (XmlProcessingInstruction)ele.NextSibling;

                        if (processing.Target == BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType)
                        {
                            // need to actually remove the entity processing instruction and change it to an attribute.
                            XmlAttribute entityAttr = doc.CreateAttribute(BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType);
                            entityAttr.Value = processing.Data;
                            ele.Attributes.Append(entityAttr);
                            // The instruction is removed from the parent so a later sibling pass
                            // will not attach it to a second element.
                            processing.ParentNode.RemoveChild(processing);
                        }
                    }
                }
                else
                {
                    if (ele.PreviousSibling != null && ele.PreviousSibling.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction processing = (XmlProcessingInstruction)ele.PreviousSibling;

                        if (processing.Target == BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType)
                        {
                            // need to actually remove the entity processing instruction and change it to an attribute.
                            XmlAttribute entityAttr = doc.CreateAttribute(BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType);
                            entityAttr.Value = processing.Data;
                            ele.Attributes.Append(entityAttr);
                            processing.ParentNode.RemoveChild(processing);
                        }
                    }
                }
            }

        }
     


        /// <summary>
        /// Builds the attribute text for a start tag, and every part begins with a space. The
        /// tag-type attribute always comes first. A protected marker is added at most once, and the
        /// first element-ID and first entity-ID instructions are added and removed from the
        /// element. Only child nodes are read, not the element's own attributes.
        /// </summary>
        public string ConvertPIsToAttributes(XmlElement ele)
        {
            StringBuilder attributes = new StringBuilder();
            attributes.Append(" " + BralaRen.Compare.ComparisonUtilities.zalsalinTagType + "=\"" + ele.Name + "\"");

            // Character-entity elements are always marked protected, and protection rules are not
            // checked for them.
            if (ele.Name.Equals(BralaRen.Compare.ComparisonUtilities.zalsalinCharacterEntityTag))
            {
                attributes.Append(" " + BralaRen.Compare.ComparisonUtilities.zalsalinProtectedType + "=\"true\"");
            }
            else if (protections.Count > 0)
            {
                foreach(ProtectionItem pro in protections)
                {
                    bool protect = false;
                    if(pro.Method == ProtectionMethod.Attribute)
                    {
                        // look for parent attribute.
                        if (ele.HasAttribute(pro.Name))
                        {
                            // An empty rule value means that having the attribute at all is enough
                            // to protect the element.
                            if (String.IsNullOrEmpty(pro.Value))
                            {
                                protect = true;
                            }
                            else
                            {
                                if (ele.GetAttribute(pro.Name).Equals(pro.Value))
                                {
                                    protect = true;
                                }
                            }
                        }

                    }

                    if (protect)
                    {
                        attributes.Append(" " + BralaRen.Compare.ComparisonUtilities.zalsalinProtectedType + "=\"true\"");
                        break;
                    }

                }
            }

            // Child indexes are collected here and removed after the loop, so the indexes stay
            // valid while the loop runs.
            Collection<int> indexs = new Collection<int>();

            if (ele.HasChildNodes)
            {
                bool needTag = true;
                bool needEntity = true;

                for (int i = 0; i < ele.ChildNodes.Count; ++i)
                {
                    XmlNode node = ele.ChildNodes.Item(i);

                    if (node.NodeType == XmlNodeType.ProcessingInstruction)
                    {

                        XmlProcessingInstruction processing = (XmlProcessingInstruction)node;

                        // The element-ID check runs first and is guarded by needTag. Once it is
                        // taken, any later element-ID instruction falls to the else branch, which
                        // ignores it because its target does not match.
                        if ((processing.Target == BralaRen.Compare.ComparisonUtilities.zalsalinElementIDType && needTag != false))
                        {

                            attributes.Append(" " + BralaRen.Compare.ComparisonUtilities.zalsalinElementIDType + "=\"" + WebUtility.HtmlEncode(processing.Data) + "\"");
                            indexs.Add(i);
                            needTag = false;

                        }
                        else if (processing.Target == BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType)
                        {
                            if (needEntity == true)
                            {
                                attributes.Append(" " + BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType + "=\"" + WebUtility.HtmlEncode(processing.Data) + "\"");
                                indexs.Add(i);
                                needEntity = false;
                            }
                        }

                    }
                }
            }

            if (indexs.Count > 0)
            {
                //remove them in reverse order
                for (int i = indexs.Count - 1; i >= 0; --i)
                {
                    // Removal goes from the highest index down, so earlier indexes are not
                    // shifted. With indexs {1,4}, index 4 is removed before index 1.
                    ele.RemoveChild(ele.ChildNodes[indexs[i]]);
                }
            }


            string attributeString = attributes.ToString();
            // This is a substring test on the whole built string, so an element name or ID value
            // that contains the entity-ID target name also counts as a hit.
            if (attributeString.IndexOf(BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType) < 0)
            {
                // still need the entity (and there was not one in the actual start tag)
                // There may be some situations when the XML has an empty element tag -- and we are trying to convert
                // into a start and end tag with the entity id inside of the start tag.
                // In this situation, we need to look for processing instructions immediately following and pull it in - souhow though this is difficult.

                
                if (ele.IsEmpty)
                {
                    // see if there is any processing instructions after this.  If so, assume they are the
                    // associated entity IDs and pull them in.
                    if (ele.NextSibling != null && ele.NextSibling.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction processing = (XmlProcessingInstruction)ele.NextSibling;

                        if (processing.Target == BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType)
                        {
                            attributes.Append(" " + BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType + "=\"" + WebUtility.HtmlEncode(processing.Data) + "\"");
                        }
                    }
                }
                else
                {
                    if (ele.PreviousSibling != null && ele.PreviousSibling.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction processing = (XmlProcessingInstruction)ele.PreviousSibling;

                        if (processing.Target == BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType)
                        {
                            attributes.Append(" " + BralaRen.Compare.ComparisonUtilities.zalsalinEntityIDType + "=\"" + WebUtility.HtmlEncode(processing.Data) + "\"");
                        }
                    }
                }
            }
            return attributes.ToString();
        }


        // Convert and xml element and all it's descendents to an HTML string.
        public string  GetHtmlStringFromXmlElement(XmlDocument doc, ref XmlElement ele, bool forceSpan)
        {
            StringBuilder sb = new StringBuilder();
            if (conversions != null)
            {
                sb.Append("<");

                // find conversion item.
                ConversionItem conversionItem = new ConversionItem();
                // conversionItem keeps its new default when the element name matches but no
                // candidate is picked. That cannot happen here, because a name match always sets
                // itemFound when it is null.
                if (FindMatchingConversionItem(ele, ref conversionItem))
                {
                    IXmlCustomProcessor processor = null;
                    if (conversionItem.Processor != null && conversionItem.Processor.Length > 0)
                    {
                        processor = GetCustomProcessorByName(conversionItem.Processor);
                    }
                    else
                    {
                        processor = GetCustomProcessorByName("Zalsalin.XMLHTMLConversion.DefaultConversionProcessor");
                    }
                    if (processor != null)
                    {
                        // The processor writes everything after the "<", including the tag name,
                        // attributes and ">". The closing tag below uses conversionItem.Hmtl, so
                        // the processor's opening tag must agree with it.
                        sb.Append(processor.ConvertToHtml(this, conversionItem, doc, ref ele));
                    }
                    else
                    {
                        // A named processor that is not registered is a hard error, never a
                        // fallback to the default.
                        throw new Exception("Error trying to retrieve custom conversion processor " + conversionItem.Processor + " for element " + ele.Name);
                    }
                }
                else
                {
                    if (forceSpan)
                    {
                        conversionItem.Hmtl = "span";
                    }
                    else
                    {
                        conversionItem.Hmtl = "div";
                    }
                    sb.Append(conversionItem.Hmtl);
                    sb.Append(ConvertPIsToAttributes(ele));
                    sb.Append(GetStyleClass(ele));
                    if (nextChangeConverter != null)
                    {
                        sb.Append(nextChangeConverter.ConvertNextChange(ele));
                    }
                    sb.Append(">");
                }

                // iterate through child nodes.

                // for the simplicity of knowing when to put nbsp in for spaces inside of the tags that are accepting text as content, 
                // need to do a pre check on this node to see if a child or itself has text.
                XmlNode node = ele.FirstChild;
                // Any direct text child makes every child element render as a span, so inline
                // markup does not break the text flow with divs.
                bool containsText = false;
                for (; node != null; node = node.NextSibling)
                {
                    if (node.NodeType == (XmlNodeType.Text))
                    {
                        containsText = true;
                        break;
                    }
                }

                node = ele.FirstChild;
                for (; node != null; node = node.NextSibling)
                {
                    if (node.NodeType == (XmlNodeType.Element))
                    {
                        XmlElement childEle = (XmlElement)node;
                        // Children are rendered in place after the parent's start tag has been
                        // written. This lets ConvertPIsToAttributes strip each child's
                        // instructions before that child's own children are seen.
                        sb.Append(GetHtmlStringFromXmlElement(doc, ref childEle, containsText));
                    }
                    else if (node.NodeType == (XmlNodeType.Text))
                    {

                        // need to preserve spaces at the start and end of a text node if siblings are element nodes.
                        // this is for the phrases like "Note: <strong>U</strong> can burn..."
                        bool addLeadingSpace = false;
                        bool addTrailingSpace = false;
                        if (node.PreviousSibling != null && node.PreviousSibling.NodeType == XmlNodeType.Element)
                        {
                            addLeadingSpace = true;
                        }
                        if (node.NextSibling != null && node.NextSibling.NodeType == XmlNodeType.Element)
                        {
                            addTrailingSpace = true;
                        }
                        StringBuilder textStrBuilder = new StringBuilder();
                        string text = node.InnerText;
                        if (text.Length > 0)
                        {
                            // Check for space at start.
                            bool leadingNbsp = addLeadingSpace && text[0] == ' ';
                            // Check for space at the end.
                            bool trailingNbsp = text.Length > 1 && addTrailingSpace && text[text.Length - 1] == ' ';
                            int start = leadingNbsp ? 1 : 0;
                            int end = trailingNbsp ? text.Length - 1 : text.Length;
                            if (leadingNbsp)
                            {
                                textStrBuilder.Append("&nbsp;");
                            }
                            textStrBuilder.Append(WebUtility.HtmlEncode(text.Substring(start, end - start)));
                            if (trailingNbsp)
                            {
                                textStrBuilder.Append("&nbsp;");
                            }
                        }
                        if (textStrBuilder.Length > 0)
                        {
                            sb.Append(textStrBuilder.ToString());
                        }
                    }
                }
                // Instruction nodes and other non-text, non-element children are dropped from the
                // output.
                sb.Append("</" + conversionItem.Hmtl + ">");
            }
            return sb.ToString();
        }


        // Iterate through the conversion items and find one that matches this element.
        private bool FindMatchingConversionItem(XmlElement ele, ref ConversionItem itemReturn)
        {
            ConversionItem itemFound = null;
            int numberMatchingParents = 0;
            Collection<String> parentXPath = new Collection<string>();
            XmlNode parent = ele.ParentNode;
            while (parent != null)
            {
                // The climb stops at the document node, so parentXPath holds only element names,
                // root first.
                if(parent.NodeType != XmlNodeType.Element)
                {
                    break;
                }
                parentXPath.Insert(0, parent.Name);
                parent = parent.ParentNode;
            }

            for (int i = 0; i < conversions.Count; ++i)
            {
                ConversionItem item = conversions[i];
                if (item.Xml == ele.Name)
                {
                    if (item.GetParents() != null && parentXPath.Count > 0 && item.GetParents().Count > 0)
                    {
                        // same parent structure.
                        int count = 0;
                        // Only the shorter of the two lists is compared, so an item with parents
                        // [topic] matches any element under topic with count 1.
                        for (int j = 0; j < parentXPath.Count && j < item.GetParents().Count; ++j)
                        {
                            if (parentXPath[j] == item.GetParents()[j])
                            {
                                count++;
                            }
                            else
                            {
                                // A mismatch resets the count to 0, so a partly matching prefix
                                // never wins.
                                count = 0;
                                break;
                            }
                        }
                        // A strict greater-than means that among equal counts the earliest item in
                        // the collection wins.
                        if (count > numberMatchingParents)
                        {
                            numberMatchingParents = count;
                            itemFound = item;
                        }

                    }
                    else if (itemFound == null)
                    {
                        itemFound = item;
                    }
                }
            }

            if (itemFound != null)
            {
                itemReturn = itemFound;
            }

            return itemFound != null;



        }

        /// <summary>
        /// The style name is read from the element's own attribute and HTML-encoded. It returns an
        /// empty string when the attribute is absent, because GetAttribute returns empty for
        /// missing attributes.
        /// </summary>
        public string GetStyleClass(XmlElement ele)
        {
            string styleClass = "";
            
            String styleString = ele.GetAttribute("Zalsalin.Conversion.style");
            
            if (styleString.Length > 0)
                styleClass += " class=\"" + WebUtility.HtmlEncode(styleString) + "\"";

            return styleClass;
        }


        /// <summary>
        /// Looks a processor up by its runtime type's full name, so registered processor types must
        /// be distinct. A null or empty name never matches.
        /// </summary>
        private IXmlCustomProcessor GetCustomProcessorByName(string processorName)
        {
            for (int i = 0; i < conversionProcessors.Count; ++i)
            {
                IXmlCustomProcessor processor = conversionProcessors[i];
                string FullName = processor.GetType().FullName;
                if (FullName != null && FullName.Length > 0 && processorName != null && processorName.Length > 0)
                {
                    if (FullName == processorName)
                    {
                        return processor;
                    }
                }
            }
            return null;
        }
    }
}
