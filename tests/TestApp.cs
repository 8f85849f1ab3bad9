/*
 * Hosts the application's web server on an in-memory TestServer and gives tests a WebSocket RPC
 * client, a scripted HTTP helper and a recording main window to drive and inspect it. TestApp
 * points the configured folders into its Root, registers services and middleware, starts the host
 * and deletes Root on dispose. A test connects with ConnectAsync, then sends calls through
 * RpcClient and waits for answers or notifications that a background loop collects. On systems
 * other than Windows, a module initializer builds a native library and routes the kernel32.dll
 * import to it before any test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.ClientRpcHandlers;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Com.Lego.Flipper.Windows.Content;
using Com.Lego.Flipper.Windows.Content.Providers;
using Com.Lego.Flipper.Windows.Controllers;
using Com.Lego.Flipper.Windows.Hub;
using Com.Lego.Flipper.Windows.I18n;
using Com.Lego.Flipper.Windows.Rpc;
using Com.Lego.Flipper.Windows.ServiceConfiguration;
using Com.Lego.Flipper.Windows.UI;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.Tests
{
    /// <summary>
    /// The server as Program.WebServerStartup builds it, on an in-memory TestServer, with all that
    /// needs Windows left out: the RPC handlers and MVC controllers are named instead of scanned
    /// for (the scans load WPF types), the Bluetooth/USB bus scanners are removed, and the main
    /// window is a TestMainWindow. Its folders lie in a fresh temporary folder.
    /// </summary>
    internal sealed class TestApp : IDisposable
    {
        public string Root { get; }
        public AppConfiguration AppCfg { get; }
        /// <summary>
        /// The same instance is registered as IMainWindow, so tests read directly what the services
        /// did to its menu and counters.
        /// </summary>
        public TestMainWindow MainWindow { get; } = new TestMainWindow { MenuItems = new List<IUIMenuItem>() };
        public ScriptedHttpHelper Http { get; } = new ScriptedHttpHelper();
        public IHost Host { get; }
        public TestServer Server => Host.GetTestServer();
        public IServiceProvider Services => Host.Services;
        /// <summary>
        /// These ask the running IPathHelper, so they give the folders as it derives them from
        /// AppCfg, not the raw configuration values.
        /// </summary>
        public string ContentPath => Services.GetService<IPathHelper>().ContentPath;
        public string ProjectPath => Services.GetService<IPathHelper>().ProjectPath;
        public string UserDataPath => Services.GetService<IPathHelper>().UserDataPath;

        /// <summary>
        /// root lets a second TestApp reuse an earlier one's folders. isEv3 reaches both the hub
        /// request options and AddHubService.
        /// </summary>
        public TestApp(Action<IServiceCollection> overrides = null, bool isEv3 = false, string root = null)
        {
            Root = root ?? Directory.CreateTempSubdirectory("flipper-test").FullName;
            var embedded = new DefaultEmbeddedResourceProvider();
            AppCfg = embedded.GetFromJson<AppConfiguration>("VariantSelector.appconfig.json");
            // All three folders are redirected under Root, so each test writes only below its own
            // temporary folder; only the user data folder is created here.
            AppCfg.ProjectFolder = Path.Combine(Root, "projects");
            AppCfg.ContentFolder = Path.Combine(Root, "content");
            AppCfg.UserDataFolder = Path.Combine(Root, "userdata");
            Directory.CreateDirectory(AppCfg.UserDataFolder);
            var versions = embedded.GetFromJson<VersionConfiguration>("VariantSelector.versions.json");

            // Start runs in the constructor, so services and middleware are live when it returns.
            Host = new HostBuilder().ConfigureWebHost(web => web.UseTestServer()
                .ConfigureServices(services =>
                {
                    services.AddSingleton(AppCfg);
                    services.AddSingleton(versions);
                    services.AddSingleton<IMainWindow>(MainWindow);
                    ConfigureServices(services, isEv3);
                    // This comes after the DefaultHttpHelper that ConfigureServices registers, so
                    // resolving IHttpHelper yields the scripted helper.
                    services.AddSingleton<IHttpHelper>(Http);
                    overrides?.Invoke(services);
                })
                .Configure(Configure)).Start();
        }

        private static void ConfigureServices(IServiceCollection services, bool isEv3)
        {
            services.AddOptions();
            services.AddCors(options => options.AddPolicy("open", b => b.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));
            // Endpoint routing is off to suit UseMvc. The part manager is emptied and given only
            // ControllersPart, so just the two named controllers are found.
            services.AddMvc(o => o.EnableEndpointRouting = false).ConfigureApplicationPartManager(m =>
            {
                m.ApplicationParts.Clear();
                m.ApplicationParts.Add(new ControllersPart());
            });

            services.AddSingleton<IJsonHelper, DefaultJsonHelper>();
            services.AddSingleton<IObserverableHelperFactory, ErrorLoggingObserverableHelperFactory>();
            services.AddSingleton<IPathHelper, DefaultPathHelper>();
            services.AddSingleton<IHttpHelper, DefaultHttpHelper>();
            services.AddSingleton<ITextService, EmbeddedJsonTextService>();
            services.AddSingleton<IPrepackedContentProvider, EmbeddedResourcesPrepackedContentProvider>();
            services.AddSingleton<IEmbeddedResourceProvider, DefaultEmbeddedResourceProvider>();

            // What AddClientRpcApi registers, with the subsystem handlers named.
            services.AddSingleton<IClientRpcConnectionFactory, DefaultClientRpcConnectionFactory>()
                .AddSingleton<IJsonRpcPacketFactory, SimpleJsonRpcPacketFactory>()
                .AddSingleton<IFlipperJsonRpcPacketSerializer>(sp => new FlipperJsonRpcPacketSerializer(
                    sp.GetService<ILoggerFactory>().CreateLogger<FlipperJsonRpcPacketSerializer>(),
                    sp.GetService<IJsonRpcPacketFactory>(), new JsonRpc20PacketSerializer()))
                .AddSingleton<IJsonRpcMicroPacketSerializer, JsonRpcMicroPacketSerializer>()
                .AddSingleton(Options.Create(new ClientRpcHubRequestHandler.Options { IsEv3 = isEv3 }))
                .AddSingleton<IJsonRpcPacketInspector, NopJsonRpcPacketInspector>()
                .AddSingleton<IClientRpcConnectionManager, DefaultClientRpcConnectionManager>()
                .AddSingleton<IClientRpcRequestHandler, DefaultClientRpcRequestHandler>();
            // Each handler becomes another IClientRpcSubsystemRequestHandler registration, so
            // resolving IEnumerable of that interface yields all five.
            foreach (var t in new[] { typeof(ClientRpcConfigurationRequestHandler), typeof(ClientRpcContentRequestHandler),
                         typeof(ClientRpcHubRequestHandler), typeof(ClientRpcMenuRequestHandler), typeof(ClientRpcProjectRequestHandler) })
            {
                services.AddSingleton(typeof(IClientRpcSubsystemRequestHandler), t);
            }

            services.AddConfigurationService(true);
            services.AddHubService(isEv3);
            // This must follow AddHubService so the bus scanners it adds are taken out again.
            services.RemoveAll<IHubBusScanner>();
            services.AddProjectService();
            services.AddContentService();
            services.AddUIService();
        }

        private void Configure(IApplicationBuilder app)
        {
            // Middleware runs in the order added. UseWebSockets must come before UseClientRpcApi
            // for the WebSocket upgrade to be available, and static files are added last.
            app.UseMvc();
            app.UseWebSockets();
            app.UseClientRpcApi();
            app.UseHubService();
            app.UseConfigurationService();
            app.UseUIService();
            app.UseCors("open");

            var sp = app.ApplicationServices;
            IWebContentProvider provider = (IWebContentProvider)sp.GetService<IPrepackedContentProvider>();
            // Request paths are prefixed before lookup, so /index.html is read from
            // app/renderer/index.html in the prepacked content.
            provider = new RewritePathWebContentProvider(provider, p => "app/renderer" + p);
            // PhysicalFileProvider needs its root to exist, so ContentPath is created first.
            Directory.CreateDirectory(sp.GetService<IPathHelper>().ContentPath);
            var userProvider = new FlipperContentWebContentProvider(Options.Create(new FlipperContentWebContentProvider.Options()
            {
                DefaultLanguage = AppCfg.DefaultLanguage,
            }), new PhysicalFileProvider(sp.GetService<IPathHelper>().ContentPath));
            // CompositeFileProvider asks its providers in order, so a file under ContentPath wins
            // over an embedded file with the same path.
            IFileProvider prov = new CompositeFileProvider(userProvider, provider);
            app.UseDefaultFiles(new DefaultFilesOptions() { FileProvider = prov });
            app.UseStaticFiles(new StaticFileOptions() { FileProvider = prov, ContentTypeProvider = new CustomContentTypeProvider() });
        }

        /// <summary>
        /// GetService returns null for an unregistered type rather than throwing.
        /// </summary>
        public T Get<T>() => Services.GetService<T>();

        public async Task<RpcClient> ConnectAsync()
        {
            // The client starts reading as soon as it is built, so notifications that arrive
            // before a test waits are kept.
            var ws = await Server.CreateWebSocketClient().ConnectAsync(new Uri(Server.BaseAddress, "rpc"), CancellationToken.None);
            return new RpcClient(ws);
        }

        public void Dispose()
        {
            Host.Dispose();
            // A failure to delete Root is ignored so that disposal itself never fails a test.
            try { Directory.Delete(Root, true); } catch { }
        }

        /// <summary>
        /// Gives MVC exactly the two controller types in place of assembly scanning.
        /// </summary>
        private class ControllersPart : ApplicationPart, IApplicationPartTypeProvider
        {
            public override string Name => "Controllers";
            public IEnumerable<TypeInfo> Types => new[] { typeof(ContentController).GetTypeInfo(), typeof(ProjectController).GetTypeInfo() };
        }
    }

    /// <summary>
    /// Records the window calls tests assert on: how many times debug tools were toggled and the
    /// force flag of each reload, in call order.
    /// </summary>
    internal sealed class TestMainWindow : IMainWindow
    {
        public IList<IUIMenuItem> MenuItems { get; set; }
        public int DebugToolsToggled;
        public List<bool> Reloads = new List<bool>();
        public void ToggleDebugTools() => DebugToolsToggled++;
        public void Reload(bool force) => Reloads.Add(force);
    }

    /// <summary>Answers downloads through Answer, which throws (offline) until a test sets it.</summary>
    internal sealed class ScriptedHttpHelper : IHttpHelper
    {
        /// <summary>
        /// DownloadFile is not async, so an exception from Answer is thrown by the call itself and
        /// not returned as a faulted task.
        /// </summary>
        public Func<string, string> Answer = url => throw new System.Net.Http.HttpRequestException("offline: " + url);
        public List<string> Urls = new List<string>();

        public Task<string> DownloadFile(string url, int timeoutSec)
        {
            // The lock serializes appends from concurrent calls; tests read Urls to see which
            // addresses were requested.
            lock (Urls)
                Urls.Add(url);
            return Task.FromResult(Answer(url));
        }
    }

    /// <summary>
    /// kernel32 is not on Linux, and AppMode asks its GetCurrentPackageFullName whether the
    /// program runs packaged. A one-function stand-in, built here with the C compiler, answers
    /// "no package" (15700), so AppMode.Platform is "win10i" as for an unpackaged Windows start.
    /// </summary>
    internal static class Kernel32StandIn
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install()
        {
            // Windows has the real library, so the resolver is installed only elsewhere.
            if (OperatingSystem.IsWindows())
                return;
            var dir = Directory.CreateTempSubdirectory("kernel32").FullName;
            var source = Path.Combine(dir, "kernel32.c");
            var library = Path.Combine(dir, "libkernel32.so");
            File.WriteAllText(source, "int GetCurrentPackageFullName(int *length, void *name) { return 15700; }\n");
            // cc is looked up on PATH, and waiting for it to exit ensures the library file exists
            // before the resolver can load it.
            System.Diagnostics.Process.Start("cc", new[] { "-shared", "-fPIC", "-o", library, source }).WaitForExit();
            // Only AppMode's assembly gets this resolver, and only kernel32.dll is redirected;
            // returning IntPtr.Zero for any other name falls back to the default lookup.
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(AppMode).Assembly,
                (name, assembly, path) => name == "kernel32.dll" ? System.Runtime.InteropServices.NativeLibrary.Load(library) : IntPtr.Zero);
        }
    }

    /// <summary>
    /// The web client's side of the RPC WebSocket: requests as JSON-RPC 2.0 with params
    /// {values, version}, and every message received kept until a test takes it.
    /// </summary>
    internal sealed class RpcClient
    {
        private readonly WebSocket _ws;
        /// <summary>
        /// Holds messages not yet taken by a wait. Every access locks the list itself, which is
        /// also the monitor that waiters sleep on.
        /// </summary>
        private readonly List<JObject> _received = new List<JObject>();
        private int _nextId;

        public RpcClient(WebSocket ws)
        {
            _ws = ws;
            // The loop runs in the background for the client's lifetime and stops when a close
            // frame arrives.
            Task.Run(ReceiveLoop);
        }

        private async Task ReceiveLoop()
        {
            // Frames of one message are appended at count until EndOfMessage, so a whole message
            // has to fit in these 1,048,576 bytes.
            var buffer = new byte[1 << 20];
            while (true)
            {
                int count = 0;
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                        return;
                    count += r.Count;
                } while (!r.EndOfMessage);

                lock (_received)
                {
                    // Each complete message is parsed as one JSON object, and PulseAll wakes every
                    // pending WaitForAsync to test its match again.
                    _received.Add(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count)));
                    Monitor.PulseAll(_received);
                }
            }
        }

        public Task SendAsync(string json) =>
            _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);

        public async Task<JObject> CallAsync(string method, params object[] values)
        {
            // Interlocked gives concurrent calls distinct ids, starting at 1, and the answer is
            // picked out by that id.
            var id = Interlocked.Increment(ref _nextId);
            // values and version are wrapped in a params object, the shape the server's serializer
            // unwraps, as WireTests shows.
            var req = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["method"] = method,
                ["params"] = new JObject { ["values"] = JArray.FromObject(values), ["version"] = "10.0" },
            };
            await SendAsync(req.ToString());
            // A reply that arrives before the wait begins is not lost, because it stays in
            // _received until something matches it.
            return await WaitForAsync(m => (int?)m["id"] == id);
        }

        /// <summary>The result array of a call, which fails on an error answer.</summary>
        public async Task<JArray> ResultAsync(string method, params object[] values)
        {
            var answer = await CallAsync(method, values);
            // The whole answer is the assertion message, so a failing test shows the server's
            // error.
            Xunit.Assert.True(answer["error"] == null, answer.ToString());
            return (JArray)answer["result"];
        }

        /// <summary>
        /// Notifications are matched by method only; when several are pending, the oldest received
        /// is taken first.
        /// </summary>
        public Task<JObject> NotificationAsync(string method, int timeoutMs = 10000) =>
            WaitForAsync(m => (string)m["method"] == method, timeoutMs);

        /// <summary>
        /// The wait runs on a pool thread because Monitor.Wait blocks the thread it runs on.
        /// </summary>
        public Task<JObject> WaitForAsync(Func<JObject, bool> match, int timeoutMs = 10000) => Task.Run(() =>
        {
            // The deadline is fixed at the start, so wakeups for unrelated messages do not extend
            // the total wait. For example, with 10000 ms and a wakeup after 3000 ms, the next wait
            // is about 7000 ms.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_received)
            {
                while (true)
                {
                    var m = _received.FirstOrDefault(match);
                    if (m != null)
                    {
                        // A matched message is removed, so a later wait for the same method needs
                        // a new message.
                        _received.Remove(m);
                        return m;
                    }

                    var left = deadline - DateTime.UtcNow;
                    // Monitor.Wait releases the lock while sleeping and returns false on timeout;
                    // either kind of expiry throws and lists what did arrive.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_received, left))
                        throw new TimeoutException("Nothing matched in: " + string.Join(", ", _received));
                }
            }
        });

        public bool HasReceived(string method)
        {
            // Unlike WaitForAsync, this only looks: it removes nothing and does not wait.
            lock (_received)
                return _received.Any(m => (string)m["method"] == method);
        }

        /// <summary>Drops every message received so far.</summary>
        public void Forget()
        {
            lock (_received)
                _received.Clear();
        }

        /// <summary>
        /// Only the sending side is closed; the receive loop ends when the server's close frame
        /// arrives.
        /// </summary>
        public Task CloseAsync() => _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
}
