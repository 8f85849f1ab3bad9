/*
 * Builds the project and content paths under the user's Documents folder and the user data path
 * under roaming application data, all from names in AppConfiguration.
 */
using System;
using System.IO;
using Com.Lego.Flipper.Windows.Configuration.Types;

namespace Com.Lego.Flipper.Windows.Util
{
    class DefaultPathHelper : IPathHelper
    {
        public DefaultPathHelper(AppConfiguration appCfg)
        {
            var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            ProjectPath = Path.Combine(myDocuments, appCfg.ProjectFolder);
            ContentPath = Path.Combine(myDocuments, appCfg.ContentFolder);

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The configured name is taken as given here; Path.Combine throws
            // ArgumentNullException if it is null.
            UserDataPath = Path.Combine(appData, appCfg.UserDataFolder);
        }

        public string ProjectPath { get; }

        public string ContentPath { get; }

        public string UserDataPath { get; }
    }
}
