/*
 * Turns a simple selector string into a list of BaseRefiningSelector objects, the type
 * TypeSelector and AdjacentSelector take as refiners. ParseRefiningSelectors trims the input and
 * adds one refiner per readable bracketed attribute test, left to right. It then adds a
 * FirstChildRefiningSelector when the text ends in :first-child. ParseSingleAttributeSelector
 * picks the refiner class by operator: ~= for a space-separated word, |= for a hyphen prefix,
 * plain = for an exact value, and no = for presence. Brackets it cannot read are skipped without
 * any error, so the list can be shorter than the number of brackets.
 */
using System;


using System.Collections.ObjectModel;


namespace Zalsalin.XMLHTMLConversion.CSS.Selector
{
    public class RefiningSelectorFactory
    {
        public RefiningSelectorFactory()
        {
        }

        /// <summary>
        /// Input with no '[' and no :first-child ending gives an empty list, never null.
        /// </summary>
        public Collection<BaseRefiningSelector> ParseRefiningSelectors(string _selector)
        {
            Collection<BaseRefiningSelector> output = new Collection<BaseRefiningSelector>();

            //we can assume this is now no ws
            _selector = _selector.Trim();


            //parse all attributes
            //[rev]
            //[rev="aaa"]
            //[rev~="aaa"]
            //[rev|="aaa"]
            ParseAttributeRefiningSelectors(_selector, ref output);

            //parse psuedo elements
            //:first-child
            ParsePseudoClassRefiningSelectors(_selector, ref output);

            return output;
        }

        /// <summary>
        /// Hands on the text between each '[' and the next ']', brackets excluded. Example:
        /// a[rel][href="x"] yields rel, then href="x". A '[' with no later ']' ends the scan, and
        /// refiners already added are kept.
        /// </summary>
        private void ParseAttributeRefiningSelectors(string _selector, ref Collection<BaseRefiningSelector> _selectorlist)
        {
            int firstBracket = _selector.IndexOf('[');
            while (firstBracket > -1)
            {
                int endBracket = _selector.IndexOf(']', firstBracket);
                if (endBracket < 0)
                {
                    firstBracket = -1;
                    return;
                }
                string selector = _selector.Substring(firstBracket + 1, endBracket - firstBracket - 1);
                ParseSingleAttributeSelector(selector, ref _selectorlist);
                firstBracket = _selector.IndexOf('[', endBracket);
            }
        }

        /// <summary>
        /// ~= is tested before |=, and both before =, because each two-character operator also
        /// contains '='. In each branch the name is the trimmed text before the operator, and the
        /// value is the text between the first two double quotes. Example: lang |= "en" gives name
        /// lang and value en.
        /// </summary>
        private void ParseSingleAttributeSelector(string _selector, ref Collection<BaseRefiningSelector> _selectorlist)
        {
            _selector = _selector.Trim();
            if (_selector.IndexOf("~=") > -1)
            {
                int indexEqual = _selector.IndexOf("~=");
                if (indexEqual > -1)
                {
                    // An operator at position 0 leaves no attribute name, so the bracket is
                    // dropped.
                    if (indexEqual < 1) //[=aaa]
                    {
                        return;
                    }
                    // firstQuote below 1 also rejects unquoted and single-quoted values, so
                    // [type=text] and [type='text'] add nothing.
                    int firstQuote = _selector.IndexOf("\"");
                    if (firstQuote < 1)
                    {
                        return;
                    }
                    int secondQuote = _selector.IndexOf("\"", firstQuote + 1);
                    if (secondQuote <= firstQuote)
                    {
                        return;
                    }
                    string attribute = _selector.Substring(0, indexEqual);
                    attribute = attribute.Trim();
                    // The quoted value is kept untrimmed, so [a=" x"] only matches a value that
                    // keeps its leading space.
                    string attributeValue = _selector.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
                    AttributeMatchRefiner amr = new Zalsalin.XMLHTMLConversion.CSS.Selector.AttributeMatchRefiner(attribute, attributeValue);
                    _selectorlist.Add(amr);
                    return;
                }

            }
            else if (_selector.IndexOf("|=") > -1)
            {
                int indexEqual = _selector.IndexOf("|=");
                if (indexEqual > -1)
                {
                    if (indexEqual < 1)   //[=aaa
                    {
                        return;
                    }
                    int firstQuote = _selector.IndexOf("\"");
                    if (firstQuote < 1)
                    {
                        return;
                    }
                    int secondQuote = _selector.IndexOf("\"", firstQuote + 1);
                    if (secondQuote <= firstQuote)
                    {
                        return;
                    }
                    string attribute = _selector.Substring(0, indexEqual);
                    attribute = attribute.Trim();
                    string attributeValue = _selector.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
                    AttributeStartRefiner asr = new Zalsalin.XMLHTMLConversion.CSS.Selector.AttributeStartRefiner(attribute, attributeValue);
                    _selectorlist.Add(asr);
                    return;
                }
            }
            else
            {
                int indexEqual = _selector.IndexOf("=");
                if (indexEqual > -1)
                {
                    if (indexEqual < 1)   //[=aaa
                    {
                        return;
                    }
                    int firstQuote = _selector.IndexOf("\"");
                    if (firstQuote < 1)
                    {
                        return;
                    }
                    int secondQuote = _selector.IndexOf("\"", firstQuote + 1);
                    if (secondQuote <= firstQuote)
                    {
                        return;
                    }
                    string attribute = _selector.Substring(0, indexEqual);
                    attribute = attribute.Trim();
                    string attributeValue = _selector.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
                    AttributeValueRefiner avr = new Zalsalin.XMLHTMLConversion.CSS.Selector.AttributeValueRefiner(attribute, attributeValue);
                    _selectorlist.Add(avr);
                    return;
                }
                else
                {
                    // With no '=' the whole trimmed bracket text becomes the name, so [rev] tests
                    // for rev. An empty [] adds a refiner with an empty name.
                    AttributePresentRefiner apr = new Zalsalin.XMLHTMLConversion.CSS.Selector.AttributePresentRefiner(_selector);
                    _selectorlist.Add(apr);
                }

            }
        }

        private void ParsePseudoClassRefiningSelectors(string _selector, ref Collection<BaseRefiningSelector> _selectorlist)
        {
            // Trailing spaces, '+' and '>' are removed first, so "li:first-child >" still counts.
            // :first-child anywhere but the end, as in li:first-child[rel], adds nothing.
            if (_selector.TrimEnd(' ', '+', '>').EndsWith(":first-child"))
            {
                _selectorlist.Add(new Zalsalin.XMLHTMLConversion.CSS.Selector.FirstChildRefiningSelector());
            }
        }
    }
}
