/*
 * Checks ZalsalinGUnzip through IGUnZip. A file gzipped with SharpZipLib is unpacked to a given
 * path, and failures come back as message strings. A missing input and a non-gzip input each
 * return their own message, and the bad input leaves no output file behind.
 */
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using SytaRia;
using Xunit;

namespace Parts.Tests
{
    public class SytaRiaTests
    {
        [Fact]
        public void UnzipWritesTheUnpackedFile()
        {
            using (var dir = new TempFolder())
            {
                // The using block closes the gzip stream before Unzip reads the file, so the gzip
                // trailer is written by then.
                using (var gz = new GZipOutputStream(File.Create(dir["in.gz"])))
                {
                    byte[] data = System.Text.Encoding.ASCII.GetBytes("pump log");
                    gz.Write(data, 0, data.Length);
                }
                IGUnZip unzip = new ZalsalinGUnzip();
                Assert.Equal("", unzip.Unzip(dir["in.gz"], dir["out.txt"]));
                Assert.Equal("pump log", File.ReadAllText(dir["out.txt"]));
                Assert.Equal("Could not find input file: " + dir["none.gz"], unzip.Unzip(dir["none.gz"], dir["x.txt"]));
                File.WriteAllText(dir["bad.gz"], "not a gzip file");
                Assert.StartsWith("Could not unzip " + dir["bad.gz"] + ": ", unzip.Unzip(dir["bad.gz"], dir["bad.txt"]));
                Assert.False(File.Exists(dir["bad.txt"]));
                Assert.Equal("Hello from SytaRia", unzip.Test());
                Assert.Equal("hello from decompress", unzip.Why());
            }
        }
    }
}
