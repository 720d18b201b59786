/*
 * Loads calendar events for the day view on a background work item and reports each timeline
 * through its own onLoadComplete call. A failure for one timeline is logged and reported with a
 * null result and the exception, and the remaining timelines still load.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
  GlobalAppSettings globalAppSettings)
  : IDayViewLoader
{
  private readonly ITimelineEntityFactory timelineEntityFactory = timelineEntityFactory;
  private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

  public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
    DateTime fromLocalTime, DateTime toLocalTime,
    Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
  {
    // BeginLoad returns at once, and onLoadComplete runs on the worker thread, not the caller's.
    ThreadHelper.QueueUserWorkItem(() =>
    {
      try
      {
        foreach (Timeline timeline in timelinesWithTimestamps.Keys)
        {
          try
          {
            OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

            // Each call carries a one-entry dictionary, so a caller gets one result per timeline
            // rather than a single combined result.
            onLoadComplete(new[] { timeline }.ToDictionary(t => t,
              t =>
              {
                var r = OutlookCalendarImporter.GetEvents(
                  outlookCalendarTimeline.OutlookCalendars,
                  outlookCalendarTimeline.UseCategories,
                  () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                  () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                  fromLocalTime,
                  toLocalTime,
                  (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift());
                return new DayViewLoadResult(r, [], null);
              }), null);
          }
          catch (Exception e)
          {
            Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);
            // This also covers a failed cast for a timeline that is not an
            // OutlookCalendarTimeline; the loop then moves on to the next timeline.
            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
          }
        }
      }
      catch (Exception e)
      {
        Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);
        // Reached if enumerating the keys fails or the inner catch itself throws; it reports null
        // for every timeline, including any already delivered.
        onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
      }
    });
  }
}
