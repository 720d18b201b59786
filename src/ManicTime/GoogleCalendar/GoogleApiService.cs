using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// Reads calendars, their colours and events over the Google Calendar API client.
/// </summary>
public static class GoogleApiService
{
    public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        return service.CalendarList.List().ExecuteAsync();
    }

    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
    {
        var colors = await service.Colors.Get().ExecuteAsync().ConfigureAwait(false);
        return colors.Calendar;
    }

    /// <summary>
    /// The events of each calendar between two local times, recurring events expanded, all pages read.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(
        CalendarService service,
        DateTime from,
        DateTime to,
        string[] calendarIds,
        IDictionary<string, ColorDefinition> calendarColors)
    {
        var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items ?? new List<CalendarListEntry>();
        var groups = new List<CalendarEventGroup>();
        foreach (var calendarId in calendarIds)
        {
            var calendar = calendars.FirstOrDefault(c => c.Id == calendarId);
            var events = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                events.AddRange((page.Items ?? new List<Event>()).Select(ToCalendarEvent));
                pageToken = page.NextPageToken;
            }
            while (pageToken != null);

            ColorDefinition color = null;
            if (calendar?.ColorId != null)
                calendarColors?.TryGetValue(calendar.ColorId, out color);
            groups.Add(new CalendarEventGroup
            {
                Id = calendarId,
                Title = calendar?.Summary ?? calendarId,
                Color = color?.Background != null ? ColorHelper.ToRgb(color.Background) : ColorHelper.RgbValuesToColor(178, 217, 239),
                CalendarEvents = events.ToArray()
            });
        }
        return groups.ToArray();
    }

    private static CalendarEvent ToCalendarEvent(Event item)
    {
        var isAllDay = item.Start.Date != null;
        return new CalendarEvent
        {
            Id = item.Id,
            Summary = item.Summary,
            Location = item.Location,
            Description = item.Description,
            IsAllDay = isAllDay,
            StartTime = ToLocalTime(item.Start),
            EndTime = ToLocalTime(item.End)
        };
    }

    private static DateTimeOffset ToLocalTime(EventDateTime time)
    {
        return time.Date != null
            ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            : DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();
    }
}

public class CalendarEventGroup
{
    public string Id { get; set; }

    public string Title { get; set; }

    public int Color { get; set; }

    public CalendarEvent[] CalendarEvents { get; set; }
}

public class CalendarEvent
{
    public string Id { get; set; }

    public string Summary { get; set; }

    public string Location { get; set; }

    public string Description { get; set; }

    public bool IsAllDay { get; set; }

    /// <summary>Local time; an all-day event starts and ends at local midnight, its end being the day after it.</summary>
    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }
}
