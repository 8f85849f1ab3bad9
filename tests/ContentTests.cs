/*
 * Tests the content services through a TestApp. They cover copying the content that ships with the
 * program, the RPC calls that write, download, confirm and delete resources, and the refusal of
 * paths and links that lead out of bounds. They also cover the HTTP serving of the content folder,
 * with the embedded files behind it. Each case starts a fresh app and checks the results on disk
 * or over HTTP.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Content;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Com.Lego.Flipper.Windows.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// The text of the shipped readme.txt; copies in the content folder are compared against
        /// it.
        /// </summary>
        private const string Readme = "Content that ships with the program is copied into this folder at start.\n";

        [Fact]
        public async Task PrepackedContentIsCopiedKeptRestoredAndCleared()
        {
            using var app = new TestApp();
            var syncer = app.Get<IPrepackedContentSynchronizer>();
            var readme = Path.Combine(app.ContentPath, "readme.txt");

            syncer.CopyPrepackedContent(false, false);
            Assert.Equal(Readme, File.ReadAllText(readme));
            Assert.True(File.Exists(Path.Combine(app.ContentPath, "_version")));

            File.WriteAllText(readme, "changed");
            // A second copy with the same arguments does not overwrite the changed readme.
            syncer.CopyPrepackedContent(false, false);
            Assert.Equal("changed", File.ReadAllText(readme));

            var rpc = await app.ConnectAsync();
            // Restore answers with a message and then sends contentrestored; the readme is read
            // back only after that notification arrives.
            Assert.Equal("Content restored", (string)(await rpc.ResultAsync("/content/restorecontent"))[0]);
            await rpc.NotificationAsync("/content/contentrestored");
            Assert.Equal(Readme, File.ReadAllText(readme));

            File.WriteAllText(Path.Combine(app.ContentPath, "extra.txt"), "mine");
            // Delete removes files that were not shipped, such as extra.txt, and the shipped
            // readme is there again afterwards.
            Assert.Equal("Content deleted", (string)(await rpc.ResultAsync("/content/deletecontent"))[0]);
            await rpc.NotificationAsync("/content/contentdeleted");
            Assert.False(File.Exists(Path.Combine(app.ContentPath, "extra.txt")));
            Assert.Equal(Readme, File.ReadAllText(readme));
        }

        [Fact]
        public async Task ResourcesAreWrittenUploadedDownloadedConfirmedAndDeleted()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();
            // Builds a path under the content folder; for example, InContent("tmp", "t1") gives
            // ContentPath/tmp/t1.
            string InContent(params string[] parts) => Path.Combine(new[] { app.ContentPath }.Concat(parts).ToArray());

            // Writes, uploads and downloads under tmpId t1 are held back until confirmed; the
            // upload goes as a multipart form to /content/tmp/t1/ followed by the local path.
            await rpc.ResultAsync("/content/writetmpresource", new { tmpId = "t1", localPath = "lesson/a.json", resource = "{}" });
            var form = new MultipartFormDataContent { { new StringContent("uploaded"), "file", "b.txt" } };
            var upload = await app.Server.CreateClient().PostAsync("/content/tmp/t1/lesson/b.txt", form);
            Assert.True(upload.IsSuccessStatusCode, upload.ToString());

            // A local server on a free port answers /files/{name} with "remote " plus the name, so
            // /files/c gives "remote c", and any other path gives 404.
            await using var remote = WebApplication.CreateBuilder().Build();
            remote.Urls.Add("http://127.0.0.1:0");
            remote.MapGet("/files/{name}", (string name) => "remote " + name);
            await remote.StartAsync();
            await rpc.ResultAsync("/content/downloadresource", new { tmpId = "t1", localPath = "lesson/c.txt", remoteUrl = remote.Urls.First() + "/files/c" });
            Assert.Equal("remote c", File.ReadAllText(InContent("tmp", "t1", "lesson", "c.txt")));
            // A failed download answers with an RPC error whose message holds the 404 status.
            var missing = await rpc.CallAsync("/content/downloadresource", new { tmpId = "t1", localPath = "lesson/m.txt", remoteUrl = remote.Urls.First() + "/missing" });
            Assert.Contains("404", (string)missing["error"]["message"]);

            // Confirm moves the t1 files into the content folder under their local paths and
            // removes tmp/t1; m.txt, whose download failed, does not appear.
            await rpc.ResultAsync("/content/confirmdownloadresource", new { tmpId = "t1" });
            Assert.Equal("{}", File.ReadAllText(InContent("lesson", "a.json")));
            Assert.Equal("uploaded", File.ReadAllText(InContent("lesson", "b.txt")));
            Assert.False(Directory.Exists(InContent("tmp", "t1")));
            Assert.False(File.Exists(InContent("lesson", "m.txt")));

            await rpc.ResultAsync("/content/writetmpresource", new { tmpId = "t2", localPath = "d.txt", resource = "d" });
            await rpc.ResultAsync("/content/cleantemp", new { tmpId = "t2" });
            Assert.False(Directory.Exists(InContent("tmp", "t2")));

            await rpc.ResultAsync("/content/writeresource", new { localPath = "notes/e.txt", resource = "e" });
            Assert.Equal("e", File.ReadAllText(InContent("notes", "e.txt")));
            await rpc.ResultAsync("/content/deleteresource", new { localPath = "notes" });
            Assert.False(Directory.Exists(InContent("notes")));
        }

        [Fact]
        public async Task PathsOutsideTheContentFolderAreRefused()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();

            var write = await rpc.CallAsync("/content/writeresource", new { localPath = "../x", resource = "x" });
            Assert.Contains("outside of the content folder", (string)write["error"]["message"]);
            // Both the tmpId and the local path try to climb out; the test asks only for some
            // error, and that neither file appears in app.Root.
            var tmp = await rpc.CallAsync("/content/writetmpresource", new { tmpId = "..", localPath = "../y", resource = "y" });
            Assert.NotNull(tmp["error"]);
            Assert.False(File.Exists(Path.Combine(app.Root, "x")));
            Assert.False(File.Exists(Path.Combine(app.Root, "y")));
        }

        [Fact]
        public async Task OpenLinkRefusesWhatIsNotAWebLink()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();

            var program = await rpc.CallAsync("/content/openlink", new { link = "/bin/true" });
            // The ending "(Parameter 'link')" is the form .NET gives an ArgumentException message
            // for a parameter named link, so a plain path is turned away as an argument error.
            Assert.Equal("Not a web link: /bin/true (Parameter 'link')", (string)program["error"]["message"]);
        }

        [Fact]
        public async Task WebContentComesFromTheContentFolderFirstThenTheEmbeddedFiles()
        {
            using var app = new TestApp();
            var http = app.Server.CreateClient();

            // Before the content folder holds its own splash.html, both the splash page and the
            // root page come from the embedded files.
            Assert.Contains("<title>Starting</title>", await http.GetStringAsync("/splash.html"));
            Assert.Contains("<title>Ready</title>", await http.GetStringAsync("/"));

            File.WriteAllText(Path.Combine(app.ContentPath, "splash.html"), "own splash");
            // A file of the same name in the content folder now wins over the embedded one.
            Assert.Equal("own splash", await http.GetStringAsync("/splash.html"));

            Directory.CreateDirectory(Path.Combine(app.ContentPath, "en-US"));
            File.WriteAllText(Path.Combine(app.ContentPath, "en-US", "prog.py"), "print(1)");
            File.WriteAllText(Path.Combine(app.ContentPath, "en-US", "data.xyz"), "?");
            // prog.py exists only under en-US, so the de-DE request falls back to that folder; .py
            // is served as UTF-8 text, the unknown .xyz as application/octet-stream, and a file in
            // neither folder gives 404.
            var py = await http.GetAsync("/de-DE/prog.py");
            Assert.Equal("print(1)", await py.Content.ReadAsStringAsync());
            Assert.Equal("text/plain; charset=utf-8", py.Content.Headers.ContentType.ToString());
            var unknown = await http.GetAsync("/de-DE/data.xyz");
            Assert.Equal("application/octet-stream", unknown.Content.Headers.ContentType.ToString());
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync("/de-DE/missing.txt")).StatusCode);
        }
    }
}
