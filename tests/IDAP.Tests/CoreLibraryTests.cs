/*
 * Integration tests that run the core library against a local blob storage endpoint and a spaCy
 * service. Tests that touch storage take a fresh container from Local.NewContainer and a fresh
 * folder from Local.NewFolder, so they share no data. They check the data lake provider's listing
 * and downloads, and the splitting of a mail archive into batched parquet files. They also check
 * entity extraction, and the processors that turn stored documents and parquet mail files into
 * relations files that begin with the Header line.
 */
using RALBETIX.iDAP.Core.Library;
using RALBETIX.iDAP.Core.Library.PDF;
using RALBETIX.iDAPv2.Azure.Services.ADLS;
using RALBETIX.iDAPv2.Core.Library.Email;
using RALBETIX.iDAPv2.Core.Library.Models;
using RALBETIX.iDAPv2.Core.Library.NLP;
using RALBETIX.iDAPv2.Core.Library.Office;
using Xunit;

namespace IDAP.Tests
{
    // The core library against Azurite and the spaCy stand-in
    public class CoreLibraryTests
    {
        /// <summary>
        /// The column line that every relations file starts with, in the order of the
        /// RelationEntity properties; the row assertions compare the lines after it.
        /// </summary>
        private const string Header = "EntityA,EntityAType,EntityB,EntityBType,Source";

        [Fact]
        public void WordDocumentServiceReadsEachBodyElementBlankingNumbersAndSplittingCodes()
        {
            string path = Path.Combine(Local.NewFolder(), "memo.docx");
            Local.MakeDocx(path, "Account 123456789012 closed", "Plant X00Y and 12345");

            var text = new WordDocumentService().Read(path).Select(b => b.ToString());

            // The twelve-digit number becomes one space, which leaves three spaces between the
            // words. The digit run inside the code also becomes a space, while the five-digit
            // number stays as it is.
            Assert.Equal(new[] { "Account   closed", "Plant X Y and 12345" }, text);
        }

        [Fact]
        public void WordProviderLoadsItsSampleFile()
        {
            // Creates the document at the fixed path that the provider's Test method reads. The
            // test has no assertion, so it passes whenever loading does not throw.
            Local.MakeDocx(@"D:\enron\disput.docx", "Dispute between Enron and Dynegy");
            new WordProvider().Test();
        }

        [Fact]
        public void ParquetDataWriterWritesAColumnPerKeyThatUpdateReadsBack()
        {
            string path = Path.Combine(Local.NewFolder(), "records.parquet");
            var writer = new ParquetDataWriter();
            File.WriteAllText(path, new string('x', 10000)); // a larger file already there
            // Reading back works only if the 10000 earlier bytes do not trail the written data,
            // because a parquet reader takes its metadata from the end of the file.
            writer.Write(path, new List<Dictionary<string, string>> {
                new() { ["From"] = "a@enron.com", ["Body"] = "one" },
                new() { ["From"] = "b@enron.com", ["Body"] = "two" } });
            writer.Update(path);

            var columns = Local.ReadParquet(path);
            // The columns follow the key order of the records: From, then Body.
            Assert.Equal(new[] { "From", "Body" }, columns.Keys);
            Assert.Equal(new[] { "one", "two" }, columns["Body"]);
        }

        [Fact]
        public void DataLakeProviderUploadsListsTheFolderAndDownloads()
        {
            string container = Local.NewContainer(), local = Local.NewFolder();
            var lake = Local.DataLake();
            // The four uploads give folder a two direct files, one file a level deeper under
            // a/sub, and one more file in b.
            foreach (var (folder, name) in new[] { ("a", "x.txt"), ("a", "y.txt"), ("a/sub", "z.txt"), ("b", "w.txt") })
            {
                File.WriteAllText(Path.Combine(local, name), name + " contents");
                lake.Upload(container, folder, Path.Combine(local, name));
            }

            // Listing with the / delimiter returns only the direct files of a: z.txt sits under
            // the sub-prefix a/sub/ and w.txt under b/, so neither appears.
            Assert.Equal(new[] { "a/x.txt", "a/y.txt" }, lake.GetFiles(container, "a"));
            // The reader's base stream is the memory stream rewound to 0 after the download, so
            // reading it returns the whole file.
            Assert.Equal("y.txt contents", new StreamReader(lake.Download(container, "a", "y.txt").BaseStream).ReadToEnd());
            lake.Download(container, "a/sub", "z.txt", Path.Combine(local, "copy.txt"));
            Assert.Equal("z.txt contents", File.ReadAllText(Path.Combine(local, "copy.txt")));
        }

        [Fact]
        public void SpacyProcessorSeparatesPersonsFromOrganizations()
        {
            var spacy = new SpacyProcessor(Local.SpacyURL);
            string text = "Kenneth Lay asked Sally Beck to call Microsoft. Sally Beck did.";

            // A name that appears twice in the text is returned once, because the entities come
            // back as a HashSet.
            Assert.Equal(new HashSet<string> { "Kenneth Lay", "Sally Beck" }, spacy.GetPersons(text));
            Assert.Equal(new HashSet<string> { "Microsoft" }, spacy.GetOrgs(text));
        }

        [Fact]
        public void EnronDataServiceWritesABatchOfMessagesPerParquetFile()
        {
            string container = Local.NewContainer(), local = Local.NewFolder();
            string archive = Path.Combine(local, "mail.tar.gz");
            // Three messages: the first has a To header folded onto a tab-indented line and an
            // X-From header that Parse drops, and the second has no Date.
            Local.MakeMailArchive(archive,
                "Message-ID: <1.JavaMail>\nDate: Mon, 14 May 2001\nFrom: jeff.skilling@enron.com\nTo: kenneth.lay@enron.com,\n\tsally.beck@enron.com\nSubject: Numbers\nX-From: Jeff\n\nKen, see Andrew Fastow.\n\nJeff\n",
                "Message-ID: <2.JavaMail>\nFrom: sally.beck@enron.com\nTo: kenneth.lay@enron.com\nSubject: Meeting\n\nMeet John Smith.\n",
                "Message-ID: <3.JavaMail>\nFrom: kenneth.lay@enron.com\nTo: sally.beck@enron.com\nSubject: Re: Meeting\n\nThanks.\n");

            // With batch size 2 and three messages, the first two fill mail0.parquet as soon as
            // the count reaches 2, and the last goes into mail1.parquet after the archive ends.
            // The base name mail is the part of mail.tar.gz before its first dot.
            new EnronDataService().Process(archive, local, 2, new ParquetDataWriter(), new DataLakeTransfer(Local.Account, Local.Key, Local.StorageURI, container, "mail"));

            Assert.Equal(new[] { "mail/mail0.parquet", "mail/mail1.parquet" }, Local.DataLake().GetFiles(container, "mail"));
            // Each batch file is deleted once it is uploaded, so the working folder is left with
            // none.
            Assert.Empty(Directory.GetFiles(local, "*.parquet"));
            Local.DataLake().Download(container, "mail", "mail0.parquet", Path.Combine(local, "first.parquet"));
            var columns = Local.ReadParquet(Path.Combine(local, "first.parquet"));
            // Only the kept headers and Body become columns, in the order Parse inserts them.
            Assert.Equal(new[] { "Message-ID", "Date", "From", "To", "Subject", "Body" }, columns.Keys);
            // The folded line is trimmed and appended after a space, which gives the two addresses
            // separated by the first line's comma and that space.
            Assert.Equal(new[] { "kenneth.lay@enron.com, sally.beck@enron.com", "kenneth.lay@enron.com" }, columns["To"]);
            // The second message has no Date header, so it keeps the empty default.
            Assert.Equal(new[] { "Mon, 14 May 2001", "" }, columns["Date"]);
            // Body is everything after the first empty line, including the trailing newline.
            Assert.Equal("Ken, see Andrew Fastow.\n\nJeff\n", columns["Body"][0]);
        }

        [Fact]
        public void EmailLinkAnalysisRelatesEachSenderToThePersonsOfTheBodyInFilesOfLimitRecords()
        {
            string container = Local.NewContainer(), local = Local.NewFolder();
            new ParquetDataWriter().Write(Path.Combine(local, "mail0.parquet"), new List<Dictionary<string, string>> {
                new() { ["Body"] = "Kenneth Lay met Sally Beck.", ["Message-ID"] = "<1>", ["From"] = "jeff@enron.com" },
                new() { ["Body"] = "Call John Smith.", ["Message-ID"] = "<2>", ["From"] = "sally@enron.com" } });
            Local.DataLake().Upload(container, "mail", Path.Combine(local, "mail0.parquet"));
            string work = Local.NewFolder();

            // The expected files hold at most LIMIT relations each. The first message yields two
            // persons and fills file 0, and the second message's single relation opens file 1.
            // Files are named after the input file with a counter appended, and they stay in the
            // working folder.
            new EmailLinkAnalysis() { SpacyEndPointURL = Local.SpacyURL, LIMIT = 2 }.Process(container, "mail", work, "mail0.parquet", Local.DataLake());

            // Each row relates the message's From address to one person in its Body, with the
            // Message-ID as the source.
            Assert.Equal(new[] { Header, "jeff@enron.com,Email,Kenneth Lay,Email,<1>", "jeff@enron.com,Email,Sally Beck,Email,<1>" },
                Local.Lines(File.ReadAllText(Path.Combine(work, "mail0.parquet0.relations"))));
            Assert.Equal(new[] { Header, "sally@enron.com,Email,John Smith,Email,<2>" },
                Local.Lines(File.ReadAllText(Path.Combine(work, "mail0.parquet1.relations"))));
        }

        [Fact]
        public void PDFNLPProcessorUploadsTheRelationsOfEachPdfBesideIt()
        {
            string container = Local.NewContainer(), local = Local.NewFolder();
            // The pdf has two pages of text; the pdf processor must leave the docx beside it
            // alone.
            Local.MakePdf(Path.Combine(local, "report.pdf"), "Kenneth Lay wrote to Sally Beck.", "Microsoft hired John Smith.");
            Local.MakeDocx(Path.Combine(local, "memo.docx"), "Andrew Fastow");
            Local.DataLake().Upload(container, "docs", Path.Combine(local, "report.pdf"));
            Local.DataLake().Upload(container, "docs", Path.Combine(local, "memo.docx"));
            var input = new InputParameters() { appName = container, category = "docs", spacyEndpointURL = Local.SpacyURL };

            // WorkingFolder is where the processor keeps the relations file before uploading it.
            new PDFNLPProcessor(Local.Account, Local.Key, Local.StorageURI, input) { WorkingFolder = local }.Process();

            // Only the pdf gets a relations file, named after it with .relations appended.
            Assert.Equal(new[] { "docs/memo.docx", "docs/report.pdf", "docs/report.pdf.relations" }, Local.DataLake().GetFiles(container, "docs"));
            // The persons from both pages come before the organization, and each row links the
            // pdf's data lake path to one entity.
            Assert.Equal(new[] { Header, "docs/report.pdf,File,Kenneth Lay,Person,File", "docs/report.pdf,File,Sally Beck,Person,File",
                "docs/report.pdf,File,John Smith,Person,File", "docs/report.pdf,File,Microsoft,Organization,File" },
                Local.Lines(Local.ReadFile(container, "docs", "report.pdf.relations")));
            // The local relations file is deleted after the upload.
            Assert.False(File.Exists(Path.Combine(local, "report.pdf.relations")));
        }

        [Fact]
        public void WordNLPProcessorUploadsTheRelationsOfEachDocxBesideIt()
        {
            string container = Local.NewContainer(), local = Local.NewFolder();
            Local.MakeDocx(Path.Combine(local, "memo.docx"), "Andrew Fastow met Jeff Skilling.", "Microsoft called.");
            Local.DataLake().Upload(container, "docs", Path.Combine(local, "memo.docx"));
            var input = new InputParameters() { appName = container, category = "docs", spacyEndpointURL = Local.SpacyURL };

            new WordNLPProcessor(Local.Account, Local.Key, Local.StorageURI, input) { WorkingFolder = local }.Process();

            // The persons come first, then the organization, and each row links the document's
            // data lake path to one entity.
            Assert.Equal(new[] { Header, "docs/memo.docx,File,Andrew Fastow,Person,File", "docs/memo.docx,File,Jeff Skilling,Person,File",
                "docs/memo.docx,File,Microsoft,Organization,File" },
                Local.Lines(Local.ReadFile(container, "docs", "memo.docx.relations")));
        }
    }
}
