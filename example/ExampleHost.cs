using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Helpers;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Example;

/// <summary>Does the host's part: registers its services, runs every plug-in's configurator and starts the plug-ins.</summary>
public class ExampleHost
{
    public TimelineTypeRegistry TimelineTypes { get; } = new();
    public SourceTypeRegistry SourceTypes { get; } = new();
    public GlobalAppSettings Settings { get; } = new();
    public IServiceProvider Services { get; }
    public Dictionary<Type, object> Plugins { get; } = new();

    public ExampleHost(PluginContext context, TextWriter errors)
    {
        var translator = new Translator();
        var services = new ServiceCollection()
            .AddSingleton(context)
            .AddSingleton<ITimelineTypeRegistry>(TimelineTypes)
            .AddSingleton<ITimelineFactory>(TimelineTypes)
            .AddSingleton<ISourceTypeRegistry>(SourceTypes)
            .AddSingleton<ITimelineEntityFactory>(new TimelineEntityFactory(TimelineTypes))
            .AddSingleton<ITranslator>(translator)
            .AddSingleton(Settings)
            .AddSingleton<TimelinesMessageClient>()
            .AddSingleton<IPE, Base64PE>()
            .AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);

        var pluginTypes = LoadableTypes(typeof(GoogleCalendarPlugin).Assembly);
        foreach (var type in pluginTypes.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var constructor = type.GetConstructors()[0];
            var configurator = (IServiceConfigurator)constructor.Invoke(constructor.GetParameters().Select(_ => (object)context).ToArray());
            configurator.ConfigureServices(services);
        }
        Services = services.BuildServiceProvider();

        foreach (var type in pluginTypes.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
        {
            try
            {
                var factories = type.GetConstructors()[0].GetParameters()
                    .Where(p => p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>))
                    .Select(p => Factory(p.ParameterType)).ToArray();
                Plugins[type] = ActivatorUtilities.CreateInstance(Services, type, factories);
            }
            catch (Exception ex)
            {
                errors.WriteLine($"{type.Name}: {Describe(ex)}");
            }
        }

        // The Google and Outlook plug-ins are joined through their factory methods and attributes.
        var googleType = (GoogleCalendarTimelineType)GoogleCalendarPlugin.GoogleCalendarTimelineType(translator);
        TimelineTypes.RegisterTimeline(googleType);
        TimelineTypes.RegisterTimelineFactory(GoogleCalendarPlugin.TimelineTypeName, () => GoogleCalendarPlugin.GoogleCalendarTimeline(googleType));
        TimelineTypes.RegisterTimelineEntityFactory(GoogleCalendarPlugin.TimelineTypeName, googleType.CreateActivity);
        SourceTypes.RegisterDayViewLoader(GoogleCalendarPlugin.TimelineTypeName, Services.GetRequiredService<GoogleCalendarDayViewLoader>());
        SourceTypes.RegisterActivityFetcher(GoogleCalendarPlugin.TimelineTypeName, Services.GetRequiredService<GoogleCalendarActivityFetcher>());

        var outlook = (OutlookCalendarPlugin)Plugins[typeof(OutlookCalendarPlugin)];
        var outlookType = new TimelineType(context.Spec, OutlookCalendarPlugin.TimelineTypeName, () => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Name"));
        TimelineTypes.RegisterTimeline(outlookType);
        TimelineTypes.RegisterTimelineFactory(OutlookCalendarPlugin.TimelineTypeName, () => outlook.CreateOutlookCalendarTimeline(outlookType));
        TimelineTypes.RegisterTimelineEntityFactory(OutlookCalendarPlugin.TimelineTypeName, outlook.OutlookCalendarActivity);
        SourceTypes.RegisterDayViewLoader(OutlookCalendarPlugin.TimelineTypeName, Services.GetRequiredService<OutlookCalendarDayViewLoader>());
        SourceTypes.RegisterActivityFetcher(OutlookCalendarPlugin.TimelineTypeName, Services.GetRequiredService<OutlookCalendarActivityFetcher>());
    }

    /// <summary>A timeline from its JSON: {"type": ..., "properties": {...}}, made by its type's factory.</summary>
    public Timeline LoadTimeline(string json)
    {
        using var document = JsonDocument.Parse(json);
        var type = document.RootElement.GetProperty("type").GetString();
        var timeline = TimelineTypes.Create(type, type);
        if (document.RootElement.TryGetProperty("properties", out var properties))
            foreach (var property in properties.EnumerateObject())
                timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
        return timeline;
    }

    /// <summary>The timeline's day view through the loader registered for its type.</summary>
    public Activity[] LoadDayView(Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<Activity[]>();
        SourceTypes.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to, (results, error) =>
        {
            if (error != null)
                done.TrySetException(error);
            else
                done.TrySetResult(results[timeline].Activities);
        });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>The timeline's activities for the days from one date to another, through its type's fetcher.</summary>
    public Activity[] FetchActivities(Timeline timeline, DateTime from, DateTime to) =>
        SourceTypes.ActivityFetchers[timeline.TypeName].Enumerate(timeline, TimelineDates.FromDate(from), TimelineDates.FromDate(to), null, DefaultNodeBehavior.Include).ToArray();

    public static string Describe(Exception exception)
    {
        while (exception.InnerException != null)
            exception = exception.InnerException;
        return exception.GetType().Name + ": " + exception.Message;
    }

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null).ToArray();
        }
    }

    private object Factory(Type funcType)
    {
        var resolve = Expression.Call(typeof(ServiceProviderServiceExtensions), nameof(ServiceProviderServiceExtensions.GetRequiredService),
            funcType.GetGenericArguments(), Expression.Constant(Services));
        return Expression.Lambda(funcType, resolve).Compile();
    }
}
