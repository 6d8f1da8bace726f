using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using HtmlAgilityPack;
using Zalsalin.XMLHTMLConversion.CSS;
using Zalsalin.XMLHTMLConversion.CSS.Selector;
using BralaRen.Compare;

namespace Zalsalin.XMLHTMLConversion
{
    /// <summary>
    /// Class to help to convert between HTML and XML using user defined conversion specifications in an XML file
    /// </summary>
    public class XMLHelper
    {
        private DefaultConversionProcessor defaultProcessor = new DefaultConversionProcessor();
        /// <summary>
        /// Conversion error string.  Contains a validation error returned if trying to validate the XML conversion specs or Prefix file 
        /// (include PathtoXMLSpecs(not to be confused with Docs folder location, which may or may not also be in that folder),
        /// LanguagePrefix-ConverterPrefixes.xml, and LanguagePrefix-TransformableTags.xml 
        /// or XMLHTMLConverter.xml
        /// </summary>
        public string validationError = "";

        /// <summary>
        /// Conversion error string.  Contains a validation warning returned if trying to validate the XML conversion specs or Prefix file 
        /// (include PathtoXMLSpecs(not to be confused with Docs folder location, which may or may not also be in that folder),
        /// LanguagePrefix-ConverterPrefixes.xml, and LanguagePrefix-TransformableTags.xml 
        /// or XMLHTMLConverter.xml
        /// </summary>
        public string validationWarning = "";

        /// <summary>
        /// Class IDs for style blocks are "A" plus this number. SetCSSFile seeds it from the CSS
        /// parser's LastStyleNumber, and GetHtmlStyleForXmlElement increments it once per new
        /// distinct block, so generated names continue after the numbers the parser already used.
        /// </summary>
        private int lastStyleNumber = 0;
        /// <summary>
        /// CSS rules from SetCSSFile, plus the two compare-tag rules that GenerateCompareHtmlFile
        /// appends after loading; GenerateHtmlFileSimple refuses to run while this is null.
        /// </summary>
        private Collection<CssRule> rules = null;
        /// <summary>
        /// Conversion items rebuilt on every SetConversionFile call. UpdateXMLFromHTML reads their
        /// Xml and Processor values to decide which unmatched elements to keep, and
        /// GenerateCompareHtmlFile appends span mappings for the compare tags after they are
        /// loaded.
        /// </summary>
        private Collection<ConversionItem> elementConversions = null;
        /// <summary>
        /// Descendant/ancestor entity ID pairs read from the entity map by CompareRevisions;
        /// ProcessComparisonElement looks them up from the descendant side and MarkDeletedElements
        /// from the ancestor side.
        /// </summary>
        private Collection<CompareEntityPair> compareEntityPairs = null; 
        /// <summary>
        /// Entity items from the conversion spec, handed to FixEntities, UnFixEntities and
        /// AddEntityIDsToElements.
        /// </summary>
        private Collection<EntityItem> entityConversions = null;
        /// <summary>
        /// Protection items from the conversion spec, passed on to ElementConverter when HTML is
        /// generated.
        /// </summary>
        private Collection<ProtectionItem> protectionItems = null;
        /// <summary>
        /// File names that the processors report after the last HTML generation. ClearAttachments
        /// empties it, PopulateAttachmentsList refills it, and GenerateHtmlFileComplete packs the
        /// entries into the tar file.
        /// </summary>
        private Collection<string> attachmentFileNames = new Collection<string>();
        /// <summary>
        /// Built by GetCustomProcessors after a successful conversion parse, with a
        /// DefaultConversionProcessor at index 0 followed by one instance per resolvable processor
        /// type. It stays null until the first successful SetConversionFile, yet ClearAttachments
        /// and PopulateAttachmentsList dereference it.
        /// </summary>
        private Collection<IXmlCustomProcessor> conversionProcessors = null;
        /// <summary>
        /// Maps a whole style block such as {color:red;} to its class ID such as A6, so elements
        /// with identical combined declarations share one class. The key is the block text and the
        /// value is the name; the table is cleared at the start of each HTML generation.
        /// </summary>
        private Dictionary<string, string> styleDefinitions = new Dictionary<string, string>();
        /// <summary>
        /// Next-change settings from the conversion spec; SetConversionFile creates a fresh
        /// instance before every parse.
        /// </summary>
        private NextChangeConversion nextChangeConverter = null;
        /// <summary>
        /// Set only in the constructor. It decides whether GenerateHtmlFileComplete deletes its PI
        /// copy and whether GenerateHtmlFileSimple deletes an existing output before writing.
        /// </summary>
        private bool deleteTempFiles = false;

        /// <summary>
        /// Class constructor.
        /// Reads the DeleteTempFiles setting to decide whether temporary files are deleted.
        /// </summary>
        public XMLHelper()
        {
            // The setting is upper-cased before the comparison, so yes, Yes and YES all turn
            // deletion on and any other value leaves it off.
            if (BralaRen.Properties.Settings.Default.DeleteTempFiles.ToUpper() == "YES")
            {
                deleteTempFiles = true;
            }
        }

        /// <summary>
        /// First versions of methods to compare two HTML strings and return a third html string marking how the strings differ.
        /// For testing, mostly
        /// </summary>
        /// <param name="sa"></param>
        /// <param name="sb"></param>
        /// <param name="retVal"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool CompareStrings(string sa, string sb, ref string retVal, ref string errors)
        {
            try
            {
                // probably need to handle this better--don't want encoded XML markup to show up in the compare
                sa = sa.Replace("<", "&lt;");
                sa = sa.Replace(">", "&gt;");
                sb = sb.Replace("<", "&lt;");
                sb = sb.Replace(">", "&gt;");
                // With both strings escaped, the comparer sees any markup only as literal text, so
                // tags appear in the result as visible words instead of being rendered.
                List<ComparedWord> differences = ZalsalinStringComparer.Compare(sa, sb);
                if (ZalsalinStringComparer.CreateHtmlStringComparison(differences, ref retVal, ref errors))
                {
                    return true;
                }
                // When the HTML build fails, the error text is returned in retVal and also left in
                // errors. An exception instead leaves retVal unchanged and fills only errors.
                retVal = "Error - " + errors;
                return false;
            }
            catch (Exception e)
            {
                errors = "Error while trying to compare strings: " + e.Message;
            }
            return false;
        }

        /// <summary>
        /// Finds the next '&lt;' at or after nStartIndex, then the first '&gt;' at or after that
        /// position, and returns both; for "a&lt;b&gt;c" from index 0 that gives 1 and 3. If either
        /// bracket is missing, both outputs stay -1 and the result is false, which ends the
        /// callers' scan loops.
        /// </summary>
        private bool FindNextTag(string str, int nStartIndex, out int nTagBegin, out int nTagEnd)
        {
            nTagBegin = -1;
            nTagEnd = -1;
            int nStart = FindNextTagStart(str, nStartIndex);
            if (nStart < 0)
            {
                return false;
            }
            int nEnd = FindNextTagEnd(str, nStart);
            if (nEnd < 0)
            {
                return false;
            }
            nTagBegin = nStart;
            nTagEnd = nEnd;
            return true;
        }

        private int FindNextTagStart(string str, int nStartIndex)
        {
            return str.IndexOf('<', nStartIndex);
        }

        private int FindNextTagEnd(string str, int nStartIndex)
        {
            return str.IndexOf('>', nStartIndex);
        }

        /// <summary>
        /// Replaces each tag in both strings with a numbered marker and returns a table from marker
        /// back to the original tag text, so the comparer treats markup as plain runs of letters
        /// and digits. The first loop walks sa and, for each tag, also replaces the first remaining
        /// identical tag in sb. That pairs the nth occurrence of a tag in sa with the nth in sb
        /// under one marker. The second loop gives fresh markers to tags left only in sb, and the
        /// counter runs across both loops so every key is unique.
        /// </summary>
        private Hashtable ConvertXMLTagsToMarkers(ref string sa, ref string sb)
        {
            
            Hashtable hash = new Hashtable();
            int nStartIndex = 0;
            int nCounter = 1;
            int nTagIndex;
            int nEndTagIndex;
            while (FindNextTag(sa, nStartIndex, out nTagIndex, out nEndTagIndex))
            {
                // grab the entire xml element
                string xXMLElement = "";
                // Full tag text including both brackets, e.g. "<b>" for positions 1 and 3.
                string xTag = sa.Substring(nTagIndex, (nEndTagIndex - nTagIndex + 1));

                // markup followed by a space is treated as attributes of the previous tag
                string xTag2;
                // A tag followed by a space gets a yyy marker and any other tag an xxx marker. The
                // padding on both sides of the number stops xxx1xxx from matching inside xxx11xxx
                // when markers are turned back into tags.
                if (sa.Length > nEndTagIndex + 1 && sa.Substring(nEndTagIndex + 1, 1).StartsWith("\x20"))
                {
                    xTag2 = "yyy" + nCounter + "yyy";
                }
                else
                {
                    // otherwise, treat so these are standalone empty markup
                    xTag2 = "xxx" + nCounter + "xxx";
                }

                // replace the tag in first string with a marker; leave an indicator if there are characters 
                if (nTagIndex > 0)
                {
                    // The string is rebuilt as prefix, marker and suffix, so only this occurrence
                    // changes: with sa = "A<b>B" the result is "Axxx1xxxB".
                    xXMLElement = sa.Substring(0, nTagIndex);
                }

                xXMLElement += xTag2;

                if (nTagIndex + xTag.Length < sa.Length)
                {
                    xXMLElement += sa.Substring(nTagIndex + xTag.Length);
                }
                // Scanning resumes inside the marker just written (1 + 7 - 1 = 7 for xxx1xxx
                // placed at index 1). Markers contain no '<', so the next FindNextTag moves
                // straight on to the next real tag.
                sa = xXMLElement;
                // revise start index
                nStartIndex = nTagIndex + xTag2.Length - 1;
                // store the original tags in a hash
                hash.Add(xTag2, xTag);
                nCounter++;

                // find corresponding tag in second string and replace with marker
                string xMarkup = "";
                // IndexOf returns the first remaining occurrence. Earlier identical tags in sb
                // have already become markers, which is what pairs the tags by their order of
                // occurrence.
                int nID = sb.IndexOf(xTag);
                if (nID > -1)
                {
                    if (nID > 0)
                    {
                        xMarkup = sb.Substring(0, nID);
                    }
                    xMarkup += xTag2;
                    if (nID + xTag.Length < sb.Length)
                    {
                        xMarkup += sb.Substring(nID + xTag.Length);
                    }
                    sb = xMarkup;
                }
            }

            // if markup does not occur in both strings, need to process just this string
            nStartIndex = 0;
            // Any tag still in sb had no identical tag left in sa to pair with. It gets its own
            // marker from the continuing counter, and the table still maps it back to its text.
            while (FindNextTag(sb, nStartIndex, out nTagIndex, out nEndTagIndex))
            {
                // grab the entire xml element
                string xXMLElement = "";
                string xTag = sb.Substring(nTagIndex, (nEndTagIndex - nTagIndex + 1));
                // otherwise, treat so these are standalone empty markup
                string xTag2;
                if (sb.Length > nEndTagIndex + 1 && sb.Substring(nEndTagIndex + 1, 1).StartsWith("\x20"))
                {
                    xTag2 = "yyy" + nCounter + "yyy";
                }
                else
                {
                    xTag2 = "xxx" + nCounter + "xxx";
                }
                // replace the tag in first string with a marker; leave an indicator if there are characters 
                if (nTagIndex > 0)
                {
                    xXMLElement = sb.Substring(0, nTagIndex);
                }
                xXMLElement += xTag2;
                if (nTagIndex + xTag.Length < sb.Length)
                {
                    xXMLElement += sb.Substring(nTagIndex + xTag.Length);
                }
                sb = xXMLElement;
                // revise start index
                nStartIndex = nTagIndex + xTag2.Length - 1;
                // store the original tags in a hash
                hash.Add(xTag2, xTag);
                nCounter++;
            }

            return hash;
        }

        /// <summary>
        /// Restores tags in the comparison output. For each marker, copies wrapped in the deleted
        /// tags are removed, copies wrapped in the added tags lose their wrapper, and bare markers
        /// are then replaced, all with the original tag text from the table. The wrapped forms must
        /// go before the bare form; replacing the bare marker first would leave the restored tag
        /// inside an added or deleted wrapper, where the later removals would no longer match it.
        /// </summary>
        private void ConvertMarkersToXMLTags(string addedBeginTag, string addedEndTag, string deletedBeginTag, string deletedEndTag, ref string xml, Hashtable hash)
        {
            string newstr;
            string noMarkerStr;
            foreach (string str in hash.Keys)
            {
                newstr = "";
                if (str.StartsWith(" y"))
                {
                    newstr = " ";
                }
                noMarkerStr = str.Trim();
                xml = xml.Replace(deletedBeginTag + str + deletedEndTag, "");
                xml = xml.Replace(deletedBeginTag + noMarkerStr + deletedEndTag, "");
                xml = xml.Replace(addedBeginTag + str + addedEndTag, hash[str] + newstr);
                xml = xml.Replace(addedBeginTag + noMarkerStr + addedEndTag, hash[str] + newstr);
                xml = xml.Replace(str, hash[str] + newstr);
                xml = xml.Replace(noMarkerStr, hash[str] + newstr);
            }
        }

        /// <summary>
        /// First version of method to compare two XML strings and return a third markup string marking how the strings
        /// differ.  Markup in both strings is replaced by markers before the comparison and restored afterwards.
        /// </summary>
        /// <param name="sa"></param>
        /// <param name="sb"></param>
        /// <param name="retVal"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool CompareXMLStrings(string sa, string sb, string addedBeginTag, string addedEndTag, string deletedBeginTag, string deletedEndTag, ref string retVal, ref string errors)
        {
            try
            {
                // sa and sb are replaced in place by their marker forms; the returned table is the
                // only way back to the original tags.
                Hashtable hash = ConvertXMLTagsToMarkers(ref sa, ref sb);
                string xml = "";
                // The comparison runs on the marker forms, so each tag appears to the comparer as
                // a single word-like string.
                List<ComparedWord> differences = ZalsalinStringComparer.Compare(sa, sb);

                // don't want any xml output to show up as added in the compare, but SHOULD want to show 
                // text containing xml as added or deleted
                if (ZalsalinStringComparer.CreateXMLStringComparison(differences, addedBeginTag, 
                    addedEndTag, deletedBeginTag, deletedEndTag, ref xml, ref errors))
                {
                    // Markers are restored only after the comparison text has been built, with the
                    // same added and deleted tag strings, so wrapped markers can be recognised and
                    // handled.
                    ConvertMarkersToXMLTags(addedBeginTag, addedEndTag, deletedBeginTag, deletedEndTag, ref xml, hash);
                    retVal = xml;
                    return true;
                }
                retVal = "Error - " + errors;
                return false;
            }
            catch (Exception e)
            {
                errors = "Error while trying to compare XML strings: " + e.Message;
            }
            return false;
        }

        /// <summary>
        /// Works like CompareStrings but without the angle-bracket escaping or the exception
        /// handling: markup is compared as it stands, and a failed build is reported in the
        /// returned string itself.
        /// </summary>
        public string TestCompare(string sa, string sb)
        {
            string retVal = "";
            string errors = "";
            List<ComparedWord> differences = ZalsalinStringComparer.Compare(sa, sb);
            if (ZalsalinStringComparer.CreateHtmlStringComparison(differences, ref retVal, ref errors))
            {
                return retVal;
            }
            return "Error - " + errors;
        }

        /// <summary>
        /// Quick generic test method
        /// </summary>
        public void Test()
        {
            string path;
            path = "C:\\descendant.xml";
            string errors = "";
            string retVal = "";
            // Runs a full revision comparison on fixed file paths; the output name and the errors
            // are discarded.
            CompareRevisions("C:\\ancestor.xml", path, "C:\\entityMap.xml", "C:\\css.css", "c:\\conversion.xml", ref retVal, ref errors);
        }

        /// <summary>
        /// Merges an element with its immediately following sibling when both carry the same review
        /// ID, then recurses into the children and returns the same element. A text node of exactly
        /// CR, CR, LF between the two is removed first so it does not block the merge. The
        /// following element's children move into this one, and XmlElement.RemoveAll then strips
        /// the emptied element of its children and attributes. The shell therefore no longer
        /// carries the ID that GetListOfZalsalinReviewIDsFromAttribs would otherwise add to a
        /// Hashtable a second time.
        /// </summary>
        private XmlElement FixSplitElements(XmlDocument doc, XmlElement element)
        {
            if (element != null)
            {
                string carriageReturn = "\x0D\x0D\x0A";
                // The attribute is read under its own name and then under a lower-cased name, so
                // an ID is still found after an HTML round trip that lower-cases attribute names.
                string entityID = element.GetAttribute(ComparisonUtilities.zalsalinElementIDType);
                if (string.IsNullOrEmpty(entityID))
                {
                    entityID = element.GetAttribute(ComparisonUtilities.zalsalinElementIDType.ToLower());
                }
                if (!string.IsNullOrEmpty(entityID))
                {
                    XmlNode nextSibling = element.NextSibling;
                    if (nextSibling != null)
                    {
                        if (nextSibling.NodeType == XmlNodeType.Text)
                        {
                            XmlText textNode = (XmlText)nextSibling;
                            if (textNode.Value.Equals(carriageReturn))
                            {
                                XmlNode followingNode = nextSibling.NextSibling;
                                nextSibling.ParentNode.RemoveChild(nextSibling);
                                nextSibling = followingNode;
                            }
                        }
                        if (nextSibling != null && nextSibling.NodeType == XmlNodeType.Element)
                        {
                            XmlElement nextElement = (XmlElement)nextSibling;
                            string nextID = nextElement.GetAttribute(ComparisonUtilities.zalsalinElementIDType);
                            if (string.IsNullOrEmpty(nextID))
                            {
                                nextID = nextElement.GetAttribute(ComparisonUtilities.zalsalinElementIDType.ToLower());
                            }
                            if (!string.IsNullOrEmpty(nextID) && nextID.Equals(entityID))
                            {
                                // The children are copied to a separate list first because
                                // AppendChild moves each node out of nextElement.ChildNodes, which
                                // would change the live list during the loop.
                                Collection<XmlNode> childNodes = new Collection<XmlNode>();
                                foreach (XmlNode childNode in nextElement.ChildNodes)
                                {
                                    childNodes.Add(childNode);
                                }
                                foreach (object o in childNodes)
                                {
                                    XmlNode node = (XmlNode)o;
                                    element.AppendChild(node);
                                }
                                nextElement.RemoveAll();
                            }
                        }
                    }
                }

                XmlElement childEle;
                // Children are processed after the merge, so nodes that were just moved in are
                // visited as well.
                for (XmlNode child = element.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        childEle = (XmlElement)child;
                        element.ReplaceChild(FixSplitElements(doc, childEle), child);
                    }
                }
            }
            return element;
        }

        /// <summary>
        /// Walks the element tree depth-first and maps every review ID (checked under both
        /// spellings, as in FixSplitElements) to its element. Hashtable.Add throws on a repeated
        /// key, so each ID may appear only once in the tree passed in.
        /// </summary>
        private void GetListOfZalsalinReviewIDsFromAttribs(XmlElement element, ref Hashtable reviewIDs)
        {
            if (element != null)
            {
                string zalsalinID = element.GetAttribute(ComparisonUtilities.zalsalinElementIDType);
                if (string.IsNullOrEmpty(zalsalinID))
                {
                    zalsalinID = element.GetAttribute(ComparisonUtilities.zalsalinElementIDType.ToLower());
                }
                if (!string.IsNullOrEmpty(zalsalinID))
                {
                    reviewIDs.Add(zalsalinID, element);
                }
                for (XmlNode n = element.FirstChild; n != null; n = n.NextSibling)
                {
                    if (n.NodeType == XmlNodeType.Element)
                    {
                        XmlElement child = (XmlElement)n;
                        GetListOfZalsalinReviewIDsFromAttribs(child, ref reviewIDs);
                    }
                }
            }
        }

        public string RepairAttributeQuotes(string html)
        {
            return HtmlToXmlConverter.RepairAttributeQuotes(html);
        }

        /// <summary>
        /// Updates the text of a source XML file from an edited HTML file.
        /// The HTML is converted to XML and its elements are matched to the source elements by their review IDs.
        /// Changed text is copied into the source, unmatched source elements that are not inside a conversion
        /// with a processor are removed, and the result is written to the output file.
        /// </summary>
        /// <param name="xmlFullPathFileName"></param>
        /// <param name="htmlFullPathFileName"></param>
        /// <param name="outputFullPathFileName"></param>
        /// <param name="conversionFileName"></param>
        /// <returns>An empty string on success, otherwise an error message</returns>
        public string UpdateXMLFromHTML(string xmlFullPathFileName, string htmlFullPathFileName, string outputFullPathFileName, string conversionFileName)
        {
            try
            {
                string errors = "";
                // The spec is loaded first because its conversion items decide which unmatched
                // source elements survive, and its entity items are needed by UnFixEntities at the
                // end.
                if (SetConversionFile(conversionFileName, ref errors))
                {
                    if (!File.Exists(xmlFullPathFileName))
                    {
                        return "File " + xmlFullPathFileName + " does not exist";
                    }
                    if (!File.Exists(htmlFullPathFileName))
                    {
                        return "File " + htmlFullPathFileName + " does not exist";
                    }
                    XmlDocument sourceXmlDoc = new XmlDocument();
                    sourceXmlDoc.Load(xmlFullPathFileName);
                    string path = Path.GetDirectoryName(htmlFullPathFileName);
                    HtmlDocument doc = new HtmlDocument();
                    // The HTML is read as UTF-16 (Encoding.Unicode) and saved next to itself as
                    // XML under the HTML name plus ".XML", so page.html becomes page.html.XML.
                    // HtmlToXmlConverter then loads that file.
                    doc.Load(htmlFullPathFileName, Encoding.Unicode);
                    doc.OptionOutputAsXml = true;
                    doc.Save(htmlFullPathFileName + ".XML");
                    XmlDocument changedXmlDoc = HtmlToXmlConverter.ConvertHTMLFileToXMLFile(htmlFullPathFileName + ".XML", ref errors);
                    if (changedXmlDoc == null)
                    {
                        return "Error in Zalsalin.XMLHTMLConversion.XMLHelper.UpdateXMLFromHTML: " + errors;
                    }
                    HtmlToXmlConverter.ConvertHTMLEntitiesToText(ref changedXmlDoc);
                    Hashtable sourceIDs = new Hashtable();
                    // Source elements are found through the review-ID processing instructions
                    // added when the preview was generated. If there are none, no text is copied
                    // and the source is written out with only the Zalsalin PIs removed.
                    PIUtils.GetListOfZalsalinReviewIDsFromPIs(sourceXmlDoc.DocumentElement, ref sourceIDs);
                    if (sourceIDs.Count > 0)
                    {
                        Hashtable changedIDs = new Hashtable();
                        Collection<XmlElement> elementsToRemove = new Collection<XmlElement>();
                        // Split parts of one element are merged before any IDs are collected. The
                        // copy is made after the merge and the IDs are read from the copy, so the
                        // changed elements looked up below belong to changedXmlDocCopy, not to
                        // changedXmlDoc.
                        XmlElement textElement = FixSplitElements(changedXmlDoc, changedXmlDoc.DocumentElement);
                        XmlDocument changedXmlDocCopy = new XmlDocument();
                        changedXmlDocCopy.LoadXml(changedXmlDoc.OuterXml);
                        changedXmlDoc.ReplaceChild(textElement, changedXmlDoc.DocumentElement);
                        GetListOfZalsalinReviewIDsFromAttribs(changedXmlDocCopy.DocumentElement, ref changedIDs);
                        if (changedIDs.Count > 0)
                        {
                            // For each source element, its directly contained text nodes are
                            // paired with the changed element's text nodes by their position among
                            // text nodes only; element children are skipped on both sides. For
                            // source <p>"Hello "<b/>" world"</p> and changed <p>"Hello "<b/>"
                            // there"</p>, index 0 pairs with 0 and 1 with 1, and the second source
                            // text becomes " there".
                            foreach (DictionaryEntry kvp in sourceIDs)
                            {
                                XmlElement sourceElement = (XmlElement)kvp.Value;
                                XmlElement changedElement = (XmlElement)changedIDs[kvp.Key];
                                if (changedElement != null)
                                {
                                    XmlNode child = sourceElement.FirstChild;
                                    int nChild = 0;
                                    while (child != null)
                                    {
                                        if (child.NodeType == XmlNodeType.Text)
                                        {
                                            XmlNode child2 = changedElement.FirstChild;
                                            int nChild2 = 0;
                                            bool bMatchFound = false;
                                            while (child2 != null)
                                            {
                                                if (child2.NodeType == XmlNodeType.Text)
                                                {
                                                    if (nChild2 == nChild)
                                                    {
                                                        bMatchFound = true;
                                                        // Equal text needs no change. Text directly inside a
                                                        // Zalsalin.CharacterEntity element is never
                                                        // overwritten, whatever the HTML now holds.
                                                        if ((child.InnerText == child2.InnerText) ||
                                                            sourceElement.Name == "Zalsalin.CharacterEntity")
                                                        {
                                                            
                                                            break;
                                                        }
                                                        
                                                        // see if non-breaking spaces are causing the problem
                                                        string replacedStr = ReplaceNonBreakingSpaces(child2.InnerText);
                                                        // The changed text is compared again after
                                                        // non-breaking spaces are turned into plain spaces,
                                                        // because the HTML side can hold U+00A0 or a literal
                                                        // &nbsp; where the source has a plain space.
                                                        if (child.InnerText == replacedStr)
                                                        {
                                                            break;
                                                        }
                                                        // see if the problem is caused by a list tag
                                                        if (child2.NextSibling != null && child2.NextSibling.NodeType == XmlNodeType.Element) 
                                                        {
                                                            XmlElement childEle = (XmlElement)child2.NextSibling;
                                                            // When the text is followed directly by an ol
                                                            // element, is longer than one character and ends in
                                                            // a space, that space is dropped before the nbsp
                                                            // normalisation: "Steps " before <ol> becomes
                                                            // "Steps".
                                                            if (childEle.Name == "ol" && child2.InnerText.Length > 1 && child2.InnerText[child2.InnerText.Length - 1] == ' ')
                                                            {
                                                                replacedStr = child2.InnerText.Substring(0, child2.InnerText.Length - 1);
                                                                replacedStr = ReplaceNonBreakingSpaces(replacedStr);
                                                            }
                                                        }
                                                        if (child.InnerText == replacedStr)
                                                        {
                                                            break;
                                                        }
                                                        // The source text is replaced only when every
                                                        // normalised form differs, and it receives the
                                                        // normalised form, not the raw HTML text.
                                                        child.InnerText = replacedStr;
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        nChild2++;
                                                    }
                                                }
                                                child2 = child2.NextSibling;
                                            }
                                            if (!bMatchFound)
                                            {
                                                // probably a result of processing improperly nested tags
                                                child.InnerText = "";
                                            }
                                            // nChild counts only the source's text nodes, in the
                                            // same way that nChild2 counts them on the changed
                                            // side.
                                            nChild++;
                                        }
                                        child = child.NextSibling;
                                    }
                                }
                                else
                                {
                                    // see if this source element is a child of a conversion that has a processor
                                    // and if so, don't mark it for removal
                                    XmlNode parent = sourceElement.ParentNode;
                                    // The ancestor chain is walked up to the document element. A
                                    // single ancestor whose name equals the Xml of a conversion
                                    // item with a Processor is enough to keep the element.
                                    bool addToElements = true;
                                    if (parent != null && parent.NodeType == XmlNodeType.Element)
                                    {
                                        XmlElement parentEle = (XmlElement)parent;
                                        while (parentEle != null)
                                        {
                                            for (int i = 0; i < elementConversions.Count; i++)
                                            {
                                                ConversionItem ci = elementConversions[i];
                                                if (ci.Xml.Equals(parentEle.Name) && !string.IsNullOrEmpty(ci.Processor))
                                                {
                                                    addToElements = false;
                                                    break;
                                                }
                                            }
                                            if (!addToElements)
                                            {
                                                break;
                                            }
                                            parent = parentEle.ParentNode;
                                            if (parent != null && parent.NodeType == XmlNodeType.Element)
                                            {
                                                parentEle = (XmlElement)parent;
                                            }
                                            else
                                            {
                                                parentEle = null;
                                            }
                                        }
                                    }
                                    if (addToElements)
                                    {
                                        // Removal waits until every ID has been processed, so the
                                        // ancestor walk above still sees the complete tree for
                                        // later entries; detaching an element early would cut the
                                        // parent chain of the elements below it.
                                        elementsToRemove.Add(sourceElement);
                                    }
                                }
                            }
                        }
                        // An element nested inside one that was already removed still has its
                        // detached parent, so RemoveChild still succeeds for it.
                        for (int j = 0; j < elementsToRemove.Count; j++)
                        {
                            XmlElement removeEle = elementsToRemove[j];
                            XmlNode parent = removeEle.ParentNode;
                            if (parent != null)
                            {
                                parent.RemoveChild(removeEle);
                            }
                        }
                    }
                    // The preview's processing instructions are stripped from the source even when
                    // no review IDs were found.
                    PIUtils.RemoveZalsalinPIs(sourceXmlDoc.DocumentElement);
                    if (!WriteDocToFile(outputFullPathFileName, sourceXmlDoc, ref errors))
                    {
                        return "Error in Zalsalin.XMLHTMLConversion.XMLHelper.UpdateXMLFromHTML: " + errors;
                    }
                    // UnFixEntities writes to a fixed temp name in the HTML folder, and that file
                    // then replaces the output. The same name is used by AddZalsalinElementPIs, so
                    // two runs in one folder would collide.
                    string tempFullPathFileName = path + "\\" + "FixLT.xml";
                    // When UnFixEntities returns true, its output replaces the file just written;
                    // otherwise that written file is the result.
                    if (ComparisonUtilities.UnFixEntities(outputFullPathFileName, tempFullPathFileName, entityConversions))
                    {
                        File.Delete(outputFullPathFileName);
                        File.Move(tempFullPathFileName, outputFullPathFileName);
                    }
                }
                else
                {
                    return "Error in Zalsalin.XMLHTMLConversion.XMLHelper.UpdateXMLFromHTML: " + errors;
                }
                // An empty string means success; any other return value is an error message.
                return "";
            }
            catch (Exception w)
            {
                return "Error in Zalsalin.XMLHTMLConversion.XMLHelper.UpdateXMLFromHTML: " + w.Message;
            }
        }

        public bool ExtractFromTarFile(string tarFileName, ref string extractedfiles, ref string errors)
        {
            return ZipUtils.ExtractFromTarFile(tarFileName, ref extractedfiles, ref errors);
        }

        /// <summary>
        /// Reloads the conversion spec and reports whether it contains a next-change section. The
        /// three attribute outputs are filled only when parsing succeeds; otherwise they keep the
        /// caller's values and false is returned, with the parser's errors in errors.
        /// </summary>
        public bool GetNextChangeInfo(string conversionFileName, ref string xmlAttributeName, ref string htmlAttributeName, ref string attributeValue, ref string errors)
        {
            bool presence = false;
            try
            {
                if (SetConversionFile(conversionFileName, ref errors) && nextChangeConverter != null)
                {
                    presence = nextChangeConverter.IsNextChangeSectionPresent();
                    xmlAttributeName = nextChangeConverter.GetXmlAttributeName();
                    htmlAttributeName = nextChangeConverter.GetHtmlAttributeName();
                    attributeValue = nextChangeConverter.GetAttributeValue();
                }
            }
            catch (Exception e)
            {
                errors = "Error while trying to GetNextChangeInfo: " + e.Message;
            }
            return presence;
        }

        /// <summary>
        /// Compares the children of a descendant element with the ancestor element it was matched
        /// to. Elements recurse through ProcessComparisonElement. Text is matched by the same child
        /// index in the ancestor. Text whose ancestor node at that index is not text, or that lies
        /// beyond the ancestor's children, gets wrapped in an add tag.
        /// </summary>
        private bool CompareChildNodes(XmlElement descendantDocElement, XmlDocument descendantDoc, XmlElement ancestorElement, XmlDocument ancestorDoc, ref string errors)
        {
            XmlNode child = descendantDocElement.FirstChild;
            XmlNode next = null;
            // nChild counts every child node, including elements, comments and whitespace, so text
            // is paired with the ancestor node at the same raw position. For ancestor [text, <i/>]
            // and descendant [text, <b/>, text], the last text (index 2) lies beyond the
            // ancestor's two nodes and is wrapped as added.
            int nChild = 0;
            while (child != null)
            {
                // next is read before the child is handled because wrapping moves the text node
                // into a new element, after which its NextSibling no longer walks along the
                // descendant's children.
                next = child.NextSibling;
                switch (child.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            // A child element is matched with ancestorElement as its parent, so
                            // the recursion keeps the descendant and ancestor levels aligned.
                            if (!ProcessComparisonElement(ancestorDoc, ancestorElement, (XmlElement)child,
                                ref descendantDoc, ref errors))
                            {
                                return false;
                            }
                            break;
                        }
                    case XmlNodeType.XmlDeclaration:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Entity:
                    case XmlNodeType.DocumentFragment:
                    case XmlNodeType.Notation:
                    case XmlNodeType.Attribute:
                    case XmlNodeType.Document:
                    case XmlNodeType.DocumentType:
                    case XmlNodeType.EntityReference:
                    case XmlNodeType.None:
                    case XmlNodeType.Comment:
                    case XmlNodeType.ProcessingInstruction:
                    case XmlNodeType.SignificantWhitespace:
                    case XmlNodeType.Whitespace:
                        {
                            break;
                        }
                    case XmlNodeType.Text:
                        {
                            // Text at an index beyond the ancestor's child count is new, so it is
                            // wrapped in an add tag.
                            if (ancestorElement.ChildNodes.Count > nChild)
                            {
                                XmlNode ancestorChildNode = ancestorElement.ChildNodes[nChild];
                                if (ancestorChildNode.NodeType == XmlNodeType.Text)
                                {
                                    if (!ComparisonUtilities.ProcessTextForMatch(child, descendantDocElement,
                                                                                 ancestorChildNode, ref errors))
                                    {
                                        return false;
                                    }
                                } else
                                {
                                    // The wrapper takes the text's place and the text moves inside
                                    // it; InsertBefore with a null reference node appends, so the
                                    // empty wrapper simply receives the text.
                                    XmlElement inserted = descendantDoc.CreateElement(ComparisonUtilities.zalsalinCompareAddTag);
                                    descendantDocElement.InsertBefore(inserted, child);
                                    inserted.InsertBefore(descendantDocElement.RemoveChild(child), inserted.FirstChild);
                                }
                            }
                            else
                            {
                                XmlElement inserted = descendantDoc.CreateElement(ComparisonUtilities.zalsalinCompareAddTag);
                                descendantDocElement.InsertBefore(inserted, child);
                                inserted.InsertBefore(descendantDocElement.RemoveChild(child), inserted.FirstChild);
                            }
                            break;
                        }
                }

                child = next;
                if (next != null)
                {
                    next = next.NextSibling;
                }
                nChild++;
            }
            return true;
        }

        /// <summary>
        /// Returns true when no element anywhere below ele carries an entity ID; the first such
        /// element at any depth makes it false. Text and other node types are ignored, so an
        /// element with no children or with only text also returns true, and ele's own attribute is
        /// never checked.
        /// </summary>
        private bool ContainsOnlyUntrackedElements(XmlElement ele)
        {
            for (int n = 0; n < ele.ChildNodes.Count; n++)
            {
                XmlNode child = ele.ChildNodes[n];
                switch (child.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            XmlElement childEle = (XmlElement)child;
                            string bugid = childEle.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                            if (!string.IsNullOrEmpty(bugid))
                            {
                                return false;
                            }
                            if (!ContainsOnlyUntrackedElements(childEle))
                            {
                                return false;
                            }
                        }
                        break;
                    case XmlNodeType.XmlDeclaration:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Entity:
                    case XmlNodeType.DocumentFragment:
                    case XmlNodeType.Notation:
                    case XmlNodeType.Attribute:
                    case XmlNodeType.Document:
                    case XmlNodeType.DocumentType:
                    case XmlNodeType.EntityReference:
                    case XmlNodeType.None:
                    case XmlNodeType.Comment:
                    case XmlNodeType.ProcessingInstruction:
                    case XmlNodeType.SignificantWhitespace:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.Text:
                        break;
                }
            }
            return true;                                
        }

        /// <summary>
        /// Matches one descendant element to an ancestor element under ancestorParentElement, sets
        /// the compare match attribute to "yes" on both, and then compares their children. Elements
        /// with an entity ID are matched through the entity-map pairs, and only when their parents
        /// correspond as well. Elements without one are matched by untracked value or, failing
        /// that, by position; anything left unmatched goes to MarkElementAsNew. The match
        /// attributes left on the ancestor side are what MarkDeletedElements reads later. Returns
        /// false when a nested comparison fails, with errors set.
        /// </summary>
        private bool ProcessComparisonElement(XmlDocument ancestorDoc, XmlElement ancestorParentElement, XmlElement descendantDocElement, ref XmlDocument descendantDoc, ref string errors)
        {
            // The compare wrappers are produced by this pass, not content, so they are never
            // matched or marked themselves.
            if (descendantDocElement.Name == ComparisonUtilities.zalsalinCompareAddTag ||
                descendantDocElement.Name == ComparisonUtilities.zalsalinCompareRemoveTag)
            {
                return true;
            }
            string bugidDescendant = descendantDocElement.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
            if (string.IsNullOrEmpty(bugidDescendant))
            {
                // as a first cut, only match untracked elements to their direct matches in the previous pipeline.  For example, if
                // there are two paragraphs in a row in an ancestor document,
                // don't try to merge them in the decendant since we have no way of knowing they correspond to known entities
                bool bMatchedUntracked = false;
                if (descendantDocElement.ParentNode != null && 
                    descendantDocElement.ParentNode.NodeType == XmlNodeType.Element)
                {
                    XmlElement parentEle = (XmlElement)descendantDocElement.ParentNode;
                    // nIndex is this element's own position in the descendant parent. The same
                    // position is used in the ancestor parent when no untracked-value match is found.
                    int nIndex = -1;
                    for (int n = 0; n < parentEle.ChildNodes.Count; n++)
                    {
                        if (parentEle.ChildNodes[n].NodeType == XmlNodeType.Element)
                        {
                            XmlElement childEle = (XmlElement)parentEle.ChildNodes[n];
                            if (childEle == descendantDocElement)
                            {
                                string bugid = childEle.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                                if (string.IsNullOrEmpty(bugid))
                                {
                                    nIndex = n;
                                    break;
                                }
                            }
                        }
                    }
                    if (nIndex > -1)
                    {
                        // its a tracked untracked element--look for elements that begin with the same unique ID
                        string descendantUntrackedTerm = descendantDocElement.GetAttribute(ComparisonUtilities.zalsalinUntrackedType);
                        if (!string.IsNullOrEmpty(descendantUntrackedTerm))
                        {
                            // Scans the ancestor parent for an element of the same name that is
                            // not yet matched and has an untracked value. The values match when
                            // they are equal, or when both split on '.' into at least two parts
                            // and share the first or the second part. For example a.1 and a.2
                            // match on the first part and a.1 and b.1 on the second, but a and a.1
                            // do not match.
                            for (int n = 0; n < ancestorParentElement.ChildNodes.Count; n++)
                            {
                                XmlNode child = ancestorParentElement.ChildNodes[n];
                                if (child.NodeType == XmlNodeType.Element)
                                {
                                    XmlElement childEle = (XmlElement)child;
                                    if (childEle.Name == descendantDocElement.Name)
                                    {
                                        string bugid = childEle.GetAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                        if (string.IsNullOrEmpty(bugid))
                                        {
                                            string ancestorUntrackedTerm = childEle.GetAttribute(ComparisonUtilities.zalsalinUntrackedType);
                                            if (!string.IsNullOrEmpty(ancestorUntrackedTerm))
                                            {
                                                if (ancestorUntrackedTerm == descendantUntrackedTerm)
                                                {
                                                    bMatchedUntracked = true;
                                                }
                                                else
                                                {
                                                    string[] ancestorTerms = ancestorUntrackedTerm.Split('.');
                                                    string[] descendantTerms = descendantUntrackedTerm.Split('.');
                                                    if (ancestorTerms.Length > 1 && descendantTerms.Length > 1)
                                                    {
                                                        if (ancestorTerms[0] == descendantTerms[0] ||
                                                            ancestorTerms[1] == descendantTerms[1])
                                                        {
                                                            bMatchedUntracked = true;
                                                        }
                                                    }
                                                }
                                                if (bMatchedUntracked)
                                                {
                                                    XmlAttribute matchAttribute = descendantDoc.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                                    matchAttribute.Value = "yes";
                                                    descendantDocElement.Attributes.Append(matchAttribute);
                                                    XmlAttribute matchAttribute2 = ancestorDoc.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                                    matchAttribute2.Value = "yes";
                                                    childEle.Attributes.Append(matchAttribute2);

                                                    if (!CompareChildNodes(descendantDocElement, descendantDoc, childEle, ancestorDoc, ref errors))
                                                    {
                                                        return false;    
                                                    }
                                                    // The first qualifying ancestor element wins; later
                                                    // candidates are not examined.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Positional fallback: the ancestor node at nIndex must be an element of
                        // the same name without an entity ID. It is counted among all node types,
                        // just as nIndex was.
                        if (!bMatchedUntracked && ancestorParentElement.ChildNodes.Count > nIndex)
                        {
                            if (ancestorParentElement.ChildNodes[nIndex].NodeType == XmlNodeType.Element)
                            {
                                XmlElement childEle = (XmlElement) ancestorParentElement.ChildNodes[nIndex];
                                string bugid = childEle.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                                if (string.IsNullOrEmpty(bugid))
                                {
                                    if (childEle.Name == descendantDocElement.Name)
                                    {
                                        bMatchedUntracked = true;
                                        XmlAttribute matchAttribute = descendantDoc.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                        matchAttribute.Value = "yes";
                                        descendantDocElement.Attributes.Append(matchAttribute);
                                        XmlAttribute matchAttribute2 = ancestorDoc.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                        matchAttribute2.Value = "yes";
                                        childEle.Attributes.Append(matchAttribute2);

                                        if (!CompareChildNodes(descendantDocElement, descendantDoc, childEle, ancestorDoc, ref errors))
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // A root element without an entity ID also ends up here, because its parent is the
                // document node rather than an element.
                if (!bMatchedUntracked)
                {
                    ComparisonUtilities.MarkElementAsNew(ref descendantDoc, descendantDocElement);
                }

            }
                else
            {
                // The ancestor ID comes from the entity-map pairs; a descendant ID without a pair
                // is treated as new.
                string bugidAncestor = ComparisonUtilities.FindComparisonAncestor(bugidDescendant, compareEntityPairs);
                if (!string.IsNullOrEmpty(bugidAncestor))
                {
                    // For the root, the ancestor root is used directly, and its own ID is not
                    // compared with bugidAncestor. When called from CompareRevisions,
                    // ancestorParentElement is null here, which is why the root needs its own
                    // branch.
                    if (descendantDocElement == descendantDoc.DocumentElement)
                    {
                        // dealing with the root element here
                        for (int n = 0; n < descendantDocElement.ChildNodes.Count; n++)
                        {
                            XmlNode child = descendantDocElement.ChildNodes[n];
                            switch (child.NodeType)
                            {
                                case XmlNodeType.Element:
                                    {
                                        if (!ProcessComparisonElement(ancestorDoc, ancestorDoc.DocumentElement, (XmlElement)child,
                                            ref descendantDoc, ref errors))
                                        {
                                            return false;
                                        }
                                    }
                                    break;
                                case XmlNodeType.Text:
                                    {
                                        // Text directly under the root is paired by raw child
                                        // index with the ancestor root's children, as in
                                        // CompareChildNodes.
                                        if (ancestorDoc.DocumentElement.ChildNodes.Count > n)
                                        {
                                            XmlNode ancestorChildNode = ancestorDoc.DocumentElement.ChildNodes[n];
                                            if (ancestorChildNode.NodeType == XmlNodeType.Text)
                                            {
                                                if (!ComparisonUtilities.ProcessTextForMatch(child, descendantDocElement,
                                                                                             ancestorChildNode, ref errors))
                                                {
                                                    return false;
                                                }
                                            }
                                            else
                                            {
                                                XmlElement inserted = descendantDoc.CreateElement(ComparisonUtilities.zalsalinCompareAddTag);
                                                descendantDocElement.InsertBefore(inserted, child);
                                                inserted.InsertBefore(descendantDocElement.RemoveChild(child), inserted.FirstChild);
                                            }
                                        }
                                        else
                                        {
                                            XmlElement inserted = descendantDoc.CreateElement(ComparisonUtilities.zalsalinCompareAddTag);
                                            descendantDocElement.InsertBefore(inserted, child);
                                            inserted.InsertBefore(descendantDocElement.RemoveChild(child), inserted.FirstChild);
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                    else
                    {
                        // on "child"
                        bool bMergeMatch = false;
                        // A tracked element counts as matched only when its parent corresponds to
                        // ancestorParentElement: either the parent's entity ID maps to the
                        // ancestor parent's entity ID, or, when the parent has no entity ID, both
                        // parents carry the same untracked value. An element that moved to a
                        // different parent is therefore marked as new, and its unmatched ancestor
                        // copy is later inserted as removed.
                        string descendantParentBugID = "";
                        if (descendantDocElement.ParentNode != null && descendantDocElement.ParentNode.NodeType == XmlNodeType.Element)
                        {
                            descendantParentBugID = 
                                ((XmlElement) descendantDocElement.ParentNode).GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                        }
                        if (!string.IsNullOrEmpty(descendantParentBugID))
                        {
                            string ancestorParentBugID =
                                ComparisonUtilities.FindComparisonAncestor(descendantParentBugID, compareEntityPairs);
                            if (!string.IsNullOrEmpty(ancestorParentBugID))
                            {
                                if (ancestorParentBugID.Equals(ancestorParentElement.GetAttribute(ComparisonUtilities.zalsalinEntityIDType)))
                                {
                                    bMergeMatch = true;
                                }
                            }
                        } else
                        {
                            if (descendantDocElement.ParentNode != null && descendantDocElement.ParentNode.NodeType == XmlNodeType.Element)
                            {
                                descendantParentBugID =
                                    ((XmlElement)descendantDocElement.ParentNode).GetAttribute(ComparisonUtilities.zalsalinUntrackedType);
                            }
                            if (!string.IsNullOrEmpty(descendantParentBugID))
                            {
                                if (descendantParentBugID.Equals(ancestorParentElement.GetAttribute(ComparisonUtilities.zalsalinUntrackedType)))
                                {
                                    bMergeMatch = true;
                                }
                            }
                        }

                        if (bMergeMatch)
                        {
                            XmlElement ancestorMatch = null;
                            // Only direct children of the ancestor parent that carry the mapped
                            // entity ID are searched, with the ID placed inside double quotes in
                            // the XPath expression.
                            XmlNode child = ancestorParentElement.SelectSingleNode("child::*[@" + ComparisonUtilities.zalsalinEntityIDType + "=\"" + bugidAncestor +
                                                            "\"]");
                            if (child != null && child.NodeType == XmlNodeType.Element)
                            {
                                ancestorMatch = (XmlElement)child;
                            }
                            if (ancestorMatch != null)
                            {
                                XmlAttribute matchAttribute = descendantDoc.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                matchAttribute.Value = "yes";
                                descendantDocElement.Attributes.Append(matchAttribute);
                                XmlAttribute matchAttribute2 = ancestorDoc.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                matchAttribute2.Value = "yes";
                                ancestorMatch.Attributes.Append(matchAttribute2);
                                bool bMarked = false;
                                // When nothing below the element has an entity ID, the element is
                                // compared as one block of text. The untracked attributes below
                                // the element are removed on both sides, and the markup is turned
                                // into placeholder words so that each side's inner XML becomes a
                                // single text node. ProcessTextForMatch then compares the two, and
                                // the placeholders are turned back into markup on the descendant.
                                if( ContainsOnlyUntrackedElements(descendantDocElement))
                                {
                                    string xmlDescendant = descendantDocElement.InnerXml;
                                    try
                                    {
                                        RemoveAllZalsalinUntrackedAttributes(ref descendantDocElement);
                                        RemoveAllZalsalinUntrackedAttributes(ref ancestorMatch);
                                        string changeAmpersands = descendantDocElement.InnerXml;
                                        // Escaped brackets get their own placeholders before raw
                                        // brackets are replaced, so after the comparison they
                                        // return as &lt; and &gt; text instead of becoming markup.
                                        // For example, <i>a &lt; b</i> becomes
                                        // vasontlt;ivasontgt;a oldoemlt; bvasontlt;/ivasontgt;.
                                        changeAmpersands = changeAmpersands.Replace("&lt;", "oldoemlt;");
                                        changeAmpersands = changeAmpersands.Replace("&gt;", "oldoemgt;");
                                        changeAmpersands = changeAmpersands.Replace("<", "vasontlt;");
                                        changeAmpersands = changeAmpersands.Replace(">", "vasontgt;");
                                        descendantDocElement.InnerXml = changeAmpersands;
                                        changeAmpersands = ancestorMatch.InnerXml;
                                        changeAmpersands = changeAmpersands.Replace("&lt;", "oldoemlt;");
                                        changeAmpersands = changeAmpersands.Replace("&gt;", "oldoemgt;");
                                        changeAmpersands = changeAmpersands.Replace("<", "vasontlt;");
                                        changeAmpersands = changeAmpersands.Replace(">", "vasontgt;");
                                        ancestorMatch.InnerXml = changeAmpersands;
                                        // Each first child is now one text node holding that
                                        // side's whole inner XML, so this single call compares the
                                        // complete content.
                                        ComparisonUtilities.ProcessTextForMatch(descendantDocElement.FirstChild, descendantDocElement, 
                                                                                ancestorMatch.FirstChild, ref errors);
                                        changeAmpersands = descendantDocElement.InnerXml;
                                        // The placeholders are restored in the reverse of the
                                        // order in which they were applied, and the result is
                                        // parsed back into markup by assigning InnerXml.
                                        changeAmpersands = changeAmpersands.Replace("vasontlt;", "<");
                                        changeAmpersands = changeAmpersands.Replace("vasontgt;", ">");
                                        changeAmpersands = changeAmpersands.Replace("oldoemlt;", "&lt;");
                                        changeAmpersands = changeAmpersands.Replace("oldoemgt;", "&gt;");
                                        descendantDocElement.InnerXml = changeAmpersands;
                                        // On success the ancestor's inner XML stays in placeholder
                                        // form, so MarkDeletedElements later finds only text under
                                        // that ancestor element and inserts no removed copies
                                        // inside it.
                                        bMarked = true;
                                    }
                                    catch(Exception)
                                    {
                                        // If the restored markup does not parse, the descendant
                                        // gets back the inner XML saved before its untracked
                                        // attributes were removed. The ancestor's placeholders are
                                        // turned back into markup, and bMarked stays false so the
                                        // child-by-child comparison below runs instead.
                                        descendantDocElement.InnerXml = xmlDescendant;
                                        string changeAmpersands = ancestorMatch.InnerXml;
                                        changeAmpersands = changeAmpersands.Replace("vasontlt;", "<");
                                        changeAmpersands = changeAmpersands.Replace("vasontgt;", ">");
                                        changeAmpersands = changeAmpersands.Replace("oldoemlt;", "&lt;");
                                        changeAmpersands = changeAmpersands.Replace("oldoemgt;", "&gt;");
                                        ancestorMatch.InnerXml = changeAmpersands;
                                    }
                                }
                                try
                                {
                                    // The child-by-child comparison runs only when the text-block
                                    // path was not taken or did not succeed.
                                    if (!bMarked &&
                                        !CompareChildNodes(descendantDocElement, descendantDoc, ancestorMatch, ancestorDoc, ref errors))
                                    {
                                        return false;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    errors = "Error while comparing child nodes in ProcessComparisonElement: " + ex.Message;
                                    return false;
                                }

                            }
                            else
                            {
                                ComparisonUtilities.MarkElementAsNew(ref descendantDoc, descendantDocElement);
                            }
                        }
                        else
                        {
                            ComparisonUtilities.MarkElementAsNew(ref descendantDoc, descendantDocElement);
                        }
                    }
                }
                else
                {
                    ComparisonUtilities.MarkElementAsNew(ref descendantDoc, descendantDocElement);
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the untracked attribute from every element below ele, depth-first, but not from
        /// ele itself, so those values are not part of the inner XML that gets compared as text.
        /// </summary>
        private void RemoveAllZalsalinUntrackedAttributes(ref XmlElement ele)
        {
            for (int n = 0; n < ele.ChildNodes.Count; n++)
            {
                XmlNode child = ele.ChildNodes[n];
                switch (child.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            XmlElement childEle = (XmlElement)child;
                            childEle.RemoveAttribute(ComparisonUtilities.zalsalinUntrackedType);
                            RemoveAllZalsalinUntrackedAttributes(ref childEle);
                        }
                        break;
                    case XmlNodeType.XmlDeclaration:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Entity:
                    case XmlNodeType.DocumentFragment:
                    case XmlNodeType.Notation:
                    case XmlNodeType.Attribute:
                    case XmlNodeType.Document:
                    case XmlNodeType.DocumentType:
                    case XmlNodeType.EntityReference:
                    case XmlNodeType.None:
                    case XmlNodeType.Comment:
                    case XmlNodeType.ProcessingInstruction:
                    case XmlNodeType.SignificantWhitespace:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.Text:
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the ancestor element's children. For each child the comparison left without a
        /// match attribute, it puts a copy wrapped in the remove tag into the descendant element;
        /// matched children are followed down to their descendant counterparts recursively. The
        /// copies come from a deep ImportNode, so the ancestor tree never changes and the index
        /// loop over it stays valid. This must run after ProcessComparisonElement, which sets the
        /// match attributes.
        /// </summary>
        private bool MarkDeletedElements(XmlElement ancestorElement, XmlElement descendantElement, 
            ref string Errors)
        {
            try
            {
   
                // Only element children are examined; ancestor text is not carried over here.
                for (int n = 0; n < ancestorElement.ChildNodes.Count; n++)
                {
                    XmlNode child = ancestorElement.ChildNodes[n];
                    switch (child.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                XmlElement matchChild = (XmlElement)child;
                                string zalsalinMatchID = matchChild.GetAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                //if current element in ancestor document is not matched, should have been captured as a new element already
                                if (string.IsNullOrEmpty(zalsalinMatchID))
                                {
                                    // never matched, so there's no other appraoch but to put in the compare tags
                                    if (matchChild.PreviousSibling == null)
                                    {
                                        // First and last are judged against sibling nodes of any
                                        // type, so an element preceded by a whitespace text node
                                        // is not treated as first. A first element goes to the
                                        // start of the descendant and a last one goes after the
                                        // descendant's last child; InsertAfter with a null
                                        // reference node, as happens when the descendant is empty,
                                        // inserts at the start.
                                        XmlElement deletedElementAdd = descendantElement.OwnerDocument.CreateElement(ComparisonUtilities.zalsalinCompareRemoveTag);
                                        deletedElementAdd.AppendChild(descendantElement.OwnerDocument.ImportNode(matchChild, true));
                                        descendantElement.InsertBefore(deletedElementAdd,descendantElement.FirstChild);
                                    }
                                    else if (matchChild.NextSibling == null)
                                    {
                                        XmlElement deletedElementAdd = descendantElement.OwnerDocument.CreateElement(ComparisonUtilities.zalsalinCompareRemoveTag);
                                        deletedElementAdd.AppendChild(descendantElement.OwnerDocument.ImportNode(matchChild, true));
                                        descendantElement.InsertAfter(deletedElementAdd,descendantElement.LastChild);
                                    }
                                    else
                                    {
                                        bool insertedDone = false;
                                        // this might be deleted or the result of a more complicated merge.  See if 
                                        // next node is a match
                                        XmlElement nextNodeMatch = ComparisonUtilities.FindNextComparedMatchedSibling(matchChild, ref Errors);
                                        if (nextNodeMatch != null)
                                        {
                                            string ancestorbugid = nextNodeMatch.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                                            if (!string.IsNullOrEmpty(ancestorbugid))
                                            {
                                                string descendantbugid =
                                                    ComparisonUtilities.FindComparisonDescendant(ancestorbugid, compareEntityPairs);
                                                if (!string.IsNullOrEmpty(descendantbugid))
                                                {
                                                    XmlElement descendantbugidMatch =
                                                        ComparisonUtilities.FindElementDescendantWithAttribute(
                                                            descendantElement, ComparisonUtilities.zalsalinEntityIDType, descendantbugid);
                                                    if (descendantbugidMatch != null)
                                                    {
                                                        XmlElement deletedElementAdd = descendantElement.OwnerDocument.CreateElement(ComparisonUtilities.zalsalinCompareRemoveTag);
                                                        deletedElementAdd.AppendChild(descendantElement.OwnerDocument.ImportNode(matchChild, true));
                                                        descendantElement.InsertBefore(deletedElementAdd, descendantbugidMatch);
                                                        insertedDone = true;
                                                    }
                                                }
                                            }
                                        }
                                        if (!insertedDone)
                                        {
                                            // didn't find the corresponding bugid on the next sibling, so there's no other approach but to put in the compare tags
                                            XmlElement deletedElementAdd = descendantElement.OwnerDocument.CreateElement(ComparisonUtilities.zalsalinCompareRemoveTag);
                                            deletedElementAdd.AppendChild(descendantElement.OwnerDocument.ImportNode(matchChild, true));
                                            // This is the fallback when no anchor is found. The
                                            // copy goes after the node at the same index n, or
                                            // last when the descendant has fewer children than
                                            // that.
                                            if (n < descendantElement.ChildNodes.Count)
                                            {
                                                descendantElement.InsertAfter(deletedElementAdd, descendantElement.ChildNodes[n]);
                                            }
                                            else
                                            {
                                                descendantElement.AppendChild(deletedElementAdd);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // For a matched child, the descendant counterpart is found by
                                    // its mapped entity ID, or by the same untracked value among
                                    // the descendant's direct element children, and the walk
                                    // recurses into that pair. A child matched only by position
                                    // and without an untracked value is not followed further.
                                    XmlElement ancestorMatchChild = null;
                                    string ancestorbugid = matchChild.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                                    if (!string.IsNullOrEmpty(ancestorbugid))
                                    {
                                        string descendantbugid =
                                            ComparisonUtilities.FindComparisonDescendant(ancestorbugid, compareEntityPairs);
                                        if (!string.IsNullOrEmpty(descendantbugid))
                                        {
                                            ancestorMatchChild =
                                                ComparisonUtilities.FindElementDescendantWithAttribute(
                                                    descendantElement, ComparisonUtilities.zalsalinEntityIDType, descendantbugid);

                                        }
                                    } else
                                    {
                                        string ancestorUntracked = 
                                            matchChild.GetAttribute(ComparisonUtilities.zalsalinUntrackedType);
                                        if(!string.IsNullOrEmpty(ancestorUntracked))
                                        {
                                            XmlNode match = 
                                                descendantElement.SelectSingleNode("./*[@" + ComparisonUtilities.zalsalinUntrackedType 
                                                + "=\"" + ancestorUntracked + "\"]");
                                            ancestorMatchChild = (XmlElement)match;
                                        }
                                    }
                                    if (ancestorMatchChild != null)
                                    {
                                        if (!MarkDeletedElements(matchChild, ancestorMatchChild, ref Errors))
                                        {
                                            return false;
                                        }
                                    }
                                }
                                break;
                            }

                    }
                }

            }
            catch (Exception e)
            {
                Errors = "Error while calling MarkDeletedElements: " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compare two rich text files and generate an HTML output file where changes are indicated by distinct colors and strikethroughs.
        /// Will use the UniqueEntityIDs.xml to match up different versions of the same review object from the Zalsalin pipeline
        /// </summary>
        /// <param name="ancestorXMLFileName"></param>
        /// <param name="descendantXMLFileName"></param>
        /// <param name="entityMapFileName"></param>
        /// <param name="cssFileName"></param>
        /// <param name="conversionFileName"></param>
        /// <param name="outputHTMLFileName"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool CompareRevisions(string ancestorXMLFileName, string descendantXMLFileName, string entityMapFileName, string cssFileName, string conversionFileName, ref string outputHTMLFileName, ref string errors)
        {
            String firstID = string.Empty;
            XmlElement firstChild = null;
            try
            {
                // Loads the entity items that AddEntityIDsToElements uses on both files.
                SetConversionFile(conversionFileName, ref errors);
                XmlDocument ancestorDoc = ComparisonUtilities.AddEntityIDsToElements(ancestorXMLFileName, entityConversions, ref errors);
                if(ancestorDoc != null)
                { 
                    // When the root has no entity ID, the first direct child that has one becomes
                    // the document element, so the comparison starts at a tracked element.
                    // Everything else under the old root is dropped from this in-memory document.
                    firstID = ancestorDoc.DocumentElement.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                    if (string.IsNullOrEmpty(firstID))
                    {
                        firstChild = (XmlElement)ancestorDoc.DocumentElement.SelectSingleNode("./*[@" + ComparisonUtilities.zalsalinEntityIDType + "]");
                        firstID = firstChild.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                        if (!string.IsNullOrEmpty(firstID))
                        {
                            ancestorDoc.ReplaceChild(firstChild, ancestorDoc.DocumentElement);
                        }
                    }
                    XmlDocument descendantDoc = ComparisonUtilities.AddEntityIDsToElements(descendantXMLFileName, entityConversions, ref errors);
                    if (descendantDoc != null)
                    { 
                        firstID = descendantDoc.DocumentElement.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                        if (string.IsNullOrEmpty(firstID))
                        {
                            firstChild = (XmlElement)descendantDoc.DocumentElement.SelectSingleNode("./*[@" + ComparisonUtilities.zalsalinEntityIDType + "]");
                            firstID = firstChild.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                            if (!string.IsNullOrEmpty(firstID))
                            {
                                descendantDoc.ReplaceChild(firstChild, descendantDoc.DocumentElement);
                            }
                        }
                        if (!ComparisonUtilities.MarkUntrackedElements(ancestorDoc.DocumentElement, ref errors))
                        {
                            return false;
                        }
                        if (!ComparisonUtilities.MarkUntrackedElements(descendantDoc.DocumentElement, ref errors))
                        {
                            return false;
                        }
                        // A fresh pair list is built on every call; an empty map ends the
                        // comparison with false and no error text from this method.
                        compareEntityPairs = new Collection<CompareEntityPair>();
                        if (ComparisonUtilities.ParseEntityMapFile(entityMapFileName, compareEntityPairs, ref errors))
                        {
                            if (compareEntityPairs.Count > 0)
                            {
                                // Null is passed as the ancestor parent because only the root is
                                // processed here; the root branch in ProcessComparisonElement uses
                                // ancestorDoc.DocumentElement instead.
                                if (ProcessComparisonElement(ancestorDoc, null, descendantDoc.DocumentElement,
                                                             ref descendantDoc, ref errors))
                                {
                                    // Deletions are marked only after matching, because they
                                    // depend on the match attributes set during matching.
                                    if (MarkDeletedElements(ancestorDoc.DocumentElement, descendantDoc.DocumentElement, ref errors))
                                    {
                                        string path = Path.GetDirectoryName(descendantXMLFileName);
                                        string fileName = Path.GetFileName(descendantXMLFileName);
                                        if (!path.EndsWith("\\"))
                                        {
                                            path = path + @"\";
                                        }
                                        // The marked descendant is saved next to its input with a
                                        // Compared_ prefix, so b.xml becomes Compared_b.xml, which
                                        // GenerateCompareHtmlFile then renders as Compared_b.html
                                        // in the same folder.
                                        string comparedXMLFileName = path + "Compared_" + fileName;

                                        if (File.Exists(comparedXMLFileName))
                                        {
                                            File.Delete(comparedXMLFileName);
                                        }
                                        descendantDoc.Save(comparedXMLFileName);
                                        if (GenerateCompareHtmlFile(comparedXMLFileName,
                                                                    cssFileName, conversionFileName,
                                                                    ref outputHTMLFileName, ref errors))
                                        {
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errors = "Error while trying to compare revisions: " + e.Message;
            }
            return false;
        }

        /// <summary>
        /// Note: this creates temp files, including a tar file.
        /// It adds Zalsalin PIs to a copy of the source document.  That copy is deleted at the end
        /// when the DeleteTempFiles setting is YES.
        /// </summary>
        /// <param name="xmlFileName"></param>
        /// <param name="cssFileName"></param>
        /// <param name="conversionFileName"></param>
        /// <param name="outputFileName"></param>
        /// <param name="zipFileName"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool GenerateHtmlFileComplete(string xmlFileName, string cssFileName, string conversionFileName, ref string outputFileName, ref string zipFileName, ref string errors)
        {
            // The PI copy, the HTML and the tar file all go in the input's folder: for book.xml
            // they are bookWithPI.xml, book.html and book.tar.
            String xmlFileNameWithZalsalinPIs = Path.GetDirectoryName(xmlFileName) + "\\" + Path.GetFileNameWithoutExtension(xmlFileName) + "WithPI.xml";
            outputFileName = Path.GetDirectoryName(xmlFileName) + "\\" + Path.GetFileNameWithoutExtension(xmlFileName) + ".html";
            try
            {
                // A PI copy kept by an earlier run, when DeleteTempFiles is not YES, is replaced.
                if (File.Exists(xmlFileNameWithZalsalinPIs))
                {
                    File.Delete(xmlFileNameWithZalsalinPIs);
                }
                // Order matters here: SetConversionFile builds the processors that
                // GenerateHtmlFileSimple clears and reads, SetCSSFile fills the rules it requires,
                // and AddZalsalinElementPIs refuses to write over an existing copy.
                if (SetConversionFile(conversionFileName, ref errors))
                {
                    if (SetCSSFile(cssFileName, ref errors))
                    {
                        if (AddZalsalinElementPIs(xmlFileName, xmlFileNameWithZalsalinPIs, true, ref errors))
                        {
                            if (GenerateHtmlFileSimple(xmlFileNameWithZalsalinPIs, outputFileName, ref errors))
                            {
                                // now generate the tar file
                                string[] fileList = new string[attachmentFileNames.Count + 2];
                                // Slot 0 holds the HTML and slot 1 the PI copy. Attachments fill
                                // the slots from 2 on, because nCounter starts at 1 and is
                                // incremented before each use; with two attachments the array has
                                // four entries.
                                fileList[0] = outputFileName;
                                fileList[1] = xmlFileNameWithZalsalinPIs;
                                int nCounter = 1;
                                foreach (string s in attachmentFileNames)
                                {
                                    // An attachment name without a directory is taken from the XML
                                    // file's folder, and the path gets a trailing backslash before
                                    // the file name is appended.
                                    string path = Path.GetDirectoryName(s);
                                    if (string.IsNullOrEmpty(path))
                                    {
                                        path = Path.GetDirectoryName(xmlFileName) + "\\";
                                    }
                                    if (!path.EndsWith("\\"))
                                    {
                                        path = path + @"\";
                                    }
                                    nCounter++;
                                    fileList[nCounter] = path + Path.GetFileName(s);
                                }
                                zipFileName = Path.GetDirectoryName(xmlFileName) + "\\" + Path.GetFileNameWithoutExtension(xmlFileName) +
                                              ".tar";
                                if (ZipUtils.SaveToZipFile(fileList, zipFileName, ref errors))
                                {
                                    
                                    return true;
                                }
                                // The tar name is reset to empty when packing fails; the HTML
                                // output name keeps its value.
                                zipFileName = "";
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errors = "Error while trying to generate HTML: " + e.Message;
            }
            finally
            {
                // The PI copy is deleted only when DeleteTempFiles is YES, whatever the outcome; a
                // copy kept otherwise is replaced by the next run.
                if (!string.IsNullOrEmpty(xmlFileNameWithZalsalinPIs) && deleteTempFiles)
                {
                    File.Delete(xmlFileNameWithZalsalinPIs);
                }
            }
            return false;
        }

        private bool GenerateHtmlFileSimple(string xmlFileName, string outputFileName, ref string errors)
        {
            // The attachment lists are reset before writing and refilled from the processors only
            // after the HTML has been written, so a failed run leaves them empty. This requires
            // conversionProcessors to have been built already.
            ClearAttachments();
            if (rules == null)
            {
                errors = "Could not generate HTML file. Need to set CSS file first";
                return false;
            }
            if (!File.Exists(xmlFileName))
            {
                errors = "Could not generate HTML file. XML file " + xmlFileName + " does not exist";
                return false;
            }
            // An existing output is deleted only when DeleteTempFiles is on; otherwise the
            // StreamWriter, opened with append set to false, overwrites it.
            if (File.Exists(outputFileName) && deleteTempFiles)
            {
                File.Delete(outputFileName);
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlFileName);
                using (StreamWriter sw = new StreamWriter(outputFileName, false, Encoding.UTF8))
                {
                    XmlElement parentEle = doc.DocumentElement;
                    // Styles are computed on the whole loaded tree before anything is written,
                    // because the head's style block has to list every class the body uses. The
                    // class IDs are stored as attributes on the same document that is then
                    // converted.
                    styleDefinitions.Clear();
                    GetHtmlStyleForXmlElement(doc, ref parentEle);

                    sw.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\"><html><head>");
                    sw.WriteLine("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=EmulateIE7\" />");
                    sw.WriteLine("<meta http-equiv=\"X-UA-Compatible\" content=\"ZalsalinPreview\" />");
                    sw.WriteLine("<style type=\"text/css\">");                    
                    ElementConverter el = new ElementConverter(elementConversions, protectionItems,
                                                               conversionProcessors, nextChangeConverter);
                    foreach (KeyValuePair<string, string> kvp in styleDefinitions)
                    {
                        // Each entry is written as a class rule, e.g. .A6{color:red;}.
                        sw.WriteLine("." + kvp.Value + kvp.Key);
                    }
                    sw.WriteLine("</style></head>");
                    sw.WriteLine("<body>");
                    string str = el.GetHtmlStringFromXmlElement(doc, ref parentEle, false);
                    sw.WriteLine(str);
                    sw.WriteLine("</body></html>");
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                errors = "Write error in GenerateHtmlFileSimple " + e.Message;
                return false;
            }
            PopulateAttachmentsList();
            return true;
        }

        /// <summary>
        /// Drops the previous conversion state and parses the spec into fresh collections and a new
        /// next-change object. Only on success are the processors rebuilt and given the spec's
        /// folder as their attachment path. On failure the collections hold whatever the parser
        /// filled, and conversionProcessors keeps its previous value, or null if it was never
        /// built.
        /// </summary>
        private bool SetConversionFile(string inputFileName, ref string errors)
        {
            if (elementConversions != null)
            {
                elementConversions.Clear();
                elementConversions = null;
            }
            if (entityConversions != null)
            {
                entityConversions.Clear();
                entityConversions = null;
            }
            if (protectionItems != null)
            {
                protectionItems.Clear();
                protectionItems = null;
            }
            if (nextChangeConverter != null)
            {
                nextChangeConverter = null;
            }

            ConversionParser parser = new ConversionParser();
            elementConversions = new Collection<ConversionItem>();
            entityConversions = new Collection<EntityItem>();
            protectionItems = new Collection<ProtectionItem>();
            nextChangeConverter = new NextChangeConversion();
            bool bReturn = parser.Parse(inputFileName, ref elementConversions, ref entityConversions, ref nextChangeConverter, ref protectionItems, ref errors);
            if (bReturn)
            {
                GetCustomProcessors();
                foreach (IXmlCustomProcessor processor in conversionProcessors)
                {
                    processor.SetAttachmentPath(Path.GetDirectoryName(inputFileName));
                }
            }
            return bReturn;
        }

        /// <summary>
        /// Replaces the rule list with the rules parsed from the file and seeds lastStyleNumber
        /// from the parser, so style class numbers continue after the parser's own. rules is
        /// non-null afterwards even when parsing fails, which satisfies the null check in
        /// GenerateHtmlFileSimple.
        /// </summary>
        private bool SetCSSFile(string inputFileName, ref string errors)
        {
            if (rules != null)
            {
                rules.Clear();
                rules = null;
            }
            Zalsalin.XMLHTMLConversion.CSS.CssParser parser = new Zalsalin.XMLHTMLConversion.CSS.CssParser();
            rules = new Collection<Zalsalin.XMLHTMLConversion.CSS.CssRule>();
            bool bReturn =  parser.ParseRules(inputFileName, ref rules, ref errors);
            lastStyleNumber = parser.LastStyleNumber;
            return bReturn;                                             
        }

        /// <summary>
        /// Turns each U+00A0, and each "&amp;nbsp;" that saving the HTML as XML leaves as text, into a
        /// plain space, so text edited in HTML can be compared with source text.
        /// </summary>
        private string ReplaceNonBreakingSpaces(string input)
        {
            input = input.Replace("&nbsp;", " ");
            string ret = "";
            char[] nbspVal = new char[1] {'\xA0'};
            for(int n = 0; n < input.Length; n++)
            {
                if (input[n] != nbspVal[0])
                {
                    ret = ret + input[n];
                }
                else
                {
                    ret = ret + " ";
                }
            }
            return ret;
        }

        private string RemoveNonBreakingSpaces(string input)
        {
            string ret = "";
            char[] nbspVal = new char[1] {'\xA0'};
            for(int n = 0; n < input.Length; n++)
            {
                if (input[n] != nbspVal[0])
                {
                    ret = ret + input[n];
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes a copy of inputFileName to outputFilename, with processing instructions added to
        /// every element by PIUtils when addUniqueIDs is true. When FixEntities returns true, its
        /// result replaces the input file itself, so the source on disk is rewritten before it is
        /// loaded. The method fails if the output already exists, so callers must delete old copies
        /// first.
        /// </summary>
        private bool AddZalsalinElementPIs(string inputFileName, string outputFilename, bool addUniqueIDs, ref string errors)
        {
            try
            {
                if (!File.Exists(inputFileName))
                {
                    errors = "Input file " + inputFileName + " does not exist";
                    return false;
                }
                if (File.Exists(outputFilename))
                {
                    errors = "Output file " + outputFilename + " already exists";
                    return false;
                }

                string path = Path.GetDirectoryName(inputFileName);
                string tempFullPathFileName = path + "\\" + "FixLT.xml";
                if (ComparisonUtilities.FixEntities(inputFileName, tempFullPathFileName, entityConversions))
                {
                    File.Delete(inputFileName);
                    File.Move(tempFullPathFileName, inputFileName);
                }

                XmlDocument doc = new XmlDocument();
                XmlReaderSettings xmlSettings = new XmlReaderSettings();
                // No resolver is set on either the reader or the document, so external DTDs and
                // entities are not fetched, while an inline DTD is still accepted.
                xmlSettings.XmlResolver = null;
                xmlSettings.ProhibitDtd = false;                    
                // The file is opened read-only with ReadWrite sharing, so another open handle on
                // the file does not block loading.
                using (FileStream fs = new FileStream(inputFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (XmlReader xmlReader = XmlReader.Create(fs, xmlSettings))
                {
                    doc.XmlResolver = null;
                    doc.Load(xmlReader);
                }

                if (doc.DocumentElement == null)
                {
                    errors = "Could not load xml file " + inputFileName;
                    return false;
                }
                if (addUniqueIDs)
                {
                    PIUtils.AddUniquePIsToAllElements(doc, doc.DocumentElement);
                }
                string errors2 = "";
                // The writer's own message in errors2 is replaced by a generic one naming the
                // output file.
                if (!WriteDocToFile(outputFilename, doc, ref errors2))
                {
                    errors = "Could not write xml to output file " + outputFilename;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                errors = "Error while calling AddZalsalinElementPIs: " + e.Message;
            }
            return false;
        }

        private bool WriteDocToFile(String filename, XmlDocument doc, ref string errors)
        {
            XmlTextWriter xtw = null;
            try
            {
                // the second parameter ensures that the text is writted to the output file in UTF-8 encoding
                xtw = new XmlTextWriter(filename, null);
                // No formatting is applied, so text nodes, including whitespace, are written
                // exactly as they are in the tree and no indentation is added between elements.
                xtw.Formatting = (System.Xml.Formatting.None);
                doc.WriteTo(xtw);
            }
            catch (Exception e)
            {
                errors = "Write error in WriteDocToFile " + e.Message;
                return false;
            }
            finally
            {
                if (xtw != null)
                {
                    // The writer is closed on every path, which also flushes whatever was written.
                    xtw.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Appends every processor's reported attachment names without removing duplicates. Nothing
        /// is cleared here; ClearAttachments does that before each generation.
        /// </summary>
        private void PopulateAttachmentsList()
        {
            for (int i = 0; i < conversionProcessors.Count; i++)
            {
                IXmlCustomProcessor processor = conversionProcessors[i];
                Collection<string> attachments = processor.GetAttchmentFileNames();
                if (attachments != null && attachments.Count > 0)
                {
                    for (int j = 0; j < attachments.Count; j++)
                    {
                        attachmentFileNames.Add(attachments[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Empties both the local list and each processor's own list; conversionProcessors must
        /// already have been built.
        /// </summary>
        private void ClearAttachments()
        {
            attachmentFileNames.Clear();
            for (int i = 0; i < conversionProcessors.Count; i++)
            {
                IXmlCustomProcessor processor = conversionProcessors[i];
                processor.ClearAttachmentList();
            }
        }

        /// <summary>
        /// Orders rules by ascending specificity and treats a null as 0; for specificities 10 and 1
        /// it returns 1, so the more specific rule sorts later. GetHtmlStyleForXmlElement appends
        /// declarations in that order, so within the combined block the more specific rule's
        /// declaration comes later, where CSS gives it precedence.
        /// </summary>
        public class CssRuleComparer : IComparer
        {
            int IComparer.Compare(object x, object y)
            {
                int nSpecifcityX = 0;
                if (x != null)
                {
                    CssRule crx = (CssRule)x;
                    nSpecifcityX = crx.GetSpecificity();
                }
                int nSpecifcityY = 0;
                if (y != null)
                {
                    CssRule cry = (CssRule)y;
                    nSpecifcityY = cry.GetSpecificity();
                }
                if (nSpecifcityX > nSpecifcityY)
                {
                    return 1;
                }
                if (nSpecifcityX < nSpecifcityY)
                {
                    return -1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Collects the CSS rules that match each element, combines their declarations into one
        /// block, and gives each distinct block a shared class ID, stored in the
        /// Zalsalin.Conversion.style attribute. The method recurses through all child elements.
        /// </summary>
        private void GetHtmlStyleForXmlElement(XmlDocument doc, ref XmlElement ele)
        {
            ArrayList alRules = new ArrayList();
            // Every rule that matches this element is marked Used and collected.
            foreach (CssRule cr in rules)
            {
                if (cr.ElementMatchesRule(ele))
                {
                    cr.Used = true;
                    alRules.Add(cr);
                }
            }

            if (alRules.Count > 0)
            {
                // Looks for an add or remove compare element above this one. The union yields
                // nodes in document order and SelectSingleNode takes the first, so with nested
                // compare tags the outermost one decides which styles are filtered.
                XmlNode parent = ele.SelectSingleNode("ancestor::" + ComparisonUtilities.zalsalinCompareAddTag +
                                                      " | ancestor::" + ComparisonUtilities.zalsalinCompareRemoveTag);

                IComparer comparer = new CssRuleComparer();
                string strStyle = string.Empty;
                string ID = string.Empty;
                alRules.Sort(comparer);
                foreach (CssRule css in alRules)
                {
                    // inside compare tags, drop declarations whose property is already set by the compare styles
                    string valueInAlRules = css.StyleData;
                    // StyleData is taken to start and end with braces, which are cut off: "{
                    // color: red; font-weight: bold }" leaves " color: red; font-weight: bold ",
                    // which is split on ';' into declarations that are then trimmed.
                    valueInAlRules = valueInAlRules.Substring(1);
                    valueInAlRules = valueInAlRules.Substring(0, valueInAlRules.Length - 1);
                    string[] declarations = valueInAlRules.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string declaration in declarations)
                    {
                        string trimmedDeclaration = declaration.Trim();
                        if (!string.IsNullOrEmpty(trimmedDeclaration))
                        {
                            if (parent != null)
                            {
                                // The property name is the part before the first colon and is
                                // compared, ignoring case, with the property names in the compare
                                // styles. A declaration is dropped when the enclosing compare
                                // tag's styles already set that property, so the compare style's
                                // own value for it stays in effect.
                                string property = trimmedDeclaration;
                                if (property.IndexOf(":") > -1)
                                {
                                    property = property.Substring(0, property.IndexOf(":"));
                                }
                                if (parent.LocalName.Equals(ComparisonUtilities.zalsalinCompareAddTag))
                                {
                                    string[] aryAddStyles = ComparisonUtilities.zalsalinCompareAddStyles.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    bool bAlreadyAdded = false;
                                    for (int n = 0; n < aryAddStyles.Length; n++)
                                    {
                                        string testStyle = aryAddStyles[n].Trim();
                                        if (testStyle.IndexOf(":") > -1)
                                        {
                                            testStyle = testStyle.Substring(0, testStyle.IndexOf(":"));
                                        }
                                        if (testStyle.Equals(property, StringComparison.OrdinalIgnoreCase))
                                        {
                                            bAlreadyAdded = true;
                                        }
                                        if (bAlreadyAdded)
                                        {
                                            break;
                                        }
                                    }
                                    if (!bAlreadyAdded)
                                    {
                                        strStyle = strStyle + trimmedDeclaration + ";";
                                    }

                                }
                                else
                                {
                                    string[] aryRemoveStyles = ComparisonUtilities.zalsalinCompareRemoveStyles.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    bool bAlreadyRemoved = false;
                                    for (int n = 0; n < aryRemoveStyles.Length; n++)
                                    {
                                        string testStyle = aryRemoveStyles[n].Trim();
                                        if (testStyle.IndexOf(":") > -1)
                                        {
                                            testStyle = testStyle.Substring(0, testStyle.IndexOf(":"));
                                        }
                                        if (testStyle.Equals(property, StringComparison.OrdinalIgnoreCase))
                                        {
                                            bAlreadyRemoved = true;
                                        }
                                        if (bAlreadyRemoved)
                                        {
                                            break;
                                        }
                                    }
                                    if (!bAlreadyRemoved)
                                    {
                                        strStyle = strStyle + trimmedDeclaration + ";";
                                    }
                                }
                            }
                            else
                            {
                                strStyle = strStyle + trimmedDeclaration + ";";
                            }
                        }
                    }
                }
                // Example: if the parser left lastStyleNumber at 5 and {color:red;} is a new
                // block, it gets ID A6, and every later element with exactly the same block text
                // reuses A6. An element whose matching rules yield no declarations still gets a
                // class, for the block {}.
                strStyle = "{" + strStyle + "}";
                if (!styleDefinitions.TryGetValue(strStyle, out ID))
                {
                    lastStyleNumber++;
                    ID = "A" + lastStyleNumber;
                    styleDefinitions.Add(strStyle, ID);
                }
                XmlAttribute newAttribute = doc.CreateAttribute("Zalsalin.Conversion.style");
                newAttribute.Value = ID;
                ele.Attributes.Append(newAttribute);
                
            }
            // Children are styled after their parent, recursing through every element of the tree.
            foreach (XmlNode child in ele.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    XmlElement childElement = (XmlElement)child;
                    GetHtmlStyleForXmlElement(doc, ref childElement);
                }
            }
        }

        private int GetAttachmentFileNameCount()
        {
            return attachmentFileNames.Count;
        }

        /// <summary>
        /// Returns "" for a negative or out-of-range index instead of throwing.
        /// </summary>
        private string GetAttachmentFileName(int nIndex)
        {
            if (attachmentFileNames != null && nIndex > -1 && attachmentFileNames.Count > nIndex)
            {
                return attachmentFileNames[nIndex];
            }
            return "";
        }

        /// <summary>
        /// Rebuilds the processor list with a DefaultConversionProcessor first, then one new
        /// instance per conversion item that has a Processor value, so two items naming the same
        /// type get two instances. Type.GetType returns null for names it cannot resolve, and those
        /// are skipped. A resolved type needs a public parameterless constructor and must implement
        /// IXmlCustomProcessor, or the call throws.
        /// </summary>
        private void GetCustomProcessors()
        {
            if (conversionProcessors != null)
            {
                conversionProcessors = null;
            }
            conversionProcessors = new Collection<IXmlCustomProcessor>();
            conversionProcessors.Add(new DefaultConversionProcessor());
            for (int i = 0; i < elementConversions.Count; i++)
            {
                ConversionItem ci = elementConversions[i];
                if (!string.IsNullOrEmpty(ci.Processor))
                {
                    Type typeInstance = Type.GetType(ci.Processor);
                    if (typeInstance != null)
                    {
                        IXmlCustomProcessor instance = null;
                        instance = (IXmlCustomProcessor) Activator.CreateInstance(typeInstance);

                        if (instance != null)
                        {
                            conversionProcessors.Add(instance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders a compared XML file. It reloads the conversion spec and appends span mappings
        /// for the add and remove compare tags, then loads the CSS and appends one rule per compare
        /// tag built from the compare styles. Finally it writes a PI copy without unique IDs and
        /// generates the HTML from that copy. The appends must come after SetConversionFile and
        /// SetCSSFile, which replace those collections, and the finally block deletes the PI copy
        /// regardless of DeleteTempFiles.
        /// </summary>
        private bool GenerateCompareHtmlFile(string xmlFileName, string cssFileName, string conversionFileName, ref string outputFileName, ref string errors)
        {
            string xmlFileNameWithZalsalinPIS = Path.GetDirectoryName(xmlFileName) + "\\" + Path.GetFileNameWithoutExtension(xmlFileName) + "WithPI.xml";
            outputFileName = Path.GetDirectoryName(xmlFileName) + "\\" + Path.GetFileNameWithoutExtension(xmlFileName) + ".html";
            try
            {
                if (SetConversionFile(conversionFileName, ref errors))
                {
                    // convert added compare tags to spans
                    ConversionItem ci = new ConversionItem();
                    ci.Xml = ComparisonUtilities.zalsalinCompareAddTag;
                    ci.Hmtl = "span";
                    elementConversions.Add(ci);

                    // convert removed compare tags to spans
                    ci = new ConversionItem();
                    ci.Xml = ComparisonUtilities.zalsalinCompareRemoveTag;
                    ci.Hmtl = "span";
                    elementConversions.Add(ci);

                    // Add CSS styles
                    if (SetCSSFile(cssFileName, ref errors))
                    {
                        BaseSelector ss = SelectorFactory.CreateSelector(ComparisonUtilities.zalsalinCompareAddTag);
                        CssRule cr = new CssRule(ss, "SCA", "{" + ComparisonUtilities.zalsalinCompareAddStyles + "}");
                        rules.Add(cr);
                        ss = SelectorFactory.CreateSelector(ComparisonUtilities.zalsalinCompareRemoveTag);
                        CssRule cr2 = new CssRule(ss, "SCR", "{" + ComparisonUtilities.zalsalinCompareRemoveStyles + "}");
                        rules.Add(cr2);

                        if (AddZalsalinElementPIs(xmlFileName, xmlFileNameWithZalsalinPIS, false, ref errors))
                        {
                            if (GenerateHtmlFileSimple(xmlFileNameWithZalsalinPIS, outputFileName, ref errors))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errors = "Error while trying to generate HTML: " + e.Message;
            }
            finally
            {
                if (!string.IsNullOrEmpty(xmlFileNameWithZalsalinPIS))
                {
                    File.Delete(xmlFileNameWithZalsalinPIS);
                }
            }
            return false;
        }
    }
}
