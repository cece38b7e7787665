/*
 * Builds the fixtures that the integration tests share. It holds fixed endpoints and credentials
 * for the local storage emulator and the other local services, and makes unique container and temp
 * folder names for each test. Its helpers download a data lake file as text, write PDF, Word and
 * gzipped tar mail files, and read Parquet columns back as strings. LocalServer is a short-lived
 * HTTP server on a free loopback port: it answers from a callback and records the latest request's
 * method, path, headers and body so tests can assert on what a client sent.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Parquet;
using RALBETIX.iDAPv2.Azure.Services.ADLS;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace IDAP.Tests
{
    // The services that run.sh starts (Azurite, the spaCy stand-in, the Functions host stand-in) and the files the tests make.
    static class Local
    {
        public const string Account = "devstoreaccount1";
        public const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        public const string StorageURI = "http://127.0.0.1:10000/devstoreaccount1";
        public const string SpacyURL = "http://127.0.0.1:8501/ent";
        public const string HostURL = "http://127.0.0.1:7071";

        /// <summary>
        /// Builds a new provider on every call from the account, key and URI constants above.
        /// </summary>
        public static iDAPDataLakeProvider DataLake() => new iDAPDataLakeProvider(new DataLakeCredentials(Account, Key, StorageURI));

        /// <summary>
        /// The "N" format gives 32 lower-case hex digits with no hyphens, and the "t" prefix makes
        /// the name start with a letter, for 33 characters in all.
        /// </summary>
        public static string NewContainer() => "t" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Creates a uniquely named directory under the system temp path and returns its absolute
        /// path; nothing here deletes it.
        /// </summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Wraps the downloaded object's BaseStream in a new StreamReader and reads it to the end
        /// as one string.
        /// </summary>
        public static string ReadFile(string container, string folder, string name) =>
            new StreamReader(DataLake().Download(container, folder, name).BaseStream).ReadToEnd();

        /// <summary>
        /// Splits on '\n' only. TrimEntries removes a trailing '\r' and RemoveEmptyEntries drops
        /// blank or whitespace-only lines, so "a\r\n\r\nb\n" gives ["a", "b"].
        /// </summary>
        public static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public static void MakePdf(string path, params string[] pages)
        {
            // Each string becomes its own 595 by 842 point page, holding one 12-point Helvetica
            // line placed 50 points in and 700 up from the bottom-left origin.
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var page in pages)
                builder.AddPage(595, 842).AddText(page, 12, new PdfPoint(50, 700), font);
            File.WriteAllBytes(path, builder.Build());
        }

        public static void MakeDocx(string path, params string[] paragraphs)
        {
            using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
            // Each string becomes one paragraph with a single run; the using declaration saves and
            // closes the package when the method returns.
            doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(text => new Paragraph(new Run(new Text(text))))));
        }

        // A .tar.gz of a maildir, a file per message
        public static void MakeMailArchive(string path, params string[] messages)
        {
            // Disposing the TarWriter at method end writes the archive trailer, and because it was
            // built without leaveOpen it also disposes the GZipStream and the file beneath it.
            using var tar = new TarWriter(new GZipStream(File.Create(path), CompressionLevel.Fastest));
            tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "maildir/"));
            for (int i = 0; i < messages.Length; i++)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, $"maildir/inbox/{i + 1}.") { DataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(messages[i])) });
        }

        /// <summary>
        /// Blocks on the async Parquet calls with Result and Wait, and maps each data column's name
        /// to its values as strings.
        /// </summary>
        public static Dictionary<string, string[]> ReadParquet(string path)
        {
            using var stream = File.OpenRead(path);
            var reader = ParquetReader.CreateAsync(stream).Result;
            using var group = reader.OpenRowGroupReader(0);
            return reader.Schema.GetDataFields().ToDictionary(field => field.Name, field =>
            {
                // The array is sized from row group 0 alone, so rows in any later row group are
                // not returned.
                var data = new string[group.RowCount];
                group.ReadAsync(field, data).AsTask().Wait();
                return data;
            });
        }

        // The folder the host stand-in runs in (run.sh makes it under .run/)
        public static string HostFolder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries' folder until it finds one holding iDAPv2.sln, so
            // the build output must sit below the solution folder.
            while (!File.Exists(Path.Combine(dir.FullName, "iDAPv2.sln")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, ".run");
        }
    }

    // An HTTP server on 127.0.0.1 that answers each request with answer(path) and keeps the last request.
    sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Url { get; }
        /// <summary>
        /// Each request the loop handles overwrites these fields, so after a call they describe
        /// only the latest request.
        /// </summary>
        public string Method, PathAndQuery, Body;
        public System.Collections.Specialized.NameValueCollection Headers;

        public LocalServer(Func<string, (int Status, byte[] Body)> answer)
        {
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped
            // again so that HttpListener can claim the same port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
            port.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // The loop runs on a pool thread and handles one request at a time: it records the
            // request, asks answer for a status and body, writes them and closes the response.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    Method = context.Request.HttpMethod;
                    PathAndQuery = context.Request.Url.PathAndQuery;
                    Headers = context.Request.Headers;
                    // The body is recorded before the response is closed, so every field is
                    // already set when the client receives its answer.
                    Body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    var (status, body) = answer(PathAndQuery);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Answers every path with the same status and the UTF-8 bytes of body.
        /// </summary>
        public LocalServer(int status, string body) : this(_ => (status, System.Text.Encoding.UTF8.GetBytes(body))) { }

        /// <summary>
        /// Closing the listener makes IsListening false and stops it accepting requests.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
