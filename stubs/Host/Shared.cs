// Stand-in for the host's shared services and helpers: settings and the day-start shift, date, colour, enumerable,
// string, IO and thread helpers, LruCache, ApplicationLog, the plug-in attributes, PluginContext and IServiceConfigurator.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ProvideConstructionParametersAttribute(params object[] parameters) : Attribute
    {
        public object[] Parameters { get; } = parameters;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TimelineFactoryAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class TimelineTypeAttribute(string timelineTypeName, string sourceTypeName) : Attribute
    {
        public string TimelineTypeName { get; } = timelineTypeName;
        public string SourceTypeName { get; } = sourceTypeName;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TimelineActivityAttribute(string sourceTypeName, string timelineTypeName) : Attribute
    {
        public string SourceTypeName { get; } = sourceTypeName;
        public string TimelineTypeName { get; } = timelineTypeName;
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public string Spec { get; init; }
        public string AssemblyDir { get; init; }
        public string ContentDir { get; init; }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
        TimeSpan DayStartShift { get; }
    }

    /// <summary>Holds setting values and the day-start shift; subscribers hear of each change.</summary>
    public class GlobalAppSettings
    {
        private readonly ConcurrentDictionary<string, object> values = new();
        private event Action<IGlobalAppSettingsSnapshot> changed = delegate { };

        public string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "ManicTime");
        public TimeSpan DayStartShift { get; set; }

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, object>(values), DataDirectory, DayStartShift);

        public void Set(string key, object value)
        {
            values[key] = value;
            changed(GetSnapshot());
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            changed += onChanged;
            return new Subscription(() => changed -= onChanged);
        }

        private sealed class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }

        private sealed class Snapshot(Dictionary<string, object> values, string dataDir, TimeSpan dayStartShift) : IGlobalAppSettingsSnapshot
        {
            public TimeSpan DayStartShift { get; } = dayStartShift;
            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? (T)value : default;
            public string DataDir() => dataDir;
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How far after midnight a day starts.</summary>
    public class DayStartShift(TimeSpan shift)
    {
        public TimeSpan Shift { get; } = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }

    public static class DayStartShiftExtensions
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot.DayStartShift);

        /// <summary>The date of the day that the time lies in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The time on the unshifted clock, where every day starts at midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    using Finkit.ManicTime.Common.Helpers;

    /// <summary>Timeline dates are day numbers; a day runs from its midnight plus the day-start shift.</summary>
    public static class TimelineDateExtensions
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) => TimelineDates.ToDate(date) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => TimelineDates.ToDate(date + 1) + dayStartShift;

        public static DateTime ToTimeLocalFromTimeLine(this int date, IReadOnlyDictionary<string, object> timelineAttributes, GlobalAppSettings globalAppSettings) =>
            date.AsStartDateTime(globalAppSettings.DayStartShift);
    }
}

namespace Finkit.ManicTime.Common.Helpers
{
    public static class TimelineDates
    {
        public static int FromDate(DateTime date) => DateOnly.FromDateTime(date).DayNumber;

        public static DateTime ToDate(int date) => DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue);
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class DateTimeHelper
    {
        /// <summary>The calendar date of a time kept without the day-start shift (all-day items).</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }

    /// <summary>Keeps at most a number of entries, each for a limited time; the least recently used goes first.</summary>
    public class LruCache<TKey, TValue>(int capacity, TimeSpan timeToLive)
    {
        private readonly LinkedList<(TKey key, TValue value, DateTime expires)> order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey key, TValue value, DateTime expires)>> nodes = new();

        public TValue GetValueOrDefault(TKey key)
        {
            lock (nodes)
            {
                if (!nodes.TryGetValue(key, out var node))
                    return default;
                order.Remove(node);
                if (node.Value.expires < DateTime.UtcNow)
                {
                    nodes.Remove(key);
                    return default;
                }
                order.AddFirst(node);
                return node.Value.value;
            }
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (nodes)
                {
                    if (nodes.Remove(key, out var old))
                        order.Remove(old);
                    nodes[key] = order.AddFirst((key, value, DateTime.UtcNow + timeToLive));
                    if (nodes.Count > capacity)
                    {
                        nodes.Remove(order.Last!.Value.key);
                        order.RemoveLast();
                    }
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) => description ?? "";
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("ERROR " + exception);

        public static void WriteInfo(string message, params object[] args) =>
            Console.Error.WriteLine("INFO " + (args.Length == 0 ? message : message + " " + string.Join(" ", args)));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => (r << 16) | (g << 8) | b;

        /// <summary>"#rrggbb" as an RGB value.</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        /// <summary>"#rrggbb" as an opaque ARGB value.</summary>
        public static int ToArgb(string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A light colour that is always the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var c in text)
                hash = unchecked(hash * 31 + c);
            var random = new Random(hash);
            return ColorHelper.RgbValuesToColor((byte)random.Next(128, 256), (byte)random.Next(128, 256), (byte)random.Next(128, 256));
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}
