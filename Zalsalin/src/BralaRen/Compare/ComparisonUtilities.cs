using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Zalsalin.XMLHTMLConversion;


namespace BralaRen.Compare
{
    /// <summary>
    /// Edit distance over whole strings rather than characters, so each list item counts as one
    /// token.
    /// </summary>
    public class LevenshteinDistance
   {
       /// <summary>
       /// Compares the differences between two ordered list of strings
       /// Useful, for example, in comparing HTML tag order
       /// </summary>
       /// <returns>The number of differences</returns>
       public int LD(List<string> s, List<string> t)
       {
           int n = s.Count;
           int m = t.Count;

           int[,] d = new int[n+1, m+1];

           // Returns before the table is filled. Comparing with an empty list costs the length of
           // the other list.
           if (n == 0)
               return m;

           if (m == 0)
               return n;

           int cost;

           // Initialize
           for (int i = 0; i <= n; d[i, 0] = i++)
           { }
           for (int j = 0; j <= m; d[0, j] = j++)
           { }

           for (int i = 1; i <= n; i++)
           {
               // An inner loop won't hurt.  Really
               for (int j = 1; j <= m; j++)
               {
                   cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                   // Takes the cheapest of a deletion, an insertion, or a match or substitution.
                   // For example, [a,b,c] against [a,c] gives 1.
                   d[i, j] = Math.Min(
                       Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                       d[i - 1, j - 1] + cost);
               }
           }

           return d[n, m];
       }
   }

    public class ComparisonUtilities
    {
        public static string zalsalinElementIDType = "Zalsalin.Review.ID";

        public static String zalsalinEntityIDType = "Zalsalin.Entity.ID";

        public static String zalsalinUntrackedType = "Zalsalin.Untracked";

        public static String zalsalinCompareMatchType = "Zalsalin.Compare.Matched";

        public static String zalsalinCompareAddTag = "Zalsalin.Compare.Added";

        public static String zalsalinCompareAddStyles = "text-decoration: underline; color: white; background-color: #336699;";

        public static String zalsalinCompareRemoveTag = "Zalsalin.Compare.Removed";

        public static String zalsalinCompareRemoveStyles = "text-decoration: line-through; color: white; background-color: #990000;";

        public static String zalsalinTagType = "Zalsalin.Tag";

        public static String zalsalinCharacterEntityTag = "Zalsalin.CharacterEntity";

        public static String zalsalinProtectedType = "Zalsalin.Protected";

        /// <summary>
        /// This method replaces the text in the given childNode with the text from the ancestorChildNode
        /// </summary>
        /// <param name="descendantChildNode">An element that has text that needs to be replaced</param>
        /// <param name="descendantParentNode">The parent of the childNode.  This is used to create a new TextNode inside childNode if childNode doesn't have a TextNode</param>
        /// <param name="ancestorChildNode">The element that has the text that will be replacing the text inside childNode</param>
        /// <param name="errors">Any error that has occurred</param>
        /// <returns>true, if no error occurred</returns>
        public static bool ProcessTextForMatch(XmlNode descendantChildNode, XmlNode descendantParentNode, XmlNode ancestorChildNode, ref string errors)
        {
            try
            {
                String ancestorText = "";
                if (ancestorChildNode != null)
                    ancestorText = ancestorChildNode.InnerText;
                if (ancestorText == null)
                    ancestorText = "";

                String descendantText = "";
                if (descendantChildNode != null)
                    descendantText = descendantChildNode.InnerText;
                if (descendantText == null)
                    descendantText = "";

                // If the texts are the same, we don't need to do anything.
                if (descendantText == ancestorText)
                    return true;

                // Compare the ancestor and descendant texts.
                List<ComparedWord> comparison = ZalsalinStringComparer.Compare(ancestorText, descendantText);

                // Replace the text in the descendant child node with ancestor word(s) marked.
                XmlText descendantText2Replace = null;

                // When the descendant node is not a text node, an empty text node is appended as
                // the last child of the parent (InsertBefore with null appends), and the marked
                // words are written into it.
                if (descendantChildNode != null && descendantChildNode.NodeType == XmlNodeType.Text)
                {
                    descendantText2Replace = (XmlText)descendantChildNode;
                }
                else  // create a Text Node, and insert it at the beginning of the node
                {
                    descendantText2Replace = descendantParentNode.OwnerDocument.CreateTextNode("");
                    descendantChildNode = descendantParentNode.InsertBefore(descendantText2Replace, null);
                }

                // Replace the text in the text node with ancestor words (marked as added words) and descendant words (removed).
                return ZalsalinStringComparer.ReplaceTextInDOM(comparison, descendantText2Replace, zalsalinCompareAddTag, zalsalinCompareRemoveTag, ref errors);
            }
            catch (Exception ex)
            {
                errors = "Error while calling ProcessTextForMatch: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This method looks for a node that has an attribute with the given attributeName and attributeValue.
        /// the method only goes through the children of the given parent, and not through it's descendents
        /// </summary>
        /// <param name="parentElement">The parent that has children that we want to look in</param>
        /// <param name="attributeName">The name of the attribute to find in a child of parentElement</param>
        /// <param name="attributeValue">The value of the attribute to find in a child of parentElement</param>
        /// <returns>The element that has the attribute that matches the given attribute name and value</returns>
        public static XmlElement FindElementDescendantWithAttribute(XmlElement parentElement, String attributeName, String attributeValue)
        {
            XmlElement anElement = null;

            XmlNode aNode = parentElement.SelectSingleNode("./*[@" + attributeName + "=\"" + attributeValue + "\"]");
            if (aNode != null && aNode.NodeType == XmlNodeType.Element)
            {
                anElement = (XmlElement)aNode;
            }

            return anElement;
        }

        /// <summary>
        /// This method iterates through the following siblings of the given element and finds one that has
        /// the compare matched attribute set.  it will continue to search until it finds an element
        /// that matches, or there are no more element siblings.
        /// </summary>
        /// <param name="siblingElement">The element from which we want to find it's siblings</param>
        /// <param name="Errors">Error description if needed</param>
        /// <returns>The matching element, otherwise null.</returns>
        public static XmlElement FindNextComparedMatchedSibling(XmlNode siblingElement, ref string Errors)
        {
            try
            {
                XmlNode aNode = siblingElement.NextSibling;
                // Text, white space and other nodes between elements are passed over.
                while (aNode != null && aNode.NodeType != XmlNodeType.Element)
                {
                    aNode = aNode.NextSibling;
                }
                if (aNode != null && aNode.NodeType == XmlNodeType.Element)
                {
                    XmlElement anElement = (XmlElement)aNode;

                    // first see if this node has the compare matched attribute
                    String val = anElement.GetAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                    if (!string.IsNullOrEmpty(val))
                    {
                        return anElement;
                    }
                    else
                    {
                        // It didn't match, so lets look again
                        return FindNextComparedMatchedSibling(anElement, ref Errors);
                    }
                }
            }
            catch (Exception ex)
            {
                Errors = "Error while calling FindNextComparedMatchedSibling: " + ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Walks the whole subtree depth-first. Each element without an entity id gets an untracked
        /// attribute of the form count.index, where the count is per parent and index is the
        /// child-node position including text nodes. For example, "2.5" means the second untracked
        /// element of this parent, which is child node 5.
        /// </summary>
        public static bool MarkUntrackedElements(XmlElement baseElement, ref string errors)
        {
            try
            {
                int untrackedCount = 0;
                // only mark elements that do not have entity ids
                for (int i = 0; i < baseElement.ChildNodes.Count; ++i)
                {
                    if (baseElement.ChildNodes[i].NodeType == XmlNodeType.Element)
                    {
                        XmlElement anElement = (XmlElement)baseElement.ChildNodes[i];
                        string val = anElement.GetAttribute(ComparisonUtilities.zalsalinEntityIDType);
                        if (string.IsNullOrEmpty(val))
                        {
                            ++untrackedCount;
                            XmlAttribute anAttribute = anElement.OwnerDocument.CreateAttribute(ComparisonUtilities.zalsalinUntrackedType);
                            anAttribute.Value = untrackedCount.ToString() + "." + i.ToString();
                            anElement.Attributes.Append(anAttribute);
                        }

                        // Descends into every element child, whether or not it was marked.
                        if (!MarkUntrackedElements(anElement, ref errors))
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errors = "Error while calling MarkUntrackedElements: " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method takes an element and adds a Zalsalin.Compare.Added tag above it.
        /// The original element is placed inside the compare tag elements
        /// </summary>
        public static void MarkElementAsNew(ref XmlDocument descendantDoc, XmlElement elementToMarkAsNew)
        {
            // Create the compare element that will be place above the new element
            XmlElement compareElement = descendantDoc.CreateElement(ComparisonUtilities.zalsalinCompareAddTag);

            //Check to see if this is the root element.  if it is, then we need
            //to create a new root and put everything inside it
            if (elementToMarkAsNew == descendantDoc.DocumentElement)
            {
                //remove the child from the document
                XmlNode parentNode = descendantDoc.RemoveChild(elementToMarkAsNew);
                //create the new root and insert it as the parent
                descendantDoc.AppendChild(compareElement);

                //now insert the child inside
                compareElement.InsertBefore(parentNode, compareElement.FirstChild);
            }
            else
            {
                // Insert the compare element above the new element
                elementToMarkAsNew.ParentNode.InsertBefore(compareElement, elementToMarkAsNew);

                // Take the new element and insert it into the add element
                compareElement.InsertBefore(elementToMarkAsNew, compareElement.FirstChild);
            }

        }
        
        /// <summary>
        /// Given an entityID, this method searches a collection of compare pairs for a descendant match.
        /// It then returns the matching ancestor ID.
        /// </summary>
        /// <param name="descendantEntityID">The id of the entity from the descendant</param>
        /// <param name="compareEntityPairs">The collection of compare entity pairs</param>
        /// <returns>The ancestor ID that matches the given descendant ID.  empty if not found</returns>
        public static string FindComparisonAncestor(String descendantEntityID, Collection<CompareEntityPair> compareEntityPairs)
        {
            if (descendantEntityID != null)
            {
                for (int i = 0; i < compareEntityPairs.Count; ++i)
                {
                    if (compareEntityPairs[i].DescendatEntityID.Equals(descendantEntityID))
                    {
                        // Returns the first pair that matches, so later duplicates are ignored. A
                        // null id never matches and gives "".
                        return compareEntityPairs[i].AncestorEntityID.ToString();
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Given an entityID, this method searches a collection of compare pairs for an ancestor match.  It then returns the matching descendant ID.
        /// </summary>
        /// <param name="ancestorEntityID">The id of the entity from the ancestor</param>
        /// <param name="compareEntityPairs">The collection of compare entity pairs</param>
        /// <returns>The descendant ID that matches the given ancestor ID. empty if not found</returns>
        public static string FindComparisonDescendant(String ancestorEntityID, Collection<CompareEntityPair> compareEntityPairs)
        {
            if (ancestorEntityID != null)
            {
                for (int i = 0; i < compareEntityPairs.Count; ++i)
                {
                    if (compareEntityPairs[i].AncestorEntityID.Equals(ancestorEntityID))
                    {
                        return compareEntityPairs[i].DescendatEntityID;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Adds one pair for each direct EntityPair child of the root that has both attribute
        /// values. Other children, and pairs missing a value, are skipped.
        /// </summary>
        public static bool ParseEntityMapFile(string inputFileName, Collection<CompareEntityPair> compareEntityPairs, ref string errors)
        {
            try
            {
                if (!System.IO.File.Exists(inputFileName))
                {
                    errors = "Entity map file " + inputFileName + " does not exist";
                    return false;
                }
                // open the entitymap file and load all of the pairs into a colleciton
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.Load(inputFileName);

                if (doc.DocumentElement == null)
                {
                    errors = "Could not entity map file " + inputFileName;
                    return false;
                }
                for (int i = 0; i < doc.DocumentElement.ChildNodes.Count; ++i)
                {
                    XmlNode aNode = doc.DocumentElement.ChildNodes[i];
                    if (aNode.NodeType == XmlNodeType.Element)
                    {
                        XmlElement anElement = (XmlElement)aNode;
                        if (anElement.Name.Equals("EntityPair"))
                        {
                            string ancestorEntityPair = anElement.GetAttribute("ancestor");
                            string descendantEntityPair = anElement.GetAttribute("descendant");
                            if (!string.IsNullOrEmpty(ancestorEntityPair) && !string.IsNullOrEmpty(descendantEntityPair))
                            {
                                CompareEntityPair newComparePair = new CompareEntityPair();
                                newComparePair.AncestorEntityID = ancestorEntityPair;
                                newComparePair.DescendatEntityID = descendantEntityPair;
                                compareEntityPairs.Add(newComparePair);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors = "Error while calling ParseEntityMapFile: " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// This will load an xml file and add entity IDs and review Ids to all of the elements.
        /// This is only necesary if the incoming xml document is a previous version of our xml, which didn't mark elements with xml ids.
        /// </summary>
        /// <returns>A new XmlDocument with the ids already added to the document, otherwise null</returns>
        public static XmlDocument AddEntityIDsToElements(string inputFileName, Collection<EntityItem> entityConversions, ref string errors)
        {
            try
            {
                if (!System.IO.File.Exists(inputFileName))
                {
                    errors = "Input file " + inputFileName + " does not exist";
                    return null;
                }

                // In anticipation of sometimes having malformed xml, replace single ampersand with its entity.
                string parentDir = System.IO.Path.GetDirectoryName(inputFileName);
                string outputFileName = parentDir + "\\FixLT.xml";
                // The input file is overwritten with the rewritten copy before loading. If
                // FixEntities fails, the original file is loaded unchanged.
                if (FixEntities(inputFileName, outputFileName, entityConversions))
                {
                    System.IO.File.Delete(inputFileName);
                    System.IO.File.Move(outputFileName, inputFileName);
                }

                System.Xml.XmlDocument incomingDoc = new System.Xml.XmlDocument();
                incomingDoc.XmlResolver = null;
                incomingDoc.Load(inputFileName);

                if (incomingDoc.DocumentElement == null)
                {
                    errors = "Could not load xml file " + inputFileName;
                    return null;
                }

                // Add entity attributes from the processing instructions.
                PIUtils.InsertEntityAttributesFromPIs(incomingDoc, incomingDoc.DocumentElement);

                return incomingDoc;
            }
            catch (Exception ex)
            {
                errors = "Error while calling AddEntityIDsToElements: " + ex.Message;
            }
            return null;
        }

        #region Entities

        /// <summary>
        /// In anticipation of sometimes having malformed xml, replace single ampersand with its entity.
        /// </summary>
        /// <param name="inputFileName">Input file name.</param>
        /// <param name="outputFilename">Output file name.</param>
        /// <param name="entityConversions">List of entitys to convert to html equivalents.</param>
        /// <returns>True for success, False otherwise.</returns>
        public static bool FixEntities(string inputFileName, string outputFilename, Collection<EntityItem> entityConversions)
        {
            bool found = false;
            int index = 0;
            int nextIndex = 0;

            string foundEntity = string.Empty;
            string entityName = string.Empty;
            string entityToUse = string.Empty;

            try
            {
                // Read the file into a string.
                System.IO.TextReader filecontent = System.IO.File.OpenText(inputFileName);
                string xml = filecontent.ReadToEnd();
                filecontent.Close();

                index = xml.IndexOf("&");
                while (index > -1)
                {
                    // Find the next semicolon after the current ampersand.
                    nextIndex = xml.IndexOf(";", index);

                    // If this ampersand has no closing semicolon, this is a bad entry.
                    // Change it to an ampersand and go on with the next one.
                    if (nextIndex == -1)
                    {
                        xml = xml.Substring(0, index) + "&amp;" + xml.Substring(index + 1);
                        index = xml.IndexOf("&", index + 5);
                        continue;
                    }

                    // Get the entity string.
                    foundEntity = xml.Substring(index, nextIndex - index + 1);

                    // Deal with numbered entities.
                    if (foundEntity.StartsWith("&#"))
                    {
                        // Update index to add on size of numbered entity.
                        index = index + foundEntity.Length;
                    }

                    // Leave alone previously known entities.
                    else if (foundEntity.Equals("&quot;") ||
                             foundEntity.Equals("&amp;") ||
                             foundEntity.Equals("&apos;") ||
                             foundEntity.Equals("&lt;") ||
                             foundEntity.Equals("&gt;"))
                    {
                        // Update index to add on size of entity.
                        index = index + foundEntity.Length;
                    }

                    // Look for named entities.
                    else
                    {
                        // Fix strings that don't have html entities.
                        if (foundEntity.Split(null).Length > 1)
                        {
                            // Set the ampersand to an ampersand and move on.
                            xml = xml.Substring(0, index) + "&amp;" + xml.Substring(index + 1);
                            // Skips past the inserted "&amp;" (5 characters) so it is not scanned
                            // again.
                            index = index + 5;
                        }
                        else // Find what we can do with the named entity.
                        {
                            found = false;

                            // Entity with leading ampersand and trailing semicolon, such as &quot;
                            entityName = foundEntity.Substring(1, foundEntity.Length - 2);

                            foreach (EntityItem entityItem in entityConversions)
                            {
                                if (entityName.Equals(entityItem.EntityName))
                                {
                                    entityToUse = entityItem.EntityValue;

                                    // &nbsp; is not a valid xml character entity, so specifically change to a space.
                                    if (entityName.Equals("nbsp"))
                                    {
                                        entityToUse = " ";
                                    }

                                    found = true;
                                    break;
                                }
                            }
                            // If we didn't find a character value for the
                            // entity, use our placeholder.  This will likely
                            // cause validation errors, but we don't have any
                            // way to know for sure what this entity might be
                            // supposed to be.
                            if (!found)
                            {
                                // Use our called out entity placeholder.
                                entityToUse = "{{" + entityName + "}}";
                            }

                            // Delete the existing entity after the index and put in its html converted character value.
                            entityToUse = "<" + zalsalinCharacterEntityTag + " name=\"" + entityName + "\">" + entityToUse + "</" + zalsalinCharacterEntityTag + ">";
                            // For example, "&copy;" with value X becomes the wrapper element with
                            // name="copy" around X, and scanning resumes after the inserted
                            // markup.
                            xml = xml.Substring(0, index) + entityToUse + xml.Substring(index + foundEntity.Length);
                            index = index + entityToUse.Length;
                        } // End looking with character entities.
                    }

                    // Get the next ampersand and rinse and repeat.
                    index = xml.IndexOf("&", index);
                } // Finished with a file full of ampersands.

                // Write the contents of the string to the file.
                System.IO.StreamWriter filestream = System.IO.File.CreateText(outputFilename);
                filestream.Write(xml);
                filestream.Close();
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces character entities with entities that XML can understand (for instance, it replaces nbsp with 160).
        /// </summary>
        /// <param name="inputFileName">Input file name.</param>
        /// <param name="outputFilename">Output file name.</param>
        /// <param name="entityConversions">List of entitys to convert to html equivalents.</param>
        /// <returns>True for success, False otherwise.</returns>
        public static bool UnFixEntities(string inputFileName, string outputFilename, Collection<EntityItem> entityConversions)
        {
            int index = 0;
            int nextIndex = 0;
            int nameIndex = 0;
            int valueIndex = 0;

            string startString = "<" + zalsalinCharacterEntityTag + " ";
            string endString = "</" + zalsalinCharacterEntityTag + ">";

            string characterEntityXML = string.Empty;
            string characterValue = string.Empty;

            try
            {
                // Read the file into a string.
                System.IO.TextReader filecontent = System.IO.File.OpenText(inputFileName);
                string xml = filecontent.ReadToEnd();
                filecontent.Close();

                index = xml.IndexOf(startString);
                while (index > -1)
                {
                    characterValue = string.Empty;

                    // Find the closing tag of the current character entity.
                    nextIndex = xml.IndexOf(endString, index);

                    // If there is no closing tag, this is a bad entry, stop here.
                    if (nextIndex == -1)
                    {
                        // A wrapper with no closing tag ends the scan. Everything after it is
                        // written out unchanged.
                        break;
                    }

                    // Get the character entity.
                    characterEntityXML = xml.Substring(index, nextIndex - index + endString.Length);
                    nameIndex = characterEntityXML.IndexOf(" name=");
                    if (nameIndex > -1)
                    {
                        // Get the entity value.
                        nameIndex = nameIndex + 6;
                        // The name ends at the first '>' or space, and one surrounding quote on
                        // each side is removed. For example, name="copy"> gives "&copy;".
                        valueIndex = characterEntityXML.IndexOfAny(new char[] { '>', ' ' }, nameIndex);
                        if (valueIndex > -1)
                        {
                            characterValue = characterEntityXML.Substring(nameIndex, valueIndex - nameIndex);
                            if (characterValue.StartsWith("\"") || characterValue.StartsWith("'"))
                            {
                                characterValue = characterValue.Substring(1);
                            }
                            if (characterValue.EndsWith("\"") || characterValue.EndsWith("'"))
                            {
                                characterValue = characterValue.Substring(0, characterValue.Length - 1);
                            }
                            characterValue = "&" + characterValue + ";";
                        }
                    }

                    if (!string.IsNullOrEmpty(characterValue))
                    {
                        // Update entity.
                        xml = xml.Substring(0, index) + characterValue + xml.Substring(nextIndex + endString.Length);
                        index = index + characterValue.Length;
                    }
                    else
                    {
                        // Get the next character entity.
                        index = index + characterEntityXML.Length;
                    }
                    index = xml.IndexOf(startString, index);
                } // Finished with a file full of unfixed entities.

                // Write the contents of the string to the file.
                System.IO.StreamWriter filestream = System.IO.File.CreateText(outputFilename);
                filestream.Write(xml);
                filestream.Close();
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
