/*
 * Declares the shape of the localized interface text as a tree of read-only string properties
 * grouped by menu area, plus a text service. IAppText is the root, and IMenu holds one group
 * interface for each menu area and a standalone Settings string. ITextService sets the active
 * language with SetLanguage. It resolves text in two ways: GetKeys returns a whole object of a
 * caller-chosen type, and GetTranslation returns a single string for a key.
 */
namespace Com.Lego.Flipper.Windows.I18n
{
    /// <summary>
    /// Root of the localized text tree, which callers walk from here through Menu to the string
    /// they need.
    /// </summary>
    public interface IAppText
    {
        IMenu Menu { get; }

        /// <summary>
        /// Interfaces nested in an interface need C# 8 or later.
        /// </summary>
        public interface IMenu
        {
            IFile File { get; }
            IDebug Debug { get; }
            IEdit Edit { get; }
            IView View { get; }
            IWindow Window { get; }
            IHelp Help { get; }
            /// <summary>
            /// Labels for the tray entries; LaunchVirtualHub also appears in IDebug, so the same
            /// action has a separate string in each place.
            /// </summary>
            ITray Tray { get; }
            /// <summary>
            /// One label for each update state, unlike the other groups, which carry a Title and
            /// one string per menu entry.
            /// </summary>
            IUpdate Update { get; }
            /// <summary>
            /// A plain string instead of a nested group, so Settings has no Title or sub-entries.
            /// </summary>
            string Settings { get; }

            public interface IDebug
            {
                string Title { get; }
                string Reload { get; }
                string ForceReload { get; }
                string ToggleDevTools { get; }
                string LaunchVirtualHub { get; }
            }

            public interface IEdit
            {
                string Title { get; }
                string Undo { get; }
                string Redo { get; }
                string Cut { get; }
                string Copy { get; }
                string Paste { get; }
                string SelectAll { get; }
            }

            public interface IFile
            {
                string Title { get; }
                string OpenFile { get; }
                string OpenRecent { get; }
                string ClearRecent { get; }
                string NewProject { get; }
                string Open { get; }
                string SaveAs { get; }
                string MoveTo { get; }
            }

            public interface IHelp
            {
                string Title { get; }
            }

            public interface ITray
            {
                string Version { get; }
                string OpenInBrowser { get; }
                string LaunchVirtualHub { get; }
                string Quit { get; }
            }

            public interface IUpdate
            {
                string Idle { get; }
                string Restart { get; }
                string Checking { get; }
                string Downloading { get; }
                string Available { get; }
            }

            public interface IView
            {
                string Title { get; }
                string Reload { get; }
                string Fullscreen { get; }
                string ExitFullscreen { get; }
            }

            public interface IWindow
            {
                string Title { get; }
                string BringAllToFront { get; }
                string Minimize { get; }
                string Close { get; }
            }
        }
    }

    /// <summary>
    /// Language selection and key lookup; GetKeys puts no constraint on T, so the type argument
    /// alone decides what shape comes back.
    /// </summary>
    internal interface ITextService
    {
        void SetLanguage(string lang);
        T GetKeys<T>();
        string GetTranslation(string key);
    }
}
