/*
 * Supplies general and inject configuration asynchronously; forceRefresh, false by default,
 * applies only to the general one.
 */
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.Configuration.Types;

namespace Com.Lego.Flipper.Windows.Configuration
{
    internal interface IConfigurationService {
        Task<GeneralConfiguration> GetGeneralConfiguration(bool forceRefresh = false);
        Task<InjectConfiguration> GetInjectConfiguration();
    }
}
