/*
 * Checks whether a text fragment is well-formed XML and returns an empty string if so, or an error
 * message otherwise. The fragment is wrapped in a root element and screened by FirstBadAmpersand.
 * Listed tags are then turned into text before XmlDocument parses it.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

namespace RalvaRio
{
    [ClassInterface(ClassInterfaceType.None)]
    public class ZalsalinWellFormedChecker: ICheckWellFormed
    {
        /// <summary>
        /// Root element name; its three-character start tag is why reported positions are shifted
        /// by three.
        /// </summary>
        private static string wrapperTag = "x";

        #region ICheckWellFormed Members

        public string WellFormedCheck(string xml, string ignoreTags)
        {
            try
            {
                xml = xml.Trim();
                if (string.IsNullOrEmpty(xml))
                {
                    //if no content, nothing to do.
                    return "";
                }

                //wrap it in an X
                xml = "<" + wrapperTag + ">" + xml + "</" + wrapperTag + ">";

                //Make sure no & is in the content that is not part of an entity
                int index = FirstBadAmpersand(xml);
                if (index > -1)
                {
                    // Subtracts the wrapper start tag's length so the position refers to the
                    // trimmed input: "a & b" wrapped as "<x>a & b</x>" gives 5, reported as 2.
                    index = index - 3;
                    return "Xml contains an & character that is not part of a valid entity at position " + index;
                }

                // Ampersands have passed the check, so turning them into letters keeps entity
                // names the parser doesn't know from failing the load.
                xml = xml.Replace('&', 'x');

                //replace all start tags and matching end tags of the ignoreTags strings

                string[] tagsToIgnore = ignoreTags.Split(',');

                // Each comma-separated name is used untrimmed; replacing its '<' with 'x' makes
                // its tags plain text, so they need no match.
                foreach (var tagToIgnore in tagsToIgnore)
                {
                    string tag1 = "<" + tagToIgnore + " ";
                    string replaceTag1 = "x" + tagToIgnore + " ";
                    xml = xml.Replace(tag1, replaceTag1);

                    string tag2 = "<" + tagToIgnore + ">";
                    string replaceTag2 = "x" + tagToIgnore + ">";
                    xml = xml.Replace(tag2, replaceTag2);

                    string tag3 = "</" + tagToIgnore + ">";
                    string replaceTag3 = "x/" + tagToIgnore + ">";
                    xml = xml.Replace(tag3, replaceTag3);
                }


                //load it as XML

                var doc = new XmlDocument();

                try
                {
                    doc.LoadXml(xml);
                }
                catch (XmlException ex)
                {
                    return "Xml contains bad content. " + ex.Message;
                }


            }
            catch (Exception ex2)
            {
                // Reached for other failures, such as a null xml or ignoreTags.
                return "Problem with well formed checker. Report this error to Zalsalin support: " + ex2.Message;
            }

            return "";
        }

        /// <summary>
        /// Returns the first '&amp;' with no ';' after it, whitespace before the next ';', or
        /// within the last two characters; else -1.
        /// </summary>
        private int FirstBadAmpersand(string xml)
        {
            var index = xml.IndexOf('&', 0);
            while( index > -1)
            {
                if (xml.Length <= index + 2)
                {
                    return index;
                }

                int semicolon = xml.IndexOf(';', index);
                if (semicolon == -1)
                {
                    return index;
                }

                for(int i=index+1; i < semicolon; i++)
                {
                    var c = xml[i];
                    if (Char.IsWhiteSpace(c))
                    {
                        return index;
                    }
                }

                index = xml.IndexOf('&', index + 1);
            }

            return -1;
        }

        #endregion
    }
}
