using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Projects;
using Com.Lego.Flipper.Windows.UI;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Lego.Flipper.Windows.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Writes the entries in a fixed order: manifest.json with id, name and a constant type,
        /// then icon.svg holding the name, then the program entry, then an optional folder entry
        /// and a nested icon. The whole-project download test relies on that order.
        /// </summary>
        internal static byte[] ProjectZip(string id, string name, string program = "scratch.sb3", string folder = null)
        {
            using var ms = new MemoryStream();
            // leaveOpen true keeps ms usable after the archive is disposed, and the block must
            // close before ToArray because the zip's central directory is written on dispose.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                void Add(string entry, string text)
                {
                    using var w = new StreamWriter(zip.CreateEntry(entry).Open());
                    w.Write(text);
                }
                Add("manifest.json", JsonConvert.SerializeObject(new { id, name, type = "word-blocks" }));
                Add("icon.svg", "<svg>" + name + "</svg>");
                Add(program, "program of " + name);
                if (folder != null)
                {
                    // An entry name ending in a slash is a directory entry with no content.
                    zip.CreateEntry(folder + "/");
                    Add(folder + "/icon.svg", "nested");
                }
            }
            return ms.ToArray();
        }

        private static string WriteProject(string path, string id, string name)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProjectZip(id, name));
            return path;
        }

        /// <summary>
        /// Sends the archive as the file part named project.llsp along with the display name, and
        /// adds path only when one is given. Success is asserted here, so callers can go straight
        /// to checking disk.
        /// </summary>
        private static async Task<HttpResponseMessage> PostAsync(TestApp app, string key, string name, byte[] zip, string path = null)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", "project.llsp" }, { new StringContent(name), "name" } };
            if (path != null)
                form.Add(new StringContent(path), "path");
            var response = await app.Server.CreateClient().PostAsync("/projects/" + key, form);
            Assert.True(response.IsSuccessStatusCode, response.ToString());
            return response;
        }

        /// <summary>
        /// The /projects/list result holds one array of project objects as its first value.
        /// </summary>
        private static async Task<JObject[]> ListAsync(RpcClient rpc) =>
            (await rpc.ResultAsync("/projects/list"))[0].Children<JObject>().ToArray();

        [Fact]
        public async Task SaveStoresRenamesAndSavesAs()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();

            await PostAsync(app, "p1", "Robot", ProjectZip("p1", "Robot"));
            var robot = Path.Combine(app.ProjectPath, "Robot.llsp");
            var listed = Assert.Single(await ListAsync(rpc));
            // Properties keeps serialization order, so this check fixes both the set of listed
            // fields and their order.
            Assert.Equal(new[] { "Created", "Id", "LastSaved", "Name", "Size" }, listed.Properties().Select(p => p.Name));
            Assert.Equal("p1", (string)listed["Id"]);
            Assert.Equal("Robot", (string)listed["Name"]);
            Assert.Equal(new FileInfo(robot).Length, (long)listed["Size"]);

            // A different id with a name already taken gets a numbered file, Robot-0.llsp, and
            // does not overwrite p1's file.
            await PostAsync(app, "p2", "Robot", ProjectZip("p2", "Robot"));
            Assert.True(File.Exists(Path.Combine(app.ProjectPath, "Robot-0.llsp")));

            // Reusing id p1 with a new name renames the file: Robot.llsp goes away and Car.llsp
            // appears.
            await PostAsync(app, "p1", "Car", ProjectZip("p1", "Car"));
            Assert.False(File.Exists(robot));
            var car = Path.Combine(app.ProjectPath, "Car.llsp");
            Assert.True(File.Exists(car));

            // When a path is given, the posted name is ignored. Car.llsp belonged to p1, so the
            // answer names p1 as the replaced project; a path no project uses answers null.
            var replaced = await PostAsync(app, "p3", "ignored", ProjectZip("p3", "Car copy"), car);
            Assert.Equal("{\"path\":\"p1\"}", await replaced.Content.ReadAsStringAsync());
            var fresh = await PostAsync(app, "p4", "ignored", ProjectZip("p4", "Other"), Path.Combine(app.ProjectPath, "Other.llsp"));
            Assert.Equal("{\"path\":null}", await fresh.Content.ReadAsStringAsync());
            // p1 has left the list and p3 and p4 are present; sorting makes the check independent
            // of list order.
            Assert.Equal(new[] { "p2", "p3", "p4" }, (await ListAsync(rpc)).Select(p => (string)p["Id"]).OrderBy(x => x));

            // Reading a disposed stream throws, and Save is expected to let that
            // ObjectDisposedException reach the caller.
            var unreadable = new MemoryStream();
            unreadable.Dispose();
            var storage = app.Get<IProjectStorage>();
            Assert.Throws<ObjectDisposedException>(() => storage.Save(storage.GetFileForPath(car), unreadable));
        }

        [Fact]
        public async Task ProjectAssetsAndTheWholeProjectAreServed()
        {
            using var app = new TestApp();
            // Robot carries a sounds folder, and Python uses projectbody.json as its program
            // entry, so assets are served by their entry names whatever the program file is
            // called.
            await PostAsync(app, "p1", "Robot", ProjectZip("p1", "Robot", folder: "sounds"));
            await PostAsync(app, "p2", "Python", ProjectZip("p2", "Python", "projectbody.json"));
            var http = app.Server.CreateClient();
            var size = new FileInfo(Path.Combine(app.ProjectPath, "Robot.llsp")).Length;

            var icon = await http.GetAsync("/projects/p1/icon.svg");
            Assert.Equal("<svg>Robot</svg>", await icon.Content.ReadAsStringAsync());
            Assert.Equal("image/svg+xml", icon.Content.Headers.ContentType.MediaType);
            var manifest = JObject.Parse(await http.GetStringAsync("/projects/p1/manifest.json"));
            // The served manifest gains a size field equal to the .llsp file's length on disk,
            // which the uploaded manifest did not have.
            Assert.Equal(("p1", "Robot", size, "word-blocks"), ((string)manifest["id"], (string)manifest["name"], (long)manifest["size"], (string)manifest["type"]));
            Assert.Equal("program of Robot", await http.GetStringAsync("/projects/p1/scratch.sb3"));
            Assert.Equal("program of Python", await http.GetStringAsync("/projects/p2/projectbody.json"));

            // A GET without an asset name returns the whole archive, with entries in upload order
            // including the directory entry, and its manifest also carries size.
            var whole = await http.GetAsync("/projects/p1");
            Assert.True(whole.IsSuccessStatusCode, whole.ToString());
            using var zip = new ZipArchive(new MemoryStream(await whole.Content.ReadAsByteArrayAsync()));
            Assert.Equal(new[] { "manifest.json", "icon.svg", "scratch.sb3", "sounds/", "sounds/icon.svg" }, zip.Entries.Select(e => e.FullName));
            using var reader = new StreamReader(zip.GetEntry("manifest.json").Open());
            Assert.Equal(size, (long)JObject.Parse(reader.ReadToEnd())["size"]);
        }

        [Fact]
        public async Task DeleteRemovesTheProjectAndNeedsAnId()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();
            await PostAsync(app, "p1", "Robot", ProjectZip("p1", "Robot"));

            // Delete answers with success true as its first value and removes both the file and
            // the list entry; a call without projectId gets an error answer instead.
            Assert.True((bool)(await rpc.ResultAsync("/projects/delete", new { projectId = "p1" }))[0]["success"]);
            Assert.False(File.Exists(Path.Combine(app.ProjectPath, "Robot.llsp")));
            Assert.Empty(await ListAsync(rpc));
            Assert.Equal("No project id", (string)(await rpc.CallAsync("/projects/delete", new { }))["error"]["message"]);
        }

        /// <summary>
        /// Each dialog returns whatever its field holds, null until a test sets it; the menu and
        /// window calls do nothing.
        /// </summary>
        private class DialogUIService : IUIService
        {
            public string MoveTo, SaveAs;
            public string[] Open;
            public void MenuSetDebugEnabled(bool isDebug) { }
            public void MenuUpdateTranslations() { }
            public void MenuSetFileSaveEnabled(bool isEnabled) { }
            public void ToggleDebugTools() { }
            public void Reload(bool force) { }
            public Task<string> ShowSaveAsDialogAsync(string path) => Task.FromResult(SaveAs);
            public Task<string> ShowMoveToDialogAsync(string path) => Task.FromResult(MoveTo);
            public Task<string[]> ShowOpenDialogAsync() => Task.FromResult(Open);
        }

        [Fact]
        public async Task MoveSaveAsAndOpenGoThroughTheDialogs()
        {
            var ui = new DialogUIService();
            // overrides run after every other registration in TestApp, so resolving IUIService
            // yields this instance and not the one AddUIService registered.
            using var app = new TestApp(services => services.AddSingleton<IUIService>(ui));
            var rpc = await app.ConnectAsync();
            await PostAsync(app, "p1", "Robot", ProjectZip("p1", "Robot"));
            var elsewhere = Directory.CreateDirectory(Path.Combine(app.Root, "elsewhere")).FullName;

            // With MoveTo null the move still answers success, but no /projects/moved notification
            // arrives within the wait and the file stays where it was.
            Assert.True((bool)(await rpc.ResultAsync("/projects/move", new { projectId = "p1" }))[0]["success"]);
            await Task.Delay(300);
            Assert.False(rpc.HasReceived("/projects/moved"));
            Assert.True(File.Exists(Path.Combine(app.ProjectPath, "Robot.llsp")));

            ui.MoveTo = elsewhere;
            await rpc.ResultAsync("/projects/move", new { projectId = "p1" });
            await rpc.NotificationAsync("/projects/moved");
            Assert.False(File.Exists(Path.Combine(app.ProjectPath, "Robot.llsp")));
            Assert.True(File.Exists(Path.Combine(elsewhere, "Robot.llsp")));

            ui.SaveAs = Path.Combine(elsewhere, "Copy.llsp");
            Assert.Equal(ui.SaveAs, (string)(await rpc.ResultAsync("/projects/saveAs", new { projectId = "p1" }))[0]);

            // The dialog hands back a file outside ProjectPath; opening it announces its id o1 in
            // /projects/opennotification.
            ui.Open = new[] { WriteProject(Path.Combine(app.Root, "opened", "Opened.llsp"), "o1", "Opened") };
            await rpc.ResultAsync("/projects/showOpenDialog");
            Assert.Equal(new[] { "o1" }, (await rpc.NotificationAsync("/projects/opennotification"))["params"][0].Values<string>());
        }

        [Fact]
        public async Task CommandLineAndDroppedFilesAreFilteredAndImported()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();
            var first = WriteProject(Path.Combine(app.Root, "a", "Robot.llsp"), "dup", "Robot");
            var second = WriteProject(Path.Combine(app.Root, "b", "Robot.llsp"), "dup", "Robot");
            var upper = WriteProject(Path.Combine(app.Root, "a", "Upper.LLSP"), "up", "Upper");

            // LoadProjectsFromCommandLine is a non-public static method of Program, so it is
            // called through reflection with the argument array and the service provider.
            var load = typeof(Program).GetMethod("LoadProjectsFromCommandLine", BindingFlags.NonPublic | BindingFlags.Static);
            // Of a flag, a .llsp, an upper-case .LLSP and a .txt, only the two project files come
            // back from /projects/initialprojects. The filter therefore skips flags and other
            // extensions and matches the extension regardless of case.
            load.Invoke(null, new object[] { new[] { "--flag", first, upper, Path.Combine(app.Root, "notes.txt") }, app.Services });
            Assert.Equal(new[] { "dup", "up" }, (await rpc.ResultAsync("/projects/initialprojects"))[0].Values<string>());

            // second has the same id, dup, as a project already imported, and upper was imported
            // before with id up.
            app.Get<IFileDropHandler>().HandleFilesDropped(new[] { second, upper });
            var dropped = (await rpc.NotificationAsync("/projects/opennotification"))["params"][0].Values<string>().ToArray();
            Assert.Equal(2, dropped.Length);
            Assert.Equal("up", dropped[1]);
            // The dropped duplicate gets a new 12-character id instead of dup and is listed as
            // Robot-1, while dup keeps the name Robot; upper keeps its id up.
            var opened = dropped[0];
            Assert.NotEqual("dup", opened);
            Assert.Equal(12, opened.Length);
            var names = (await ListAsync(rpc)).ToDictionary(p => (string)p["Id"], p => (string)p["Name"]);
            Assert.Equal("Robot", names["dup"]);
            Assert.Equal("Robot-1", names[opened]);
        }

        [Fact]
        public async Task TheProjectListLastsAndForgetsFilesDeletedOnDisk()
        {
            using var app = new TestApp();
            await PostAsync(app, "p1", "Robot", ProjectZip("p1", "Robot"));
            await PostAsync(app, "p2", "Car", ProjectZip("p2", "Car"));

            // A second TestApp over the same Root lists both projects after Initialize, so the
            // list outlives the first app.
            using var restarted = new TestApp(root: app.Root);
            var projects = restarted.Get<IProjectService>();
            projects.Initialize();
            Assert.Equal(new[] { "p1", "p2" }, projects.GetProjectList().Select(p => p.Id).OrderBy(x => x));

            // Deleting Car.llsp outside the service drops p2 from the next GetProjectList without
            // another Initialize.
            File.Delete(Path.Combine(app.ProjectPath, "Car.llsp"));
            Assert.Equal(new[] { "p1" }, projects.GetProjectList().Select(p => p.Id));
        }
    }
}
