using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads calendars over Microsoft Graph v1.0; the base address can be pointed elsewhere with OFFICE365_GRAPH_URL.
    /// </summary>
    public class DataAccessApi
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly string baseAddress = (Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            var calendars = new List<Office365CalendarData>();
            for (var url = baseAddress + "/me/calendars"; url != null;)
            {
                var page = await Get<GraphPage<Office365CalendarData>>(accessToken, url, null).ConfigureAwait(false);
                calendars.AddRange(page.Value);
                url = page.NextLink;
            }
            return calendars.ToArray();
        }

        /// <summary>
        /// The items of one calendar between two local times, following next links; item times are in the mailbox's time zone.
        /// </summary>
        public async IAsyncEnumerable<Models.CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var url = baseAddress + "/me/calendars/" + Uri.EscapeDataString(calendarId) + "/calendarView?startDateTime=" + Uri.EscapeDataString(FormatTime(from)) + "&endDateTime=" + Uri.EscapeDataString(FormatTime(to));
            while (url != null)
            {
                var page = await Get<GraphPage<Models.CalendarItem>>(accessToken, url, timeZone.TimeZone).ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                url = page.NextLink;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            return Get<Office365TimeZone>(accessToken, baseAddress + "/me/mailboxSettings/timeZone", null);
        }

        private static string FormatTime(DateTime time)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Local)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        private static async Task<T> Get<T>(string accessToken, string url, string timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Office 365 calendar request failed: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        private class GraphPage<T>
        {
            [JsonPropertyName("value")]
            public T[] Value { get; set; } = Array.Empty<T>();

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
