/*
 * End-to-end tests that drive the function app over HTTP. Each test builds a PipelineSettings body
 * that points at a fresh container, posts it to a function under /api/, and checks the answer
 * text, the files stored in the data lake and the host's local folders. Orchestrated functions are
 * started first and then polled through their status URL. A small local file server answers the
 * download links.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RALBETIX.iDAP.Core.Library;
using RALBETIX.iDAPv2.Core.Library.Models;
using Xunit;

namespace IDAP.Tests
{
    // The function app's jobs as its users run them: HTTP requests to the Functions host stand-in
    public class FunctionTests
    {
        /// <summary>
        /// Shared by all tests: relative paths such as /api/... resolve against the host URL, and
        /// each request may take up to two minutes.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient() { BaseAddress = new Uri(Local.HostURL), Timeout = TimeSpan.FromMinutes(2) };

        /// <summary>
        /// Every call shares the same account, key, storage URI and spaCy defaults; only the
        /// container, default folder and download items vary. Passing no items serializes Downloads
        /// as an empty list.
        /// </summary>
        private static string Settings(string container, string folder, params DownloadLinkParameters[] downloads) =>
            JsonConvert.SerializeObject(new PipelineSettings()
            {
                Downloads = downloads.ToList(),
                DefaultSettings = new DefaultSettings() { Container = container, Folder = folder, StorageAccount = Local.Account,
                    StorageAccountKey = Local.Key, StorageServiceURI = Local.StorageURI, SpacyEndPointURL = Local.SpacyURL }
            });

        /// <summary>
        /// Returns the raw response so that failing calls can be checked by status code; Post keeps
        /// only the body text.
        /// </summary>
        private static HttpResponseMessage Send(string function, string body) =>
            Http.PostAsync("/api/" + function, new StringContent(body, Encoding.UTF8, "application/json")).Result;

        private static string Post(string function, string body) => Send(function, body).Content.ReadAsStringAsync().Result;

        // A request that fails answers 500 with the message, without the stack trace
        private static void AssertFailsWithoutTrace(string function, string body)
        {
            var answer = Send(function, body);
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, answer.StatusCode);
            // .NET stack trace lines begin with "at" followed by the full type name, so the
            // absence of this text shows that no trace reached the client.
            Assert.DoesNotContain(" at RALBETIX", answer.Content.ReadAsStringAsync().Result);
        }

        // A link whose last segment holds encoded "../": the file stays in the working folder and is deleted once uploaded
        private static string ClimbingLink(LocalServer files, string name) => files.Url + "/files/..%2F..%2F" + name;

        private static void AssertNoLocalCopy(string name)
        {
            // One level above the host folder is where the link's decoded ../../ would lead if it
            // were applied.
            Assert.False(File.Exists(Path.Combine(Local.HostFolder(), "..", name)));
            // Path.Combine drops the host folder when C:\Home\Output is a rooted path on the
            // running platform, and keeps it otherwise.
            Assert.False(File.Exists(Path.Combine(Local.HostFolder(), @"C:\Home\Output", name)));
        }

        // Starts an orchestration and polls its status URL until it ends; returns its output
        private static JToken RunOrchestration(string function, string settings)
        {
            // The start call answers with the orchestration's management URLs; this code uses only
            // the status query URL.
            string statusUri = (string)JObject.Parse(Post(function, settings))["statusQueryGetUri"];
            // Polls at most 120 times, 500 ms apart, so it waits about a minute before
            // TimeoutException. A Failed run fails the Equal assertion instead of returning.
            for (int i = 0; i < 120; i++)
            {
                var status = JObject.Parse(Http.GetStringAsync(statusUri).Result);
                if ((string)status["runtimeStatus"] is "Completed" or "Failed")
                {
                    Assert.Equal("Completed", (string)status["runtimeStatus"]);
                    return status["output"];
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException(function);
        }

        private static LocalServer FileServer() =>
            new LocalServer(path => path.StartsWith("/files/") ? (200, Encoding.UTF8.GetBytes("contents of " + Uri.UnescapeDataString(path.Split('?')[0]))) : (404, new byte[0]));

        [Fact]
        public void DownloadsStoresEachLinkInItsFolder()
        {
            using var files = FileServer();
            string container = Local.NewContainer(), name = Guid.NewGuid().ToString("N") + ".csv";

            // Three links: one uses the default folder raw, one has an encoded space, a query and
            // its own folder, and one has a name that arrives with encoded ../.
            string answer = Post("Downloads", Settings(container, "raw",
                new DownloadLinkParameters() { Link = files.Url + "/files/one.csv" },
                new DownloadLinkParameters() { Link = files.Url + "/files/two%20b.csv?sig=x", Folder = "other" },
                new DownloadLinkParameters() { Link = ClimbingLink(files, name) }));

            // A successful run answers with an empty body.
            Assert.Equal("", answer);
            Assert.Equal("contents of /files/one.csv", Local.ReadFile(container, "raw", "one.csv"));
            // The stored name is URL-decoded and loses the ?sig=x query, and the item's folder
            // other overrides raw.
            Assert.Equal("contents of /files/two b.csv", Local.ReadFile(container, "other", "two b.csv"));
            // The file server saw the decoded ../../, yet the blob name is only the last path
            // segment, stored under raw.
            Assert.Equal($"contents of /files/../../{name}", Local.ReadFile(container, "raw", name));
            AssertNoLocalCopy(name);
        }

        [Fact]
        public void DownloadsAnswersWhatIsMissingOrFailed()
        {
            using var files = FileServer();
            string container = Local.NewContainer();

            // An empty link yields this message rather than a failure status.
            Assert.Equal("apiURL, appName and category are required parameters",
                Post("Downloads", Settings(container, "raw", new DownloadLinkParameters() { Link = "" })));
            // The file server answers 404 for /missing.csv because it lies outside /files/.
            Assert.Equal($"Unable to download {files.Url}/missing.csv",
                Post("Downloads", Settings(container, "raw", new DownloadLinkParameters() { Link = files.Url + "/missing.csv" })));
            AssertFailsWithoutTrace("Downloads", "{}");
        }

        [Fact]
        public void DownloadsProcessorStoresTheLinksThroughItsActivity()
        {
            using var files = FileServer();
            string container = Local.NewContainer(), name = Guid.NewGuid().ToString("N") + ".json";

            var output = RunOrchestration("DownloadsProcessor_HttpStart", Settings(container, "raw", new DownloadLinkParameters() { Link = ClimbingLink(files, name) }));

            // The output holds one entry per link, and the empty string marks a successful
            // download.
            Assert.Equal(new[] { "" }, output.ToObject<string[]>());
            Assert.Equal($"contents of /files/../../{name}", Local.ReadFile(container, "raw", name));
            AssertNoLocalCopy(name);
        }

        [Fact]
        public void EmailProcessorTurnsTheStoredArchiveIntoParquetFiles()
        {
            string container = Local.NewContainer(), local = Local.NewFolder();
            // The archive's name contains a space, and the archive is stored directly in the mail
            // folder before the run.
            Local.MakeMailArchive(Path.Combine(local, "enron mail.tar.gz"), "Message-ID: <1>\nFrom: a@enron.com\n\nHello Sally Beck.\n");
            Local.DataLake().Upload(container, "mail", Path.Combine(local, "enron mail.tar.gz"));

            // Both links point at port 1 on the loopback address. The Email item names folder
            // mail, which overrides other, and the pdf item adds no entry to the expected output.
            var output = RunOrchestration("EmailProcessor_HttpStart", Settings(container, "other",
                new DownloadLinkParameters() { Link = "http://127.0.0.1:1/..%2F..%2Fenron%20mail.tar.gz?sig=x", Folder = "mail", DownloadType = "Email" },
                new DownloadLinkParameters() { Link = "http://127.0.0.1:1/notes.pdf", DownloadType = "pdf" }));

            // The message gives the decoded file name without the ../ segments and the query,
            // together with the item's folder.
            Assert.Equal(new[] { $"Successfully Processed enron mail.tar.gz and uploaded contents to Container:{container} Folder:mail!" }, output.ToObject<string[]>());
            // The parquet file is named after the archive's name up to its first dot, followed by
            // batch counter 0.
            Assert.Contains("mail/enron mail0.parquet", Local.DataLake().GetFiles(container, "mail"));
        }

        [Fact]
        public void RelationshipProcessorWritesTheRelationsOfEachParquetFileIntoTheWorkingFolder()
        {
            // two runs at once, each on its own folder
            string container = Local.NewContainer(), local = Local.NewFolder();
            // Random names keep the two runs' relations files apart in the shared output folder.
            string[] folders = { "mail", "other" }, names = { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
            for (int i = 0; i < 2; i++)
            {
                new ParquetDataWriter().Write(Path.Combine(local, names[i] + ".parquet"), new List<Dictionary<string, string>> {
                    new() { ["Message-ID"] = $"<{i}>", ["From"] = "a@enron.com", ["Body"] = "Ask Kenneth Lay." } });
                Local.DataLake().Upload(container, folders[i], Path.Combine(local, names[i] + ".parquet"));
            }

            // Both orchestrations start at the same time and differ only in their default folder.
            var runs = folders.Select(folder => Task.Run(() => RunOrchestration("RelationshipProcessor_HttpStart", Settings(container, folder)))).ToArray();

            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(new[] { $"Completed Processing {folders[i]}/{names[i]}.parquet!" }, runs[i].Result.ToObject<string[]>());
                Assert.Equal($"a@enron.com,Email,Kenneth Lay,Email,<{i}>",
                    Local.Lines(File.ReadAllText(Path.Combine(Local.HostFolder(), @"C:\Home\Output", names[i] + ".parquet0.relations")))[1]);
            }
        }

        [Theory]
        [InlineData("PDFProcessor", "report.pdf")]
        [InlineData("WordProcessor", "memo.docx")]
        public void DocumentProcessorUploadsTheRelationsBesideTheDocument(string function, string document)
        {
            string container = Local.NewContainer(), local = Local.NewFolder();
            // Both document kinds hold the same one-line text, so the same relation row is
            // expected for each.
            if (document.EndsWith(".pdf"))
                Local.MakePdf(Path.Combine(local, document), "Kenneth Lay wrote.");
            else
                Local.MakeDocx(Path.Combine(local, document), "Kenneth Lay wrote.");
            Local.DataLake().Upload(container, "docs", Path.Combine(local, document));

            // The synchronous function answers with text that starts with "Successfully
            // executed!".
            Assert.StartsWith("Successfully executed!", Post(function, Settings(container, "docs")));
            Assert.Equal($"docs/{document},File,Kenneth Lay,Person,File", Local.Lines(Local.ReadFile(container, "docs", document + ".relations"))[1]);
            // A cut-off JSON body must answer 500 without exposing a stack trace.
            AssertFailsWithoutTrace(function, "{\"DefaultSettings\": ");
        }

        [Theory]
        [InlineData("SpacyPersons", "Kenneth Lay  /  Sally Beck  /  ")]
        [InlineData("SpacyOrganizations", "Microsoft  /  ")]
        public void SpacyFunctionListsTheEntitiesOfThePostedText(string function, string expected)
        {
            // Each entity is followed by the separator "  /  ", the last one included, so the
            // answer ends with that separator.
            Assert.Equal(expected, Post(function, "Kenneth Lay told Sally Beck about Microsoft."));
        }
    }
}
