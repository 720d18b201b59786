/*
 * Extends the base timeline with two settings kept in its Properties dictionary: the list of
 * chosen calendars and a flag for using categories. The constructor only forwards its arguments to
 * the base class.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public OutlookCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            :
            base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        public List<OutlookCalendar> OutlookCalendars
        {
            // When no list is stored yet, a new empty list is assigned through the setter, so the
            // returned list is the same instance held in Properties.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>("outlookCalendars") ??
                   (OutlookCalendars = new List<OutlookCalendar>());
            set => Properties["outlookCalendars"] = value;
        }

        public bool UseCategories
        {
            // The getter and setter must use the same key string, since values already saved under
            // it are read back by that key. A missing value reads as false.
            get => GetPropertyValueOrDefault<bool?>("useCatagories") ?? false;
            set => Properties["useCatagories"] = value;
        }
    }
}
