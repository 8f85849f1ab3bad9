/*
 * Starts a desktop app that shows its web front end in an embedded Chromium window, with the pages
 * served by a local Kestrel web server on loopback. Main wraps Bootstrap and shows an ErrorWindow
 * on any failure. Bootstrap reads embedded configuration and sends Chromium subprocess runs of
 * this same executable to RunAsBrowserProcess. It then keeps the app to a single instance with a
 * named mutex and semaphore, sets up logging and Chromium, builds the host with WebServerStartup
 * and shows a splash page. A background task waits for the content copy and the configuration,
 * pushes the settings into the page and navigates to the real app, while Application.Run blocks
 * until the main window closes.
 */
using CefSharp;
using CefSharp.WinForms;
using Com.Lego.Flipper.Windows.Configuration;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Com.Lego.Flipper.Windows.Content;
using Com.Lego.Flipper.Windows.Content.Providers;
using Com.Lego.Flipper.Windows.I18n;
using Com.Lego.Flipper.Windows.Projects;
using Com.Lego.Flipper.Windows.ServiceConfiguration;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Com.Lego.Flipper.Windows
{
    public class Program
    {
        /// <summary>
        /// WPF windows must be created on a single-threaded apartment thread, and this attribute
        /// makes the main thread one.
        /// </summary>
        [STAThread]
        public static void Main(string[] argv)
        {
            try
            {
                // Bootstrap returns only after the main window closes, or returns early for a
                // Chromium subprocess, the Bluetooth test run or a second instance.
                Bootstrap(argv);
            }
            catch (Exception ex)
            {
                // Set up minimal window with error message
                var errorWindow = new ErrorWindow() { Message = ex.Message, Details = ex.StackTrace};
                // A fresh Application is created here when Bootstrap failed before its own
                // Application existed; Run blocks until the error window closes. A second
                // Application in the AppDomain throws, so after Bootstrap made one the window is
                // shown as a dialog instead.
                if (Application.Current != null)
                {
                    errorWindow.ShowDialog();
                }
                else
                {
                    var app = new Application();
                    app.Run(errorWindow);
                }
                // Try to log the exception (maybe logging has not yet been
                // initialized).
                Log.Logger?.Error(ex, "Failed to start");
            }
        }

        /// <summary>
        /// Runs Chromium's subprocess logic when Chromium relaunches this executable, which
        /// InitializeChromium sets as BrowserSubprocessPath. The CefSharp subprocess assembly is
        /// loaded by reflection from the entry assembly's folder, so it must sit beside the
        /// executable. A missing file, type or method lands in the catch.
        /// </summary>
        private static void RunAsBrowserProcess(string[] args)
        {
            try
            {
                var executablePath = Assembly.GetEntryAssembly().Location;
                var path = Path.Combine(Path.GetDirectoryName(executablePath), "CefSharp.BrowserSubprocess.Core.dll");

                var assembly = Assembly.LoadFrom(path);

                //Attempt to set DPI Awareness via executing managed code
                var subProcessType = assembly.GetType("CefSharp.BrowserSubprocess.SubProcess");
                var setDpiAwarenessMethod = subProcessType.GetMethod("EnableHighDPISupport");
                setDpiAwarenessMethod.Invoke(null, new object[] { });

                var type = assembly.GetType("CefSharp.BrowserSubprocess.BrowserSubprocessExecutable");
                var ctor = type.GetConstructor(Type.EmptyTypes);
                var instance = ctor.Invoke(new object[] { });
                // Main is looked up by its IEnumerable<string> signature, which the string array
                // argument satisfies.
                var main = type.GetMethod("Main", new Type[] { typeof(System.Collections.Generic.IEnumerable<string>) });
                main.Invoke(instance, new object[] { args });
            }
            catch (Exception ex)
            {
                // Errors from this write are swallowed so that the log call below still runs.
                try
                {
                    File.AppendAllText(@"c:\temp\browser.txt", ex.Message);
                }
                catch
                {
                }
                // Bootstrap takes this path before it assigns Log.Logger, so this goes to whatever
                // logger Serilog holds at that point.
                Log.Logger.Information(ex, "Browser subprocess exit");
            }
        }

        /// <summary>
        /// Startup class for the Kestrel host. ASP.NET Core constructs it, resolving the
        /// AppConfiguration singleton that Bootstrap registers, then calls ConfigureServices before
        /// Configure.
        /// </summary>
        private class WebServerStartup
        {
            private readonly AppConfiguration _appCfg;
            private bool _isEv3;

            public WebServerStartup(AppConfiguration appCfg)
            {
                _appCfg = appCfg;
                // Case-insensitive substring test on AppId. The flag selects variants in the
                // client RPC and hub registrations.
                _isEv3 = appCfg.AppId.ToLower().Contains("ev3");
            }

            public void ConfigureServices(IServiceCollection services)
            {
                services.AddOptions();
                services.AddCors(options =>
                {
                    // The policy admits any origin, method and header, but it only acts where
                    // UseCors("open") sits in the pipeline.
                    options.AddPolicy("open", b =>
                    {
                        b.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader();
                    });
                });
                // Endpoint routing is turned off because Configure calls app.UseMvc, which ASP.NET
                // Core rejects while endpoint routing is on.
                services.AddMvc(o => o.EnableEndpointRouting = false);

                // Common services
                services.AddSingleton<IJsonHelper, DefaultJsonHelper>();
                services.AddSingleton<IObserverableHelperFactory, ErrorLoggingObserverableHelperFactory>();
                services.AddSingleton<IPathHelper, DefaultPathHelper>();
                services.AddSingleton<IHttpHelper, DefaultHttpHelper>();
                services.AddSingleton<ITextService, EmbeddedJsonTextService>();
                services.AddSingleton<IPrepackedContentProvider, EmbeddedResourcesPrepackedContentProvider>();
                services.AddSingleton<IEmbeddedResourceProvider, DefaultEmbeddedResourceProvider>();

                // The client RPC, hub, configuration and UI services are paired with Use* calls in
                // Configure. The project and content services are only registered here.
                services.AddClientRpcApi(AppMode.UseDetailedLogging, _isEv3);
                services.AddConfigurationService(AppMode.IsProduction);
                services.AddHubService(_isEv3);
                services.AddProjectService();
                services.AddContentService();
                services.AddUIService();
            }

            public void Configure(IApplicationBuilder app, IHostingEnvironment env, IServiceProvider serviceProvider,
                IOptions<KestrelServerOptions> kestrelOptions)
            {
                if (env.IsDevelopment())
                {
                    app.UseDeveloperExceptionPage();
                }

                // Removes the Server header from responses. The Listen entries below are bound
                // when the server starts, which happens after Configure.
                kestrelOptions.Value.AddServerHeader = false;

                if (AppMode.IsProduction)
                {
                    // Port 0 lets the OS pick a free loopback port, and Bootstrap reads the chosen
                    // port back from IServerAddressesFeature.
                    kestrelOptions.Value.Listen(IPAddress.Loopback, 0);
                }
                else
                {
                    // Web socket support
                    kestrelOptions.Value.Listen(IPAddress.Loopback, (int)_appCfg.Ws.Port);
                    // Angular app & static files
                    kestrelOptions.Value.Listen(IPAddress.Loopback, (int)_appCfg.Web.Port);
                }

                // Middleware runs in the order it is added: MVC first, then web sockets and the
                // feature middlewares, and the file serving last. A request handled earlier never
                // reaches the file providers.
                app.UseMvc();
                app.UseWebSockets();
                app.UseClientRpcApi();
                app.UseHubService();
                app.UseConfigurationService();
                app.UseUIService();

                // CORS headers apply only to requests that get this far, which means the default
                // and static file handling below.
                app.UseCors("open");
                // Preferably there would be some way to integrate this with the other content type mappings
                // that we get from the web content provider, but I cannot find a good way to do that.
                var contentTypeProvider = new CustomContentTypeProvider();

                // Construct combined content provider with rewrite
                IWebContentProvider provider = (IWebContentProvider)serviceProvider.GetService<IPrepackedContentProvider>();
                // Request paths are prefixed before the prepacked content sees them, so
                // "/index.html" is looked up as "app/renderer/index.html".
                provider = new RewritePathWebContentProvider(provider, p => "app/renderer" + p);
                var user_app_content = serviceProvider.GetService<IPathHelper>().ContentPath;
                // PhysicalFileProvider needs its folder, which the content copy may not have made yet.
                Directory.CreateDirectory(user_app_content);
                var userProvider = new FlipperContentWebContentProvider(Options.Create(new FlipperContentWebContentProvider.Options()
                {
                    DefaultLanguage = _appCfg.DefaultLanguage,
                }), new PhysicalFileProvider(user_app_content));


                // CompositeFileProvider asks its providers in order, so a file in the user content
                // folder shadows a prepacked file at the same path.
                IFileProvider prov = new CompositeFileProvider(userProvider, provider);
                // UseDefaultFiles only rewrites a folder request such as "/" to its default file,
                // and UseStaticFiles, added after it, then serves that file. The two calls must
                // stay in this order.
                app.UseDefaultFiles(new DefaultFilesOptions() { FileProvider = prov });
                app.UseStaticFiles(new StaticFileOptions() { FileProvider = prov, ContentTypeProvider = contentTypeProvider });
              
            }
        }

        /// <summary>
        /// Holds the named mutex for the life of the process; keeping it referenced keeps the name
        /// taken until exit.
        /// </summary>
        private static Mutex _instanceLock;

        /// <summary>
        /// Returns a folder under the roaming application data folder, with a fixed folder name
        /// used when UserDataFolder is null. Creation errors are ignored, so the returned path may
        /// not exist.
        /// </summary>
        private static string GetUserDataFolder(AppConfiguration appCfg)
        {
            string userData = appCfg.UserDataFolder ?? "flipper-windows";
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                userData);
            try
            {
                Directory.CreateDirectory(path);
            }
            catch { }

            return path;
        }

        /// <summary>
        /// Falls back to a fixed version string when the assembly carries no informational version
        /// attribute.
        /// </summary>
        private static string GetInformationalVersion()
        {
            return Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "4.0.4";
        }

        private static string GetWindowTitle(AppConfiguration appCfg)
        {
            var info = GetInformationalVersion();

            // Trim away release
            var idx = info.IndexOf("-release");
            // A value like "X-release-Y" is cut to "X". Because the test is idx > 0, a string that
            // starts with "-release" or lacks it stays unchanged.
            if (idx > 0)
            {
                info = info.Substring(0, idx);
            }

            return appCfg.Name + " - " + info;
        }

        #region Chromium and logging

        /// <summary>
        /// Cef.Initialize may run only once per process, so Bootstrap calls this a single time,
        /// before the main window is created.
        /// </summary>
        private static void InitializeChromium(string userDataFolder)
        {
            var settings = new CefSettings();
            settings.CachePath = Path.Combine(userDataFolder, @"CefSharp\Cache");
            settings.LogFile = Path.Combine(userDataFolder, @"CefSharp\debug.log");
            // Chromium then ignores switches passed on this process's command line, and only the
            // CefCommandLineArgs below apply.
            settings.CommandLineArgsDisabled = true;
            // Chromium subprocesses run this same executable and start with a "--type" argument,
            // which Bootstrap routes to RunAsBrowserProcess.
            settings.BrowserSubprocessPath = Process.GetCurrentProcess().MainModule.FileName;
            settings.WindowlessRenderingEnabled = false;

            // Lets media play without a user gesture and turns media streams on. The following
            // flags turn pinch zoom off and stop Chromium from handling the hardware media keys.
            settings.CefCommandLineArgs.Add("autoplay-policy", "no-user-gesture-required");
            settings.CefCommandLineArgs.Add("enable-media-stream", "1");
            settings.CefCommandLineArgs.Add("disable-pinch", "1");
            settings.CefCommandLineArgs.Add("disable-features", "HardwareMediaKeyHandling");

            Cef.Initialize(settings);
        }

        private static LoggerConfiguration ConfigureLogging(string userDataFolder)
        {
            LogEventLevel defaultMinimumLevel = AppMode.UseDetailedLogging ? LogEventLevel.Debug : LogEventLevel.Information;
            // LogEventLevel values run Verbose 0, Debug 1, Information 2, Warning 3, Error 4. So
            // Information + 2 gives Error for "Microsoft" sources, and Debug + 2 gives Warning.
            LogEventLevel frameworkMinimumLevel = defaultMinimumLevel + 2;
            // shared: true lets several processes append to the same log file. Each file rolls
            // over at 10,000,000 bytes, and only 3 files are kept.
            return new LoggerConfiguration()
                .Enrich.FromLogContext()
                .MinimumLevel.Is(defaultMinimumLevel)
                .MinimumLevel.Override("Microsoft", frameworkMinimumLevel)
                .WriteTo.Debug()
                .WriteTo.File(userDataFolder + "\\log.txt", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 10000000L, shared: true, rollOnFileSizeLimit: true, retainedFileCountLimit: 3);
        }
        #endregion

        private static void LoadProjectsFromCommandLine(string[] argv, IServiceProvider sp)
        {
            // The filter picks the arguments it treats as project files; when none remain, the
            // project service is not touched.
            var files = sp.GetService<IProjectFileFilter>().Apply(argv);
            if (files.Any())
            {
                // some args left so have a look to see if that's a project
                var projSvc = sp.GetService<IProjectService>();
                projSvc.HandleFilesFromCmdLine(files);
            }
        }

        /// <summary>
        /// Copies prepacked content on a thread-pool thread. Failures are logged and swallowed, so
        /// the returned task completes without a fault even when copying fails.
        /// </summary>
        private static Task SyncContentToDocFolderAsync(IPrepackedContentSynchronizer syncer)
        {
            return Task.Run(() =>
            {
                try
                {
                    syncer.CopyPrepackedContent(!AppMode.IsProduction, false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to copy prepacked content");
                }
            });
        }

        private static bool IsOtherInstanceRunning(AppConfiguration appCfg)
        {
            // createdNew is false when another process already created a mutex with this name, and
            // ownership is taken only if this call created it.
            _instanceLock = new Mutex(true, "InstanceLock_" + appCfg.Name, out var running);
            var isRunning = !running;
            if(isRunning)
            {
                // Ask the other instance to restore itself
                var sem = new Semaphore(0, 10, "MaximizeSignal_" + appCfg.Name);
                sem.Release();
            }
            return isRunning;
        }

        private static void ListenForOtherInstanceStartup(AppConfiguration appCfg, Action action)
        {
            // Runs the action once per signal from a later instance, on this thread rather than
            // the UI thread. The background flag lets the process exit while this thread waits
            // forever.
            var thread = new Thread(() =>
            {
                // Must use the same name as IsOtherInstanceRunning; both names are built from
                // appCfg.Name.
                var sem = new Semaphore(0, 10, "MaximizeSignal_" + appCfg.Name);
                while (true)
                {
                    sem.WaitOne();
                    action();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Bootstrap(string[] argv)
        {
            // Load config files
            DefaultEmbeddedResourceProvider embeddedResources = new DefaultEmbeddedResourceProvider();
            // Both resources are read first because appCfg supplies the user data folder, the
            // mutex and semaphore names, and the window title.
            AppConfiguration appCfg = embeddedResources.GetFromJson<AppConfiguration>("VariantSelector.appconfig.json");
            VersionConfiguration versions = embeddedResources.GetFromJson<VersionConfiguration>("VariantSelector.versions.json");

            // Prepare folders and logging
            string userDataFolder = GetUserDataFolder(appCfg);
            // Only the configuration is built here. Log.Logger is assigned after the subprocess
            // and single-instance checks, so those early exits never open the log file.
            var loggerConfig = ConfigureLogging(userDataFolder);


            // CefSharp also runs this exe - but not as a web server host - just integrate the browser subprocess part
            var isBrowserProcess = argv.Any(a => a.Contains("--type"));
            if (isBrowserProcess)
            {
                RunAsBrowserProcess(argv);
                return;
            }
            // The Bluetooth test window runs on its own, without Chromium or the web server.
            if (argv.Contains("--bttest"))
            {
                new Application().Run(new BtTestWindow());
                return;
            }
            // A second instance signals the first one to come forward and exits without showing
            // anything.
            if (IsOtherInstanceRunning(appCfg))
            {
                return;
            }

            // Complete logging setup
            Log.Logger = loggerConfig.CreateLogger();

            // Print versioning info
            Log.Logger.Information(" ***********************************");
            Log.Logger.Information(" --- Starting " + appCfg.Name + " - " + GetInformationalVersion() + " --- ");
            Log.Logger.Information(" ***********************************");

            // Prepare for later chromium usage
            InitializeChromium(userDataFolder);

            // Create main window and begin with certain client initialization
            // performed after a successful start
            var mainWindow = new MainWindow();

            // Build webserver
            var host = WebHost.CreateDefaultBuilder(argv)
                .UseStartup<WebServerStartup>()
                .ConfigureServices(services =>
                {
                    // The instances made above are registered as singletons so that services and
                    // WebServerStartup resolve these same objects. This is why mainWindow must
                    // exist before the host is built.
                    services.AddSingleton<AppConfiguration>(appCfg);
                    services.AddSingleton<VersionConfiguration>(versions);
                    services.AddSingleton<IMainWindow>(mainWindow);
                })
                .UseSerilog()
                .Build();

            // Start moving content to C:/xxx/Documents/LEGO Education/<Spike>
            var syncer = host.Services.GetService<IPrepackedContentSynchronizer>();
            // Content copying and configuration fetching start before host.Start and run while the
            // server comes up; the background task below awaits both.
            var contentCopyTask = SyncContentToDocFolderAsync(syncer);

            // Start fetching dynamic configuration
            var configSvc = host.Services.GetService<IConfigurationService>();
            var injectedConfigurationTask = configSvc.GetInjectConfiguration();

            // Start web server
            host.Start();

            // The splash page is shown first, and in production only its port is replaced.
            var fallbackUrl = new Uri("http://localhost:8080/splash.html");

            if (AppMode.IsProduction)
            {
                // Get dynamic port the first time,
                // used for configuration hub http url
                var server = host.ServerFeatures.Get<IServerAddressesFeature>();
                // Takes the port of the first bound address, the one Kestrel picked for the port 0
                // listen; an address ending in ":51234" gives 51234.
                var httpPort = new Uri(server.Addresses.FirstOrDefault()).Port;
                // UriBuilder keeps the scheme, host and path and swaps only the port.
                fallbackUrl = new UriBuilder(fallbackUrl) {Port = httpPort}.Uri;
            }

            // When host is ready, configure window and show globally
            mainWindow.Title = GetWindowTitle(appCfg);
            mainWindow.FileDropHandler = host.Services.GetService<IFileDropHandler>();
            // The window shows the splash page until the background task below navigates away.
            mainWindow.Address = fallbackUrl.ToString();

            // A later start of the app brings this window to the foreground.
            ListenForOtherInstanceStartup(appCfg, () =>
            {
                mainWindow.MoveIntoForeground();
            });

            // When host and dependent state is ready, navigate to the real page
            // Complete initialization asynchronously
            Task.Run(async () =>
            {
                try
                {
                    // The copy task does not fault. A failed configuration fetch throws at the
                    // next await and lands in the catch.
                    await contentCopyTask;

                    var effectiveAppCfg = await injectedConfigurationTask;

                    // Fix the http target url
                    if(AppMode.IsProduction)
                    {
                        // Production does not listen on the configured ports, so every port in the
                        // configuration gets the one Kestrel chose.
                        effectiveAppCfg.SetAllPorts(fallbackUrl.Port);
                    }

                    // Bootstrapping for project service
                    var projSvc = host.Services.GetService<IProjectService>();
                    // The project service is initialized before LoadProjectsFromCommandLine hands
                    // it files.
                    projSvc.Initialize();
                    LoadProjectsFromCommandLine(argv, host.Services);

                    // Fix attributes starting with a capital case
                    // into lowercase so TypeScript codegen doesn't
                    // unnecessarily convert them into capital
                    // case again.
                    var camelCaseResolver = new CamelCasePropertyNamesContractResolver();
                    var js = "window.spikeAppSettings = " +
                             JsonConvert.SerializeObject(
                                 effectiveAppCfg,
                                 Formatting.Indented,
                                 new JsonSerializerSettings
                                 {
                                     ContractResolver = camelCaseResolver,
                                     NullValueHandling = NullValueHandling.Ignore,
                                 }
                             ) + ";";

                    mainWindow.RunJsInBrowser(js);

                    // Uses the same scheme, host and port as the splash url with an empty path, so
                    // it navigates to the site root, where UseDefaultFiles serves the default
                    // file.
                    var navigateToUrl = new UriBuilder(fallbackUrl) {Path = "" }.Uri.ToString();
                    Log.Logger.Information("Ready to go - switch to " + navigateToUrl);
                    mainWindow.Address = navigateToUrl;
                }
                catch (Exception ex)
                {
                    host.Services.GetService<ILogger<Program>>().LogError(ex, "Failed to initialize");
                    // Without the real page the window would stay on the splash page: the error is
                    // shown, as for a failed start, and the program ends.
                    mainWindow.Dispatcher.Invoke(() =>
                    {
                        // ShowDialog blocks until the dialog is dismissed. Close then ends app.Run
                        // in Bootstrap.
                        new ErrorWindow() { Message = ex.Message, Details = ex.StackTrace, Owner = mainWindow }.ShowDialog();
                        mainWindow.Close();
                    });
                }
            });

            // From here on Application.Current is set, which Main's error handler checks. Run
            // blocks until mainWindow closes, and the background task above may still be running
            // when it starts.
            var app = new Application();
            app.Run(mainWindow);
        }
    }
}
