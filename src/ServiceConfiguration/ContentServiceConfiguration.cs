/*
 * Registers the content service and the prepacked content synchronizer as singletons, with options
 * derived from the path helper's ContentPath. The synchronizer gets ContentPath as its destination
 * unchanged. The content service's folder is combined with the user's Documents folder.
 */
using System;
using System.IO;
using Com.Lego.Flipper.Windows.Content;
using Com.Lego.Flipper.Windows.Util;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace Com.Lego.Flipper.Windows.ServiceConfiguration
{
    internal static class ContentServiceConfiguration
    {
        public static IServiceCollection AddContentService(this IServiceCollection services)
        {
            return services.AddSingleton<IContentService, DefaultContentService>()
                .AddSingleton(sp =>
                {
                    var pathHelper = sp.GetService<IPathHelper>();
                    return Options.Create(new DefaultPrepackedContentSynchronizer.Options()
                    {
                        DestDir = pathHelper.ContentPath,
                    });
                })
                .AddSingleton<IPrepackedContentSynchronizer, DefaultPrepackedContentSynchronizer>()
                .AddSingleton(sp =>
                {
                    var pathHelper = sp.GetService<IPathHelper>();
                    // Path.Combine returns its second argument alone when that argument is rooted.
                    // A relative ContentPath such as "X" becomes Documents\X, while an absolute
                    // one is used as is, and then both services point at the same folder.
                    var appdataContentFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        pathHelper.ContentPath);
                    return Options.Create(new DefaultContentService.Options()
                    {
                        ContentFolder = appdataContentFolder,
                    });
                });
        }
    }
}
