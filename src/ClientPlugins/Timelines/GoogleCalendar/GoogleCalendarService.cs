/*
 * Wraps Google Calendar access for timelines, authorizing read-only with the client id and secret
 * from resources and caching tokens in a file store under the given folder. Each request first
 * gets a credential for the timeline key, then builds a new Calendar API client, uses it, and
 * disposes it. Event fetching loads the color table on first use and keeps it in the shared
 * CalendarColors property for later calls. Calendar list entries are turned into unchecked items
 * with a brush made from their background color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    /// <summary>
    /// Created with fullPath true, so keyPath is used as given rather than under the user's
    /// application data folder.
    /// </summary>
    private readonly FileDataStore dataStore;
    private readonly string clientSecret;
    private readonly string clientId;
    /// <summary>
    /// Null until the first event fetch or an outside set; null makes GetCalendarEvents load the
    /// colors.
    /// </summary>
    private IDictionary<string, ColorDefinition> calendarColors;

    public IDictionary<string, ColorDefinition> CalendarColors
    {
        get => this.calendarColors;
        set => calendarColors = value;
    }

    public GoogleCalendarService(string keyPath)
    {
        this.clientSecret = Resources.ClientSecret;
        this.clientId = Resources.ClientId;
        this.dataStore = new FileDataStore(keyPath, true);
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var clientSecrets = new ClientSecrets
            {
                ClientId = this.clientId,
                ClientSecret = this.clientSecret
            };
            var scopes = new[]
            {
                Google.Apis.Calendar.v3.CalendarService.Scope.CalendarReadonly
            };
            // The timeline key is the stored user id, so each timeline gets its own token; if none
            // is stored, the user is asked for consent.
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    clientSecrets,
                    scopes,
                    timelineKey,
                    cancellationToken,
                    this.dataStore)
                .ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from authorization is reported as a wrong client secret, and
            // the original exception is dropped.
            throw new Exception(Resources.IncorrectClientSecretFile);
        }
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
        var calendarEventGroups = await GoogleApiService.GetCalendarListAsync(service);
        return calendarEventGroups.Items.Select(ToCalendarListItem).ToArray();
    }

    public async Task<ManicTime.GoogleCalendar.CalendarEventGroup[]> GetCalendarEvents(
        string timelineKey,
        DateTime from,
        DateTime to,
        string[] calendarIds)
    {
        // Colors are loaded only once, and are not reloaded unless the property is set back to
        // null.
        if (this.CalendarColors == null)
        {
            await this.UpdateColors(timelineKey);
        }

        using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
        return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors)
            .ConfigureAwait(false);
    }

    private async Task UpdateColors(string timelineKey)
    {
        using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
        this.CalendarColors = await GoogleApiService.GetColorsAsync(service);
    }

    private async Task<Google.Apis.Calendar.v3.CalendarService> GetCalendarServiceAsync(string timelineKey)
    {
        // Runs authorization with no cancellation, so a pending consent flow cannot be cancelled
        // from here.
        var credential = await this.GetCredentialsAsync(timelineKey, CancellationToken.None);
        return new Google.Apis.Calendar.v3.CalendarService(new BaseClientService.Initializer()
        {
            HttpClientInitializer = credential,
            BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL"),
            ApplicationName = Resources.ApplicationName
        });
    }

    /// <summary>
    /// Splits a packed ARGB value into its channels, e.g. 0xFF336699 gives A 255, R 0x33, G 0x66, B
    /// 0x99.
    /// </summary>
    private System.Windows.Media.Color ToMediaColor(int argb)
    {
        var color = System.Drawing.Color.FromArgb(argb);
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    private GoogleCalendarListItem ToCalendarListItem(CalendarListEntry item)
    {
        return new GoogleCalendarListItem
        {
            IsChecked = false,
            Summary = item.Summary,
            Id = item.Id,
            Description = item.Description,
            BackgroundColor =
                new System.Windows.Media.SolidColorBrush(
                    this.ToMediaColor(Finkit.ManicTime.Shared.Helpers.ColorHelper.ToArgb(item.BackgroundColor)))
        };
    }
}
