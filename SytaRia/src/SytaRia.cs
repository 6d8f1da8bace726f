using System;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Core;
using System.Runtime.InteropServices;


namespace SytaRia
{
    /// <summary>
    /// With no class interface generated, COM clients reach only the IGUnZip members, so new
    /// methods must be added to that interface too.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class ZalsalinGUnzip : IGUnZip
    {
        public string xyz;
        public ZalsalinGUnzip()
        {
            xyz = "hi";
        }
        public string Test()
        {
            return "Hello from SytaRia";
        }
        public string Why()
        {
            return "hello from decompress";
        }
        /// <summary>
        /// Success returns an empty string and failure a message, so scripting callers test the
        /// result for emptiness.
        /// </summary>
        public string Unzip(string inputFileAndPath, string outputFileAndPath)
        {
            //Open input file check existence
            if (File.Exists(inputFileAndPath))
            {
                bool outputCreated = false;
                try
                {
                    using (Stream inStream = new GZipInputStream(File.OpenRead(inputFileAndPath)))
                    {
                        // Opening output File
                        using (FileStream outStream = File.Create(outputFileAndPath))
                        {
                            outputCreated = true;
                            byte[] buffer = new byte[4096];
                            StreamUtils.Copy(inStream, outStream, buffer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A corrupt input or an unwritable output is reported, and no partial output is left.
                    if (outputCreated)
                    {
                        File.Delete(outputFileAndPath);
                    }
                    return "Could not unzip " + inputFileAndPath + ": " + ex.Message;
                }
                //Test output file exists
                if (!File.Exists(outputFileAndPath))
                {
                    // A failing File.Create throws before this check, so this message only covers
                    // an output that vanishes after copying.
                    return "Could not create output file: " + outputFileAndPath;
                }
            }
            else
            {
                return "Could not find input file: " + inputFileAndPath;
            }
            return "";
        }
    }
    // Declare the Interface for the COM object.
    public interface IGUnZip
    {
        // The string will let us know if the test was successful.
        string Test();
        string Why();
        /// <summary>
        /// Keep these in this order, since COM clients may bind to interface slots by position.
        /// </summary>
        string Unzip(string inputFileAndPath, string outputFileAndPath);
    }
}
