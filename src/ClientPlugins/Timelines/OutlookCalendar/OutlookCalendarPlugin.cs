/*
 * Registers the calendar timeline with the plugin host through attributes. A factory method builds
 * the timeline, and an activity method supplies the activity kind. Both are keyed by the same type
 * names.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string DefaultTimelineDisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        /// <summary>
        /// The source and timeline type names are the same string. The default display name comes
        /// from the timeline type, and activity group settings are keyed by the source name.
        /// </summary>
        [TimelineFactory]
        public Timeline CreateOutlookCalendarTimeline(
            [TimelineType(TimelineTypeName, SourceTypeName)] TimelineType timelineType) => 
            new OutlookCalendarTimeline(
                    timelineType,
                    TimelineTypeName,
                    SourceTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName())
                .WithActivityGroupSettingsKey(SourceTypeName);

        /// <summary>
        /// Returns a new single-group activity on each call. The attribute arguments are in the
        /// opposite order to the factory's, but both constants hold the same value.
        /// </summary>
        [TimelineActivity(SourceTypeName, TimelineTypeName)]
        public SingleGroupActivity OutlookCalendarActivity() => new();
    }
}
