/*
 * Writes files into a zip archive and unpacks a zip archive, both through SharpZipLib streams.
 * SaveToZipFile stores each listed file that exists under its bare file name at the highest
 * compression level, and silently skips files that do not exist. ExtractFromTarFile reads the
 * archive with ZipInputStream and writes each file entry under the folder that holds the archive.
 * It appends each entry name to extractedfiles and rejects any entry that resolves outside that
 * folder. Both methods return false with the exception message in errors on failure, and leave
 * errors untouched on success.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Zalsalin.XMLHTMLConversion
{
    public class ZipUtils
    {
        #region SaveToZip
        // Compresses the existing files in the filesToSave array
        // and puts the compressed data into zipFileName.
        // Overwrites zipFileName.
        public static bool SaveToZipFile(
            string[] filesToSave, string zipFileName, ref string errors)
        {
            try
            {
                using (ZipOutputStream OutputStream =
                    new ZipOutputStream(File.Create(zipFileName)))
                {
                    OutputStream.SetLevel(9); // 0-9, 9 being highest compression

                    // One 4096-byte buffer is reused for every file.
                    byte[] buffer = new byte[4096];

                    foreach (string file in filesToSave)
                    {
                        if (File.Exists(file))
                        {
                            // Folder parts are dropped, so two listed files with the same name in
                            // different folders produce two entries with the same name.
                            ZipEntry entry = new ZipEntry(Path.GetFileName(file));
                            // Entries are stamped with the time of zipping, not the source file's
                            // own time.
                            entry.DateTime = DateTime.Now;
                            OutputStream.PutNextEntry(entry);

                            using (FileStream fs = File.OpenRead(file))
                            {
                                int sourceBytes;
                                do
                                {
                                    // The do-while also makes one final Write of zero bytes once
                                    // Read returns 0 at the end of the file.
                                    sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                    OutputStream.Write(buffer, 0, sourceBytes);
                                }
                                while (sourceBytes > 0);
                            }
                        }
                    }

                    // Finish/Close arent needed strictly as the using statement does this automatically
                    OutputStream.Finish();
                    OutputStream.Close();
                }
            }
            catch (Exception exception)
            {
                // A zip file created before the failure stays on disk in whatever state it
                // reached.
                errors = "Error while creating zip file: " + exception.Message;
                return false;
            }
            return true;
        }

        #endregion SaveToZip

        #region ExtractFromTar

        // Uncompresses the archive tarFileName into the directory that holds it.
        public static bool ExtractFromTarFile(string tarFileName, ref string extractedfiles, ref string errors)
        {
            try
            {
                // A missing or unreadable archive fails at this point and is reported through the
                // catch below.
                using (var sourceStream = new ZipInputStream(File.OpenRead(tarFileName)))
                {
                    ZipEntry entry;

                    while ((entry = sourceStream.GetNextEntry()) != null)
                    {
                        // A bare file name is taken from the current folder, like the archive itself.
                        string directorypath = Path.GetDirectoryName(Path.GetFullPath(tarFileName));
                        // Directory entries end in a separator and give an empty name here, so
                        // they are skipped. Their folders are made when a file inside them is
                        // written.
                        string name = Path.GetFileName(entry.Name);

                        if (directorypath.Length > 0)
                        {
                            Directory.CreateDirectory(directorypath);
                        }

                        if (name != string.Empty)
                        {
                            // The trailing backslash keeps a sibling folder with a shared prefix,
                            // such as data2 next to data, from passing the StartsWith test.
                            string basePath = Path.GetFullPath(directorypath + "\\");
                            string targetPath = Path.GetFullPath(directorypath + "\\" + entry.Name);
                            // An entry such as ..\x resolves outside the folder and aborts the
                            // whole extraction through the catch. Files written before it stay on
                            // disk.
                            if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException("Archive entry " + entry.Name + " lies outside the target folder.");
                            }

                            // An entry in a subfolder gets that folder made first.
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                            // An existing file at the target path is overwritten.
                            using (FileStream streamWriter = File.Create(targetPath))
                            {
                                int size = 2048;
                                byte[] data = new byte[2048];

                                while (true)
                                {
                                    // ZipInputStream reads only the current entry's data and
                                    // returns 0 at its end, which ends this loop.
                                    size = sourceStream.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                // Starting from an empty string, entries a and sub/b give
                                // "|a|sub/b". Names keep their folder part, and the string starts
                                // with a separator.
                                extractedfiles = extractedfiles + "|" + entry.Name;

                                streamWriter.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors = "Error while extracting from the archive file: " + ex.Message;
                return false;
            }
            return true;
        }
        #endregion ExtractFromTar
    }
}
