/*
 * Loads and saves endpoint configuration text for each language string.
 */
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.Configuration
{
    internal interface IEndpointConfigurationSerializer
    {
        Task<string> Load(string lang);
        Task Save(string lang, string content);
    }
}
