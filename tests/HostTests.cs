using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Plugins.Yandex;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

public class HostTests
{
    [Fact]
    public void ExchangePluginRegistersItsTimelineAndSourceType()
    {
        using var test = new TestHost();
        var host = test.Host;
        const string type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

        Assert.True(host.TimelineTypes.TimelineTypes[type].AllowMultipleInstances);
        Assert.IsType<ExchangeCalendarDayViewLoader>(host.SourceTypes.DayViewLoaders[type]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(host.SourceTypes.ActivityFetchers[type]);
        Assert.Equal("Icons/ExchangeCalendar32.png", host.SourceTypes.SourceTypes[type].Icon32Path);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Icons/ExchangeCalendar32.png")));
        Assert.True(host.SourceTypes.AddTimelineViewModelFactories.ContainsKey(type));

        var timeline = host.TimelineTypes.Create(type, type);
        Assert.IsType<ExchangeCalendarTimeline>(timeline);
        Assert.IsType<SingleGroupActivity>(new TimelineEntityFactory(host.TimelineTypes).Create<Activity>(timeline));
    }

    [Fact]
    public void GoogleAndOutlookTimelinesAreCreatedThroughTheirPlugins()
    {
        using var test = new TestHost();
        var host = test.Host;

        var google = Assert.IsType<GoogleCalendarTimeline>(host.TimelineTypes.Create(TimelineTypes.GoogleCalendar, TimelineTypes.GoogleCalendar));
        Assert.Equal(GoogleCalendarPlugin.TimelineTypeName, google.TypeName);
        Assert.Equal(ID.TIMELINE_NAME, google.DisplayName);

        var outlook = Assert.IsType<OutlookCalendarTimeline>(host.TimelineTypes.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName));
        Assert.Equal(OutlookCalendarPlugin.SourceTypeName, outlook.ActivityGroupSettingsKey);
        Assert.Empty(outlook.OutlookCalendars);
        Assert.IsType<SingleGroupActivity>(new TimelineEntityFactory(host.TimelineTypes).Create<Activity>(outlook));
    }

    [Fact]
    public void JobsThatNeedAHiddenStringEndAtTheMissingTables()
    {
        var errors = new StringWriter();
        using var test = new TestHost(errors);
        Assert.Contains("CustomTitlePlugin: NotSupportedException", errors.ToString());

        var yandex = test.Host.Services.GetServices<IDocumentRetreiver>().OfType<Yandex15UrlRetriever>().Single();
        var error = Assert.ThrowsAny<Exception>(() => yandex.GetDocument(new ApplicationInfo { ProcessName = "browser", Product = "Yandex" }));
        Assert.IsType<NotSupportedException>(error.InnerException);
    }
}
