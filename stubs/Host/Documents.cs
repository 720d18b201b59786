// Stand-in for the host's document-tracking contracts: retrievers, their attribute and cache options, documents,
// applications, the document cache, and application status providers.
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
        public string Product { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public string Product { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public enum ApplicationStatus { Active, Away }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public enum DocumentCacheOption { EnabledInherit, Process, UntilProcessExists, NoMemoryAndDiskCache, MatchTitle, Independent }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    /// <summary>A document remembered for a window: up to date for a while, and for the same process (and title, where the option says so).</summary>
    public class DocumentCache
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

        private readonly ApplicationInfo application;
        private readonly DocumentCacheOption option;
        private readonly DateTime createdUtc = DateTime.UtcNow;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            this.application = application;
            this.option = option;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => DateTime.UtcNow - createdUtc < Lifetime;

        public bool IsMatch(ApplicationInfo other) =>
            other.ProcessId == application.ProcessId
            && string.Equals(other.ProcessName, application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && (option != DocumentCacheOption.MatchTitle || other.WindowTitle == application.WindowTitle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) => CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected virtual DocumentInfo GetDocumentInfo(ApplicationInfo application) => null;
    }
}
