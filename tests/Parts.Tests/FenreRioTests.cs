/*
 * Drives the FenreRio program and its Logging class in the test process. The program's settings
 * object is reached by reflection. LogTo points the log folder and logging level at a temp folder,
 * and Run invokes the assembly's entry point with the given arguments. The settings instance is
 * static and shared, so each test calls LogTo before it logs or runs anything.
 */
using System.Configuration;
using System.IO;
using FenreRio;
using Xunit;

namespace Parts.Tests
{
    public class FenreRioTests
    {
        /// <summary>
        /// The settings type is looked up by its full name in the assembly that holds Logging. Its
        /// static Default property is then read with a null target, and any write to it changes the
        /// settings the program under test sees.
        /// </summary>
        private static readonly SettingsBase Settings = (SettingsBase)typeof(Logging).Assembly
            .GetType("FenreRio.Properties.Settings").GetProperty("Default").GetValue(null);

        private static string LogTo(TempFolder dir, string level)
        {
            Settings["LogFolder"] = dir.Path;
            Settings["LoggingLevel"] = level;
            // Returns the full log path: the new folder joined with the LoggingFileName setting,
            // which LogTo leaves unchanged.
            return Path.Combine(dir.Path, (string)Settings["LoggingFileName"]);
        }

        private static void Run(params string[] args)
        {
            // Main is called through the entry point with the args array as its single parameter,
            // so Run() with no arguments still passes an empty array.
            typeof(Logging).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void ExcelListBecomesXmlUpToTheFirstGap()
        {
            using (var dir = new TempFolder())
            {
                // The workbook is copied into the temp folder, and the run writes list.xml beside
                // it. The expected lines show &, quotes and angle brackets escaped inside
                // attribute values.
                LogTo(dir, "2");
                string xls = Path.Combine(dir.Path, "list.xls");
                File.Copy(Path.Combine("Data", "list.xls"), xls);
                Run(xls);
                Assert.Equal(new[]
                {
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><PDF_Group>",
                    "<PDF_File DOCUMENT_NUMBER=\"DOC-100\" DOCUMENT_REVISION=\"A\"/>",
                    "<PDF_File DOCUMENT_NUMBER=\"R&amp;D &quot;Pump&quot; &lt;1&gt;\" DOCUMENT_REVISION=\"B\"/>",
                    "<PDF_File DOCUMENT_NUMBER=\"4711\" DOCUMENT_REVISION=\"12\"/>",
                    "<PDF_File DOCUMENT_NUMBER=\"DOC-200\" DOCUMENT_REVISION=\"C\"/>",
                    "</PDF_Group>",
                }, File.ReadAllLines(Path.Combine(dir.Path, "list.xml")));
            }
        }

        [Fact]
        public void MissingArgumentOrFileIsLoggedAndWritesNothing()
        {
            using (var dir = new TempFolder())
            {
                string log = LogTo(dir, "1");
                // Both failing runs append to the same log: one with no argument, and one naming a
                // file that does not exist.
                Run();
                Run(Path.Combine(dir.Path, "none.xls"));
                string text = File.ReadAllText(log);
                Assert.Contains("Error: This program requires one argument", text);
                Assert.Contains("Error: The file " + Path.Combine(dir.Path, "none.xls") + " could not be found", text);
                Assert.False(File.Exists(Path.Combine(dir.Path, "none.xml")));
            }
        }

        [Fact]
        public void LoggingLevelsGateTheFile()
        {
            using (var dir = new TempFolder())
            {
                string log = LogTo(dir, "1");
                var logging = new Logging();
                logging.Log(LoggingType.LogInfo, "info one");
                logging.Log(LoggingType.LogWarning, "warning one");
                logging.Log(LoggingType.LogError, "error one");
                logging.Log(LoggingType.LogBreak, "");
                string text = File.ReadAllText(log);
                Assert.Contains("Error: error one", text);
                // Once the error text is removed, no other 'one' is left, which shows that the
                // info and warning lines were not written at level 1.
                Assert.DoesNotContain("one", text.Replace("error one", ""));
                // The LogBreak call with empty text leaves the file ending in a blank line once
                // carriage returns are removed.
                Assert.EndsWith("\n\n", text.Replace("\r", ""));

                // At level 0, not even errors are written. A new Logging is made after each level
                // change.
                LogTo(dir, "0");
                new Logging().Log(LoggingType.LogError, "error two");
                Assert.DoesNotContain("error two", File.ReadAllText(log));

                LogTo(dir, "2");
                logging = new Logging();
                logging.Log(LoggingType.LogInfo, "info three");
                logging.Log(LoggingType.LogWarning, "warning three");
                Assert.Contains("Information: info three", File.ReadAllText(log));
                Assert.Contains("Warning: warning three", File.ReadAllText(log));
            }
        }
    }
}
