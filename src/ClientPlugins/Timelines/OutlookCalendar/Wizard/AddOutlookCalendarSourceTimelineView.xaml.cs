namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    using System.Windows;

    using Finkit.ManicTime.Client.Main.Views;

    /// <summary>
    /// Add Outlook Calendar source timeline view.
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
