/*
 * Runs xUnit checks on the MellaTor view builder and the Zalsalin conversion helpers. Most tests
 * write XML, CSS or conversion inputs into a TempFolder, call a builder or a static helper, and
 * then match the HTML or XML text it produces with substring and regex assertions. Three private
 * helpers hold the shared setup. Generate produces a page from a stylesheet, ClassOf finds the
 * class generated for a set of declarations so tests need not hard-code it, and CompareRevisions
 * returns the compared XML for two fragments.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using BralaRen.Compare;
using MellaTor;
using Xunit;
using Zalsalin.XMLHTMLConversion;

namespace Parts.Tests
{
    public class ZalsalinTests
    {
        /// <summary>
        /// Writes the stylesheet and conversion file, then the page, and passes the three paths to
        /// GenerateHTMLFile, whose empty return means success. It reads back the file named by
        /// GetHtmlFileName on the same builder instance, so that call must follow the generation.
        /// </summary>
        private static string Generate(TempFolder dir, string xml, string css, string conversion = TempFolder.Conversion)
        {
            dir.Write("page.css", css);
            dir.Write("pageconv.xml", conversion);
            IViewBuilder builder = new MellaTor.MellaTor();
            Assert.Equal("", builder.GenerateHTMLFile(dir.Write("page.xml", xml), dir["page.css"], dir["pageconv.xml"]));
            return File.ReadAllText(builder.GetHtmlFileName());
        }

        /// <summary>The class the stylesheet gave the declarations, e.g. "A6" for "color: green;".</summary>
        private static string ClassOf(string html, string declarations)
        {
            // Regex.Escape keeps the declarations literal, and the braces must touch them with no
            // whitespace. The test therefore depends on the compact rule form the generator emits,
            // and if several classes carry the same declarations, the first one wins.
            Match m = Regex.Match(html, @"\.(A\d+)\{" + Regex.Escape(declarations) + @"\}");
            Assert.True(m.Success, "no class for " + declarations);
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Wraps each fragment in a topic that starts with an entity-ID instruction, e1 or e2, and
        /// the map pairs those IDs so the two topics are compared as one entity. Fixed file names
        /// are overwritten on each call, so one folder serves repeated calls. The returned path
        /// must name the HTML file, but the text read is the XML file next to it.
        /// </summary>
        private static string CompareRevisions(TempFolder dir, string ancestor, string descendant)
        {
            string anc = dir.Write("anc.xml", "<topic><?Zalsalin.Entity.ID e1?>" + ancestor + "</topic>");
            string desc = dir.Write("desc.xml", "<topic><?Zalsalin.Entity.ID e2?>" + descendant + "</topic>");
            string map = dir.Write("map.xml", "<map><EntityPair ancestor=\"e1\" descendant=\"e2\"/></map>");
            string result = new MellaTor.MellaTor().CompareRevisions(anc, desc, map, dir["style.css"], dir["conv.xml"]);
            Assert.EndsWith("Compared_desc.html", result);
            return File.ReadAllText(dir["Compared_desc.xml"]);
        }

        [Fact]
        public void WordComparisonKeepsTrailingWords()
        {
            // The two strings share only "Pump". The words after the shared word in the first
            // string must come out together in one span.
            string html = new MellaTor.MellaTor().CompareStrings("Pump runs then stops", "First check the Pump");
            Assert.Contains(">runs then stops</span>", html);
        }

        [Fact]
        public void RevisionComparisonMarksNewTextNewParagraphsAndRemovedOnesInPlace()
        {
            using (var dir = new TempFolder())
            {
                // Only the plain tail after the inline b element is checked, and its leading space
                // must stay inside the Added element.
                string xml = CompareRevisions(dir, "<p>Close the valve.</p>", "<p>Close the valve. <b>Then</b> wait ten minutes.</p>");
                Assert.Contains("<Zalsalin.Compare.Added> wait ten minutes.</Zalsalin.Compare.Added>", xml);

                // A whole new last paragraph must be wrapped by Added itself, with whitespace and
                // p attributes allowed in between.
                xml = CompareRevisions(dir, "<p>One</p><p>Two</p>", "<p>One</p><p>Two</p><p>Three</p>");
                Assert.Matches("<Zalsalin.Compare.Added>\\s*<p[^>]*>Three</p>", xml);

                // IndexOf returns -1 for missing text, so a dropped B or C makes a comparison
                // false. The removed paragraphs must keep their ancestor order, and the xml is the
                // failure message.
                xml = CompareRevisions(dir, "<p>A</p><p>B</p><p>C</p>", "<p>A</p>");
                Assert.True(xml.IndexOf(">A<") < xml.IndexOf(">B<"), xml);
                Assert.True(xml.IndexOf(">B<") < xml.IndexOf(">C<"), xml);
            }
        }

        [Fact]
        public void UpdateFromHtmlJoinsSplitParagraphsAndReportsConverterErrors()
        {
            using (var dir = new TempFolder())
            {
                // Topic and paragraph get Review IDs t1 and p1 from instructions, and the HTML
                // repeats them as attributes. Two p elements sharing p1 stand for one paragraph
                // split in two, which must come back as a single p that starts with the edited
                // text.
                string xml = dir.Write("src.xml", "<topic><?Zalsalin.Review.ID t1?><p><?Zalsalin.Review.ID p1?>Close the valve.</p></topic>");
                string html = dir["edit.html"];
                File.WriteAllText(html, "<html><body><div Zalsalin.Review.ID=\"t1\"><p Zalsalin.Review.ID=\"p1\">Shut the valve.</p>" +
                                        "<p Zalsalin.Review.ID=\"p1\">Wait.</p></div></body></html>", Encoding.Unicode);
                IViewBuilder builder = new MellaTor.MellaTor();
                Assert.Equal("", builder.UpdateXMLFromHTML(xml, html, dir["out.xml"], dir["conv.xml"]));
                Assert.Contains("<p>Shut the valve.", File.ReadAllText(dir["out.xml"]));

                // A missing conversion file comes back as an error string carrying the helper's
                // method prefix, rather than as an exception.
                Assert.StartsWith("Error in Zalsalin.XMLHTMLConversion.XMLHelper.UpdateXMLFromHTML: ",
                    builder.UpdateXMLFromHTML(xml, html, dir["out.xml"], dir["none.xml"]));
                // An output path inside a folder that does not exist yields a "Write error"
                // message.
                Assert.StartsWith("Error in Zalsalin.XMLHTMLConversion.XMLHelper.UpdateXMLFromHTML: Write error",
                    builder.UpdateXMLFromHTML(xml, html, dir["none/out.xml"], dir["conv.xml"]));

                // A name with two colons is not a valid qualified XML name, so the HTML-to-XML
                // step fails and its failure is reported through the same prefix.
                File.WriteAllText(html, "<p a:b:c=\"1\">a</p>", Encoding.Unicode);
                Assert.StartsWith("Error in Zalsalin.XMLHTMLConversion.XMLHelper.UpdateXMLFromHTML: Error while calling ConvertHTMLFileToXMLFile",
                    builder.UpdateXMLFromHTML(xml, html, dir["out.xml"], dir["conv.xml"]));
            }
        }

        [Fact]
        public void ConversionNamesParentsAndUnmatchedItems()
        {
            using (var dir = new TempFolder())
            {
                // title maps to h1 only under topic, and note maps to aside only under section.
                // image maps to img with a processor and an href-to-src rename. The nextchange
                // rule renames status to data-status, and here it applies to both title and image.
                string conversion = "<conversion>" +
                    "<element.conversion><xml>title<parent>topic</parent></xml><html>h1</html></element.conversion>" +
                    "<element.conversion><xml>note<parent>section</parent></xml><html>aside</html></element.conversion>" +
                    "<element.conversion><xml>image</xml><html>img</html><processor>Zalsalin.XMLHTMLConversion.ImageConversionProcessor</processor>" +
                    "<attribute.conversion><xmlattribute>href</xmlattribute><htmlattribute>src</htmlattribute></attribute.conversion></element.conversion>" +
                    "<nextchange.conversion><xmlattribute>status</xmlattribute><htmlattribute>data-status</htmlattribute></nextchange.conversion>" +
                    "</conversion>";
                // note sits under topic, not section, so its rule misses and it falls back to div,
                // still tagged. The escaped quote and less-than in status must stay escaped in
                // data-status.
                string html = Generate(dir, "<topic><title status=\"a&quot;&lt;b\">Valve</title><note>Careful</note><image href=\"v.png\" status=\"new\"/></topic>", "p { color: red; }", conversion);
                Assert.Contains("<h1 Zalsalin.Tag=\"title\"", html);
                Assert.Contains(" data-status=\"a&quot;&lt;b\" ", html);
                Assert.Contains("<div Zalsalin.Tag=\"note\"", html);
                Assert.Matches("<img [^>]*src=\"v.png\"[^>]* data-status=\"new\" *>", html);
            }
        }

        [Fact]
        public void HtmlToXmlRepairsQuotesAndKeepsLineBreaks()
        {
            // An unquoted value ends at whitespace or '>' and gets double quotes. A trailing "/"
            // stays outside the quotes, and single-quoted values are left unchanged.
            Assert.Equal("<script src=\"//www.google-analytics.com/ga.js\" type=\"text/javascript\">",
                HtmlToXmlConverter.RepairAttributeQuotes("<script src=//www.google-analytics.com/ga.js type=text/javascript>"));
            Assert.Equal("<br clear=\"all\"/>", HtmlToXmlConverter.RepairAttributeQuotes("<br clear=all/>"));
            Assert.Equal("<a href='x.html'>", HtmlToXmlConverter.RepairAttributeQuotes("<a href='x.html'>"));

            using (var dir = new TempFolder())
            {
                string errors = "";
                // The newline inside the text must survive as-is and not collapse to a space.
                // Messages collect in errors by reference.
                XmlDocument doc = HtmlToXmlConverter.ConvertHTMLFileToXMLFile(dir.Write("lines.xml", "<p>Open the\nmain valve</p>"), ref errors);
                Assert.Equal("Open the\nmain valve", doc.DocumentElement.InnerText);
            }
        }

        [Fact]
        public void EntityAndMatchLookupsReachEveryElementSibling()
        {
            var doc = new XmlDocument();
            // Two entity instructions come before the first p, and the second p holds its own e2
            // instruction. The lookup must still reach that last sibling and copy e2 into a
            // Zalsalin.Entity.ID attribute.
            doc.LoadXml("<topic><?Zalsalin.Entity.ID t?><?Zalsalin.Entity.ID e1?><p>One</p><p><?Zalsalin.Entity.ID e2?>Two</p></topic>");
            PIUtils.InsertEntityAttributesFromPIs(doc, doc.DocumentElement);
            Assert.Equal("e2", ((XmlElement)doc.DocumentElement.LastChild).GetAttribute("Zalsalin.Entity.ID"));

            // Setting PreserveWhitespace before the reload keeps the newline-and-space text nodes.
            // The search from a must therefore step over them and the unmarked b to reach c, the
            // first sibling marked Matched.
            doc.PreserveWhitespace = true;
            doc.LoadXml("<r><a/>\n  <b/>\n  <c Zalsalin.Compare.Matched=\"yes\"/></r>");
            string errors = "";
            Assert.Equal("c", ComparisonUtilities.FindNextComparedMatchedSibling(doc.DocumentElement.FirstChild, ref errors).Name);
        }

        [Fact]
        public void HtmlRunsTwiceWithTempFilesKeptAndArchivesExtractIntoSubfolders()
        {
            using (var dir = new TempFolder())
            {
                var helper = new XMLHelper();
                // Clearing the private deleteTempFiles flag through reflection leaves temporary
                // files on disk, so the second run starts with the first run's leftovers present.
                // html and tar are filled by reference.
                typeof(XMLHelper).GetField("deleteTempFiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(helper, false);
                string xml = dir.Write("doc.xml", "<topic><p>Open</p></topic>"), html = "", tar = "", errors = "";
                Assert.True(helper.GenerateHtmlFileComplete(xml, dir["style.css"], dir["conv.xml"], ref html, ref tar, ref errors), errors);
                Assert.True(helper.GenerateHtmlFileComplete(xml, dir["style.css"], dir["conv.xml"], ref html, ref tar, ref errors), errors);
                // The input is closed again once read.
                new FileStream(xml, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

                // A zip archive is written under a .tar name. Extraction must recreate the images
                // subfolder next to the archive, and the two-byte length confirms the content was
                // copied.
                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(dir["sub.tar"])))
                {
                    zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("images/v.png"));
                    zip.Write(new byte[] { 1, 2 }, 0, 2);
                }
                string extracted = "";
                Assert.True(ZipUtils.ExtractFromTarFile(dir["sub.tar"], ref extracted, ref errors), errors);
                Assert.Equal(2, File.ReadAllBytes(Path.Combine(dir.Path, "images", "v.png")).Length);
            }
        }

        [Fact]
        public void FixEntitiesEscapesEveryBareAmpersand()
        {
            using (var dir = new TempFolder())
            {
                // Every bare & must be escaped, or loading fixed.xml would throw. After loading,
                // InnerText shows the original ampersands again. The entity collection is empty.
                Assert.True(ComparisonUtilities.FixEntities(dir.Write("amp.xml", "<p>R&D and Q&A</p>"), dir["fixed.xml"], new Collection<EntityItem>()));
                var doc = new XmlDocument();
                doc.Load(dir["fixed.xml"]);
                Assert.Equal("R&D and Q&A", doc.DocumentElement.InnerText);
            }
        }

        [Fact]
        public void CssRulesSurviveLineBreaksCommentsAndSpaces()
        {
            using (var dir = new TempFolder())
            {
                // The descendant combinator spans a line break in "topic\np", "topic  i" has a
                // double space, and a comment sits inside the b declaration. ClassOf expects the
                // comment removed and a semicolon added, giving "font-weight: bold;".
                string html = Generate(dir, "<topic><p>Open <b>main</b> <i>line</i></p></topic>",
                    "topic\np { color: green; }\ntopic  i { color: blue; }\nb { font-weight: bold /* strong */}");
                // Other attributes may sit between Zalsalin.Tag and class on the p, hence [^>]*.
                Assert.Matches("<p Zalsalin.Tag=\"p\"[^>]* class=\"" + ClassOf(html, "color: green;") + "\">", html);
                Assert.Contains("class=\"" + ClassOf(html, "color: blue;") + "\">line", html);
                Assert.Contains("class=\"" + ClassOf(html, "font-weight: bold;") + "\">main", html);
            }
        }

        [Fact]
        public void CssCombinatorsTestRefinersAndAncestorsAtTheirOwnPlace()
        {
            using (var dir = new TempFolder())
            {
                // section[audience] p must match only a p inside a section that has the attribute,
                // not a p carrying audience itself. "topic > ul p" must reach the p in the nested
                // list through the outer ul, and li:first-child + li must match Second. The last
                // rule ends in a combinator with nothing after it, and Generate still requires an
                // empty error string.
                string html = Generate(dir,
                    "<topic><section audience=\"ops\"><p>In section</p></section><p audience=\"ops\">Has attribute</p>" +
                    "<ul><li><ul><li><p>Nested</p></li></ul></li></ul>" +
                    "<ol><li>First</li><li>Second</li></ol></topic>",
                    "section[audience] p { color: green; }\ntopic > ul p { color: blue; }\nli:first-child + li { color: gray; }\ndl > { color: olive; }");
                string green = ClassOf(html, "color: green;");
                Assert.Contains("class=\"" + green + "\">In section", html);
                // The p with its own audience attribute sits directly under topic, so the green
                // class must be absent from it.
                Assert.DoesNotContain("class=\"" + green + "\">Has attribute", html);
                Assert.Contains("class=\"" + ClassOf(html, "color: blue;") + "\">Nested", html);
                Assert.Contains("class=\"" + ClassOf(html, "color: gray;") + "\">Second", html);
            }
        }
    }
}
