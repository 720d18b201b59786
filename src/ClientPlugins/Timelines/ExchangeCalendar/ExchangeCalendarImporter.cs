/*
 * Builds activities from calendar events for a requested range, and picks the source by what the
 * timeline holds. A stored username and encrypted password send the request through the legacy
 * Exchange web service; otherwise an access token sends it through the Office 365 calendar
 * service. Both paths fetch one extra day on each side of the range, then turn each kept item into
 * an Activity from the supplied factory and attach it to a Group. All-day items are kept only when
 * their start equals the shifted range start, and then span the whole range as inactive. Legacy
 * timed items are clipped to the range, while Office 365 timed items take their times from
 * CalendarItemService.GetTimes.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // Both credential properties must be present for the legacy path, and they take
            // precedence over any access token the timeline also has.
            if (timeline.Properties.TryGetValue("ExchangeCalendarPassword", out var encryptedPassword)
                && timeline.Properties.TryGetValue("ExchangeCalendarUsername", out var exchangeCalendarUsername)
                )
            {
                return GetCalendarItems((string)exchangeCalendarUsername, decryptPassword((string)encryptedPassword), getNewActivity, getNewGroup, from, to, dayStartShift);
            }
            else if (timeline.AccessToken != null)
            {

                // Both requests start before either result is read, so they can overlap; .Result
                // then blocks this caller until each finishes.
                var calendarsWithItemsTask = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();
                var timezoneTask = office365CalenderService.GetTimezoneSetting(timeline);

                var calendarsWithItems = calendarsWithItemsTask.Result;
                var timezone = timezoneTask.Result;

                // The last argument is true when no calendars are selected, which gives every
                // calendar the default group settings instead of its own name and colour.
                return GetOffice365Activities(
                    getNewActivity,
                    getNewGroup,
                    calendarsWithItems,
                    dayStartShift,
                    timezone,
                    from,
                    to,
                    timeline.SelectedCalendars.IsNullOrEmpty());
            }

            // Reached when the timeline has no access token and lacks the username or the password
            // property.
            throw new Exception("ExchangeCalendar credentials not set.");
        }

        private static Activity[] GetCalendarItems(string username, string password, Func<Activity> getNewActivity, Func<Group> getNewGroup, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            IEnumerable<Exchange365WS.CalendarItemType> items = ExchangeCalendarService.GetCalendarItems(username, password, from.AddDays(-1), to.AddDays(1));

            return GetLegacyActivities(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
        }

        static Activity[] GetOffice365Activities(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarWithItems[] calendarsWithItems,
            TimeSpan dayStartShift,
            Office365TimeZone timezoneSetting,
            DateTime from,
            DateTime to,
            bool isCalendarSelectionEmpty
            )
        {
            var ret = new List<Activity>();
            // FindSystemTimeZoneById throws if the mailbox's time zone id is unknown on this
            // machine, which fails the whole import.
            var calendarTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);

            for (int c = 0; c < calendarsWithItems.Length; c++)
            {
                CalendarWithItems calendarWithItem = calendarsWithItems[c];

                // A new Group object is created for each calendar, even when all of them get the
                // same default settings.
                Group group;
                if (isCalendarSelectionEmpty)
                    group = getNewGroup().WithDefaultGroupParams();
                else
                    group = getNewGroup().WithGroupParams(calendarWithItem.CalendarData.Name, calendarWithItem.CalendarData.Color);

                CalendarItem[] items = calendarWithItem.Items;
                for (int i = 0; i < items.Length; i++)
                {
                    CalendarItem office365Iten = items[i];

                    if (office365Iten.IsAllDay)
                    {
                        // An all-day item is kept only when its start exactly equals from after
                        // GetShiftedTime applies dayStartShift; any other all-day item in the
                        // widened fetch window is skipped.
                        if (from.GetShiftedTime(dayStartShift) != office365Iten.Start.DateTime)
                        {
                            continue;
                        }
                    }

                    // GetTimes gets the item, the mailbox time zone and the shifted range; all-day
                    // items never use the result.
                    var timeOffsets = CalendarItemService.GetTimes(office365Iten, calendarTimeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                    // A null result drops timed items only.
                    if (!office365Iten.IsAllDay && timeOffsets == null)
                    {
                        continue;
                    }

                    Activity activity = getNewActivity();
                    activity.SourceId = office365Iten.Id;
                    // Example: subject "Standup", location "Room 1" and categories Work and Daily
                    // give "Standup [Room 1] (Work, Daily)"; an empty location or no categories
                    // leave that part out.
                    activity.DisplayName = office365Iten.Subject + (string.IsNullOrEmpty(office365Iten.Location?.DisplayName) ? "" : $" [{office365Iten.Location.DisplayName}]") + (office365Iten.Categories != null && office365Iten.Categories.Count > 0 ? $" ({string.Join(", ", office365Iten.Categories)})" : "");
                    var subject = office365Iten.Subject;
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

                    if (office365Iten.IsAllDay)
                    {
                        // All-day items cover the unshifted from..to range and are marked
                        // inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = timeOffsets.StartTime;
                        activity.EndTime = timeOffsets.EndTime;
                    }

                    activity.Group = group;
                    ret.Add(activity);
                }
            }

            return ret.ToArray();
        }

        static Activity[] GetLegacyActivities(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            Exchange365WS.CalendarItemType[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift
            )
        {
            // Every legacy item shares this one default group.
            Group group = getNewGroup().WithDefaultGroupParams();
            var ret = new List<Activity>();

            for (int i = 0; i < calendarItems.Length; i++)
            {
                Exchange365WS.CalendarItemType calendarItem = calendarItems[i];

                if (calendarItem.IsAllDayEvent)
                {
                    // The legacy start is converted to local time before the exact comparison with
                    // the shifted range start.
                    if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                    {
                        continue;
                    }
                }

                Activity activity = getNewActivity();
                activity.SourceId = calendarItem.ItemId.Id;
                activity.DisplayName = calendarItem.Subject + (string.IsNullOrEmpty(calendarItem.Location) ? "" : $" [{calendarItem.Location}]") + (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" ({string.Join(", ", calendarItem.Categories)})");
                var subject = calendarItem.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

                if (calendarItem.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    var start = calendarItem.Start.ToLocalTime();
                    var end = calendarItem.End.ToLocalTime();
                    // Clips the item to the range, e.g. from 09:00, to 17:00 and an item from
                    // 08:00 to 10:00 give 09:00 to 10:00.
                    activity.StartTime = from > start ? from : start;
                    activity.EndTime = to < end ? to : end;
                }

                activity.Group = group;
                ret.Add(activity);
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Uses the timeline type name as the name, key and source id, so every default group has
        /// the same SourceId and the same fixed colour.
        /// </summary>
        static Group WithDefaultGroupParams(this Group group)
        {
            group.DisplayName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(178, 217, 239);
            group.SourceId = group.DisplayName;

            return group;
        }

        /// <summary>
        /// Calendars with the same name get the same SourceId; a null colour falls back to the same
        /// fixed colour that WithDefaultGroupParams uses.
        /// </summary>
        static Group WithGroupParams(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            if (color != null)
            {
                group.Color = ColorHelper.ToRgb(color);
            }
            else
            {
                group.Color = ColorHelper.RgbValuesToColor(178, 217, 239);
            }
            group.SourceId = name;

            return group;
        }
    }
}
