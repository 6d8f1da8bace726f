/*
 * Gives each test its own folder under the system temp path, named with a fresh GUID so that test
 * runs do not share files. The constructor writes conv.xml and style.css, which the conversion
 * tests pass to the builder. The indexer turns a file name into a full path without creating the
 * file, and Write creates the file and returns that same path. Dispose deletes the folder and
 * everything in it.
 */
using System;
using System.IO;

namespace Parts.Tests
{
    /// <summary>A fresh folder under the temp path with the small inputs the conversion tests share.</summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Maps topic, title, p and b to HTML elements. For p it also renames audience to
        /// data-audience and adds data-kind=para. The nextchange.conversion entry supplies the
        /// status|data-status|new triple that the tests read back.
        /// </summary>
        public const string Conversion =
            "<conversion>" +
            "<element.conversion><xml>topic</xml><html>div</html></element.conversion>" +
            "<element.conversion><xml>title</xml><html>h1</html></element.conversion>" +
            "<element.conversion><xml>p</xml><html>p</html>" +
            "<attribute.conversion><xmlattribute>audience</xmlattribute><htmlattribute>data-audience</htmlattribute></attribute.conversion>" +
            "<attribute.addition><attribute>data-kind</attribute><value>para</value></attribute.addition></element.conversion>" +
            "<element.conversion><xml>b</xml><html>b</html></element.conversion>" +
            "<entity.conversion><name>reg</name><value>R</value></entity.conversion>" +
            "<element.protection><attribute name=\"protect\" value=\"yes\"/></element.protection>" +
            "<nextchange.conversion><xmlattribute>status</xmlattribute><htmlattribute>data-status</htmlattribute><attribute.value>new</attribute.value></nextchange.conversion>" +
            "</conversion>";

        public readonly string Path;

        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "parts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Write("conv.xml", Conversion);
            Write("style.css", "topic { font-family: serif; }\np { color: red; }\nb { font-weight: bold; }\n");
        }

        public string this[string name]
        {
            get { return System.IO.Path.Combine(Path, name); }
        }

        public string Write(string name, string content)
        {
            File.WriteAllText(this[name], content);
            return this[name];
        }

        public void Dispose()
        {
            // An IOException while deleting is swallowed and the folder is left in place. Other
            // exception types still propagate.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
