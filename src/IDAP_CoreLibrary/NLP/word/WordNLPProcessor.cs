using CsvHelper;
using RALBETIX.iDAP.Azure.Services.ADLS;
using RALBETIX.iDAP.Core.Library;
using RALBETIX.iDAPv2.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Core.Library.Models;
using RALBETIX.iDAPv2.Core.Library.NLP;
using RALBETIX.iDAPv2.Core.Library.NLP.Models;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RALBETIX.iDAPv2.Core.Library.Office
{
    /// <summary>
    /// This class is used to process the word document and extract the NLP information
    /// </summary>
    public class WordNLPProcessor : INLPProcessor
    {
        //working folder
        public string WorkingFolder { get; set; }
        //Holds the azure data lake account name
        private readonly string accountName;
        //Holds the azure data lake account key
        private readonly string accountKey;
        //Holds the azure data lake service uri
        private readonly string serviceURI;
        private readonly InputParameters data;
        /// <summary>
        /// Same credentials and parameters as PDFNLPProcessor. WorkingFolder is set separately.
        /// </summary>
        public WordNLPProcessor(string accountName, string accountKey, string serviceURI, InputParameters data)
        {
            this.accountKey = accountKey;
            this.accountName = accountName;
            this.serviceURI = serviceURI;
            this.data = data;
        }

        /// <summary>
        /// This method is used to process the microsoft word document and extract the NLP information
        /// </summary>
        /// <returns></returns>
        public bool Process()
        {
            // Built per call from the stored account name, key and service URI.
            IDataLakeProvider dataLakeProvider = new iDAPDataLakeProvider(new DataLakeCredentials(this.accountName, this.accountKey, this.serviceURI));
            IList<string> files = dataLakeProvider.GetFiles(data.appName, data.category);
            
            INaturalLangProcessor nlp = new SpacyProcessor(data.spacyEndpointURL);
            IList<RelationEntity> records = new List<RelationEntity>();

            //Read all the documents which ends with .docx
            foreach (var file in files)
            {
                //extract the file extension and check if the extension is .docx
                if (Path.GetExtension(file).ToLower().EndsWith(".docx"))
                {
                    // Reset for each file so its .relations output holds only that file's rows.
                    records = new List<RelationEntity>();
                    
                    //Read the file
                    var wordContents = dataLakeProvider.Download(data.appName, data.category, Path.GetFileName(file));

                    WordDocumentService word = new WordDocumentService();
                    // These "pages" are top-level body elements, not printed pages. Each paragraph
                    // or table is sent to the NLP endpoint on its own.
                    var pages = word.Read(wordContents.BaseStream);

                    foreach (var page in pages)
                    {
                        // Organizations are requested first, but person rows are still added
                        // first, giving the same row order as the PDF processor.
                        var orgs = nlp.GetOrgs(page.ToString());

                        // Get all the people
                        var persons = nlp.GetPersons(page.ToString());

                        foreach (var person in persons)
                        {
                            // Rows are not deduplicated. A name repeated in several paragraphs
                            // gives one row per paragraph.
                            records.Add(new RelationEntity()
                            {
                                EntityA = file,
                                EntityAType = EntityType.File.ToString(),
                                EntityB = person,
                                EntityBType = EntityType.Person.ToString(),                     
                                Source = EntityType.File.ToString()
                            });
                        }

                        foreach (var org in orgs)
                        {
                            records.Add(new RelationEntity()
                            {
                                EntityA = file,
                                EntityAType = EntityType.File.ToString(),
                                EntityB = org,
                                EntityBType = EntityType.Organization.ToString(),
                                Source = EntityType.File.ToString()
                            });
                        }
                    }

                    // write the records to azure data lake
                    if (records.Count > 0)
                    {
                        // Output is named after the source, e.g. memo.docx becomes
                        // memo.docx.relations. It is written locally, uploaded to the same
                        // app/category and then deleted. Documents with no entities produce no
                        // file.
                        using (var writer = new StreamWriter(Path.Combine(WorkingFolder, Path.GetFileName(file) + ".relations")))
                        {
                            // leaveOpen is false, so disposing csv also closes writer. Invariant
                            // culture keeps the CSV independent of the machine locale.
                            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                            {
                                csv.WriteRecords(records);
                            }
                        }
                        dataLakeProvider.Upload(data.appName, data.category, Path.Combine(WorkingFolder, Path.GetFileName(file) + ".relations"));
                        // Runs only after Upload returns, so a failed upload leaves the local file
                        // in place.
                        System.IO.File.Delete(Path.Combine(WorkingFolder, Path.GetFileName(file) + ".relations"));
                    }
                }

            }

            // True whenever the loop completes; exceptions propagate to the caller.
            return true;
        }
    }
}
