/*
 * Configures an Office 365 calendar timeline in a wizard page: it fills the title and update
 * interval from an edited timeline, refreshes the token silently, loads the calendar list and
 * checks the calendars the timeline already uses. Authenticate runs from TestConnectionCommand and
 * from OnViewLoaded, and it shares cancellationTokenSource with OnCancel, so cancel either stops a
 * running refresh or closes the wizard. Moving on goes CanMoveToNextPage, then CanMoveNext on the
 * dispatcher, then SaveTimeline, which copies the credentials and the checked calendar ids into a
 * new or edited timeline and adds or updates it in the shared wizard State.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.ExchangeCalendar;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// A single-page wizard step, since GetNextPage returns null; all results are written into the
    /// shared TimelineEditorWizardState.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService calendarService;
        /// <summary>
        /// Set only in OnViewLoaded, and compared in Authenticate to choose the flag passed to
        /// RefreshTokenSilentlyAsync.
        /// </summary>
        private bool isViewLoaded;

        private DelegateCommand testConnectionCommand;
        public DelegateCommand TestConnectionCommand
        {
            get => testConnectionCommand;
            set => testConnectionCommand = value;
        }
        /// <summary>
        /// Each bindable property below skips notification when the new value equals the old one;
        /// the reported property name comes from StringResources rather than a literal.
        /// </summary>
        private string updateInterval;
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                    return;

                updateInterval = value;
                OnPropertyChanged(StringResources.GetStringResource(35954));
            }
        }

        private string title;
        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(StringResources.GetStringResource(36483));
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                OnPropertyChanged(StringResources.GetStringResource(36569));
            }
        }

        private bool isAuthSuccess;
        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                    return;

                isAuthSuccess = value;
                OnPropertyChanged(StringResources.GetStringResource(36593));
            }
        }

        private Exception error;
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged(StringResources.GetStringResource(36607));
            }
        }

        private bool noCalendarsSelectedMessageVisible;
        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                    return;

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(StringResources.GetStringResource(35077));
            }
        }

        private string connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;

                connectionErrorHelpTopic = value;
                OnPropertyChanged(StringResources.GetStringResource(35125));
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(StringResources.GetStringResource(35177));
            }
        }

        private Office365CalendarViewModelItem[] calendarList;
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;

                calendarList = value;
                OnPropertyChanged(StringResources.GetStringResource(35251));
            }
        }

        /// <summary>
        /// Non-null only while Authenticate is between creating it and its finally block; OnCancel
        /// uses that to decide between cancelling the refresh and closing the wizard.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Sets only the initial state; nothing is fetched here, so a new timeline waits for
        /// TestConnectionCommand while an edited one authenticates in OnViewLoaded.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            calendarService = office365CalenderService;

            Name = Translation.Current[StringResources.GetStringResource(35262)];
            Title = Translation.Current[StringResources.GetStringResource(35262)];
            UpdateInterval = StringResources.GetStringResource(35305);
            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = ResourceTables.GetInt(3) != 0;
            TestConnectionCommand = new DelegateCommand(Authenticate)
            {
                CanExecute = ResourceTables.GetInt(2) != 0
            };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Only an existing timeline is loaded and authenticated automatically; a new timeline
            // keeps the constructor defaults.
            if (base.State.EditedTimeline != null)
            {
                // The cast throws InvalidCastException if the edited timeline is of another type.
                var timeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;

                Title = string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName)
                    ? Translation.Current[StringResources.GetStringResource(35306)]
                    : base.State.EditedTimeline.DisplayName;
                // The stored TimeSpan is shown as whole or fractional seconds in invariant
                // culture; for example five minutes becomes "300", which SaveTimeline later parses
                // back with int.Parse.
                UpdateInterval = base.State.EditedTimeline.UpdateInterval
                    .TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // A stored token is pushed into the shared credentials first, so the silent
                // refresh that follows can start from it.
                if (timeline.AccessToken != null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                isViewLoaded = ResourceTables.GetInt(2) != 0;
                // Authenticate is async void, so the next line runs as soon as Authenticate
                // reaches its first incomplete await, not after it finishes.
                Authenticate();
                TestConnectionCommand.CanExecute = ResourceTables.GetInt(3) != 0;
            }
        }

        /// <summary>
        /// Resets the error and status flags, refreshes the token, then loads calendars; any
        /// failure is caught here because async void leaves callers nothing to await.
        /// </summary>
        private async void Authenticate()
        {
            Error = null;
            ConnectionStatusVisible = ResourceTables.GetInt(3) != 0;
            NoCalendarsSelectedMessageVisible = ResourceTables.GetInt(3) != 0;
            try
            {
                IsRefreshing = ResourceTables.GetInt(2) != 0;

                ShowCancelButton = ResourceTables.GetInt(2) != 0;
                // A fresh source per call, exposed through the field so OnCancel can cancel this
                // particular refresh.
                cancellationTokenSource = new CancellationTokenSource();
                // Whether the continuation resumes on the captured context depends on the value
                // ResourceTables returns, so later property sets may run off the UI thread.
                await authentication
                    .RefreshTokenSilentlyAsync((isViewLoaded ? 1 : 0) == ResourceTables.GetInt(3), cancellationTokenSource.Token)
                    .ConfigureAwait(ResourceTables.GetInt(3) != 0);
                await LoadCalendarList()
                    .ConfigureAwait(ResourceTables.GetInt(3) != 0);

                IsAuthSuccess = ResourceTables.GetInt(2) != 0;
            }
            catch (Exception ex)
            {
                Error = ex;

                // Re-enabling the command goes through the dispatcher because this catch block may
                // be running on a pool thread after ConfigureAwait.
                Application.Current.Dispatcher.Invoke<bool>(EnableTestConnection);

                CalendarListVisible = ResourceTables.GetInt(3) != 0;
                ConnectionStatusVisible = ResourceTables.GetInt(2) != 0;
                IsAuthSuccess = ResourceTables.GetInt(3) != 0;
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                ShowCancelButton = ResourceTables.GetInt(3) != 0;
                IsRefreshing = ResourceTables.GetInt(3) != 0;
                // Clearing the field makes a later cancel close the wizard instead of touching a
                // finished or disposed source.
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Replaces CalendarList with the service's items, then checks each item whose Id is
        /// already in the edited timeline's SelectedCalendars; for a new timeline the cast yields
        /// null and nothing is checked.
        /// </summary>
        private async Task LoadCalendarList()
        {
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await calendarService.GetCalendarViewModelItems();

            if (timeline != null && timeline.SelectedCalendars != null)
            {
                // Contains is a linear search per item, so the cost grows with items times
                // selected ids.
                CalendarList.Each(item =>
                {
                    if (timeline.SelectedCalendars.Contains(item.Id))
                    {
                        item.IsChecked = ResourceTables.GetInt(2) != 0;
                    }
                });
            }

            CalendarListVisible = ResourceTables.GetInt(2) != 0;
        }

        /// <summary>
        /// Task.Run satisfies the Task-returning override, though CanMoveNext immediately hands the
        /// work back to the UI dispatcher.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() => CanMoveNext());
        }

        /// <summary>
        /// An edited timeline keeps its color; a new one gets a color built from three byte values
        /// read from ResourceTables.
        /// </summary>
        private int GetColorForTimeline()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }

            return ColorHelper.RgbValuesToColor((byte)ResourceTables.GetInt(12), (byte)ResourceTables.GetInt(13), (byte)ResourceTables.GetInt(14));
        }

        /// <summary>
        /// Returns whether the timeline was stored; any exception is turned into Error and a
        /// failure result instead of propagating to the wizard.
        /// </summary>
        private bool SaveTimeline()
        {
            try
            {
                // The factory result is cast too, so an unexpected type throws here and is handled
                // by the catch below.
                var timeline = State.EditedTimeline != null
                    ? (ExchangeCalendarTimeline)State.EditedTimeline
                    : (ExchangeCalendarTimeline)timelineFactory.Create(StringResources.GetStringResource(34907), StringResources.GetStringResource(34907));

                if (State.EditedTimeline == null)
                {
                    timeline.SourceTypeName = StringResources.GetStringResource(34907);
                }
                timeline.DisplayName = !string.IsNullOrEmpty(Title)
                    ? Title
                    : Translation.Current[StringResources.GetStringResource(34937)];
                // An empty interval falls back to a value from ResourceTables; otherwise "120"
                // becomes a two-minute TimeSpan, and a non-integer would throw FormatException,
                // which CanMoveNext avoids by replacing it first.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                    ? ResourceTables.GetInt(15)
                    : int.Parse(UpdateInterval));

                timeline.Color = GetColorForTimeline();
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                timeline.AccessToken = credentials.AccessToken;
                // The expiry is stored as an ISO 8601 string rather than as a DateTime.
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);

                if (credentials.SerializedTokenCache != null)
                {
                    // Each element of the token cache is converted to int before storage; a null
                    // cache leaves the timeline's previous value untouched.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
                }

                ((System.Collections.Concurrent.ConcurrentDictionary<string, object>)timeline.Properties).TryRemove(StringResources.GetStringResource(34976), out _);
                ((System.Collections.Concurrent.ConcurrentDictionary<string, object>)timeline.Properties).TryRemove(StringResources.GetStringResource(34987), out _);

                // The address is cleared because this source reads through the calendar service
                // and not from an address.
                timeline.SourceAddress = "";

                // A null list counts as empty, so a failed or skipped load still leads to the
                // no-calendars message.
                Office365CalendarViewModelItem[] selectedCalendars = (CalendarList ?? new Office365CalendarViewModelItem[0]).Where(a => a.IsChecked).ToArray();
                // With nothing checked, the user is told and the timeline is neither added nor
                // updated, although its fields above were already changed in place.
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow,
                        Translation.Current[StringResources.GetStringResource(35005)],
                        Translation.Current[StringResources.GetStringResource(35017)], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = ResourceTables.GetInt(2) != 0;
                    return ResourceTables.GetInt(3) != 0;
                }

                NoCalendarsSelectedMessageVisible = ResourceTables.GetInt(3) != 0;
                timeline.SelectedCalendars = selectedCalendars.Select(a => a.Id).ToArray();

                // Whether the timeline is added or updated depends only on whether one was being
                // edited when the page was opened.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return ResourceTables.GetInt(2) != 0;
            }
            catch (Exception ex)
            {
                // A save failure also clears the authentication success state, so the UI shows the
                // error path.
                IsAuthSuccess = ResourceTables.GetInt(3) != 0;
                Error = ex;

                return ResourceTables.GetInt(3) != 0;
            }
        }

        /// <summary>
        /// Returning null leaves no further page after this one.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => ResourceTables.GetInt(2) != 0;

        /// <summary>
        /// Cancel is called before Dispose, so the refresh observes cancellation; Authenticate's
        /// finally then clears the field.
        /// </summary>
        protected override void OnCancel()
        {
            var source = cancellationTokenSource;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
            }
            else
            {
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Returns the assigned value so the method matches the Func&lt;bool&gt; that
        /// Dispatcher.Invoke&lt;bool&gt; expects.
        /// </summary>
        private bool EnableTestConnection()
        {
            return TestConnectionCommand.CanExecute = ResourceTables.GetInt(2) != 0;
        }

        /// <summary>
        /// Runs on the UI thread because it reads and writes bound properties and SaveTimeline may
        /// show a message box.
        /// </summary>
        private bool CanMoveNext()
        {
           return Application.Current.Dispatcher.Invoke(() =>
           {
                // An empty or non-integer interval such as "abc" is replaced by a resource string
                // before saving, so that the int.Parse in SaveTimeline sees the replacement.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                {
                    UpdateInterval = StringResources.GetStringResource(35597);
                }
                if (!SaveTimeline())
                {
                    // The connection status visibility is derived from the no-calendars flag
                    // compared with a ResourceTables value.
                    ConnectionStatusVisible = (NoCalendarsSelectedMessageVisible ? 1 : 0) == ResourceTables.GetInt(3);
                    return ResourceTables.GetInt(3) != 0;
                }

                return ResourceTables.GetInt(2) != 0;
            });
        }
    }
}
