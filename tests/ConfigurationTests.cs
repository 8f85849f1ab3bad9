/*
 * Tests the configuration and settings services through a TestApp. A lambda on app.Http answers in
 * place of the configuration endpoint and records each requested url, and RPC connections call the
 * service methods and collect their notifications. The files under the user data folder are then
 * read back to check what was stored. The endpoint cases step through one fallback chain: a fresh
 * download first, then the stored copy, then the configuration built into the program.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Lego.Flipper.Windows.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// The endpoint's answer, with locale en-US and a killswitch of 1; the tests tell it apart
        /// from the built-in killswitch of 0.
        /// </summary>
        private const string EndpointJson = "{\"defaults\": {\"locale\": \"en-US\"}, \"app-specifics\": {\"killswitch\": 1, \"killswitchtext\": \"stop\"}}";

        [Fact]
        public async Task ConfigurationRequestIsAnsweredThenTheGeneralConfigurationIsSent()
        {
            using var app = new TestApp();
            app.Http.Answer = url => EndpointJson;
            var rpc = await app.ConnectAsync();

            Assert.Empty(await rpc.ResultAsync("/configuration/request"));
            var cfg = (JObject)(await rpc.NotificationAsync("/configuration/changed"))["params"][0];

            Assert.Equal("en-US", (string)cfg["currentlanguage"]);
            Assert.Equal("en-US", (string)cfg["userSettings"]["ui.language"]["value"]);
            // The endpoint answer names only en-US, so this list of languages does not come from
            // it.
            Assert.Equal(new[] { "en-US", "de-DE" }, cfg["supportedLanguages"].Values<string>());
            // The CDN url of the channel, with the "/" that appconfig.json's urls lack.
            Assert.Equal((bool)cfg["isProd"] ? "https://content.example.com/prod/" : "https://content.example.com/qa/",
                (string)cfg["content"]["cdnUrl"]);
            Assert.Equal(1, (int)cfg["configuration"]["appspecifics"]["killswitch"]);
            // Exactly one request was made, and its url ends in a dotted number followed by the
            // locale.
            Assert.Matches("/v1/flipper/win10i/[0-9.]+/en-US$", app.Http.Urls.Single());
        }

        [Fact]
        public async Task EndpointConfigurationFallsBackToTheStoredCopyThenToTheBuiltInOne()
        {
            using var app = new TestApp();
            var config = app.Get<IConfigurationService>();
            // A successful download is written here, in a file whose name carries the locale.
            var stored = Path.Combine(app.UserDataPath, "epcfgs", "endpoint.en-US.json");

            app.Http.Answer = url => EndpointJson;
            await config.GetGeneralConfiguration(forceRefresh: true);
            Assert.Equal(EndpointJson, File.ReadAllText(stored));

            // From here on the endpoint fails, so a killswitch of 1 can only come from the stored
            // file.
            app.Http.Answer = url => throw new System.Net.Http.HttpRequestException("offline");
            var fromCopy = await config.GetGeneralConfiguration(forceRefresh: true);
            Assert.Equal(1, fromCopy.Configuration.Appspecifics.Killswitch);

            // An empty server on a free port (port 0) answers every path with 404, and
            // DefaultHttpHelper.DownloadFile must turn that into the same HttpRequestException
            // that the offline lambda throws.
            await using var server = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder().Build();
            server.Urls.Add("http://127.0.0.1:0");
            await server.StartAsync();
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => new Util.DefaultHttpHelper().DownloadFile(server.Urls.First() + "/missing", 10));

            // Without the stored copy, the configuration built into the program is used, with
            // killswitch 0 and the windows platform.
            File.Delete(stored);
            var builtIn = await config.GetGeneralConfiguration(forceRefresh: true);
            Assert.Equal(0, builtIn.Configuration.Appspecifics.Killswitch);
            Assert.Equal("windows", builtIn.Configuration.Defaults.Platform);
        }

        [Fact]
        public async Task SettingsSaveStoresValuesAndALanguageChangeReachesEveryConnection()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();
            var other = await app.ConnectAsync();

            // Saving ui.intro notifies only the saving connection, and settings.json stores the
            // plain value 3 without its value wrapper.
            await rpc.ResultAsync("/settings/save", new { settings = new JObject { ["ui.intro"] = new JObject { ["value"] = 3 } } });
            Assert.Equal(3, (int)(await rpc.NotificationAsync("/configuration/changed"))["params"][0]["userSettings"]["ui.intro"]["value"]);
            var path = Path.Combine(app.UserDataPath, "settings.json");
            Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(path))["ui.intro"]);
            Assert.False(other.HasReceived("/configuration/changed"));

            // A language change, unlike the save above, also reaches the other connection, with
            // de-DE as the current language.
            await rpc.ResultAsync("/settings/save", new { settings = new JObject { ["ui.language"] = new JObject { ["value"] = "de-DE" } } });
            var changed = await other.NotificationAsync("/configuration/changed");
            Assert.Equal("de-DE", (string)changed["params"][0]["currentlanguage"]);
            Assert.Equal("de-DE", (string)JObject.Parse(File.ReadAllText(path))["ui.language"]);

            // A settings file that another program holds for a moment is not overwritten.
            var serializer = app.Get<ISettingsSerializer>();
            // FileShare.None keeps the file from being opened elsewhere, so Load gets nothing and
            // returns an empty set; the stream is closed before Save runs, yet Save with an empty
            // dictionary still leaves ui.intro at 3.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Empty(serializer.Load());
            serializer.Save(new System.Collections.Generic.Dictionary<string, object>());
            Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(path))["ui.intro"]);
        }

        [Fact]
        public void LegacySettingsAreReadAndAnUnavailableLanguageBecomesTheDefault()
        {
            // A legacy layout: the settings sit in userdata/config.json under a usersettings key,
            // with a language that is not supported.
            var root = Directory.CreateTempSubdirectory("flipper-test").FullName;
            Directory.CreateDirectory(Path.Combine(root, "userdata"));
            File.WriteAllText(Path.Combine(root, "userdata", "config.json"),
                "{\"usersettings\": {\"ui.language\": {\"value\": \"xx-XX\"}, \"ui.debug\": {\"value\": true}}}");
            using var app = new TestApp(root: root);

            var settings = app.Get<ISettingsService>();
            Assert.True(settings.GetUserSetting("ui.debug", false));
            Assert.Equal("en-US", settings.GetUserSetting<string>("ui.language"));
        }

        [Fact]
        public async Task AppUpdateCheckAnswers()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();
            Assert.Equal("Checking if available", (string)(await rpc.ResultAsync("/appupdate/checkifavailable"))[0]);
        }
    }
}
