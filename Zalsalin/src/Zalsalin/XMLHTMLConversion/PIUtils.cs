/*
 * Manages processing instructions that serve as markers in XML trees. AddUniquePIsToAllElements
 * gives each element an element-ID marker holding a new GUID as its first child.
 * GetListOfZalsalinReviewIDsFromPIs later collects those markers into a table, and
 * RemoveZalsalinPIs strips them and restores elements that were in empty form.
 * InsertEntityAttributesFromPIs separately turns entity-ID markers into attributes on the element
 * they belong to. Every method changes the given tree in place and recurses through child
 * elements.
 */
using System;
using System.Collections;
using System.Xml;
using BralaRen.Compare;

namespace Zalsalin.XMLHTMLConversion
{
    public class PIUtils
    {
        /// <summary>
        /// For ele and each descendant element, copies the data of one entity-ID instruction into
        /// an attribute of the same name and removes the instruction. The instruction is sought
        /// among ele's children first. If none is found, an empty-form element takes it from its
        /// next sibling and any other element from its previous sibling. At most one instruction is
        /// used per element.
        /// </summary>
        public static void InsertEntityAttributesFromPIs(XmlDocument doc, XmlElement ele)
        {
            bool bFoundUnresolvedEntity = true;
            if (ele.HasChildNodes)
            {
                for (int i = 0; i < ele.ChildNodes.Count; i++)
                {
                    XmlNode n = ele.ChildNodes[i];

                    if (n.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction pi = (XmlProcessingInstruction)n;
                        if (pi.Target == ComparisonUtilities.zalsalinEntityIDType)
                        {
                            if (bFoundUnresolvedEntity)
                            {
                                XmlAttribute entityAttribute = doc.CreateAttribute(ComparisonUtilities.zalsalinEntityIDType);
                                entityAttribute.Value = pi.Data;
                                ele.Attributes.Append(entityAttribute);
                                bFoundUnresolvedEntity = false;

                                ele.RemoveChild(pi);
                                // Leaving right after RemoveChild stops the index walk from
                                // running over the shifted child list; any further entity
                                // instructions among the children stay in place.
                                break;
                            }
                        }
                    }
                }
            }

            if (bFoundUnresolvedEntity)
            {
                if (ele.IsEmpty)
                {
                    if (ele.NextSibling != null &&
                        ele.NextSibling.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction pi = (XmlProcessingInstruction)ele.NextSibling;
                        if (pi.Target == ComparisonUtilities.zalsalinEntityIDType)
                        {
                            XmlAttribute entityAttribute = doc.CreateAttribute(ComparisonUtilities.zalsalinEntityIDType);
                            entityAttribute.Value = pi.Data;
                            ele.Attributes.Append(entityAttribute);

                            pi.ParentNode.RemoveChild(pi);
                        }
                    }
                }
                else if (ele.PreviousSibling != null &&
                    ele.PreviousSibling.NodeType == XmlNodeType.ProcessingInstruction)
                {
                    XmlProcessingInstruction pi = (XmlProcessingInstruction)ele.PreviousSibling;
                    if (pi.Target == ComparisonUtilities.zalsalinEntityIDType)
                    {
                        XmlAttribute entityAttribute = doc.CreateAttribute(ComparisonUtilities.zalsalinEntityIDType);
                        entityAttribute.Value = pi.Data;
                        ele.Attributes.Append(entityAttribute);

                        pi.ParentNode.RemoveChild(pi);
                    }
                }

            }

                    
            if (ele.HasChildNodes)
            {
                // Walked by sibling, since a child removes the entity PI before or after it.
                for (XmlNode child = ele.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        XmlElement e = (XmlElement)child;
                        InsertEntityAttributesFromPIs(doc, e);
                    }
                }
            }
        }
        
        /// <summary>
        /// Walks children before their parent, then gives ele an element-ID instruction unless one
        /// is already among its direct children, so a repeated call adds no second marker.
        /// </summary>
        public static void AddUniquePIsToAllElements(XmlDocument doc, XmlElement ele)
        {
            for(XmlNode n = ele.FirstChild; n != null; n = n.NextSibling) 
            {
		        if (n.NodeType == XmlNodeType.Element) 
		        {
                    XmlElement e = (XmlElement)n;
                    AddUniquePIsToAllElements(doc, e);		
		        }
	        }

	        if (ContainsPI(ele) == false)
	        {
                InsertPI(doc, ele);
	        }
        }

        /// <summary>
        /// Checks direct children only; deeper instructions belong to other elements.
        /// </summary>
        private static bool ContainsPI(XmlElement ele)
        {
            if (ele.HasChildNodes)
            {
                for (int i = 0; i < ele.ChildNodes.Count; i++)
                {
                    XmlNode n = ele.ChildNodes[i];

                    if (n.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction pi = (XmlProcessingInstruction)n;
                        if (pi.Target == ComparisonUtilities.zalsalinElementIDType)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static void InsertPI(XmlDocument doc, XmlElement ele)
        {
            // Guid.ToString() gives the 36-character hyphenated form, which becomes the
            // instruction's data.
            Guid guid = System.Guid.NewGuid();
            XmlProcessingInstruction pi = doc.CreateProcessingInstruction(ComparisonUtilities.zalsalinElementIDType, guid.ToString());

            if (ele.HasChildNodes)
            {
                ele.InsertBefore(pi, ele.FirstChild);
            }
            else
            {
				// Appending a child takes the element out of short form, so this attribute records
				// the empty state for RemoveZalsalinPIs to restore.
				if(ele.IsEmpty)
				{
					XmlAttribute attEmpty = doc.CreateAttribute("Zalsalin.EmptyElement");
					attEmpty.Value = "yes";
					ele.Attributes.Append(attEmpty);
				}
                ele.AppendChild(pi);
            }

        }

        /// <summary>
        /// Removes element-ID and entity-ID instructions from the children of element and,
        /// recursively, of every descendant. After a removal, an element whose empty marker
        /// attribute is "yes" is put back into short form and the attribute is dropped. A null
        /// element does nothing.
        /// </summary>
        public static void RemoveZalsalinPIs(XmlElement element)
        {
            if (element != null)
            {
                XmlNode child = element.FirstChild;
                while (child != null)
                {
                    XmlProcessingInstruction deletePi = null;
                    if (child.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction pi = (XmlProcessingInstruction)child;
                        if (pi.Target == ComparisonUtilities.zalsalinElementIDType ||
                            pi.Target == ComparisonUtilities.zalsalinEntityIDType)
                        {
                            deletePi = pi;
                        }
                    }
                    else if (child.NodeType == XmlNodeType.Element)
                    {
                        XmlElement childElement = (XmlElement)child;
                        RemoveZalsalinPIs(childElement);
                    }

                    // The next sibling is read before the removal below, because the removed node
                    // no longer links to it.
                    child = child.NextSibling;

                    if (deletePi != null)
                    {
                        element.RemoveChild(deletePi);
						string attEmpty = element.GetAttribute("Zalsalin.EmptyElement");
						if(attEmpty != null && 
							attEmpty == "yes")
						{
							// Setting IsEmpty to true removes every remaining child of the
							// element, not only the instruction.
							element.IsEmpty = true;
							element.Attributes.RemoveNamedItem("Zalsalin.EmptyElement");
						}
                    }
                }
            }
        }

        /// <summary>
        /// Adds one entry for each element-ID instruction in element's tree, keyed by the
        /// instruction's data and holding the element whose child it is. Hashtable.Add throws
        /// ArgumentException on a key already present, so a duplicate marker, or a table that
        /// already holds one of these keys, ends the walk with an exception.
        /// </summary>
        public static void GetListOfZalsalinReviewIDsFromPIs(XmlElement element, ref Hashtable reviewIDs)
        {
            if (element != null)
            {
                for (XmlNode child = element.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.NodeType == XmlNodeType.ProcessingInstruction)
                    {
                        XmlProcessingInstruction pi = (XmlProcessingInstruction)child;
                        if (pi.Target == ComparisonUtilities.zalsalinElementIDType)
                        {
                            reviewIDs.Add(pi.Data, element);
                        }
                    }
                    else if (child.NodeType == XmlNodeType.Element)
                    {
                        XmlElement childElement = (XmlElement)child;
                        GetListOfZalsalinReviewIDsFromPIs(childElement, ref reviewIDs);
                    }
                }
            }
        }
    }
}
