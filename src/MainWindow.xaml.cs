/*
 * Hosts a Chromium browser in a WPF window and lets other code put .NET objects and scripts into
 * the page, load addresses, reload it and bring the window forward. Objects are stored by name and
 * handed to the browser only when page script asks to bind that name. Stored scripts run again at
 * every frame load start. The constructor wires a drag handler that records dropped file names and
 * is exposed to the page, along with a script that forwards the page's drop event back to it. A
 * keyboard handler pastes on Ctrl+V, and a menu handler empties every context menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;
using CefSharp;
using Com.Lego.Flipper.Windows.Projects;
using Com.Lego.Flipper.Windows.UI;
using CefSharp.WinForms;
using CefSharp.Enums;

namespace Com.Lego.Flipper.Windows
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged, IMainWindow
    {
        #region Private fields

        /// <summary>
        /// Shown in the window through binding; the setter raises MenuItems.
        /// </summary>
        private IList<IUIMenuItem> _menuItems;
        private CefSharp.WinForms.ChromiumWebBrowser _theBrowser;
        /// <summary>
        /// Holds the last address set so it can be loaded again once the browser reports it is
        /// initialized; it is cleared after that load.
        /// </summary>
        private string _pendingAddress;
        /// <summary>
        /// Objects by JavaScript name. They are registered with the browser only in ResolveObject,
        /// when the page binds that name.
        /// </summary>
        private readonly Dictionary<string, object> _registeredObjects = new Dictionary<string, object>();
        /// <summary>
        /// Scripts in the order they were added; they are never removed.
        /// </summary>
        private readonly List<string> _jsScripts = new List<string>();

        #endregion

        #region Public constructors

        /// <summary>
        ///     Initializes a new instance of the MainWindow class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Starts on about:blank and is placed as the child of the WinForms host element from
            // the XAML.
            this._theBrowser = new CefSharp.WinForms.ChromiumWebBrowser("about:blank");
            this.theBrowserHost.Child = this._theBrowser;

            DataContext = this;

            this._theBrowser.JavascriptObjectRepository.ResolveObject += (sender, e) =>
            {
                var value = this._registeredObjects.GetValueOrDefault(e.ObjectName);
                if (value != null) {
                    var registry = e.ObjectRepository;

                    // Unknown names give null and are not registered, so the page's bind call
                    // finds no object. Known ones are registered as async, so page calls return
                    // promises.
                    registry.Register(e.ObjectName, value, isAsync: true);
                }
            };

            this._theBrowser.FrameLoadStart += (obj, args) =>
            {
                // Every load start, whatever the frame, runs each stored script in the main frame
                // again. The URL and line number given only label the script in error output.
                foreach (var script in this._jsScripts)
                {

                    args.Browser.MainFrame.ExecuteJavaScriptAsync(script, "about:blank", 1);
                }
                
            };
            this._theBrowser.IsBrowserInitializedChanged += (s, e) =>
            {
                // The event is not raised on the WPF thread, so reading and clearing
                // _pendingAddress goes through the dispatcher.
                this.Dispatcher.Invoke(() =>
                {
                    if (this._pendingAddress != null)
                    {
                        _theBrowser.Load(this._pendingAddress);
                        this._pendingAddress = null;
                    }
                });
            };
            this._theBrowser.DragHandler = new CefCustomDragHandler(this);
            // The name must match the one ClientSideJs binds. The script's drop listener then
            // calls back into OnDrop.
            InjectPocoObjectInBrowser("flipperDragHandler", this._theBrowser.DragHandler);
            RunJsInBrowser(CefCustomDragHandler.ClientSideJs);
            this._theBrowser.KeyboardHandler = new CefCustomKeyboardHandler(this);
            this._theBrowser.MenuHandler = new CefCustomMenuHandler();
        }

        public void ToggleDebugTools()
        {
            // Calls ShowDevTools every time and never hides them.
            this.Dispatcher.Invoke(() =>
            {
                this._theBrowser.ShowDevTools();
            });
        }

        public void Reload(bool force)
        {
            this.Dispatcher.Invoke(() =>
            {
                // force is passed through; the dispatcher call lets any thread ask for a reload.
                this._theBrowser.Reload(force);
            });
        }

        /// <summary>
        /// When null, dropped files are ignored.
        /// </summary>
        public IFileDropHandler FileDropHandler { get; set; }

        #endregion

        #region Public properties

        /// <summary>
        ///     Gets a list of menu items being shown within this window. Null, if no menu items are supposed to be shown.
        /// </summary>
        public IList<IUIMenuItem> MenuItems
        {
            get { return _menuItems; }
            set
            {
                _menuItems = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MenuItems"));
            }
        }

        #endregion

        private class CefCustomDragHandler : IDragHandler
        {
            private readonly MainWindow _owner;
            private String[] _files;

            public CefCustomDragHandler(MainWindow owner)
            {
                this._owner = owner;
            } 
            public bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData,
                DragOperationsMask mask)
            {
                // Captures the file names when the drag enters, because the page's drop callback
                // carries no file data. Returning false leaves CEF's default drag handling in
                // place.
                this._files = dragData.FileNames.ToArray();
                return false;
            }

            public void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
                IList<DraggableRegion> regions)
            {
                
            }

            public const string ClientSideJs = "(async function () {\n   await CefSharp.BindObjectAsync('flipperDragHandler');\n   document.ondragover = (ev) => { ev.preventDefault(); }\n   document.ondrop = async (ev) => { flipperDragHandler.onDrop(); ev.preventDefault(); }\n})();";

            public void OnDrop()
            {
                // The files are taken and cleared, so a second drop without a new drag enter does
                // nothing. The handler runs on the thread pool, and any exception it throws is
                // swallowed there.
                var filesToProcess = this._files;
                this._files = null;
                if (filesToProcess != null)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            this._owner.FileDropHandler?.HandleFilesDropped(filesToProcess);
                        }
                        catch
                        {

                        }
                    });
                }
            }
        }

        private class CefCustomKeyboardHandler : IKeyboardHandler
        {
            private readonly MainWindow _owner;

            public CefCustomKeyboardHandler(MainWindow owner)
            {
                this._owner = owner;
            }
            bool IKeyboardHandler.OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
            {
                 // Every key event goes on to normal handling.
                 return false;
            }
            
            bool IKeyboardHandler.OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
            {
                // ctrl+V, on key down only: the key up would paste a second time
                if (type == KeyType.RawKeyDown && windowsKeyCode == 86 && modifiers == CefEventFlags.ControlDown) {
                    this._owner._theBrowser.Paste();
                    return true;
                }
                
                return false;
            }
        }

        private class CefCustomMenuHandler : IContextMenuHandler
        {
            public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
            {
                // Removing all items leaves an empty model, so no context menu appears; the other
                // members return false and keep CEF's default behaviour.
                model.Clear();
            }

            public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
            {
                return false;
            }

            public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
            {
                
            }

            public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
            {
                return false;
            }
        }

        /// <summary>
        ///     Injects the POCO object given to the GUI thread through #the given function. Callbacks to it are allowed (not
        ///     attached to the UI thread).
        /// </summary>
        public void InjectPocoObjectInBrowser(string name, object obj)
        {
            // Note: Since the register function must be called on the UI thread, submit it to the browser only on demand
            _registeredObjects[name] = obj;
        }
        
        /// <summary>
        /// The script is not run now. It runs from the next frame load start onward, and adding the
        /// same script twice runs it twice.
        /// </summary>
        public void RunJsInBrowser(string js)
        {
            _jsScripts.Add(js);
        }

        /// <summary>
        ///     Sets the address being shown.
        /// </summary>
        public string Address
        {
            set
            {
                Dispatcher.Invoke(() =>
                {
                    // Loads at once and also keeps the address, so the initialization handler
                    // loads it again if the browser was not ready yet.
                    _theBrowser.Load(value);
                    _pendingAddress = value;
                });
            }
        }

        public void MoveIntoForeground()
        {
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                // Off the UI thread, this calls itself again synchronously on the dispatcher
                // thread.
                Dispatcher.Invoke((Action) this.MoveIntoForeground);
            }
            else
            {
                try
                {
                    // A minimized window is restored to Normal before Activate; any exception from
                    // either step is ignored.
                    if (WindowState == WindowState.Minimized)
                        WindowState = WindowState.Normal;
                    // Window.Activate() will fail if there is not window yet.
                    Activate();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        #region Public events

        /// <summary>
        ///     Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
