using System;
using System.Collections.ObjectModel;
using System.Xml;
using Zalsalin.XMLHTMLConversion;
using Zalsalin.XMLHTMLConversion.CSS;

#pragma warning disable 1584,1711,1572,1581,1580

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
	/// <summary>
	/// Selector for elements that are descendants of named ancestor elements (not necessarily parent elements)
	/// </summary>
	public class DescendantSelector : BaseSelector
	{
		/// <summary>
		/// The name of the ancestor element which this selector will select. It can either be an element name (such as div),
		/// or the wildcard '*'
		/// </summary>
		private string    ancestor;

		/// <summary>
		/// Create a new DescendantSelector object with the specified ancestor element and chained selector
		/// </summary>
		/// <param name="_ancestor">The name of the ancestor element which this selector will select. It can either be an element name (such as div), or the wildcard '*'</param>
		/// <param name="_chainedSelector">A BaseSelector object to chain to this object - can be null</param>
		public DescendantSelector(string _ancestor, BaseSelector _chainedSelector, Collection<BaseRefiningSelector> _refinerList)
		{
			this.ancestor = _ancestor;
			this.chainedSelector = _chainedSelector;
			this.refiningSelectors = _refinerList;
		}


		/// <summary>
		/// Determines whether the passed element is selected by this selector. 
		/// </summary>
		/// <param name="passedElement">The XmlElement object to be tested for selection by this selector</param>
		/// <returns>True if the passedElement is selected by this selector. False otherwise</returns>
		public override bool IsElementSelected(XmlElement baseElement, XmlElement passedElement)
		{
			// Each ancestor with the right name is tried, nearest first, with the refiners and the
			// rest of the chain; a failure there goes on to farther ancestors.
			for(XmlNode currentAncestorNode=passedElement.ParentNode; currentAncestorNode != null && currentAncestorNode.NodeType == XmlNodeType.Element; currentAncestorNode = currentAncestorNode.ParentNode)
			{
				if(this.ancestor.Equals("*") || this.ancestor.Length == 0 || currentAncestorNode.Name.Equals(this.ancestor))
				{
					XmlElement currentAncestorElement = (XmlElement)currentAncestorNode;
					if (RefinersSelect(currentAncestorElement) &&
						(chainedSelector == null || chainedSelector.IsElementSelected(baseElement, currentAncestorElement)))
					{
						return true;
					}
				}
			}

			return false;
		}

	}
}
