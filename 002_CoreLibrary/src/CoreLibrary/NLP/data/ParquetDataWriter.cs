using RALBETIX.iDAPv2.Core.Library.Data;
using Parquet;
using Parquet.Data;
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
            IList<DataColumn> cols = new List<DataColumn>();

            //loop to identify the columns
            foreach (var prop in records.FirstOrDefault().Keys)
            {
                cols.Add(new DataColumn(new DataField<string>(prop), records.Select(sel => sel.GetValueOrDefault(prop)).ToArray()));
            }

            //Create a schema
            Schema schema = new Schema(cols.Select(sel => sel.Field).ToArray());

            using (Stream fileStream = System.IO.File.OpenWrite(filePath))
            {
                using (var parquetWriter = new ParquetWriter(schema, fileStream))
                {
                    using (ParquetRowGroupWriter groupWriter = parquetWriter.CreateRowGroup())
                    {
                        //write for each column
                        foreach (var col in cols)
                        {
                            groupWriter.WriteColumn(col);
                        }
                    }
                }
                fileStream.Close();
            }
        }

        public void Update(string filePath)
        {
            using (var parquetWriter = new ParquetReader(System.IO.File.OpenWrite(filePath), null, true))
            {
                var dataFields = parquetWriter.Schema.GetDataFields();

                for (int i = 0; i < parquetWriter.RowGroupCount; i++)
                {
                    using (var cursor = parquetWriter.OpenRowGroupReader(i))
                    {
                        var y = dataFields.Select(sel=>cursor.ReadColumn(sel)).ToArray()[0].Data;
                    }
                }
            }
        }
    }
}
