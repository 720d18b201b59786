using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        private static IEnumerable<CalendarItemType> FetchCalendarItems(ExchangeServicePortTypeClient exchangeService, CalendarViewType calendarView)
        {
            var findItem = new FindItemType();
            var itemResponseShape = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.AllProperties, };
            findItem.ItemShape = itemResponseShape;
            findItem.Traversal = ItemQueryTraversalType.Shallow;
            findItem.ParentFolderIds = new[] { new DistinguishedFolderIdType { Id = DistinguishedFolderIdNameType.calendar } };
            findItem.Item = calendarView;
            var findItemResult = exchangeService.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));
            if (findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault()!.ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format("{0}: {1}", findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault()!.ResponseCode, findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault()!.MessageText));
            }

            var foundItems = (findItemResult.FindItemResponse1.ResponseMessages.Items.FirstOrDefault() as FindItemResponseMessageType).RootFolder.Item as ArrayOfRealItemsType;
            if (foundItems.Items == null)
            {
                return new CalendarItemType[0];
            }

            return foundItems.Items.Cast<CalendarItemType>();
        }

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var uri = new Uri("https://mail.example/EWS/Exchange.asmx");
            var basicHttpBinding = new BasicHttpBinding();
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
            var calendarView = new CalendarViewType
            {
                MaxEntriesReturned = 65536,
                MaxEntriesReturnedSpecified = true,
                StartDate = from,
                EndDate = to,
            };
            return FetchCalendarItems(exchangeService, calendarView);
        }
    }
}
