// Stand-in for the host's timeline model: timelines, timeline and source types, their registries and factories,
// activities, groups, folders, the day view loader and the activity fetcher contracts.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDefaultDisplayName;

        public TimelineType(string spec, string typeName, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public string Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public string GetDefaultDisplayName() => getDefaultDisplayName();

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        /// <summary>A view of another timeline: same type and the same property store.</summary>
        protected Timeline(Timeline timeline)
            : this(timeline.TimelineType, timeline.TypeName, timeline.GenericTypeName, timeline.getDefaultDisplayName)
        {
            Properties = timeline.Properties;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName?.Invoke(this);
            set => displayName = value;
        }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public object Timestamp { get; set; }
        public string ActivityGroupSettingsKey { get; private set; }

        public Timeline WithActivityGroupSettingsKey(string key)
        {
            ActivityGroupSettingsKey = key;
            return this;
        }

        public IReadOnlyDictionary<string, object> GetAttributes() => (IReadOnlyDictionary<string, object>)Properties;

        /// <summary>Values read from a stored timeline arrive as JSON and are read as the asked type.</summary>
        protected T GetPropertyValueOrDefault<T>([CallerMemberName] string name = null)
        {
            if (!Properties.TryGetValue(name, out var value))
                return default;
            return value is JsonElement json ? json.Deserialize<T>() : (T)value;
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineFactory<T>(string typeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> createEntity) where T : Activity;
    }

    public enum TimelineTypeProperty { DefaultDisplayName, Description, ActivityType }

    public enum TimelineProperty { TimelineType }

    /// <summary>The host's registry of timeline types: keeps what is registered and hands it back.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory
    {
        private readonly ConcurrentDictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<Activity>> activityFactories = new();

        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();

        public void RegisterTimelineFactory<T>(string typeName, Func<T> createTimeline) where T : Timeline => timelineFactories[typeName] = createTimeline;

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> createEntity) where T : Activity => activityFactories[typeName] = createEntity;

        public Func<Activity> GetActivityFactory(string typeName) => activityFactories.GetValueOrDefault(typeName);

        public Timeline Create(string typeName, string genericTypeName) =>
            timelineFactories.TryGetValue(typeName, out var create) ? create() : throw new KeyNotFoundException("No timeline factory for " + typeName);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    /// <summary>Builds groups, and activities through the factory registered for the timeline's type.</summary>
    public class TimelineEntityFactory(TimelineTypeRegistry registry) : ITimelineEntityFactory
    {
        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group();
            var createActivity = registry.GetActivityFactory(timeline.TypeName);
            return (T)(object)(createActivity != null ? createActivity() : new Activity());
        }
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translation tables come with the stand-in: a key is its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public const string Type = "ManicTime/Activity";

        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public int GroupId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior { Include, Exclude }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(IEnumerable<Activity> activities, Finkit.ManicTime.Plugins.Folders.Folder[] folders, object timestamp = null)
    {
        public Activity[] Activities { get; } = activities.ToArray();
        public Finkit.ManicTime.Plugins.Folders.Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }
}

namespace Finkit.ManicTime.Client
{
    public class SourceType(string name, Func<string> getDisplayName)
    {
        public string Name { get; } = name;
        public Func<string> GetDisplayName { get; } = getDisplayName;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ISourceTypeRegistry
    {
        void RegisterDayViewLoader(string typeName, IDayViewLoader loader);
        void RegisterSourceType(Finkit.ManicTime.Client.SourceType sourceType);
        void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel);
    }

    /// <summary>The host's registry of source types: keeps what is registered and hands it back.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, Finkit.ManicTime.Client.SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;
        public void RegisterSourceType(Finkit.ManicTime.Client.SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher) => ActivityFetchers[typeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel) => AddTimelineViewModelFactories[typeName] = createViewModel;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}
