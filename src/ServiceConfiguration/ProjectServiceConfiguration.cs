/*
 * Registers project storage, loading, filtering, file-drop handling and the project service as
 * singletons. File storage options come from the path helper and the app configuration. A small
 * adapter passes requests to open projects on to connected clients as a client RPC broadcast.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Com.Lego.Flipper.Windows.ClientRpc;
using Com.Lego.Flipper.Windows.Configuration;
using Com.Lego.Flipper.Windows.Configuration.Types;
using Com.Lego.Flipper.Windows.Projects;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Com.Lego.Flipper.Windows.ServiceConfiguration
{
    internal static class ProjectServiceConfiguration
    {
        public static IServiceCollection AddProjectService(this IServiceCollection services)
        {

            return services.AddSingleton<IProjectEventHandler, ProjectEventHandlerAdapter>()
                .AddSingleton<IFileDropHandler, ProjectFileDropHandler>()
                .AddSingleton(sp =>
                {
                    var pathHelper = sp.GetService<IPathHelper>();
                    var appConfiguration = sp.GetService<AppConfiguration>();
                    return Options.Create(new ProjectFileStorage.Options()
                    {
                        Extension = appConfiguration.FileAssociations.First().Ext,
                        ProjectFolder = pathHelper.ProjectPath,
                        ProjectListPath = Path.Combine(pathHelper.UserDataPath, "availableProjects.json"),
                    });
                })
                .AddSingleton<IProjectStorage, ProjectFileStorage>()
                .AddSingleton<IProjectFileFilter, DefaultProjectFileFilter>()                
                .AddSingleton<IProjectFileLoader, DefaultProjectFileLoader>()
                .AddSingleton<IProjectService, DefaultProjectService>();
        }

        private class ProjectEventHandlerAdapter: IProjectEventHandler
        {
            private readonly IClientRpcConnectionManager _connectionManager;

            public ProjectEventHandlerAdapter(IClientRpcConnectionManager connectionManager)
            {
                _connectionManager = connectionManager;
            }

            public void OpenProjects(List<string> ids)
            {
                // Each id becomes one element of the JSON array. The broadcast task is not
                // awaited, so OpenProjects returns before delivery, and any failure is not
                // observed here.
                _connectionManager.BroadcastAsync(ClientRpcApiNotification.ProjectsRequestOpen, new JArray(ids));
            }
        }
    }
}
