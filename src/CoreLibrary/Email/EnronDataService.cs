using RALBETIX.iDAPv2.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Core.Library.Data;
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RALBETIX.iDAPv2.Core.Library.Email
{
    /// <summary>
    /// This class turns the Enron e-mail archive (a maildir in a .tar.gz) into data files uploaded to the data lake
    /// </summary>
    public class EnronDataService
    {
        //The headers kept of each message; the message text goes into Body
        private static readonly string[] Headers = { "Message-ID", "Date", "From", "To", "Subject" };

        public EnronDataService()
        {

        }

        /// <summary>
        /// Reads every message of the archive; each batch of messages is written to a file in the working folder, uploaded and deleted
        /// </summary>
        /// <param name="archivePath"></param>
        /// <param name="workingFolder"></param>
        /// <param name="batchSize"></param>
        /// <param name="dataWriter"></param>
        /// <param name="dataLakeTransfer"></param>
        public void Process(string archivePath, string workingFolder, int batchSize, IDataWriter dataWriter, DataLakeTransfer dataLakeTransfer)
        {
            IList<Dictionary<string, string>> records = new List<Dictionary<string, string>>();
            // The name is the archive name up to its first dot. For example, "enron.tar.gz" gives
            // "enron" and batch files "enron0.parquet", "enron1.parquet", and so on.
            string name = Path.GetFileName(archivePath).Split('.')[0];
            int count = 0;

            using (var tarReader = new TarReader(new GZipStream(File.OpenRead(archivePath), CompressionMode.Decompress)))
            {
                TarEntry entry;
                while ((entry = tarReader.GetNextEntry()) != null)
                {
                    // Folders, links and other entry types carry no message and are skipped.
                    if (entry.DataStream == null || entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                        continue;

                    // Each file of the archive is read whole as one message.
                    records.Add(Parse(new StreamReader(entry.DataStream).ReadToEnd()));

                    // Write clears records, so each file holds at most batchSize messages. A
                    // batchSize of zero or less puts every message in its own file.
                    if (records.Count >= batchSize)
                    {
                        Write(Path.Combine(workingFolder, $"{name}{count++}.parquet"), records, dataWriter, dataLakeTransfer);
                    }
                }
            }

            //write the remaining messages
            if (records.Count > 0)
            {
                // count is not advanced here, so the last file takes the number after the full
                // batches.
                Write(Path.Combine(workingFolder, $"{name}{count}.parquet"), records, dataWriter, dataLakeTransfer);
            }
        }

        /// <summary>
        /// The file is uploaded before it is deleted, and records is cleared last. A failing write
        /// or upload leaves the batch in place.
        /// </summary>
        private static void Write(string filePath, IList<Dictionary<string, string>> records, IDataWriter dataWriter, DataLakeTransfer dataLakeTransfer)
        {
            dataWriter.Write(filePath, records);
            dataLakeTransfer.Upload(filePath);
            File.Delete(filePath);
            records.Clear();
        }

        /// <summary>
        /// Splits an RFC 822 message into the kept headers (folded lines joined) and the Body
        /// </summary>
        private static Dictionary<string, string> Parse(string message)
        {
            // Every kept header starts empty, so all records have the same columns even when a
            // message lacks a header. Header names match ignoring case.
            var record = Headers.ToDictionary(header => header, header => string.Empty, StringComparer.OrdinalIgnoreCase);
            var reader = new StringReader(message);
            string line, header = null;

            // The headers end at the first empty line; everything after it is the Body.
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                // A line starting with whitespace continues the previous header and is appended
                // only when that header is kept.
                if (char.IsWhiteSpace(line[0]))
                {
                    if (header != null)
                        record[header] += " " + line.Trim();
                }
                else
                {
                    // A header not in Headers sets header to null, so its continuation lines are
                    // dropped too. A repeated kept header overwrites the earlier value.
                    header = colon > 0 && record.ContainsKey(line.Substring(0, colon)) ? line.Substring(0, colon) : null;
                    if (header != null)
                        record[header] = line.Substring(colon + 1).Trim();
                }
            }

            record["Body"] = reader.ReadToEnd();
            return record;
        }
    }
}
