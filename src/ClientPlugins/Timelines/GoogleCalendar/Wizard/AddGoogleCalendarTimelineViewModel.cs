/*
 * Drives a single-page wizard step that connects a Google Calendar timeline and lets the user pick
 * which calendars it shows. For a new timeline, the Authorize command fetches an OAuth credential
 * under a key generated per view model, then loads the calendar list. For an existing timeline,
 * the list is loaded on view load using the timeline's stored key, and the saved selections are
 * pre-checked. When the wizard advances, CanMoveNext builds or updates the timeline from the title
 * and checked calendars, then adds it to or updates it in the shared wizard state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Fields
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Generated once per view model; for a new timeline it is used both to request credentials
        /// and to list calendars, and it is copied into the created timeline so later edits reuse
        /// the same key.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();
        /// <summary>
        /// Non-null only while Authorize is waiting for credentials, which is what lets OnCancel
        /// abort that wait.
        /// </summary>
        CancellationTokenSource authorizeCancellationTokenSource;
        #endregion Fields
        #region Properties
        public DelegateCommand AuthorizeCommand
        {
            get { return this.authorizeCommand; }
            private set { this.authorizeCommand = value; }
        }
        public string Title
        {
            get { return this.title; }
            set
            {
                if (this.title == value)
                    return;
                this.title = value;
                this.OnPropertyChanged(nameof(Title));
            }
        }
        public bool ConnectionStatusVisible
        {
            get { return this.connectionStatusVisible; }
            set
            {
                if (Equals(this.connectionStatusVisible, value))
                    return;
                this.connectionStatusVisible = value;
                this.OnPropertyChanged(nameof(ConnectionStatusVisible));
                this.OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }
        /// <summary>
        /// Assigning a different exception immediately shows it in the window host and re-evaluates
        /// ConnectionSuccessful; assigning the same instance again does nothing.
        /// </summary>
        public Exception Error
        {
            get { return this.error; }
            set
            {
                if (Equals(this.error, value))
                    return;
                this.error = value;
                ViewHelper.ShowError(this.WindowHost, this.error);
                this.OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }
        public GoogleCalendarListItem[] CalendarList
        {
            get { return this.calendarList; }
            set
            {
                if (Equals(this.calendarList, value))
                    return;
                this.calendarList = value;
                this.OnPropertyChanged(nameof(CalendarList));
            }
        }
        public bool CalendarListVisible
        {
            get { return this.calendarListVisible; }
            set
            {
                if (Equals(this.calendarListVisible, value))
                    return;
                this.calendarListVisible = value;
                this.OnPropertyChanged(nameof(CalendarListVisible));
            }
        }
        public string ConnectionErrorHelpTopic
        {
            get { return this.connectionErrorHelpTopic; }
            set
            {
                if (this.connectionErrorHelpTopic == value)
                    return;
                this.connectionErrorHelpTopic = value;
                this.OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }
        /// <summary>
        /// False when there is neither an edited timeline nor a credential; otherwise true only if
        /// no error is set, e.g. a new timeline with a credential and a null Error reports true.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {
                if (this.State.EditedTimeline == null && this.oAuthCredential == null)
                    return false;
                return this.Error == null;
            }
        }

        /// <summary>
        /// Set by GetConnectionsAsync and cleared when authorization fails; its presence is what
        /// allows a new timeline to be created.
        /// </summary>
        Google.Apis.Auth.OAuth2.UserCredential oAuthCredential;
        #endregion Properties
        #region Constructor
        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current[Resources.TitleText];
            Title = Translation.Current[Resources.TitleText];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            this.AuthorizeCommand = new DelegateCommand(Authorize);
            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }
        #endregion Constructor
        #region Methods
        /// <summary>
        /// Existing timelines get their title and calendar list on load, and the Authorize command
        /// stays enabled only for new timelines, since an edited timeline already has its key.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            OnViewLoaded_UI(isReloaded);
            bool isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                // An empty or missing display name falls back to the localized default title.
                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline?.DisplayName)
                    ? Translation.Current[Resources.DefaultTimelineTitle]
                    : this.State.EditedTimeline.DisplayName;
                try
                {
                    await RefreshConnectionAsync();
                }
                catch (Exception exception)
                {
                    this.Error = exception;
                }
            }
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Runs the credential request under a fresh cancellation source with the busy indicator
        /// and cancel button shown. A user cancel is swallowed without setting Error, while any
        /// other failure drops the credential.
        /// </summary>
        private async void Authorize()
        {

            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                this.authorizeCancellationTokenSource = new CancellationTokenSource();
                await GetConnectionsAsync(this.authorizeCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Ignored.
            }
            catch (Exception exception)
            {
                this.oAuthCredential = null;
                this.Error = exception;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                this.authorizeCancellationTokenSource = null;
            }
            // The calendar list is loaded only after a credential was obtained, and its errors are
            // reported separately from authorization errors.
            try
            {
                if (this.oAuthCredential != null)
                    await RefreshConnectionAsync();
            }
            catch (Exception exception)
            {
                this.Error = exception;
            }

            // Raised explicitly because a successful authorization changes only oAuthCredential,
            // which has no change notification of its own.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }
        
        /// <summary>
        /// New timelines list calendars under this view model's key; existing ones use their stored
        /// key. Calendars already saved in CalendarsToShow are checked, e.g. saved ids a and c
        /// against a list of a, b, c checks a and c.
        /// </summary>
        private async Task RefreshConnectionAsync()
        {
            GoogleCalendarTimeline timeline = (GoogleCalendarTimeline) this.State.EditedTimeline;
            if (timeline == null)
                this.CalendarList = await this.googleCalendarService.GetCalendarList(this.timelineKey);
            else
            {
                this.CalendarList = await this.googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                    this.CalendarList.Each(listItem =>
                    {
                        if (timeline.CalendarsToShow.Contains(listItem.Id))
                            listItem.IsChecked = true;
                    });
            }
            this.CalendarListVisible = true;
        }
        /// <summary>
        /// Stores whatever credential the service returns, even null, and reports whether one was
        /// obtained.
        /// </summary>
        private async Task<bool> GetConnectionsAsync(CancellationToken token)
        {
            var credential = await this.googleCalendarService.GetCredentialsAsync(this.timelineKey, token);
            this.oAuthCredential = credential;

            return oAuthCredential != null;
        }
        /// <summary>
        /// Starts a task whose work marshals back onto the application dispatcher, so CanMoveNext
        /// and its property changes run on the UI thread.
        /// </summary>
        public override async Task<bool> CanMoveToNextPage() => await Task.Factory.StartNew(CanMoveNext_UI);

        private bool CanMoveNext()
        {
            // Hides the status first, so it reappears only if validation below fails.
            this.ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline;
            if (this.State.EditedTimeline == null)
            {
                // A new timeline cannot be created without a credential; the wizard simply stays
                // on the page.
                if (this.oAuthCredential != null)
                {
                    timeline = (GoogleCalendarTimeline) this.timelineFactory.Create(TimelineTypes.GoogleCalendar, string.Empty);
                    timeline.SourceTypeName = TimelineTypes.GoogleCalendar;
                    timeline.SourceAddress = "";
                    timeline.TimelineKey = this.timelineKey;
                }
                else
                    return false;
            }
            else
                timeline = (GoogleCalendarTimeline) this.State.EditedTimeline;

            // A blank title falls back to the localized default name, and the timeline is set to
            // refresh every five minutes.
            timeline.DisplayName = String.IsNullOrEmpty(this.Title) ? Translation.Current[Resources.DefaultTimelineTitle] : this.Title;
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);
            // A null calendar list is treated as empty, so it fails the selection check instead of
            // throwing.
            var selectedCalendars = 
                (this.CalendarList ?? new GoogleCalendarListItem[0]).Where(a => a.IsChecked).ToArray();
            // At least one calendar must be checked; otherwise an error is raised and the status
            // area is shown again.
            if (!selectedCalendars.Any())
            {
                this.Error = new ArgumentException(Resources.ErrorMinimumOneCalendar);
                this.ConnectionStatusVisible = true;
                return false;
            }
            timeline.CalendarsToShow = selectedCalendars.Select(c => c.Id).ToArray();
            // New timelines are added to the wizard state, and edited ones are updated in place.
            if (this.State.EditedTimeline == null)
                this.State.AddTimeline(timeline);
            else
                this.State.UpdateTimeline(timeline);

            return true;
        }
        /// <summary>
        /// This is the only page, so there is no next page and finishing happens here.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
        public override bool IsLastPage => true;

        /// <summary>
        /// Only acts while authorization is in progress: it cancels the credential wait, disposes
        /// the source and asks the host to close with Cancel.
        /// </summary>
        protected override void OnCancel()
        {
            if (this.authorizeCancellationTokenSource != null)
            {
                this.authorizeCancellationTokenSource.Cancel();
                this.authorizeCancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
        #endregion Methods

        #region Helper methods

        /// <summary>
        /// Forwards to the base view-loaded handling and is hidden from the debugger, so stepping
        /// passes over it.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        private void OnViewLoaded_UI(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
        }
        /// <summary>
        /// Blocks the calling thread until CanMoveNext has finished on the dispatcher, then returns
        /// its result.
        /// </summary>
        private bool CanMoveNext_UI()
        {
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            return dispatcher.Invoke(UI);

            bool UI()
            {
                return CanMoveNext();
            }
        }
        #endregion
    }
}
