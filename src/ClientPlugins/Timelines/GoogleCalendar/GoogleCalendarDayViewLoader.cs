/*
 * Loads calendar events for the day view on a worker thread and reports them through a callback.
 * Each timeline is fetched separately over the same local time window. The callback is invoked
 * once per timeline with a one-entry dictionary, so results arrive one at a time and one failing
 * calendar does not stop the others.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The caller returns immediately, and onLoadComplete therefore runs on the worker
            // thread rather than the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Calendar timelines produce no folders, so an empty array is passed
                            // alongside the events.
                            onLoadComplete(new[] { timeline }
                            .ToDictionary(a => a,
                                a => new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)a)
                                    .TimelineKey, () => timelineEntityFactory.Create<Group>(timeline), 
                                    () => timelineEntityFactory.Create<Activity>(timeline), 
                                    ((GoogleCalendarTimeline)a).CalendarsToShow,
                                    fromLocalTime, toLocalTime), new Folder[0])), null);
                        }
                        catch (Exception e)
                        {
                            // A failure for this timeline is reported with a null result and the
                            // exception, and the loop then continues with the next timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                a => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Anything thrown outside the per-timeline handling is reported against every
                    // key with null results.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a,
                                    a => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
