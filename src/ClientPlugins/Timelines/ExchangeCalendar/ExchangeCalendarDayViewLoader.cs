/*
 * Loads day-view data for several calendar timelines in the background and reports it through a
 * callback. BeginLoad queues one work item that wraps every timeline key as an
 * ExchangeCalendarTimeline and makes a single GetActivities call over the given local range. The
 * callback receives a dictionary keyed by the same timelines with either a load result or null,
 * plus the exception, which is null on success.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using Office365Credentials = ClientPlugins.Timelines.ExchangeCalendar.Office365Credentials;

#endregion

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly Office365CalendarService _calendarService;
    private readonly Office365Credentials _credentials;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IPE _iPE;
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _calendarService = office365CalenderService;
        _iPE = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns once the work is queued, and onLoadComplete is invoked from inside the
        // queued work item rather than before BeginLoad returns.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                // Each timeline gets its own factory delegates, so created groups and activities
                // belong to the matching timeline.
                var exchangeCalendarTimelines = timelinesWithTimestamps.Keys.Select(timeline => new ExchangeCalendarTimeline(timeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline))).ToArray();
                var exchangeCalendarService = new ExchangeCalendarService(_credentials, _calendarService, _iPE, ExchangeMultitenantAppSettings.Instance);
                // Activities for all timelines come from one service call rather than one call per
                // timeline.
                var exchangeCalendarActivities = exchangeCalendarService.GetActivities(exchangeCalendarTimelines, fromLocalTime, toLocalTime);
                var daysData = exchangeCalendarActivities.ToArray();
                // Every timeline maps to a result holding the same activity array and an empty
                // folder array, so the whole set is shared and not split per timeline.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => new DayViewLoadResult(daysData, new Folder[0], null)), null);
            }
            catch (Exception ex)
            {
                // On any failure every timeline still appears as a key, but with a null result,
                // and the exception is passed to the caller.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
            }
        });
    }
}
