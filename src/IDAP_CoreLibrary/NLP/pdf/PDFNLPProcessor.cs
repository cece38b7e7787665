/*
 * Lists the files under one data lake app name and category, extracts the text of each PDF page
 * with iText, and sends it to spaCy for persons and organizations. Each PDF with at least one
 * finding gets a CSV relations file in WorkingFolder. That file is uploaded to the same data lake
 * folder and then deleted locally. Credentials come from the constructor, and WorkingFolder must
 * be set before Process is called.
 */
using CsvHelper;
using RALBETIX.iDAP.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Core.Library.Data;
using RALBETIX.iDAPv2.Core.Library.Models;
using RALBETIX.iDAPv2.Core.Library.NLP;
using RALBETIX.iDAPv2.Core.Library.NLP.Models;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RALBETIX.iDAP.Core.Library.PDF
{
    public class PDFNLPProcessor : INLPProcessor
    {
        /// <summary>
        /// This folder is combined into the local output path, so it must be set and must exist
        /// before Process runs.
        /// </summary>
        public string WorkingFolder { get; set; }

        //Holds the azure data lake account name
        private readonly string accountName;
        //Holds the azure data lake account key
        private readonly string accountKey;
        //Holds the azure data lake service uri
        private readonly string serviceURI;
        /// <summary>
        /// The InputParameters object supplies appName, category and spacyEndpointURL to Process.
        /// </summary>
        private readonly InputParameters data;
        public PDFNLPProcessor(string accountName, string accountKey, string serviceURI, InputParameters data)
        {
            this.accountKey = accountKey;
            this.accountName = accountName;
            this.serviceURI = serviceURI;
            this.data = data;
        }

        /// <summary>
        /// This method is used to process the pdf files and extract the NLP information
        /// </summary>
        /// <returns></returns>
        public bool Process()
        {
            // A new data lake provider is created on every Process call from the stored account
            // name, key and service URI.
            IDataLakeProvider dataLakeProvider = new iDAPDataLakeProvider(new DataLakeCredentials(this.accountName, this.accountKey, this.serviceURI));
            IList<string> files = dataLakeProvider.GetFiles(data.appName, data.category);

            INaturalLangProcessor nlp = new SpacyProcessor(data.spacyEndpointURL);
            IList<RelationEntity> records = new List<RelationEntity>();

            //Read the files ending with .pdf
            foreach (var file in files)
            {
                //extract the file extension and check if the extension is .pdf
                if (Path.GetExtension(file).ToLower().EndsWith(".pdf"))
                {
                    // A fresh list per PDF means each relations file holds only that PDF's
                    // findings.
                    records = new List<RelationEntity>();

                    //Create an instance of pdf libray providers
                    IPDFProvider pdf = new iText7Provider(dataLakeProvider.Download(data.appName, data.category, Path.GetFileName(file)));

                    // If the PDF has zero pages, the loop below is skipped, the list stays empty
                    // and no file is written.
                    int pageCount = pdf.GetPageCount();

                    // Pages are numbered from 1 to pageCount inclusive, matching iText's
                    // numbering.
                    for (int page = 1; page <= pageCount; page++)
                    {
                        string text = pdf.GetContents(page);

                        // Get all the people
                        var persons = nlp.GetPersons(text);
                        // Duplicates are not removed, so a name found on three pages yields three
                        // rows.
                        var orgs = nlp.GetOrgs(text);

                        foreach (var person in persons)
                        {
                            // EntityA is the file path exactly as listed, and Source is the
                            // literal type name File rather than a page reference.
                            records.Add(new RelationEntity()
                            {
                                EntityB = person,
                                EntityBType = EntityType.Person.ToString(),
                                EntityAType = EntityType.File.ToString(),
                                EntityA = file,
                                Source = EntityType.File.ToString()
                            });
                        }


                        // Get all the organizations
                        foreach (var org in orgs)
                        {
                            records.Add(new RelationEntity()
                            {
                                EntityB = org,
                                EntityBType = EntityType.Organization.ToString(),
                                EntityAType = EntityType.File.ToString(),
                                EntityA = file,
                                Source = EntityType.File.ToString()
                            });
                        }
                    }

                    // write the records to azure data lake
                    if (records.Count > 0)
                    {
                        // The output takes its name from the PDF's file name plus .relations; for
                        // example, report.pdf becomes report.pdf.relations.
                        using (var writer = new StreamWriter(Path.Combine(WorkingFolder, Path.GetFileName(file) + ".relations")))
                        {
                            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                            {
                                csv.WriteRecords(records);
                            }
                        }
                        // The file is uploaded to the same app name and category, and later runs
                        // skip it because of the .pdf extension filter.
                        dataLakeProvider.Upload(data.appName, data.category, Path.Combine(WorkingFolder, Path.GetFileName(file) + ".relations"));
                        // The local copy is deleted only after the upload call returns.
                        System.IO.File.Delete(Path.Combine(WorkingFolder, Path.GetFileName(file) + ".relations"));
                    }
                }
            }

            // Process returns true whenever it completes; errors surface as exceptions instead.
            return true;
        }
    }
}
