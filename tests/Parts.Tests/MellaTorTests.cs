/*
 * Exercises the MellaTor view builder through IViewBuilder, and XMLHelper's string comparison.
 * Each file test starts from a TempFolder that already holds conv.xml and style.css.
 * GenerateHTMLFile turns an XML topic into HTML and a tar file beside it. DoExtractFromTarFile
 * unpacks that tar, and UpdateXMLFromHTML maps edited HTML back onto the XML copy that keeps its
 * processing instructions. The builder keeps state between calls: GetHtmlFileName, GetTarFileName
 * and GetExtractedFileList report on the latest generate or extract call.
 */
using System.IO;
using System.Text;
using MellaTor;
using Xunit;
using Zalsalin.XMLHTMLConversion;

namespace Parts.Tests
{
    public class MellaTorTests
    {
        /// <summary>
        /// The first paragraph carries audience, which conv.xml renames to data-audience while
        /// adding data-kind='para' to every p. The second paragraph holds inline b markup.
        /// </summary>
        private const string Doc = "<?xml version=\"1.0\"?>\n<topic><title>Valve</title><p audience=\"ops\">Close the valve.</p><p>Open <b>main</b> line.</p></topic>";

        [Fact]
        public void GenerateHTMLFileWritesHtmlAndTarBesideTheXml()
        {
            using (var dir = new TempFolder())
            {
                IViewBuilder builder = new MellaTor.MellaTor();
                string xml = dir.Write("doc.xml", Doc);
                // An empty string means success. Failures come back as message text, not as
                // exceptions.
                Assert.Equal("", builder.GenerateHTMLFile(xml, dir["style.css"], dir["conv.xml"]));
                string html = File.ReadAllText(builder.GetHtmlFileName());
                Assert.Contains("data-audience=\"ops\" data-kind=\"para\"", html);
                Assert.Contains(">Close the valve.</p>", html);
                Assert.True(File.Exists(builder.GetTarFileName()));
                Assert.EndsWith("doc.tar", builder.GetTarFileName());
                // With DeleteTempFiles at YES the PI copy is gone, so a second run in the folder works.
                Assert.Equal("", builder.GenerateHTMLFile(xml, dir["style.css"], dir["conv.xml"]));

                // A missing stylesheet returns a message that names the file. Afterwards
                // GetHtmlFileName is empty, so the failed call also drops the earlier run's HTML
                // name.
                Assert.Equal("File " + dir["none.css"] + " not found while trying to parse CSS file",
                    builder.GenerateHTMLFile(xml, dir["none.css"], dir["conv.xml"]));
                Assert.Equal("", builder.GetHtmlFileName());
            }
        }

        [Fact]
        public void ExtractThenUpdateXmlFromEditedHtml()
        {
            using (var dir = new TempFolder())
            {
                IViewBuilder builder = new MellaTor.MellaTor();
                Assert.Equal("", builder.GenerateHTMLFile(dir.Write("doc.xml", Doc), dir["style.css"], dir["conv.xml"]));
                // Extracted files land beside the tar, so copying it into its own folder keeps
                // them apart from the files generation left in the root.
                string edit = Directory.CreateDirectory(dir["edit"]).FullName;
                string tar = Path.Combine(edit, "doc.tar");
                File.Copy(builder.GetTarFileName(), tar);

                Assert.Equal("", builder.DoExtractFromTarFile(tar));
                // Each extracted name is preceded by '|'. The two files are the HTML preview and
                // the XML copy that carries processing instructions.
                Assert.Equal("|doc.html|docWithPI.xml", builder.GetExtractedFileList());
                // A missing tar returns the file-system error text rather than throwing.
                Assert.Contains("Could not find file", builder.DoExtractFromTarFile(Path.Combine(edit, "none.tar")));

                string html = File.ReadAllText(Path.Combine(edit, "doc.html")).Replace("Close the valve.", "Shut the valve.").Replace("line.", "pipe.");
                // The edited page is saved as UTF-16, and the update below still reads it
                // correctly.
                File.WriteAllText(Path.Combine(edit, "edited.html"), html, Encoding.Unicode);
                string output = Path.Combine(edit, "out.xml");
                // The arguments are the XML with processing instructions, the edited HTML, the
                // output path, and the same conversion file that was used to generate the HTML.
                Assert.Equal("", builder.UpdateXMLFromHTML(Path.Combine(edit, "docWithPI.xml"), Path.Combine(edit, "edited.html"), output, dir["conv.xml"]));
                string result = File.ReadAllText(output);
                Assert.Contains("<p audience=\"ops\">Shut the valve.</p>", result);
                // The preview's &nbsp; beside <b> comes back as plain spaces, edited or not.
                Assert.Contains("<p>Open <b>main</b> pipe.</p>", result);
                // No Zalsalin text survives in the output, so the processing instructions from
                // docWithPI.xml are not carried into the result.
                Assert.DoesNotContain("Zalsalin", result);
            }
        }

        [Fact]
        public void NextChangeConversionInfo()
        {
            using (var dir = new TempFolder())
            {
                IViewBuilder builder = new MellaTor.MellaTor();
                // The result joins xmlattribute, htmlattribute and attribute.value with '|', and
                // conv.xml has all three. Without attribute.value, only two parts are joined. With
                // no nextchange.conversion at all, the result is an empty string.
                Assert.Equal("status|data-status|new", builder.GetNextChangeConversionInfo(dir["conv.xml"]));
                dir.Write("two.xml", "<c><nextchange.conversion><xmlattribute>status</xmlattribute><htmlattribute>data-status</htmlattribute></nextchange.conversion></c>");
                Assert.Equal("status|data-status", builder.GetNextChangeConversionInfo(dir["two.xml"]));
                dir.Write("none.xml", "<c/>");
                Assert.Equal("", builder.GetNextChangeConversionInfo(dir["none.xml"]));
            }
        }

        [Fact]
        public void CompareRevisionsMarksAddedAndRemovedWords()
        {
            using (var dir = new TempFolder())
            {
                IViewBuilder builder = new MellaTor.MellaTor();
                // Each revision carries a Zalsalin.Entity.ID processing instruction, and map.xml
                // pairs ancestor e1 with descendant e2, so the two topics' entities are matched
                // for the comparison.
                string anc = dir.Write("anc.xml", "<topic><?Zalsalin.Entity.ID e1?><title>Valve</title><p>Close the main valve slowly.</p></topic>");
                string desc = dir.Write("desc.xml", "<topic><?Zalsalin.Entity.ID e2?><title>Valve</title><p>Close the main valve quickly.</p></topic>");
                string map = dir.Write("map.xml", "<map><EntityPair ancestor=\"e1\" descendant=\"e2\"/></map>");

                // Returns the path of the compared HTML, named Compared_ plus the descendant's
                // file name. A Compared_desc.xml file is written beside it.
                string result = builder.CompareRevisions(anc, desc, map, dir["style.css"], dir["conv.xml"]);
                Assert.EndsWith("Compared_desc.html", result);
                string html = File.ReadAllText(result);
                // Only the differing last word is marked, with 'slowly.' as removed and 'quickly.'
                // as added. In the XML, each marked word is wrapped in an element flagged
                // Matched="yes".
                Assert.Contains("Zalsalin.Tag=\"Zalsalin.Compare.Removed\" class=\"A7\">slowly.</span>", html);
                Assert.Contains("Zalsalin.Tag=\"Zalsalin.Compare.Added\" class=\"A8\">quickly.</span>", html);
                Assert.Contains(">Close the main valve <Zalsalin.Compare.Removed Zalsalin.Compare.Matched=\"yes\">slowly.</Zalsalin.Compare.Removed> " +
                                "<Zalsalin.Compare.Added Zalsalin.Compare.Matched=\"yes\">quickly.</Zalsalin.Compare.Added></p>", File.ReadAllText(dir["Compared_desc.xml"]));

                // A missing map file yields an error string instead of a path.
                Assert.Equal("Error - Entity map file " + dir["nomap.xml"] + " does not exist",
                    builder.CompareRevisions(anc, desc, dir["nomap.xml"], dir["style.css"], dir["conv.xml"]));
            }
        }

        [Fact]
        public void CompareStringsRepairQuotesAndTest()
        {
            IViewBuilder builder = new MellaTor.MellaTor();
            // Removed words come out in a span with one background colour, and added words in a
            // span with another.
            string html = builder.CompareStrings("Close the valve", "Close the gate");
            Assert.Contains("background-color: #990000;'>valve</span>", html);
            Assert.Contains("background-color: #336699;'>gate</span>", html);
            // An unquoted attribute value is given double quotes.
            Assert.Equal("<img alt=\"x\">", builder.RepairAttributeQuotes("<img alt=x>"));
            Assert.Equal("This is a test string from MellaTor", builder.Test());
        }

        [Fact]
        public void CompareXMLStringsMarksChangedWordsAndLeavesUnchangedMarkup()
        {
            // Result and errors are passed by ref. The call returns true and writes the marked-up
            // text into result, using the open and close tags supplied for added and deleted
            // words.
            string result = "", errors = "";
            Assert.True(new XMLHelper().CompareXMLStrings("<p>Close the <b>main</b> valve</p>", "<p>Close the <b>main</b> gate</p>",
                "<ins>", "</ins>", "<del>", "</del>", ref result, ref errors));
            // Markup and words before the change are kept as they were, and only the differing
            // word is wrapped.
            Assert.StartsWith("<p>Close the <b>main</b> ", result);
            Assert.Contains("<del>valve", result);
            Assert.Contains("<ins>gate", result);
        }
    }
}
