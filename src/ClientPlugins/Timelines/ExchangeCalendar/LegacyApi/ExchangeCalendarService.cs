/*
 * Loads calendar activities for Exchange calendar timelines, and separately fetches raw calendar
 * items from an Exchange Web Services endpoint. The activity path walks the timelines. When a
 * timeline has a token, it installs that token as the shared credentials, then hands the import to
 * ExchangeCalendarImporter along with the calendar service and a decrypt callback. The static path
 * builds a basic-auth SOAP client, requests a calendar view between two times, returns the items
 * from the first response message, and then aborts the client. The two paths share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _calendarService;
        private readonly IPE _iPE;

        public ExchangeCalendarService(Office365Credentials credentials, Office365CalendarService calendarService, IPE iPE, ExchangeMultitenantAppSettings appSettings)
        {
            _credentials = credentials;
            _calendarService = calendarService;
            _iPE = iPE;
        }

        public IEnumerable<Activity> GetActivities(IEnumerable<ExchangeCalendarTimeline> timelines, DateTime from, DateTime to)
        {
            // SelectMany calls the selector lazily, so each timeline's credentials are installed
            // only when enumeration reaches that timeline, one timeline after another.
            return timelines.SelectMany(timeline => GetActivities(timeline, from, to));
        }

        /// <summary>
        /// The timeline's items between two local times; a timeline's stored Office 365 token becomes the shared credentials.
        /// No settings reach this class, so days start at midnight.
        /// </summary>
        public IEnumerable<Activity> GetActivities(ExchangeCalendarTimeline timeline, DateTime from, DateTime to)
        {
            // A timeline without a token keeps whatever credentials are already set, such as those
            // from a previous timeline in the same loop.
            if (timeline.AccessToken != null)
            {
                _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }

            // The decrypt method is passed as a delegate, so the importer decides what to decrypt
            // and when.
            return ExchangeCalendarImporter.GetEvents(timeline, timeline.CreateGroup, timeline.CreateActivity, from, to, _calendarService, _iPE.Decrypt, TimeSpan.Zero);
        }

        private static IEnumerable<CalendarItemType> FetchCalendarItems(ExchangeServicePortTypeClient exchangeService, CalendarViewType calendarView)
        {
            var findItem = new FindItemType();
            var itemResponseShape = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.AllProperties, };
            findItem.ItemShape = itemResponseShape;
            findItem.Traversal = ItemQueryTraversalType.Shallow;
            findItem.ParentFolderIds = new[] { new DistinguishedFolderIdType { Id = DistinguishedFolderIdNameType.calendar } };
            findItem.Item = calendarView;
            var findItemResult = exchangeService.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));
            // Only the first response message is checked. A non-success class becomes an exception
            // that carries its response code and message text.
            if (findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault()!.ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format("{0}: {1}", findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault()!.ResponseCode, findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault()!.MessageText));
            }

            var foundItems = (findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault() as FindItemResponseMessageType).RootFolder.Item as ArrayOfRealItemsType;
            // A view with no matching items yields a null item array, so an empty array is
            // returned instead.
            if (foundItems.Items == null)
            {
                return new CalendarItemType[0];
            }

            return foundItems.Items.Cast<CalendarItemType>();
        }

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // The endpoint comes from the EXCHANGE_EWS_URL environment variable, with a built-in
            // default when it is unset.
            var uri = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://mail.example/EWS/Exchange.asmx");
            var basicHttpBinding = new BasicHttpBinding();
            // With transport security, the basic credentials travel over HTTPS, so the endpoint
            // must use an https address.
            basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var endpointAddress = new EndpointAddress(uri);
            var exchangeService = new ExchangeServicePortTypeClient(basicHttpBinding, endpointAddress)
            {
                ClientCredentials =
                {
                    UserName =
                    {
                        UserName = username,
                        Password = password,
                    },
                },
            };
            // The Specified flag must be true, or the serializer leaves the entry cap out of the
            // request.
            var calendarView = new CalendarViewType
            {
                MaxEntriesReturned = 65536,
                MaxEntriesReturnedSpecified = true,
                StartDate = from,
                EndDate = to,
            };
            // FetchCalendarItems is not an iterator, so the response has already arrived before
            // Abort closes the channel, whether the fetch succeeds or throws.
            try
            {
                return FetchCalendarItems(exchangeService, calendarView);
            }
            finally
            {
                exchangeService.Abort();
            }
        }
    }
}
