/*
 * Packages and unpacks the zip archives used for configuration and firmware updates.
 * createConfigArchive writes two caller-supplied strings into a new archive as config.xml and
 * config.txt. readFirmwareFile opens an archive, copies its firmware.bin entry fully into memory,
 * and deserializes its metadata entry into a clsMetadata.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;

namespace P26s2
{
    class clsUpdater
    {
        public string updateFile;


        public byte[] firmwareBytes;

        /// <summary>
        /// Any existing file at path is overwritten, and the strings are stored unchanged. The
        /// method returns true whenever it finishes, and I/O errors propagate to the caller.
        /// </summary>
        public bool createConfigArchive(string path, String serializedConfig, String metadata)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                using (ZipArchive arch = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // write this object to the fileStream in an acceptable way.   //

                    ZipArchiveEntry stream = arch.CreateEntry("config.xml");

                    // Disposing the writer flushes the text into the entry before the archive is
                    // disposed and writes its directory.
                    using (var entryStream = new StreamWriter(stream.Open()))

                    {
                        entryStream.Write(serializedConfig);
                    }

                    // write this object to the fileStream in an acceptable way.   //

                    ZipArchiveEntry stream1 = arch.CreateEntry("config.txt");

                    using (var entryStreamTxt = new StreamWriter(stream1.Open()))

                    {
                        entryStreamTxt.Write(metadata);
                    }
                }
            }
            return true;
        }
           

        /// <summary>
        /// Bad zip data, a missing entry or unreadable XML make the method return false with
        /// firmwareBytes null. If the file cannot be opened, the exception reaches the caller.
        /// </summary>
        public bool readFirmwareFile(string path, out byte[] firmwareBytes, out clsMetadata metadata)
        {
            metadata = null;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    using (ZipArchive arch = new ZipArchive(fs, ZipArchiveMode.Read))
                    {
                        ZipArchiveEntry stream = arch.GetEntry("firmware.bin");
                        // Length is the uncompressed size of the entry, so the array holds the
                        // whole firmware image.
                        firmwareBytes = new byte[stream.Length];
                        using Stream reader = stream.Open();

                        int totalRead = 0;
                        int bytesRead;
                        // Read may return fewer bytes than requested, so the loop keeps reading.
                        // For a 1000-byte entry read as 512 and then 488 bytes, totalRead ends at
                        // 1000.
                        while (totalRead < firmwareBytes.Length &&
                               (bytesRead = reader.Read(firmwareBytes, totalRead, firmwareBytes.Length - totalRead)) > 0)
                        {
                            totalRead += bytesRead;
                        }

                        if (totalRead < firmwareBytes.Length)
                        {
                            // On this path, firmwareBytes keeps the partly filled array rather
                            // than null.
                            return false;
                        }

                        ZipArchiveEntry stream1 = arch.GetEntry("metadata");
                        using Stream reader1 = stream1.Open();
                        try

                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(clsMetadata));
                            // With DTDs prohibited and no resolver, entity declarations are
                            // rejected and no external resources are fetched.
                            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                            metadata = (clsMetadata)serializer.Deserialize(XmlReader.Create(reader1, settings));
                        }
                        catch (Exception)
                        {
                            firmwareBytes = null;
                            return false;
                        }

                        return true;
                    }
                }
                catch (InvalidDataException)
                {
                    firmwareBytes = null;
                    return false;
                }
                catch (NullReferenceException)
                {
                    firmwareBytes = null;
                    return false;
                }

            }
        }



    }
}
