using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

using Microsoft.Extensions.DependencyInjection;

using ManicTime;

namespace Plugins.AutoDeskInventor
{
    /// <summary>
    /// This class determines what services and dependencies will be consumed by the plugin.
    /// </summary>
    public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Please register your services here.
        /// </summary>
        /// <param name="services">A collection of service descriptors.</param>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
        }
    }
}
