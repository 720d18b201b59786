// Stand-in for the host's client side: the add-timeline wizard model, commands, view helpers, ViewControl (a WPF
// UserControl), translation, help topics, colours for views, the timeline message client and the password protector.
using System.ComponentModel;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => EditedTimeline = timeline;
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        public event Action<MessageButtons> CloseRequested = delegate { };

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel() => OnCloseRequested(MessageButtons.Cancel);

        protected void OnCloseRequested(MessageButtons result) => CloseRequested(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons { Ok, Cancel }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    /// <summary>No windows are shown by the stand-in: messages go to the log.</summary>
    public static class ViewHelper
    {
        public static void ShowMessage(Window owner, string text, string caption, MessageButtons buttons) => ApplicationLog.WriteInfo(caption + ": " + text);

        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    /// <summary>Commands are run by the views, which are not shown here: the stand-in keeps only whether one can run.</summary>
    public class DelegateCommand
    {
        public DelegateCommand(Action execute)
        {
        }

        public bool CanExecute { get; set; } = true;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>No translation tables come with the stand-in: a key is its own text.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves a timeline to the host's store; the stand-in keeps the saved timelines in memory.</summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> SavedTimelines { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            lock (SavedTimelines)
                SavedTimelines.Add(timeline);
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects stored passwords. The stand-in only encodes them as base64: it is no protection.</summary>
    public interface IPE
    {
        string Encrypt(string text);
        string Decrypt(string text);
    }

    public class Base64PE : IPE
    {
        public string Encrypt(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

        public string Decrypt(string text) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text));
    }
}
