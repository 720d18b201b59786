using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// The part of the Exchange Web Services client proxy that the legacy calendar service uses: FindItem on a calendar view.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    [XmlSerializerFormat(SupportFaults = true)]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = "http://schemas.microsoft.com/exchange/services/2006/messages/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request)
        {
            return Channel.FindItem(request);
        }
    }

    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        /// <summary>The impersonation, security context, culture, version and time zone headers are not sent.</summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType { Seconds }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType { AllProperties }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType { Shallow }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType { calendar }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }

        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object Item { get; set; }

        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }

        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
