/*
 * Drives the menu through the RPC socket. Saving the ui.debug setting makes the UI service build
 * File, Debug and Help into the test window and show or hide Debug. Executing item commands is
 * then checked against /menu/itemClicked notifications and the window's toggle and reload records.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Lego.Flipper.Windows.Tests
{
    public class MenuTests
    {
        [Fact]
        public async Task MenuIsTranslatedFollowsTheDebugSettingAndSendsClicks()
        {
            using var app = new TestApp();
            var rpc = await app.ConnectAsync();
            // From here on the UI service builds the menu into the window (the real window's
            // MenuSetFileSaveEnabled at start needs WPF, so the helper starts with an empty menu).
            app.MainWindow.MenuItems = null;

            await rpc.ResultAsync("/settings/save", new { settings = new JObject { ["ui.debug"] = new JObject { ["value"] = true } } });
            var menu = app.MainWindow.MenuItems;
            Assert.Equal(new[] { "File", "Debug", "Help" }, menu.Select(m => m.Title));
            Assert.Equal(new[] { "New Project", "Open...", "Save As...", "Move To..." }, menu[0].Children.Select(m => m.Title));
            Assert.Equal(new[] { "Check for Updates", "Settings" }, menu[2].Children.Select(m => m.Title));
            Assert.True(menu[1].IsVisible);

            await rpc.ResultAsync("/settings/save", new { settings = new JObject { ["ui.debug"] = new JObject { ["value"] = false } } });
            // menu still holds the list read earlier, so this passes only if the existing Debug
            // item's IsVisible is changed in place.
            Assert.False(menu[1].IsVisible);

            foreach (var (item, name) in menu[0].Children.Zip(new[] { "newProject", "openProject", "saveAs", "moveTo" }).Append((menu[2].Children[1], "settings")))
            {
                item.Command.Execute(null);
                // NotificationAsync removes the notification it returns, so each loop turn waits
                // for the click of its own item.
                Assert.Equal(name, (string)(await rpc.NotificationAsync("/menu/itemClicked"))["params"][0]);
            }

            menu[1].Children[2].Command.Execute(null);
            menu[1].Children[0].Command.Execute(null);
            // The third Debug item is expected to reload once with force false and the first to
            // toggle debug tools once; the delay gives both commands time to reach the window.
            await Task.Delay(500);
            Assert.Equal(1, app.MainWindow.DebugToolsToggled);
            Assert.Equal(new[] { false }, app.MainWindow.Reloads);
        }
    }
}
