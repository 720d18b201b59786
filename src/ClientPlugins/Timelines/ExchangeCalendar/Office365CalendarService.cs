/*
 * Reads Office 365 calendars, their items and the mailbox time zone through the data access API.
 * Each public read first checks the shared credentials and renews them when they expire within
 * five minutes. Every API call then reads its access token from those shared credentials. When a
 * timeline is passed in and a renewal happened, the new credentials are copied onto that timeline
 * and it is saved through the messaging client. Calendar items are fetched one calendar at a time.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System.Linq;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class Office365CalendarService
  {
    private readonly Office365Authentication authentication;
    /// <summary>
    /// Shared credentials used by every call in this class; their expiry time decides whether
    /// renewal runs.
    /// </summary>
    private readonly Office365Credentials globCredentials;
    private readonly TimelinesMessageClient timelinesMessageClient;
    private readonly DataAccessApi dataAccessApi;

    public Office365CalendarService(
        Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi
    )
    {
      this.globCredentials = globCredentials;
      this.authentication = authentication;
      this.timelinesMessageClient = timelinesMessageClient;
      this.dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Yields one result per chosen calendar. The chosen calendars are those whose IDs appear in
    /// the timeline's SelectedCalendars, or only the calendars flagged IsDefault when there is no
    /// timeline or its list is null or empty. For example, if the selection is "a" and "b" and the
    /// API returns "a" and "c", only "a" is yielded.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime from,
        DateTime to,
        ExchangeCalendarTimeline? timeline = null
    )
    {
      await EnsureTokenIsValidAsync(timeline).ConfigureAwait(false);

      // All calendars are fetched first, so selected IDs that the API no longer returns are
      // dropped without error.
      var allCalendars = await dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);
      string[] selectedCalendars = timeline?.SelectedCalendars;
      List<Office365CalendarData> office365CalendarDataList;
      if (!EnumerableHelper.IsNullOrEmpty<string>(selectedCalendars))
      {
        office365CalendarDataList = allCalendars
            .Where(calendar => selectedCalendars.Contains(calendar.Id))
            .ToList();
      }
      else
      {
        office365CalendarDataList = allCalendars
            .Where(calendar => calendar.IsDefault)
            .ToList();
      }

      foreach (Office365CalendarData calendar in office365CalendarDataList)
      {
        // Collecting the items into an array means each yielded result holds its calendar's full
        // item list. The next calendar is not requested until the consumer asks for it.
        CalendarItem[] items = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();
        yield return new CalendarWithItems(calendar, items);
      }

      async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime itemsFrom, DateTime itemsTo)
      {
        await foreach (CalendarItem item in dataAccessApi
            .GetCalendarItemsForCalendar(globCredentials.AccessToken, calendarId, itemsFrom, itemsTo)
            .ConfigureAwait(false))
        {
          yield return item;
        }
      }
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
      await EnsureTokenIsValidAsync(timeline).ConfigureAwait(false);
      return await dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds picker entries, all unchecked, and falls back to the default colour when a calendar
    /// has none. It passes no timeline, so a renewal here updates no timeline.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
      return (await GetCalendars(null).ConfigureAwait(false))
          .Select(calendar => new Office365CalendarViewModelItem
          {
            Id = calendar.Id,
            Name = calendar.Name,
            IsChecked = false,
            CalendarColor = ClientColorHelper.FromArgb(
                StringExtensions.IsNullOrEmpty(calendar.Color)
                    ? Office365DefaultCalendarColor.Get()
                    : ColorHelper.ToArgb(calendar.Color))
          })
          .ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
      await EnsureTokenIsValidAsync(timeline).ConfigureAwait(false);
      return await dataAccessApi.GetCalendarTimeZoneSetting(globCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task EnsureTokenIsValidAsync(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
      // Renews when the expiry is earlier than now plus five minutes. Checked at 12:00, a token
      // valid until 12:04 is renewed, while one valid until 12:06 is kept.
      if (globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5.0)))
      {
        // Uses a silent refresh when a token cache exists, and full authentication otherwise.
        if (globCredentials.SerializedTokenCache != null)
          await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
        else
          await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        // The timeline is only touched after a renewal; while the token is still valid it is left
        // unchanged.
        if (timeline != null)
          UpdateTimelineCredentials(timeline);
      }
    }

    private void UpdateTimelineCredentials(ExchangeCalendarTimeline timeline)
    {
      timeline.AccessToken = globCredentials.AccessToken;
      timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
      // The token cache bytes are stored as an int array, one int per byte.
      timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
      timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
      // Waits for the save to finish, then keeps the timestamp it returns on the timeline.
      timeline.Timestamp = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
    }
  }
}
