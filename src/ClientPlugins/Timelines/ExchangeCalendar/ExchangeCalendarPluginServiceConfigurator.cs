/*
 * Registers the plugin's types with the host's dependency injection container: six shared single
 * instances for authentication, credentials, calendar access, day view loading, activity fetching
 * and data access, plus a new wizard view model on each request.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using ManicTime;
using ManicTime.Office365Calendar;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
        {
            // As a singleton, the authentication object keeps its cached token bytes between calls
            // and shares one credentials instance with every other consumer.
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<DataAccessApi>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
