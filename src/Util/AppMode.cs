/*
 * Exposes fixed run-mode flags and a platform tag built once from whether the process has a
 * package identity; IsProduction is fixed true.
 */
namespace Com.Lego.Flipper.Windows.Util
{
    public static class AppMode
    {
        private static readonly string _platform;

        static AppMode()
        {
            _platform = "win10" + (DesktopBridgeHelper.IsRunningAsUwp() ? "s" : "i");
        }

        public static string Platform => _platform;

        public static bool IsProduction => true;

        public static bool UseDetailedLogging => !IsProduction;
    }
}
