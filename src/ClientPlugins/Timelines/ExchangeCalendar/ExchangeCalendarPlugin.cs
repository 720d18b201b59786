/*
 * On construction, registers the Exchange calendar timeline with the host. It registers a timeline
 * type that allows several instances, a factory for ExchangeCalendarTimeline, an entity factory
 * for SingleGroupActivity, a day view loader, a source type, an activity fetcher and the
 * add-timeline view model factory. Each registration is keyed by TimelineTypeName, and that shared
 * key is what links them. The timeline type is built first because both the timeline factory
 * closure and RegisterTimeline use it.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using Finkit.ManicTime.Client;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.Plugins;
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
    using System;
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Client.Plugins;
    using Wizard;
    using Finkit.ManicTime.Client.Views;

    /// <summary>
    /// A plugin for the Exchange calendar timeline.
    /// </summary>
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string PluginNameSpace = "ManicTime.Plugin.ExchangeCalendar.Name";

        /// <summary>
        /// Initializes a new instance of the <see cref="ExchangeCalendarPlugin"/> class.
        /// </summary>
        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The name is passed as a function, so the translator is called when the name is
            // needed, not during registration.
            var timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Name"))
                .WithAllowMultipleInstances(true);

            // Register the timeline so Manictime knows about it.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // Register a type of the timeline so Manictime knows about it.
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Entities of this timeline are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            // The injected loader serves day views for this timeline type.
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);

            // The source type carries a translated name and description, the Exchange help topic
            // and a 32-pixel icon path.
            sourceTypeRegistry.RegisterSourceType(new SourceType(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType"))
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("Icons/ExchangeCalendar32.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.Description")));

            // The injected fetcher supplies activities for this timeline type.
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

            // The injected factory creates a new add-timeline view model each time it is called.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
        }
    }
}
