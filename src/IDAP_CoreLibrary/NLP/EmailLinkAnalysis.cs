/*
 * Downloads an email Parquet file from the data lake and sends each message body to a spaCy
 * endpoint to find person names. Each sender/person pair is written as a relation in CSV files in
 * the working folder. Columns are chosen by a substring of the column name, and rows are handled
 * one row group at a time. Records are flushed to a numbered file whenever the buffer reaches
 * LIMIT and again at the end of each row group. The count number runs across row groups, so every
 * file written in one call gets a distinct name.
 */
using System;
using System.Collections.Generic;
using CsvHelper;
using System.Globalization;
using Parquet;
using System.Linq;
using RALBETIX.iDAPv2.Core.Library.NLP.Models;
using System.IO;
using RALBETIX.iDAP.Azure.Services.ADLS;

namespace RALBETIX.iDAPv2.Core.Library.NLP
{
    /// <summary>
    /// This class represents the email NLP processing. The NLP relationships are extracted and written to relation files in the working folder
    /// </summary>
    public class EmailLinkAnalysis
    {
        public string SpacyEndPointURL { get; set; }
        /// <summary>
        /// LIMIT is checked only after a whole message has been added, so a file can exceed it. For
        /// example, a buffer of 49,998 plus a message with 5 persons writes 50,003 rows.
        /// </summary>
        public int LIMIT = 50000;

        public EmailLinkAnalysis()
        {

        }

        /// <summary>
        /// Process the email parquet and extract the file contents
        /// </summary>
        /// <param name="container"></param>
        /// <param name="folder"></param>
        /// <param name="workingFolder"></param>
        /// <param name="fileName"></param>
        /// <param name="dataLakeProvider"></param>
        /// <returns></returns>
        public bool Process(string container, string folder, string workingFolder, string fileName, IDataLakeProvider dataLakeProvider)
        {
            int count = 0;
            bool status = true;

            //Download the parquet from datalake
            dataLakeProvider.Download(container, folder, fileName, Path.Combine(workingFolder, Path.GetFileName(fileName)));
            

            // fileName is also used as the prefix of every relations file written below.
            using (Stream fileReader = File.OpenRead(Path.Combine(workingFolder, fileName)))
            {
                //We have some researchers cannot export the parquet file with proper schema. Since parquet allows a way to override the schema
                //passing true allows us to handle this scenario.
                var parquetReader = ParquetReader.CreateAsync(fileReader, null, true).Result;
                {
                    // Every data field is read as strings, whatever type the file's schema
                    // declares.
                    var dataFields = parquetReader.Schema.GetDataFields();
                    
                    for (int i = 0; i < parquetReader.RowGroupCount; i++)
                    {
                        using (var cursor = parquetReader.OpenRowGroupReader(i))
                        {
                            
                            //Get the content
                            var contents = dataFields.Select(sel => { var data = new string[cursor.RowCount]; cursor.ReadAsync(sel, data).AsTask().Wait(); return (Field: sel, Data: data); }).ToArray();


                            // Create the default object
                            var bodyContents = contents[0];
                            // When no column name contains a marker, that role falls back to the
                            // first column. Matching is case-sensitive, and a later matching
                            // column overrides an earlier one.
                            var fromContents = contents[0];
                            var messageIDContents = contents[0];

                            //Loop the records
                            foreach (var field in contents)
                            {
                                if (field.Field.Name.Contains("Body"))
                                    bodyContents = field;
                                if (field.Field.Name.Contains("From"))
                                    fromContents = field;
                                if (field.Field.Name.Contains("Message-ID"))
                                    messageIDContents = field;
                            }

                            // The buffer is created once per row group and is cleared after each
                            // flush.
                            IList<RelationEntity> records = new List<RelationEntity>();

                            var bodies = bodyContents.Data;
                            var froms = fromContents.Data;
                            // The body, sender and message-ID arrays are indexed together below,
                            // so row i of each belongs to the same message.
                            var messageIDList = messageIDContents.Data;

                            //loop the body contents
                            for (int index = 0; index < bodies.Length; index++)
                            {
                                // A new SpacyProcessor is built for every message, using
                                // SpacyEndPointURL, which must be set before Process is called.
                                SpacyProcessor processor = new SpacyProcessor(this.SpacyEndPointURL);
                                var persons = processor.GetPersons(bodies[index]);

                                foreach (var person in persons)
                                {
                                    // The sender is EntityA and each found person is EntityB, and
                                    // both are typed as Email. Source is the message ID from the
                                    // same row.
                                    records.Add(new RelationEntity()
                                    {
                                        EntityA   = froms[index],
                                        EntityAType = EntityType.Email.ToString(),
                                        EntityB = person,
                                        EntityBType = EntityType.Email.ToString(),
                                        Source = messageIDList[index]
                                    });
                                }

                                if (records.Count >= this.LIMIT)
                                {
                                    // The file name is fileName, then count, then .relations; for
                                    // example mail.parquet gives mail.parquet0.relations, then
                                    // mail.parquet1.relations.
                                    using (var writer = new StreamWriter(Path.Combine(workingFolder, fileName + $"{count}.relations")))
                                    {
                                        // WriteRecords emits a header row before the records, so
                                        // every relations file starts with its own header.
                                        using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                                        {
                                            csv.WriteRecords(records);
                                        }
                                    }
                                    //reset the record to empty
                                    records.Clear();
                                    // count only increases, so a flush never overwrites an earlier
                                    // file from the same call.
                                    count++;
                                }
                                
                            }

                            //write the remaining records
                            if (records.Count > 0)
                            {
                                // Leftover records are flushed at the end of each row group, so a
                                // row group's final file can hold fewer than LIMIT rows.
                                using (var writer = new StreamWriter(Path.Combine(workingFolder, fileName + $"{count}.relations")))
                                {
                                    using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                                    {
                                        csv.WriteRecords(records);
                                    }
                                }
                                records.Clear();
                                count++;
                            }
                        }
                    }
                    
                }
            }

            // status is never changed after it is set, so the method returns true whenever it
            // completes; failures surface as exceptions.
            return status;
        }
    }
}
