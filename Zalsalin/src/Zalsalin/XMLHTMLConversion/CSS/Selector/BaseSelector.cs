/*
 * Tests whether an XmlElement matches a chain of selectors. A selector holds refiners for the
 * element at its place in the chain, and may hold a chained selector for the next step.
 * ChildSelector steps to the parent, requires the parent's name and refiners to match, then
 * continues from that parent. Specificity sums one per link in the chain plus each refiner's own
 * value.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
	public abstract class BaseSelector
	{
		/// <summary>
		/// The next link, which is given the element this link moved to; in ChildSelector a null
		/// link ends the chain with a match.
		/// </summary>
		protected BaseSelector chainedSelector;
		protected Collection<BaseRefiningSelector> refiningSelectors;

		/// <summary>
		/// For example, a two-link chain with no refiners scores 1 + 1 = 2.
		/// </summary>
		public int GetSpecificity()
		{
			int specificity = 1;

			if (refiningSelectors != null)
			{
				foreach (BaseRefiningSelector refinerSelector in refiningSelectors)
				{
					specificity = specificity + refinerSelector.GetSpecificity();
				}
			}

			if (chainedSelector != null)
			{
				specificity = specificity + chainedSelector.GetSpecificity();
			}

			return specificity;
		}

		abstract public bool IsElementSelected(XmlElement baseElement, XmlElement passedElement);

		/// <summary>
		/// True when every refiner of this selector accepts the element at this selector's place in
		/// the chain.
		/// </summary>
		protected bool RefinersSelect(XmlElement element)
		{
			foreach (BaseRefiningSelector refiner in refiningSelectors)
			{
				if (!refiner.IsElementSelected(element))
				{
					return false;
				}
			}
			return true;
		}
	}

	public class ChildSelector : BaseSelector
	{
		private String parentName;

		public ChildSelector(String _parent, BaseSelector _chainedSelector, Collection<BaseRefiningSelector> _refinerList)
		{
			parentName = _parent;
			chainedSelector = _chainedSelector;
			refiningSelectors = _refinerList;
		}

		/// <summary>
		/// Refiners are tested against the parent, the element at this point in the chain.
		/// </summary>
		public override bool IsElementSelected(XmlElement baseElement, XmlElement passedElement)
		{
			// see if this has a parent that matches
			XmlNode anElementNode = passedElement.ParentNode;
			if (anElementNode != null && anElementNode.NodeType == XmlNodeType.Element && RefinersSelect((XmlElement)anElementNode))
			{
				// An empty or "*" name accepts a parent of any name; otherwise the parent's name
				// must match exactly.
				if (parentName == "*" || parentName.Length == 0)
				{
					XmlElement newElement = (XmlElement)anElementNode;
					if (chainedSelector != null)
						return chainedSelector.IsElementSelected(baseElement, newElement);

					return true;
				}
				else if (anElementNode.Name == parentName)
				{
					XmlElement newElement = (XmlElement)anElementNode;
					if (chainedSelector != null)
						return chainedSelector.IsElementSelected(baseElement, newElement);

					return true;
				}
			}
			
			return false;
		}
	}
}
