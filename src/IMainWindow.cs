/*
 * Main window surface: its menu item list, a debug tools toggle and a reload that can be forced.
 */
using Com.Lego.Flipper.Windows.UI;
using System.Collections.Generic;

namespace Com.Lego.Flipper.Windows
{
    public interface IMainWindow
    {
        IList<IUIMenuItem> MenuItems { get; set; }
        void ToggleDebugTools();
        void Reload(bool force);
    }
}
