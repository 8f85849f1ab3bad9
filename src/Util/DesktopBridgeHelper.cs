/*
 * Tells whether the process runs with a package identity by calling GetCurrentPackageFullName,
 * which does not exist on Windows 7 and earlier.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Com.Lego.Flipper.Windows.Util
{
    public static class DesktopBridgeHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(
            ref int packageFullNameLength, StringBuilder packageFullName);

        public static bool IsRunningAsUwp()
        {
            if (IsWindows7OrLower)
            {
                return false;
            }
            else
            {
                int length = 0;
                var sb = new StringBuilder(0);
                // The first call, with zero length, returns the needed buffer length in length,
                // and the second call fills a buffer of that size.
                GetCurrentPackageFullName(ref length, sb);

                sb = new StringBuilder(length);
                int result = GetCurrentPackageFullName(ref length, sb);

                // APPMODEL_ERROR_NO_PACKAGE is returned when the process has no package identity;
                // any other result counts as packaged.
                return result != APPMODEL_ERROR_NO_PACKAGE;
            }
        }


        private static bool IsWindows7OrLower
        {
            get
            {
                int versionMajor = Environment.OSVersion.Version.Major;
                int versionMinor = Environment.OSVersion.Version.Minor;
                // Windows 7 reports 6.1, giving 6 + 1/10 = 6.1 and true, while Windows 8 reports
                // 6.2 and gives false.
                double version = versionMajor + (double)versionMinor / 10;
                return version <= 6.1;
            }
        }

        private const long APPMODEL_ERROR_NO_PACKAGE = 15700L;
    }
}
