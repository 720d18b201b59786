using System.Globalization;
using CalendarServers;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests;

/// <summary>The stand-in calendar server on the sample data, and the clients pointed at it.</summary>
public sealed class CalendarServerFixture : IAsyncLifetime
{
    private WebApplication server;

    public static string Samples => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/CalendarServers/samples"));

    public async Task InitializeAsync()
    {
        server = await CalendarServer.StartAsync(Path.Combine(Samples, "calendars.json"), "http://127.0.0.1:0", "https://127.0.0.1:0");
        var http = server.Urls.First(u => u.StartsWith("http:"));
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", http + "/v1.0");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", http + "/calendar/v3/");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", server.Urls.First(u => u.StartsWith("https:")) + "/EWS/Exchange.asmx");
    }

    public async Task DisposeAsync() => await server.DisposeAsync();
}

public class CalendarTests : IClassFixture<CalendarServerFixture>, IDisposable
{
    private static readonly DateTime Day = new(2026, 12, 18);
    private readonly TestHost test = new();

    public CalendarTests()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(CalendarServerFixture.Samples, "content")))
            File.Copy(file, Path.Combine(ContentDir, Path.GetFileName(file)));
    }

    private string ContentDir => Path.Combine(test.ContentDir, "content");

    public void Dispose() => test.Dispose();

    /// <summary>A time of the sample data, with its offset, as local time.</summary>
    private static DateTimeOffset Local(string time) => DateTimeOffset.Parse(time, CultureInfo.InvariantCulture).ToLocalTime().DateTime;

    private Timeline Timeline(string json) => test.Host.LoadTimeline(json);

    private Timeline Sample(string name) => Timeline(File.ReadAllText(Path.Combine(CalendarServerFixture.Samples, name)));

    private Activity[] DayView(Timeline timeline, DateTime from, DateTime to) =>
        test.Host.LoadDayView(timeline, from, to).OrderBy(a => a.StartTime).ThenBy(a => a.DisplayName).ToArray();

    private Activity[] Activities(Timeline timeline, DateTime from, DateTime to) =>
        test.Host.FetchActivities(timeline, from, to).OrderBy(a => a.StartTime).ThenBy(a => a.DisplayName).ToArray();

    private static string[] Lines(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.StartTime:yyyy-MM-dd HH:mm} {a.EndTime:yyyy-MM-dd HH:mm} {a.Group.DisplayName} {a.DisplayName}{(a.IsActive ? "" : " inactive")}").ToArray();

    private static string At(string time) => Local(time).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    [Fact]
    public void Office365DayViewGivesTheSelectedCalendarsItems()
    {
        var activities = DayView(Sample("office365.json"), Day, Day.AddDays(1));

        var midnight = Day.AddDays(1).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        Assert.Equal(new[]
        {
            "2026-12-18 00:00 2026-12-19 00:00 Work Office closed inactive",
            $"{At("2026-12-18T09:00:00+01:00")} {At("2026-12-18T09:15:00+01:00")} Work Standup [Room 1] (Team)",
            $"{At("2026-12-18T12:00:00+01:00")} {At("2026-12-18T13:00:00+01:00")} Work Lunch [Canteen]",
            $"{At("2026-12-18T17:30:00+01:00")} {At("2026-12-18T18:00:00+01:00")} Home Dentist [Main St]",
            $"{At("2026-12-18T22:00:00+01:00")} {midnight} Work Release night",
        }, Lines(activities));
        Assert.Equal(ColorHelperRgb("#16a765"), activities.Single(a => a.DisplayName.StartsWith("Dentist")).Group.Color);
    }

    private static int ColorHelperRgb(string color) => Finkit.ManicTime.Shared.Helpers.ColorHelper.ToRgb(color);

    [Fact]
    public void Office365ActivitiesComeThroughTheFetcher()
    {
        var activities = Activities(Sample("office365.json"), Day, Day);

        // The fetcher asks from the day before: the trip starting then is the all-day item of that range.
        Assert.Contains("2026-12-17 00:00 2026-12-19 00:00 Home Trip inactive", Lines(activities));
        Assert.Contains(activities, a => a.DisplayName == "Standup [Room 1] (Team)" && a.StartTime == Local("2026-12-18T09:00:00+01:00"));
        Assert.DoesNotContain(activities, a => a.DisplayName == "Office closed");
    }

    [Fact]
    public void WithoutSelectedCalendarsTheDefaultCalendarIsShownInOneGroup()
    {
        var activities = DayView(Timeline("""{ "type": "ManicTime/ExchangeCalendar", "properties": { "AccessToken": "sample-token", "ValidUntilUtc": "2100-01-01T00:00:00Z", "SerializedTokenCache": [] } }"""), Day, Day.AddDays(1));

        Assert.Equal(new[] { "Office closed", "Standup [Room 1] (Team)", "Lunch [Canteen]", "Release night" }, activities.Select(a => a.DisplayName));
        Assert.All(activities, a => Assert.Equal(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, a.Group.DisplayName));
    }

    [Fact]
    public void ExchangeWebServicesDayViewGivesTheMailboxCalendar()
    {
        var activities = DayView(Sample("ews.json"), Day, Day.AddDays(1));

        Assert.Equal(new[] { "Office closed", "Standup [Room 1] (Team)", "Lunch [Canteen]", "Release night" }, activities.Select(a => a.DisplayName));
        Assert.False(activities[0].IsActive);
        Assert.Equal(Local("2026-12-18T12:00:00+01:00"), activities[2].StartTime);
        Assert.Single(activities.Select(a => a.Group).Distinct());
    }

    [Fact]
    public void ExchangeErrorsAreReportedByTheLoader()
    {
        var none = Assert.Throws<Exception>(() => DayView(Sample("no-credentials.json"), Day, Day.AddDays(1)));
        Assert.Equal("ExchangeCalendar credentials not set.", none.Message);

        var invalid = Assert.ThrowsAny<Exception>(() => DayView(Timeline("""{ "type": "ManicTime/ExchangeCalendar", "properties": { "ExchangeCalendarUsername": "bob@example.com", "ExchangeCalendarPassword": "c2VjcmV0" } }"""), Day, Day.AddDays(1)));
        Assert.StartsWith("ErrorInvalidRequest: ", invalid.Message);
    }

    [Fact]
    public void ItemTimesAreClippedToTheRangeOrLeftOut()
    {
        var item = new ManicTime.Office365Calendar.Models.CalendarItem
        {
            Start = new() { DateTime = new DateTime(2026, 12, 18, 22, 0, 0) },
            End = new() { DateTime = new DateTime(2026, 12, 19, 3, 0, 0) },
        };
        var times = ManicTime.Office365Calendar.CalendarItemService.GetTimes(item, TimeZoneInfo.Local, Day, Day.AddDays(1));
        Assert.Equal((new DateTime(2026, 12, 18, 22, 0, 0), Day.AddDays(1)), (times.StartTime, times.EndTime));
        Assert.Null(ManicTime.Office365Calendar.CalendarItemService.GetTimes(item, TimeZoneInfo.Local, Day.AddDays(1).AddHours(3), Day.AddDays(2)));
    }

    [Fact]
    public void GoogleDayViewGivesEachShownCalendarInItsGroup()
    {
        var activities = DayView(Sample("google.json"), Day, Day.AddDays(1));

        Assert.Equal(new[]
        {
            "2026-12-18 00:00 2026-12-19 00:00 Work Office closed inactive",
            "2026-12-18 00:00 2026-12-19 00:00 Home Trip inactive",
            $"{At("2026-12-18T09:00:00+01:00")} {At("2026-12-18T09:15:00+01:00")} Work Standup (Room 1)",
            $"{At("2026-12-18T12:00:00+01:00")} {At("2026-12-18T13:00:00+01:00")} Work Lunch (Canteen)",
            $"{At("2026-12-18T17:30:00+01:00")} {At("2026-12-18T18:00:00+01:00")} Home Dentist (Main St)",
            $"{At("2026-12-18T22:00:00+01:00")} 2026-12-19 00:00 Work Release night",
        }, Lines(activities));
        var home = activities.Single(a => a.DisplayName.StartsWith("Dentist")).Group;
        Assert.Equal(("home", "Home", ColorHelperRgb("#16a765")), (home.SourceId, home.DisplayKey, home.Color));
        Assert.Contains("Daily", activities.Single(a => a.DisplayName.StartsWith("Standup")).TooltipDescription);

        // The next day: the closure doesn't cover it, the trip does.
        Assert.Equal(new[] { "Release night", "Trip" }, DayView(Sample("google.json"), Day.AddDays(1), Day.AddDays(2)).Select(a => a.DisplayName));
    }

    [Fact]
    public void GoogleActivitiesComeDayByDay()
    {
        var activities = Activities(Sample("google.json"), Day, Day.AddDays(1));

        Assert.Equal(2, activities.Count(a => a.DisplayName == "Trip"));
        Assert.Equal(2, activities.Count(a => a.DisplayName == "Release night"));
        Assert.Single(activities, a => a.DisplayName == "Office closed");
    }
}
