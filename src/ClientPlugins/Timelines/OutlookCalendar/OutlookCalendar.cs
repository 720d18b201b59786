/*
 * Holds one chosen calendar's name, its color as an integer and its Outlook identifier.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; } = null!;
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; } = null!;
    }
}
