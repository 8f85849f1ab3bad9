// Stand-in for the CefSharp embedded Chromium browser, which no package registry here serves.
// It is the renderer, so it is not rebuilt: it holds only the members that Program.cs and
// MainWindow.xaml.cs call, draws nothing and runs no script. Load keeps the address and raises
// FrameLoadStart for its main frame, IsBrowserInitializedChanged is raised once the control's
// handle exists, and the other members do nothing.
using System;
using System.Collections.Generic;
using CefSharp.Enums;

namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }
        public string LogFile { get; set; }
        public bool CommandLineArgsDisabled { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        /// <summary>
        /// This stub returns true without starting anything and ignores the settings, unlike
        /// CefSharp, whose Cef.Initialize starts the Chromium runtime and can return false.
        /// </summary>
        public static bool Initialize(CefSettings settings) => true;
    }

    public interface IWebBrowser { }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine);
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
    }

    public interface IDragData
    {
        IList<string> FileNames { get; }
    }

    public class DraggableRegion { }

    public interface IDragHandler
    {
        bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, DragOperationsMask mask);
        void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
    }

    public enum KeyType { RawKeyDown, KeyUp, Char }

    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 1 << 1, ControlDown = 1 << 2, AltDown = 1 << 3 }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public enum CefMenuCommand { NotFound = -1 }

    public interface IContextMenuParams { }

    public interface IMenuModel
    {
        void Clear();
    }

    public interface IRunContextMenuCallback { }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IJavascriptObjectRepository
    {
        event EventHandler<JavascriptBindingEventArgs> ResolveObject;
        void Register(string name, object objectToBind, bool isAsync);
    }

    public class JavascriptBindingEventArgs : EventArgs
    {
        public IJavascriptObjectRepository ObjectRepository { get; set; }
        public string ObjectName { get; set; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public IBrowser Browser { get; set; }
        public IFrame Frame { get; set; }
    }
}

namespace CefSharp.Enums
{
    [Flags]
    public enum DragOperationsMask : uint { None = 0, Copy = 1, Link = 2, Move = 16, Every = uint.MaxValue }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : System.Windows.Forms.Control, IWebBrowser
    {
        private class Frame : IFrame, IBrowser
        {
            /// <summary>
            /// One object stands for both the browser and its main frame, so MainFrame returns
            /// itself; in CefSharp the browser and its frames are separate objects.
            /// </summary>
            public IFrame MainFrame => this;
            public void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine) { }
        }

        private class ObjectRepository : IJavascriptObjectRepository
        {
            /// <summary>
            /// This stub drops added handlers, so ResolveObject is never raised, unlike CefSharp,
            /// which raises it when page script asks for an object that is not registered.
            /// </summary>
            public event EventHandler<JavascriptBindingEventArgs> ResolveObject { add { } remove { } }
            public void Register(string name, object objectToBind, bool isAsync) { }
        }

        private readonly Frame _mainFrame = new Frame();

        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new ObjectRepository();
        public IDragHandler DragHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler IsBrowserInitializedChanged;

        public void Load(string url)
        {
            Address = url;
            // This stub raises the event on the caller's thread before Load returns, unlike
            // CefSharp, which raises FrameLoadStart later from a CEF thread.
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs { Browser = _mainFrame, Frame = _mainFrame });
        }

        public void Reload(bool ignoreCache) { }
        public void ShowDevTools() { }
        public void Paste() { }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
