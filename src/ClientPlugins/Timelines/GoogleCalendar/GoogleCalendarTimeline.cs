using System;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    /// <summary>The key that the timeline's Google sign-in is stored under.</summary>
    public string TimelineKey
    {
        get => GetPropertyValueOrDefault<string>();
        set => Properties["TimelineKey"] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>();
        set => Properties["CalendarsToShow"] = value;
    }
}

public class GoogleCalendarTimelineType : TimelineType
{
    public GoogleCalendarTimelineType(Func<string> getDefaultDisplayName, Func<string> getDescription, string activityType, Func<Activity> createActivity)
        : base(null, GoogleCalendarPlugin.TimelineTypeName, getDefaultDisplayName)
    {
        GetDescription = getDescription;
        ActivityType = activityType;
        CreateActivity = createActivity;
    }

    public Func<string> GetDescription { get; }

    public string ActivityType { get; }

    public Func<Activity> CreateActivity { get; }
}

public static class ID
{
    public const string DEFAULT_TITLE = GoogleCalendarPlugin.TimelineTypeName;
    public const string TIMELINE_NAME = "ManicTime.Plugin.GoogleCalendar.Name";
    public const string TIMELINE_DESCRIPTION = "ManicTime.Plugin.GoogleCalendar.Description";
}

public static class TimelineTypes
{
    public const string GoogleCalendar = GoogleCalendarPlugin.TimelineTypeName;
}
