/*
 * Describes the menu as a tree of items. Each item has a key, an editable title and visibility, a
 * command, and child items. The command extends ICommand with a settable Enabled flag.
 * IUIEventHandler receives the key of a clicked item. IUIService changes menu state and shows file
 * dialogs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Com.Lego.Flipper.Windows.UI
{
    public interface IUIMenuItem
    {
        string Key { get; }
        string Title { get; set; }
        bool IsVisible { get; set; }
        IUIMenuItemCommand Command { get; }
        IList<IUIMenuItem> Children { get; }
    }

    public interface IUIMenuItemCommand : ICommand
    {
        bool Enabled { get; set; }
    }

    internal interface IUIEventHandler
    {
        void OnMenuItemClicked(string key);
    }

    internal interface IUIService
    {
        void MenuSetDebugEnabled(bool isDebug);
        void MenuUpdateTranslations();
        void MenuSetFileSaveEnabled(bool isEnabled);
        void ToggleDebugTools();
        void Reload(bool force);
        /// <summary>
        /// The save and move dialogs take a starting path and return a single chosen path; the open
        /// dialog returns an array.
        /// </summary>
        Task<string> ShowSaveAsDialogAsync(string path);
        Task<string> ShowMoveToDialogAsync(string path);
        Task<string[]> ShowOpenDialogAsync();
    }
}
