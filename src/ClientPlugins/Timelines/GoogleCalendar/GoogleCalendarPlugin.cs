/*
 * Supplies two factory methods for the Google Calendar plugin: one builds the timeline type and
 * the other builds a timeline from that type. The attributes declare which construction parameters
 * each factory provides, and the timeline factory takes a timeline type as input.
 */
using System;
using System.ComponentModel;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar"; // Must match plugin.ini SourceTypeName
    public const string TimelineTypeName = "ManicTime/GoogleCalendar"; // Must match plugin.ini TimelineTypeName

    private const string NameResourceKey = "ManicTime.Plugin.GoogleCalendar.Name";

    [Browsable(false)]
    [ProvideConstructionParameters(
        TimelineTypeProperty.DefaultDisplayName,
        TimelineTypeProperty.Description,
        TimelineTypeProperty.ActivityType)]
    public static TimelineType GoogleCalendarTimelineType(ITranslator translator)
    {
        // Name and description are passed as delegates, so the translation is looked up each time
        // they are read rather than once here. Each new activity of this type is created as a
        // SingleGroupActivity.
        return new GoogleCalendarTimelineType(
            () => translator.GetTranslation(ID.TIMELINE_NAME),
            () => translator.GetTranslation(ID.TIMELINE_DESCRIPTION),
            Activity.Type,
            () => new SingleGroupActivity()
        );
    }

    [Browsable(false)]
    [ProvideConstructionParameters(
        TimelineProperty.TimelineType)]
    public static Timeline GoogleCalendarTimeline(
        TimelineType googleCalendarTimelineType)
    {
        // The timeline's display name is taken from its type's default display name.
        return new GoogleCalendarTimeline(
            googleCalendarTimelineType,
            ID.DEFAULT_TITLE,
            ID.TIMELINE_NAME,
            t => t.TimelineType.GetDefaultDisplayName()
        );
    }
}
