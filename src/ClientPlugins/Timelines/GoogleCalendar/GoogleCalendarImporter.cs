/*
 * Turns Google Calendar events for a time range into ManicTime activities. The calendar service is
 * queried and waited on synchronously, each calendar it returns becomes one group, and each of
 * that calendar's events becomes an activity in the group. Timed events are clipped to the
 * requested range. All-day events are kept only if they cover the whole range, and are then
 * stretched over it as inactive activities.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarImporter(
        GoogleCalendarService googleCalendarService,
        GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Returns a flat array of activities across all calendars. ToArray runs the lazy query, so
    /// every createGroup and createActivity call happens before this method returns.
    /// </summary>
    public Activity[] GetEvents(
        string timelineKey,
        // Create uninitialized group
        Func<Group> createGroup,
        // Create uninitialized activity
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // Reading .Result blocks the calling thread until the fetch completes, and a failure in
        // the fetch surfaces wrapped in an AggregateException.
        return googleCalendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(calendarEventGroup =>
            {
                var dayStartShift = globalAppSettings.GetSnapshot()
                    .GetDayStartShift();

                // One group is created per calendar, even when none of its events pass the filter
                // below.
                var group = createGroup();
                group.DisplayName = calendarEventGroup.Title;
                group.DisplayKey = group.DisplayName;

                group.SourceId = calendarEventGroup.Id;
                group.Color = calendarEventGroup.Color;

                return calendarEventGroup.CalendarEvents
                    .Where(e =>
                    {
                        // An all-day event passes only if, read as unshifted dates, it starts on
                        // or before the day-start-shifted start date of from and ends on or after
                        // that of to, so it covers the whole requested range.
                        if (e.IsAllDay)
                        {
                            var eventStart = e.StartTime;
                            var eventEnd = e.EndTime;

                            return DateTimeHelper.FromUnshiftedDateTime(eventStart.DateTime) <=
                                   from.AsStartDate(dayStartShift) &&
                                   DateTimeHelper.FromUnshiftedDateTime(eventEnd.DateTime) >=
                                   to.AsStartDate(dayStartShift);
                        }

                        // Timed events always pass, because they are clipped to the range below
                        // instead of being filtered.
                        return true;
                    })
                    .Select(calendarEvent =>
                    {
                        var activity = createActivity();

                        // Prefixing the group id makes equal event ids in different groups yield
                        // different source ids.
                        activity.SourceId = $"{group.GroupId}_{calendarEvent.Id}";

                        // For example, summary "Standup" with location "Room 4" gives "Standup
                        // (Room 4)", while a null or empty location adds nothing.
                        activity.DisplayName = calendarEvent.Summary +
                                               (string.IsNullOrEmpty(calendarEvent.Location)
                                                   ? ""
                                                   : $" ({calendarEvent.Location})");

                        if (!calendarEvent.IsAllDay)
                        {
                            // Clamps the event to the range from..to: with from 09:00, to 17:00
                            // and an event from 08:30 to 10:00, the activity runs from 09:00 to
                            // 10:00.
                            activity.StartTime =
                                from > calendarEvent.StartTime.DateTime
                                    ? from
                                    : calendarEvent.StartTime.DateTime;
                            activity.EndTime = to < calendarEvent.EndTime.DateTime
                                ? to
                                : calendarEvent.EndTime.DateTime;
                        }
                        else
                        {
                            // An all-day event that passed the filter spans the whole requested
                            // range and is marked inactive.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }

                        activity.Group = group;
                        // Both descriptions are built from the display name together with the
                        // event's own description.
                        activity.DetailsDescription =
                            activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                        activity.TooltipDescription =
                            activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);

                        return activity;
                    });
            })
            .ToArray();
    }
}
