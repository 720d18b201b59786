/*
 * Supplies calendar activities for one timeline over a requested range of timeline dates.
 * Enumerate turns the timeline into an ExchangeCalendarTimeline whose groups and activities come
 * from the entity factory, and builds a fresh ExchangeCalendarService from the stored credentials,
 * calendar service and multitenant settings. The start and end dates are converted to local time,
 * widened to whole days, and passed to the service; its results are sorted by end time before
 * being yielded.
 */
#region

using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using Office365Credentials = ClientPlugins.Timelines.ExchangeCalendar.Office365Credentials;

#endregion

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly Office365CalendarService _calendarService;
    private readonly Office365Credentials _credentials;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IPE _iPE;
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _calendarService = office365CalenderService;
        _iPE = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// As an iterator, this body runs only when the caller starts enumerating, so the service call
    /// happens then and not when Enumerate is called.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var attributes = timeline.GetAttributes();
        // The factory delegates are bound to this timeline, so every group and activity the
        // service creates belongs to it.
        var exchangeCalendarTimeline = new ExchangeCalendarTimeline(timeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline));
        var exchangeCalendarService = new ExchangeCalendarService(_credentials, _calendarService, _iPE, ExchangeMultitenantAppSettings.Instance);
        var startLocalTime = startDate.ToTimeLocalFromTimeLine(attributes, _globalAppSettings);
        var endLocalTime = endDate.ToTimeLocalFromTimeLine(attributes, _globalAppSettings);
        // Truncating to midnight and adding a day on each side means a range from 10:30 on day D
        // to 15:00 on day E asks for midnight of D-1 through midnight of E+1.
        var fromDate = startLocalTime.Date.AddDays(-1);
        var toDate = endLocalTime.Date.AddDays(1);
        // ToArray runs the whole fetch and sort before the first item is yielded.
        var exchangeCalendarActivities = exchangeCalendarService.GetActivities(exchangeCalendarTimeline, fromDate, toDate).OrderBy(a => a.EndTime).ToArray();
        foreach (var activity in exchangeCalendarActivities)
            yield return activity;
    }
}
