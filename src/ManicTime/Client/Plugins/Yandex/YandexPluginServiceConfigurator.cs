using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Plugins.Yandex
{
    public class YandexPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, Yandex15UrlRetriever>();
            services.AddSingleton<IApplicationStatusProvider, Yandex15ApplicationStatusProvider>();
        }
    }
}
