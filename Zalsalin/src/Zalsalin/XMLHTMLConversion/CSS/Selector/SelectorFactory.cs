using System;
using System.Collections;
using System.Collections.ObjectModel;

namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
	public class SelectorFactory
	{
		/// <summary>
		/// Splits on the combinators ' ', '+' and '&gt;' but not inside [...]. Each part keeps its
		/// trailing combinator, which picks the selector type. Parts are chained left to right, so
		/// each new selector wraps the one before it.
		/// </summary>
		public static BaseSelector CreateSelector(string _selector)
		{
			// Runs of white space (line breaks become spaces) count as one descendant combinator.
			string selector = System.Text.RegularExpressions.Regex.Replace(_selector.Trim(), @"\s+", " ");

			// Removes spaces around '>' and '+' so that "a > b" does not also split on the spaces
			// as descendant combinators.
			selector = selector.Replace(" >", ">").Replace("> ", ">").Replace(" +", "+").Replace("+ ", "+");

			ArrayList individualSelectors = new ArrayList();
			int startPos = 0;
			bool inAttributeSelectorRefiner = false;
			for (int i = 0; i < selector.Length; ++i)
			{
				if (inAttributeSelectorRefiner)  // we want to skip spacers and selector characters if we are in an attribute selector
				{
					if (selector[i] == ']')
						inAttributeSelectorRefiner = false;
					continue;
				}

				char aChar = selector[i];
				// check to see if this is the beginning of an attribute selector
				if (aChar == '[')
				{
					inAttributeSelectorRefiner = true;
					continue;
				}

				// if we aren't in an attribute selector, check to see if this is a space or a selector
				if (aChar == ' ' || aChar == '+' || aChar =='>')
				{
					// The piece includes the combinator character. For example, "div>p" gives
					// "div>" and "p".
					string aSelector = selector.Substring(startPos, i - startPos + 1);
					individualSelectors.Add(aSelector);
					startPos = i + 1;
				}
			}
			string lastSelector = selector.Substring(startPos);
			// A selector that ends with a combinator leaves no last piece.
			if (lastSelector.Length > 0)
			{
				individualSelectors.Add(lastSelector);
			}

			BaseSelector retSelector = null;
            char[] IdentifyToken = new char[] { ' ', '+', '>', ':', '[' };

            RefiningSelectorFactory refSelectorFactory = new RefiningSelectorFactory();
			for (int i = 0; i < individualSelectors.Count; ++i)
			{
				String theSelector = (String)individualSelectors[i];
                Collection<BaseRefiningSelector> refiningSelectorCollection = refSelectorFactory.ParseRefiningSelectors(theSelector);

                // Check for element name or id CSS selector pattern targets.
                string elementName;
                int pos = theSelector.IndexOfAny(IdentifyToken);
                // When pos is 0 the part starts with a token. That happens for ":" or "[", or for
                // a bare combinator produced by two spaces in a row.
                if (pos > 0)
                    elementName = theSelector.Substring(0, pos);
                else
                {
                    // If the selector starts with an attribute or pseudo-class refinement,
                    // we don't want to set the element name.
                    elementName = theSelector.Trim();
                    if (elementName.Substring(0, 1) == "[" || elementName.Substring(0, 1) == ":")
                        elementName = "";
                }

                switch (theSelector.Substring(theSelector.Length - 1))
                {
                    case "+":
                        retSelector = new AdjacentSelector(elementName, retSelector, refiningSelectorCollection);
                        break;
                    case ">":
                        retSelector = new ChildSelector(elementName, retSelector, refiningSelectorCollection);
                        break;
                    case " ":
                        retSelector = new DescendantSelector(elementName, retSelector, refiningSelectorCollection);
                        break;
                    default:
                        retSelector = new TypeSelector(elementName, retSelector, refiningSelectorCollection);
                        break;
                }
			}

			return retSelector;
		}
	}
}
