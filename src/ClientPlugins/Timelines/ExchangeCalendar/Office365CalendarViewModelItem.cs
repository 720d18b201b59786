namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked { get; set; }

        public System.Windows.Media.Color CalendarColor { get; set; }
    }
}
