/*
 * Registers the UI service, a settings observer and a menu event handler. At startup, UseUIService
 * disables file saving in the menu, subscribes the observer to settings, and runs it once so the
 * current language and debug state apply without waiting for a change. The event handler maps a
 * clicked menu key either to a client RPC broadcast or to a direct main-window action. It does so
 * by comparing the key against the menu text keys from the text service.
 */
using System.Linq;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Configuration;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Com.Lego.Flipper.Windows.I18n;
using Com.Lego.Flipper.Windows.UI;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ServiceConfiguration
{
    internal static class UIServiceConfiguration
    {
        public static IServiceCollection AddUIService(this IServiceCollection services)
        {
            return services.AddSingleton<IUIService, DefaultUIService>()
                .AddSingleton(sp =>
                {
                    var appConfiguration = sp.GetService<AppConfiguration>();
                    // The UI service receives every configured file association, not only the
                    // first.
                    return Options.Create(new DefaultUIService.Options()
                    {
                        Extensions = appConfiguration.FileAssociations.ToArray(),
                    });
                })
                .AddSingleton<IUIEventHandler, UIEventHandlerAdapter>()
                .AddSingleton<UISettingsObserver>();
        }

        public static IApplicationBuilder UseUIService(this IApplicationBuilder app)
        {
            var settingsService = app.ApplicationServices.GetService<ISettingsService>();
            // The observer is registered under its concrete type, so it is resolved by that type.
            var observer = app.ApplicationServices.GetService<UISettingsObserver>();
            var uiService = app.ApplicationServices.GetService<IUIService>();
            
            // Defaulting the SetFileSave to false
            uiService.MenuSetFileSaveEnabled(false);
            settingsService.AddObserver(observer);
            
            // This manual call applies the stored settings at startup; without it, the text
            // language and the debug menu would keep their defaults until the first settings
            // change.
            observer.SettingsChanged();
            return app;
        }

        private class UISettingsObserver : ISettingsObserver
        {
            private readonly ISettingsService _settingsService;
            private readonly IUIService _uiService;
            private readonly ITextService _textService;
            private readonly IMainWindow _mainWindow;
            
            public UISettingsObserver(ISettingsService settingsService, IUIService uiService, ITextService textService, IMainWindow mainWindow)
            {
                _settingsService = settingsService;
                _uiService = uiService;
                _textService = textService;
                _mainWindow = mainWindow;
            }

            /// <summary>
            /// Unlike a language-change check, this runs all three updates on every settings
            /// change, whichever setting changed.
            /// </summary>
            public void SettingsChanged()
            {
                // An unset language falls back to "en-US", and an unset debug mode falls back to
                // false.
                var language = _settingsService.GetUserSetting(UserSettingsKey.Language, "en-US");
                var debug = _settingsService.GetUserSetting(UserSettingsKey.DebugMode, false);
                _textService.SetLanguage(language);
                // Translations are refreshed after SetLanguage, so the menu picks up text in the
                // newly chosen language.
                _uiService.MenuUpdateTranslations();
                _uiService.MenuSetDebugEnabled(debug);
            }
        }

        private class UIEventHandlerAdapter : IUIEventHandler
        {
            private readonly ITextService _textService;
            private readonly IMainWindow _mainWindow;
            private readonly IClientRpcConnectionManager _connectionManager;

            public UIEventHandlerAdapter(ITextService textService, IMainWindow mainWindow, IClientRpcConnectionManager connectionManager)
            {
                _textService = textService;
                _mainWindow = mainWindow;
                _connectionManager = connectionManager;
            }

            private void SendClickToWeb(string name)
            {
                // The broadcast is fire-and-forget: its task is not awaited, and failures are not
                // seen by the click handler.
                _connectionManager.BroadcastAsync(ClientRpcApiNotification.MenuItemClicked, new JValue(name));
            }

            public void OnMenuItemClicked(string key)
            {
                // The menu keys come from the text service on every click, so the comparisons
                // below use whatever values it returns at that moment.
                var menuText = _textService.GetKeys<IAppText.IMenu>();

                // A null key is ignored rather than compared.
                if (key == null)
                {
                    return;
                }

                // Keys are checked in order and the first match wins; a key that matches none of
                // them does nothing. The web receives ClientRpcMenuItem names, not the menu key
                // text.
                if (key == menuText.File.NewProject)
                {
                    SendClickToWeb(ClientRpcMenuItem.NewProject);
                }
                else if (key == menuText.File.Open)
                {
                    SendClickToWeb(ClientRpcMenuItem.OpenProject);
                }
                else if (key == menuText.File.MoveTo)
                {
                    SendClickToWeb(ClientRpcMenuItem.MoveTo);
                }
                else if (key == menuText.File.SaveAs)
                {
                    SendClickToWeb(ClientRpcMenuItem.SaveAs);
                }
                else if (key == menuText.Settings)
                {
                    SendClickToWeb(ClientRpcMenuItem.Settings);
                }
                else if (key == menuText.Debug.ToggleDevTools)
                {
                    // The debug items act on the main window directly and send nothing to clients.
                    _mainWindow.ToggleDebugTools();
                }
                else if (key == menuText.Debug.ForceReload)
                {
                    // ForceReload and Reload differ only in the force flag passed to the main
                    // window.
                    _mainWindow.Reload(force: true);
                }
                else if (key == menuText.Debug.Reload)
                {
                    _mainWindow.Reload(force: false);
                }
            }
        }
    }
}
