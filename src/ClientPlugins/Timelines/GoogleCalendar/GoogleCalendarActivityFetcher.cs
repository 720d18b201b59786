/*
 * Supplies calendar activities for a timeline one day at a time, newest day first. For each day
 * from endDate down to startDate, it builds a local time window shifted by the configured day
 * start. It then asks the importer for that day's events and yields them by descending end time.
 * Because the method is an iterator, each day's import runs only when the caller enumerates that
 * far.
 */
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Common.Helpers;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, 
            GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // This value is read once when enumeration begins, so every day in this call uses the
            // same shift even if the settings change midway.
            DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walking backwards from endDate gives newest-first output: with startDate 5 and
            // endDate 7 the days fetched are 7, 6, then 5, and nothing is fetched when startDate
            // exceeds endDate.
            for (var countDate = endDate; countDate >= startDate; countDate--)
            {
                var activities = googleCalendarImporter.GetEvents(
                    ((GoogleCalendarTimeline)timeline).TimelineKey,
                    () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    from: countDate.AsStartDateTime((TimeSpan)dayStartShift),
                    to: countDate.AsEndDateTime((TimeSpan)dayStartShift));

                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
