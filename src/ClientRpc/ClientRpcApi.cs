/*
 * Holds the string constants that name messages on the client RPC channel. ClientRpcApiAction
 * values are request methods the client sends, and the subsystem handlers use them as keys in
 * their Delegates dictionaries. ClientRpcApiNotification values are methods the app sends without
 * a request, as ProjectMove does with ProjectMoved through SendNotificationAsync.
 * ClientRpcMenuItem values are bare menu item identifiers. Lookups go through plain
 * Dictionary<string, ...> keys, so matching is exact and case-sensitive, and each value must stay
 * character-for-character the same as what the other side sends or expects.
 */
namespace Com.Lego.Flipper.Windows.ClientRpc
{
    /// <summary>
    /// Method names in the form /subsystem/action; an action reaches a handler only if some
    /// handler's Delegates dictionary has it as a key.
    /// </summary>
    internal static class ClientRpcApiAction
    {
        /// <summary>
        /// ClientRpcHubRequestHandler registers this and the next five hub actions, mapping them to
        /// its Send, StartScan, StopScan, Connections, Connect and Disconnect methods.
        /// </summary>
        public const string HubSend = "/hub/send";
        public const string HubStartScan = "/hub/startscan";
        public const string HubStopScan = "/hub/stopscan";
        public const string HubGetConnections = "/hub/connections";
        public const string HubConnect = "/hub/connect";
        public const string HubDisconnect = "/hub/disconnect";
        /// <summary>
        /// No handler is registered for this action.
        /// </summary>
        public const string HubFirmwareUpdating = "/hub/updatingFirmware";

        public const string SettingsSave = "/settings/save";

        public const string ConfigurationRequest = "/configuration/request";

        public const string ContentRestoreContent = "/content/restorecontent";
        public const string ContentDeleteContent = "/content/deletecontent";
        public const string ContentOpenExternalLink = "/content/openlink";
        public const string ContentCodestackResponse = "/content/codestackresponse";

        public const string ContentDownloadResource = "/content/downloadresource";
        public const string ContentWriteResource = "/content/writeresource";
        public const string ContentWriteTmpResource = "/content/writetmpresource";
        public const string ContentConfirmDownloadResource = "/content/confirmdownloadresource";
        public const string ContentCancelDownloadResources = "/content/cancelsdownloadresources";
        public const string ContentDeleteResource = "/content/deleteresource";
        public const string ContentCleanTemp = "/content/cleantemp";

        /// <summary>
        /// ClientRpcProjectRequestHandler registers this and the other five project actions in this
        /// group.
        /// </summary>
        public const string ProjectsRequestAll = "/projects/list";
        public const string ProjectsDelete = "/projects/delete";

        public const string ProjectsRequestInitialProjects = "/projects/initialprojects";
        public const string ProjectsMove = "/projects/move";
        public const string ProjectsSaveAs = "/projects/saveAs";
        public const string ProjectsShowOpenDialog = "/projects/showOpenDialog";

        public const string AppUpdateCheckIfAvailable = "/appupdate/checkifavailable";
        public const string AppUpdateDownload = "/appupdate/download";
        public const string AppUpdateInstall = "/appupdate/install";

        /// <summary>
        /// ClientRpcMenuRequestHandler registers both and turns them into enabled set to true and
        /// false for the file save menu items.
        /// </summary>
        public const string MenuShowProjectItems = "/menu/showProjectItems";
        public const string MenuHideProjectItems = "/menu/hideProjectItems";
    }

    /// <summary>
    /// Method names of messages sent to the client without a matching request;
    /// ClientRpcProjectRequestHandler sends ProjectMoved after a project move is carried out.
    /// </summary>
    public static class ClientRpcApiNotification
    {
        public const string HubDidReceiveMessage = "/hub/didReceiveMessage";
        public const string HubDisconnected = "/hub/disconnected";
        public const string HubConnected = "/hub/connected";
        public const string HubConnecting = "/hub/connecting";
        public const string HubConnectionFailed = "/hub/connectionfailed";
        public const string HubConnectionReconnected = "/hub/connectionreconnected";
        public const string HubScanningStopped = "/hub/scanningstopped";
        public const string HubAvailableDevices = "/hub/availabledevices";

        public const string ConfigurationChanged = "/configuration/changed";

        public const string ContentActivityUpdated = "/content/activityupdated";
        public const string ContentRestored = "/content/contentrestored";
        public const string ContentDeleted = "/content/contentdeleted";
        public const string ContentCodestackRequest = "/content/codestackrequest";

        public const string ProjectsRequestOpen = "/projects/opennotification";
        public const string ProjectMoved = "/projects/moved";

        public const string AppUpdateAvailable = "/appupdate/updateavailable";

        public const string AppUpdateDownloadStarted = "/appupdate/downloadstarted";
        public const string AppUpdateDownloadProgress = "/appupdate/downloadprogress";
        public const string AppUpdateDownloaded = "/appupdate/downloaded";
        public const string AppUpdateDownloadFailed = "/appupdate/downloadedfailed";

        public const string MenuItemClicked = "/menu/itemClicked";
    }

    /// <summary>
    /// Plain words with no slash prefix, unlike the action and notification method names.
    /// </summary>
    internal static class ClientRpcMenuItem
    {
        public const string NewProject = "newProject";
        public const string OpenProject = "openProject";
        public const string SaveAs = "saveAs";
        public const string MoveTo = "moveTo";
        public const string Settings = "settings";
    }
}
