/*
 * Produces calendar activities for a timeline one day at a time, reading events through
 * OutlookCalendarImporter with groups and activities built by the entity factory. Because the
 * method is an iterator, each day's events are fetched only when the consumer advances that far.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
  GlobalAppSettings globalAppSettings)
  : IActivityFetcher
{
  private readonly ITimelineEntityFactory timelineEntityFactory = timelineEntityFactory;
  private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

  public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
    DefaultNodeBehavior defaultNodeBehavior)
  {
    // Read once before the loop, so every day in one enumeration uses the same day start shift
    // even if settings change midway.
    DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
    // Walks backward from endDate to startDate inclusive; for startDate 5 and endDate 7 the days
    // are 7, 6, 5, and nothing is yielded when startDate exceeds endDate.
    for (int day = endDate; day >= startDate; day--)
    {
      // A timeline of any other type throws here, but only once enumeration reaches the first day.
      OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
      Activity[] events = OutlookCalendarImporter.GetEvents(
        outlookCalendarTimeline.OutlookCalendars,
        outlookCalendarTimeline.UseCategories,
        () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
        () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
        day.AsStartDateTime((TimeSpan)dayStartShift),
        day.AsEndDateTime((TimeSpan)dayStartShift),
        (TimeSpan)dayStartShift);

      // Sorting each day's events by descending end time, combined with the backward day loop,
      // returns the newest events first, day by day.
      foreach (Activity evt in events.OrderByDescending(a => a.EndTime))
      {
        yield return evt;
      }
    }
  }
}
