/*
 * Writes a list of string dictionaries to a Parquet file as a single row group of string columns,
 * and reads row groups back from a file. The column set comes from the first record's keys, so
 * keys that appear only in later records are not written. Records lacking a column get null in
 * that column. Every async Parquet call is blocked on with Result or Wait.
 */
using RALBETIX.iDAPv2.Core.Library.Data;
using Parquet;
using Parquet.Schema;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RALBETIX.iDAP.Core.Library
{
    public class ParquetDataWriter : IDataWriter
    {
        public ParquetDataWriter()
        {
        }

        public void Write(string filePath, IList<Dictionary<string, string>> records)
        {
            IList<(DataField Field, string[] Data)> cols = new List<(DataField Field, string[] Data)>();

            //loop to identify the columns
            foreach (var prop in records.FirstOrDefault().Keys)
            {
                // Each column is one array with one value per record, in record order. For
                // example, records {a:1,b:2} and {a:3} give a=[1,3] and b=[2,null].
                cols.Add((new DataField<string>(prop), records.Select(sel => sel.GetValueOrDefault(prop)).ToArray()));
            }

            //Create a schema
            ParquetSchema schema = new ParquetSchema(cols.Select(sel => sel.Field).ToArray());

            using (Stream fileStream = System.IO.File.Create(filePath))
            {
                // Creating the writer blocks on the async factory; the writer is tied to
                // fileStream until it is disposed.
                var parquetWriter = ParquetWriter.CreateAsync(schema, fileStream).Result;
                {
                    using (ParquetRowGroupWriter groupWriter = parquetWriter.CreateRowGroup())
                    {
                        //write for each column
                        foreach (var col in cols)
                        {
                            groupWriter.WriteAsync(col.Field, col.Data).Wait();
                        }
                    }
                }
                // Disposing the writer finishes the Parquet file, so it has to happen before the
                // stream is closed.
                parquetWriter.DisposeAsync().AsTask().Wait();
                fileStream.Close();
            }
        }

        public void Update(string filePath)
        {
            var parquetReader = ParquetReader.CreateAsync(System.IO.File.OpenRead(filePath), null, false).Result;
            {
                var dataFields = parquetReader.Schema.GetDataFields();

                for (int i = 0; i < parquetReader.RowGroupCount; i++)
                {
                    using (var cursor = parquetReader.OpenRowGroupReader(i))
                    {
                        // Every column in the row group is read into a string array of RowCount
                        // length, and only the first array is kept.
                        var firstColumn = dataFields.Select(sel => { var data = new string[cursor.RowCount]; cursor.ReadAsync(sel, data).AsTask().Wait(); return data; }).ToArray()[0];
                    }
                }
            }
            parquetReader.DisposeAsync().AsTask().Wait();
        }
    }
}
