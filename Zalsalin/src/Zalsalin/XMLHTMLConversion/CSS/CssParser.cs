using System;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;

using Zalsalin.XMLHTMLConversion.CSS.Selector;

namespace Zalsalin.XMLHTMLConversion.CSS
{
    class CssParser
    {
        private int lastStyleNumber = 0;

        public int LastStyleNumber
        {
            get { return lastStyleNumber; }
            set { lastStyleNumber = value; }
        }

        /// <summary>
        /// Returns false with errors set when the file is missing or any exception occurs. Rules
        /// added before an exception stay in _rules, and _rules is appended to, never cleared.
        /// </summary>
        public bool ParseRules(string cssFileName, ref Collection<CssRule> _rules, ref string  errors)
        {
            string content = "";
            try
            {
                if (!File.Exists(cssFileName))
                {
                    errors = "File " + cssFileName + " not found while trying to parse CSS file";
                    return false;
                }

                using (StreamReader streamReader = new StreamReader(cssFileName))
                {
                    StringBuilder builder = new StringBuilder();
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        // ReadLine drops the line endings, so each line gets '\n' back, which
                        // RemoveAllComments later turns into a space.
                        builder.Append(line).Append('\n');
                    }
                    content = builder.ToString();
                }
                content = RemoveAllComments(content);

                // i numbers the blocks from 1. lastIndex marks the '}' that closed the previous
                // block and starts at -1, so the first selector text begins at index 0.
                int i = 1;
                int lastIndex = -1;

                int firstOpenBrace = content.IndexOf('{');
                while (firstOpenBrace > -1)
                {
                    // Example: "p, h1 { color: red }" gives selectorString "p, h1" and
                    // styleRuleString "{ color: red }", with both braces kept.
                    string selectorString = content.Substring(lastIndex + 1, firstOpenBrace - (lastIndex + 1)).Trim();
                    lastIndex = content.IndexOf('}', firstOpenBrace);
                    // An opening brace with no closing brace ends the walk, and blocks parsed
                    // before it are kept with a true result.
                    if (lastIndex == -1)
                    {
                        // in case we have a broken cased
                        break;
                    }
                    string styleRuleString = content.Substring(firstOpenBrace, lastIndex - firstOpenBrace + 1);



                    string key = "S" + i.ToString();

                    ++i;

                    Collection<string> selectors = GetSelectors(selectorString);
                    for (int x = 0; x < selectors.Count; x++)
                    {
                        BaseSelector selector = SelectorFactory.CreateSelector(selectors[x]);
                        CssRule newRule = new CssRule(selector, key, styleRuleString);
                        _rules.Add(newRule);
                    }
                    // The search resumes at the closing brace just found, so the next selector
                    // text starts right after it.
                    firstOpenBrace = content.IndexOf('{', lastIndex);

                }
                // After three blocks i is 4, and with no blocks it stays 1.
                this.LastStyleNumber = i;
                return true;
            }
            catch (Exception ex)
            {
                errors = "Error while parsing CSS file for rules " + cssFileName + ". " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Works as a two-state scanner, so a comment left open runs to the end and drops all
        /// remaining text.
        /// </summary>
        private string RemoveAllComments(string input)
        {
            StringBuilder builder = new StringBuilder();
            bool inComment = false;
            string removeList = "\n\r\t";

            for (int i = 0; i < input.Length; ++i)
            {
                //strings are broken down one character at a time
                if (inComment)
                {
                    if ((input[i] == '*') && (i + 1 < input.Length) && (input[i + 1] == '/'))
                    {
                        inComment = false;
                        // Steps past the '/' of the closing pair as well.
                        ++i; //skip next chracter
                    }
                }
                else
                {
                    if ((input[i] == '/') && (i + 1 < input.Length) && (input[i + 1] == '*'))
                    {
                        inComment = true;
                    }
                    else if (removeList.IndexOf(input[i]) > -1)
                    {
                        // Each such character becomes its own space, so "a\r\nb" becomes "a  b"
                        // with two spaces.
                        builder.Append(" ");   
                    }
                    else
                    {
                        builder.Append(input[i]);
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Splits on commas and trims each part. RemoveEmptyEntries only drops empty parts, so "h1,
        /// , h2" gives "h1", "" and "h2".
        /// </summary>
        private Collection<string> GetSelectors(string selectorString)
        {
            Collection<string> selectors = new Collection<string>();
            string[] selectorList = selectorString.Split((",").ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < selectorList.Length; ++i)
            {
                selectors.Add(selectorList[i].Trim());
            }
            return selectors;
        }
    }
}
