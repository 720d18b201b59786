/*
 * Registers the plugin's services with the dependency container. The calendar service is built
 * once from the plugin's content directory, and the fetcher, day-view loader and importer are
 * singletons built by the container. The add-timeline wizard view model is transient, so each
 * resolution gets a new instance.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));

        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
