/*
 * Compares two strings word by word and renders the differences. Compare splits both strings on
 * spaces and numbers each distinct word. A recursive longest-common-subsequence pass then flags
 * the words left out of the common sequence, cutting each range at the point
 * ShortestMiddleSnake.SMS returns. Compare then walks both lists together and groups consecutive
 * words into runs marked Old, New or Removed. That ComparedWord list feeds the renderers, which
 * write it as DOM nodes in place of one text node, as a tagged string, as an HTML page, or as a
 * string whose adjacent runs share one tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace BralaRen.Compare
{
    class ZalsalinStringComparer
    {
        public ZalsalinStringComparer()
        {
        }

        /// <summary>
        /// Replaces oldTextNode with one node per non-empty group. Each node goes in just before
        /// oldTextNode, so the nodes end up in list order. Old groups become plain text. New and
        /// Removed groups become an element named newElementTag or replacedElementTag, which
        /// carries the match-type attribute set to "yes" and holds the text. oldTextNode must have
        /// a parent. Any exception, that case included, puts its message in errors and returns
        /// false, and nodes inserted before the failure stay where they are.
        /// </summary>
        public static bool ReplaceTextInDOM(List<ComparedWord> wordList, XmlText oldTextNode, string newElementTag, string replacedElementTag, ref string errors)
        {
            try
            {
                for (int i = 0; i < wordList.Count; i++)
                {
                    ComparedWord comparedWord = wordList[i];

                    // A null or empty group adds neither a node nor its own separator.
                    if (comparedWord.Word != null &&
                        comparedWord.Word.Length > 0)
                    {
                        // Groups after the first are separated by a space, as in the string comparisons.
                        if (i > 0)
                        {
                            oldTextNode.ParentNode.InsertBefore(oldTextNode.OwnerDocument.CreateTextNode(" "), oldTextNode);
                        }
                        // An origin outside these three cases inserts nothing beyond the separator
                        // space already added.
                        switch (comparedWord.Origin)
                        {
                            case WordOrigin.Old:
                                XmlText compareText = oldTextNode.OwnerDocument.CreateTextNode(comparedWord.Word);
                                oldTextNode.ParentNode.InsertBefore(compareText, oldTextNode);
                                break;

                            case WordOrigin.New:
                                XmlElement newElement = oldTextNode.OwnerDocument.CreateElement(newElementTag);

                                XmlAttribute changedAttribute = oldTextNode.OwnerDocument.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                changedAttribute.Value = "yes";
                                newElement.Attributes.Append(changedAttribute);

                                XmlText text = oldTextNode.OwnerDocument.CreateTextNode(comparedWord.Word);
                                newElement.InsertBefore(text, newElement.FirstChild);
                                oldTextNode.ParentNode.InsertBefore(newElement, oldTextNode);
                                break;

                            case WordOrigin.Removed:
                                {
                                    XmlElement replacedElement = oldTextNode.OwnerDocument.CreateElement(replacedElementTag);

                                    XmlAttribute removedAttribute = oldTextNode.OwnerDocument.CreateAttribute(ComparisonUtilities.zalsalinCompareMatchType);
                                    removedAttribute.Value = "yes";
                                    replacedElement.Attributes.Append(removedAttribute);

                                    XmlText deleteText = oldTextNode.OwnerDocument.CreateTextNode(comparedWord.Word);
                                    replacedElement.InsertBefore(deleteText, replacedElement.FirstChild);
                                    oldTextNode.ParentNode.InsertBefore(replacedElement, oldTextNode);
                                }
                                break;

                            default:
                                break;
                        }
                    }
                }

                // The original is removed last because it is the insertion anchor for every group
                // above.
                oldTextNode.ParentNode.RemoveChild(oldTextNode);
            }
            catch (Exception ex)
            {
                errors = "Error while calling ReplaceTextInDOM: " + ex.Message;
                return false;
            }
            // errors is written only on failure; on this path it keeps whatever the caller passed
            // in.
            return true;
        }

        /// <summary>
        /// Writes the groups to xmlComparison separated by single spaces. New groups are wrapped in
        /// addedBeginTag and addedEndTag, Removed groups in deletedBeginTag and deletedEndTag, and
        /// Old groups are written bare. Example with "&lt;ins&gt;"/"&lt;/ins&gt;" and
        /// "&lt;del&gt;"/"&lt;/del&gt;": Old "a", Removed "b", New "d" gives "a
        /// &lt;del&gt;b&lt;/del&gt; &lt;ins&gt;d&lt;/ins&gt;". On an exception xmlComparison is
        /// left unchanged and false is returned.
        /// </summary>
        public static bool CreateXMLStringComparison(List<ComparedWord> wordList, string addedBeginTag, string addedEndTag, string deletedBeginTag, string deletedEndTag, ref string xmlComparison, ref string errors)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < wordList.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" ");
                    }

                    ComparedWord comparedWord = wordList[i];

                    switch (comparedWord.Origin)
                    {
                        case WordOrigin.Old:
                            sb.Append(comparedWord.Word);
                            break;

                        case WordOrigin.New:
                            sb.Append(addedBeginTag);
                            sb.Append(comparedWord.Word);
                            sb.Append(addedEndTag);
                            break;

                        case WordOrigin.Removed:
                            sb.Append(deletedBeginTag);
                            sb.Append(comparedWord.Word);
                            sb.Append(deletedEndTag);
                            break;

                        // An unknown origin writes no text, though the space before it has already
                        // been appended.
                        default:
                            break;
                    }

                }

                xmlComparison = sb.ToString();

            }
            catch (Exception ex)
            {
                errors = "Error while calling ReplaceTextInDOM: " + ex.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds a whole HTML page with one span per group. Old groups get a fixed black-on-white
        /// style, and New and Removed groups get the style strings from ComparisonUtilities. On an
        /// exception errors gets the message and false is returned.
        /// </summary>
        public static bool CreateHtmlStringComparison(List<ComparedWord> wordList, ref string htmlComparison, ref string errors)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<html><body style='font-family: Arial Unicode MS;'>");
                for (int i = 0; i < wordList.Count; i++)
                {
                    if (i > 0)
                    {
                        // A non-breaking space entity separates groups, so a rendered line never
                        // breaks between two groups.
                        sb.Append("&nbsp;");
                    }

                    ComparedWord comparedWord = wordList[i];

                    switch (comparedWord.Origin)
                    {
                        case WordOrigin.Old:
                            sb.Append("<span style='text-decoration: none; color: black; background-color: white;'>");
                            break;

                        case WordOrigin.New:
                            sb.Append("<span style='" + ComparisonUtilities.zalsalinCompareAddStyles + "'>");
                            break;

                        case WordOrigin.Removed:
                            sb.Append("<span style='" + ComparisonUtilities.zalsalinCompareRemoveStyles + "'>");
                            break;

                    }

                    sb.Append(comparedWord.Word);
                    sb.Append("</span>");

                }
                sb.Append("</body></html>");

                htmlComparison = sb.ToString();

            }
            catch (Exception ex)
            {
                errors = "Error while calling ReplaceTextInDOM: " + ex.Message;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Builds a string in which consecutive groups of one origin share one element. A tag opens
        /// when the origin changes to New or Removed, and closes when the origin changes away or
        /// the list ends; Old text stays untagged. Example with "ins" and "del": Old "a", New "b",
        /// New "c", Removed "d" gives "a &lt;ins&gt;b c &lt;/ins&gt;&lt;del&gt;d&lt;/del&gt;". The
        /// separating space falls inside the open element. An empty list gives "".
        /// </summary>
        public static string GetOutputString(List<ComparedWord> wordList, string newTagName, string removedTagName)
        {
            StringBuilder sb = new StringBuilder();

            // Starting as Old means nothing needs closing before the first group, and a leading
            // Old group opens no tag.
            WordOrigin lastOrigin = WordOrigin.Old;
            for (int i = 0; i < wordList.Count; i++)
            {
                ComparedWord comparedWord = wordList[i];

                // Close the previous element only when leaving a New or Removed run; an Old run
                // has nothing to close.
                if (comparedWord.Origin != lastOrigin &&
                    lastOrigin != WordOrigin.Old)
                {
                    sb.Append("</");

                    switch (lastOrigin)
                    {
                        case WordOrigin.New:
                            sb.Append(newTagName);
                            break;

                        case WordOrigin.Removed:
                            sb.Append(removedTagName);
                            break;

                    }

                    sb.Append(">");
                }

                if (comparedWord.Origin != lastOrigin)
                {
                    switch (comparedWord.Origin)
                    {
                        case WordOrigin.New:
                            sb.Append("<" + newTagName + ">");
                            break;

                        case WordOrigin.Removed:
                            sb.Append("<" + removedTagName + ">");
                            break;

                    }

                }

                sb.Append(comparedWord.Word);
                // No space follows the last group, so the output never ends with a separator.
                if (i < wordList.Count - 1)
                {
                    sb.Append(" ");
                }

                lastOrigin = comparedWord.Origin;
            }

            // Close the run still open at the end; when the last group is Old, nothing is open.
            if (lastOrigin == WordOrigin.New)
            {
                sb.Append("</" + newTagName + ">");
            }
            else if (lastOrigin == WordOrigin.Removed)
            {
                sb.Append("</" + removedTagName + ">");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sets DataA.modified and DataB.modified for the entries in [LowerA,UpperA) and
        /// [LowerB,UpperB) that fall outside the common subsequence. The common prefix and suffix
        /// are trimmed first. If one range is then empty, every entry left in the other is flagged.
        /// Otherwise SMS supplies a split point (x,y) and both sides are solved recursively.
        /// Example: A=[1,2], B=[1,2,5]; the prefix loop consumes all of A, LowerA equals UpperA,
        /// and only B[2] is flagged.
        /// </summary>
        private static void LongestCommonSubsequence(DiffData DataA, int LowerA, int UpperA, DiffData DataB, int LowerB, int UpperB)
        {
            //
            // Find the common prefix based on the hashes of each segment
            //
            while (LowerA < UpperA && LowerB < UpperB && DataA.data[LowerA] == DataB.data[LowerB])
            {
                //
                // Ignore common prefix
                //
                LowerA++; LowerB++;
            }
            //
            // Find the common suffix based on the hashes of each segment
            //
            while (LowerA < UpperA && LowerB < UpperB && DataA.data[UpperA - 1] == DataB.data[UpperB - 1])
            {
                //
                // Ignore common suffix
                //
                UpperA--; UpperB--;
            }

            if (LowerA == UpperA)
            {
                //
                // There is nothing left on SegmentA , it must have been deleted wholesale
                //
                while (LowerB < UpperB)
                    DataB.modified[LowerB++] = true;
            }
            else if (LowerB == UpperB)
            {
                //
                // There is nothing left on SegmentB, so it must have been inserted wholesale
                //
                while (LowerA < UpperA)
                    DataA.modified[LowerA++] = true;
            }
            else
            {
                //
                // A non-trivial in the middle so find it and recurse
                //
                SMSRD smsrd = ShortestMiddleSnake.SMS(DataA, LowerA, UpperA, DataB, LowerB, UpperB);

                // The first call covers the entries before (x,y) and the second those from (x,y)
                // on, so together they cover the whole trimmed range.
                LongestCommonSubsequence(DataA, LowerA, smsrd.x, DataB, LowerB, smsrd.y);
                LongestCommonSubsequence(DataA, smsrd.x, UpperA, DataB, smsrd.y, UpperB);
            }
        } //LongestCommonSubsequence

        /// <summary>
        /// Returns a new list without null or empty entries, in the same order. Split(' ') yields
        /// an empty entry for each extra space, so "a  b" gives "a", "", "b" and comes back as "a",
        /// "b".
        /// </summary>
        public static List<string> RemoveEmptyStrings(List<string> oldList)
        {
            List<string> newList = new List<string>();
            for (int i = 0; i < oldList.Count; i++)
            {
                if (oldList[i] != null && oldList[i].Length > 0)
                {
                    newList.Add(oldList[i]);
                }
            }
            return newList;
        }

        /// <summary>
        /// Returns the word groups in reading order. Words only in value1 become Removed, words
        /// only in value2 become New, and shared words become Old. Consecutive words of one kind
        /// are joined by single spaces. Both arguments must be non-null because Split is called on
        /// each.
        /// </summary>
        public static List<ComparedWord> Compare(string value1, string value2)
        {
            List<ComparedWord> comparedWords = new List<ComparedWord>();

            // Only the space character separates words, so tabs and newlines stay inside words.
            List<string> list1Words = new List<string>(value1.Split(' '));

            List<string> list2Words = new List<string>(value2.Split(' '));

            list1Words = RemoveEmptyStrings(list1Words);
            list2Words = RemoveEmptyStrings(list2Words);

            // One table serves both lists, so equal words in the two strings get equal numbers,
            // and the LCS pass compares only those numbers.
            Hashtable hash = new Hashtable(list1Words.Count + list2Words.Count);
            int[] list1HashNumbers = GetHashNumbers(list1Words, hash);
            int[] list2HashNumbers = GetHashNumbers(list2Words, hash);
            hash = null; // free up hash. It won't be needed anymore

            DiffData DataA = new DiffData(list1HashNumbers);
            DiffData DataB = new DiffData(list2HashNumbers);

            LongestCommonSubsequence(DataA, 0, DataA.Length, DataB, 0, DataB.Length);


            // Each of these holds the run being built for one kind. A run joins the result when a
            // word of another kind arrives, which keeps the groups in reading order.
            string lastWord = null;
            string lastAddedWord = null;
            string lastDeletedWord = null;

            // value1Offset counts steps that consumed only a value1 word, and value2Offset counts
            // steps that consumed only a value2 word. A list's position is i minus the other
            // list's count, because such steps do not advance that list.
            int value1Offset = 0;
            int value2Offset = 0;

            // iterate through the arrays and make changes back to new based on changes
            for (int i = 0; i < DataA.Length + DataB.Length; i++)
            {
                bool foundStringIndex1 = false;
                bool foundStringIndex2 = false;

                // Example: "a b c" against "a d c" number 1,2,3 and 1,4,3, and b and d are
                // flagged. Step 0 starts the Old run "a". Step 1 finds both flags, adds Old "a"
                // and Removed "b", and starts New "d". Step 2 adds New "d" and starts Old "c".
                // Steps 3 to 5 lie past both lists, and "c" is added after the loop.
                int stringIndex1 = i - value2Offset;
                int stringIndex2 = i - value1Offset;

                // proceed to the next string1 string that is modified
                if (list1Words.Count > stringIndex1 && DataA.modified[stringIndex1])
                {
                    value1Offset++;
                    foundStringIndex1 = true;
                    if (lastDeletedWord == null)
                    {
                        lastDeletedWord = list1Words[stringIndex1];
                    }
                    else
                    {
                        lastDeletedWord = lastDeletedWord + " " + list1Words[stringIndex1];
                    }

                    if (lastAddedWord != null)
                    {
                        comparedWords.Add(new ComparedWord(lastAddedWord, WordOrigin.New));
                        lastAddedWord = null;
                    }

                    // if we have a last word, we need to append our strings
                    if (lastWord != null)
                    {
                        comparedWords.Add(new ComparedWord(lastWord, WordOrigin.Old));
                        lastWord = null;
                    }

                }

                // proceed to the next string2 string that is modified
                if (list2Words.Count > stringIndex2 && DataB.modified[stringIndex2])
                {
                    value2Offset++;
                    foundStringIndex2 = true;
                    if (lastAddedWord == null)
                    {
                        lastAddedWord = list2Words[stringIndex2];
                    }
                    else
                    {
                        lastAddedWord = lastAddedWord + " " + list2Words[stringIndex2];
                    }

                    // append our removed words now
                    if (lastDeletedWord != null)
                    {
                        comparedWords.Add(new ComparedWord(lastDeletedWord, WordOrigin.Removed));
                        lastDeletedWord = null;
                    }

                    // if we have a last word, we need to append our strings
                    if (lastWord != null)
                    {
                        comparedWords.Add(new ComparedWord(lastWord, WordOrigin.Old));
                        lastWord = null;
                    }
                }

                // if we found both string indexes, we need to balance this loop, because we have found two changes without an equal
                if (foundStringIndex1 &&
                    foundStringIndex2)
                {
                    // A step that takes one word from each list advances both positions through i
                    // alone, so the two increments just made are undone.
                    value2Offset--;
                    value1Offset--;
                }

                if (!foundStringIndex1 &&
                    !foundStringIndex2)
                {
                    // same so we can proceed, if we haven't added a word yet, we should do it first
                    if (lastWord == null)
                    {
                        // Shared words are read from value2; value1 is read only when stringIndex2
                        // has run past the end of value2.
                        if (list2Words.Count > stringIndex2)
                        {
                            lastWord = list2Words[stringIndex2];
                        }
                        else if (list1Words.Count > i)
                        {
                            lastWord = list1Words[i];
                        }
                    }
                    else
                    {
                        if (list2Words.Count > stringIndex2)
                        {
                            lastWord = lastWord + " " + list2Words[stringIndex2];
                        }
                        else if (list1Words.Count > stringIndex1)
                        {
                            lastWord = lastWord + " " + list1Words[stringIndex1];
                        }
                    }

                    // append our added words now
                    if (lastAddedWord != null)
                    {
                        comparedWords.Add(new ComparedWord(lastAddedWord, WordOrigin.New));
                        lastAddedWord = null;
                    }

                    // append our removed words now
                    if (lastDeletedWord != null)
                    {
                        comparedWords.Add(new ComparedWord(lastDeletedWord, WordOrigin.Removed));
                        lastDeletedWord = null;
                    }
                }

            }

            // if we found nothing left for words, just return what is left
            if (lastWord != null)
            {
                // The run still being built is added last; in the example above that is Old "c".
                comparedWords.Add(new ComparedWord(lastWord, WordOrigin.Old));
            }
            else if (lastAddedWord != null)
            {
                comparedWords.Add(new ComparedWord(lastAddedWord, WordOrigin.New));
            }
            else if (lastDeletedWord != null)
            {
                comparedWords.Add(new ComparedWord(lastDeletedWord, WordOrigin.Removed));
            }

            return comparedWords;
        }

        /// <summary>
        /// Maps each word to a number through hash and gives each unseen word the next free number.
        /// Numbering continues from hash.Count, so a second call with the same table extends the
        /// sequence. On an empty table ["a","b","a"] gives [1,2,1], and ["b","c"] then gives [2,3].
        /// </summary>
        private static int[] GetHashNumbers(List<string> wordList, Hashtable hash)
        {
            int[] hashList = new int[wordList.Count];

            int hashId = hash.Count;

            object hashValue;
            for (int i = 0; i < wordList.Count; i++)
            {
                hashValue = hash[wordList[i]];
                if (hashValue == null)
                {
                    // Incrementing before storing makes the first number hash.Count + 1, so
                    // numbers start at 1, not 0.
                    hashId++;
                    hash[wordList[i]] = hashId;
                    hashList[i] = hashId;
                }
                else
                {
                    hashList[i] = (int)hashValue;
                }
            }

            return hashList;
        }

    }
}
