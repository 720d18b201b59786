/*
 * Presents an Exchange calendar timeline's settings as typed properties over the base Timeline's
 * Properties dictionary. These settings are the color, access token and its expiry, serialized
 * token cache and its format, calendar id and selected calendars. Each getter goes through the
 * base lookup and each setter writes directly into the dictionary. Group and activity factories
 * exist only on timelines built by wrapping a host timeline.
 */
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Plugins.Timelines;
using System;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>();
            // The setter's key repeats the property's own name, as every setter here does, so a
            // renamed property must keep its key in step.
            set => Properties["Color"] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["AccessToken"] = value;
        }

        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>();
            set => Properties["SerializedTokenCache"] = value;
        }

        /// <summary>
        /// The expiry is kept as a string, so any parsing or comparison falls to whoever reads it.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["ValidUntilUtc"] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["SerializedTokenCacheFormat"] = value;
        }

        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["ExchangeCalendarId"] = value;
        }

        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>();
            set => Properties["SelectedCalendars"] = value;
        }


        /// <summary>
        /// Builds a new timeline from type information alone, leaving CreateGroup and
        /// CreateActivity null.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        /// <summary>The host's timeline with its properties, and the factories of its groups and activities.</summary>
        public ExchangeCalendarTimeline(Timeline timeline, Func<Group> createGroup, Func<Activity> createActivity)
            : base(timeline)
        {
            // These are assigned only here, so code that calls the factories needs a timeline
            // built by this constructor.
            CreateGroup = createGroup;
            CreateActivity = createActivity;
        }

        public Func<Group> CreateGroup { get; }

        public Func<Activity> CreateActivity { get; }
    }
}
