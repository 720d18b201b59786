using System;
using System.Text.Json.Serialization;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class Office365CalendarData
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>The calendar's colour as "#rrggbb", or null.</summary>
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }

        public CalendarItem[] Items { get; }
    }

    public class Office365TimeZone
    {
        /// <summary>The mailbox's time zone id.</summary>
        [JsonPropertyName("value")]
        public string TimeZone { get; set; }
    }

    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end, from the calendar's time zone into local time and clipped to the range; null when the item lies outside it.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo calendarTimeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), calendarTimeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), calendarTimeZone, TimeZoneInfo.Local);
            if (end <= from || start >= to)
                return null;

            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }
    }

    public static class Office365DefaultCalendarColor
    {
        public static int Get()
        {
            return ColorHelper.ToArgb("#B2D9EF");
        }
    }

    public class ExchangeMultitenantAppSettings
    {
        public static ExchangeMultitenantAppSettings Instance { get; } = new ExchangeMultitenantAppSettings();
    }
}

namespace ManicTime.Office365Calendar.Models
{
    using System.Collections.Generic;

    public class CalendarItem
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("subject")]
        public string Subject { get; set; }

        [JsonPropertyName("location")]
        public Location Location { get; set; }

        [JsonPropertyName("categories")]
        public List<object> Categories { get; set; }

        [JsonPropertyName("isAllDay")]
        public bool IsAllDay { get; set; }

        [JsonPropertyName("start")]
        public DateTimeTimeZone Start { get; set; }

        [JsonPropertyName("end")]
        public DateTimeTimeZone End { get; set; }
    }

    public class Location
    {
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }
    }

    public class DateTimeTimeZone
    {
        [JsonPropertyName("dateTime")]
        public DateTime DateTime { get; set; }

        [JsonPropertyName("timeZone")]
        public string TimeZone { get; set; }
    }
}
