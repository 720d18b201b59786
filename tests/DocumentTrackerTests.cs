using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.AutoDeskInventor;
using Plugins.Visio;
using Xunit;

namespace Tests;

public class DocumentTrackerTests
{
    private static T Retriever<T>(TestHost test) => test.Host.Services.GetServices<IDocumentRetreiver>().OfType<T>().Single();

    private static ApplicationInfo Window(string process, string title) => new() { ProcessName = process, WindowTitle = title, ProcessId = 1, WindowHandle = 1 };

    [Fact]
    public void InventorGivesTheActiveDocument()
    {
        using var test = new TestHost();
        Environment.SetEnvironmentVariable("INVENTOR_ACTIVE_DOCUMENT", "/parts/bracket.ipt");
        try
        {
            var document = Retriever<InventorRetriever>(test).GetDocument(Window("inventor", "bracket.ipt - Inventor"));
            Assert.Equal(("bracket", "/parts/bracket.ipt", "part"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
            Assert.Null(Retriever<InventorRetriever>(test).GetDocument(Window("notepad", "bracket.ipt - Notepad")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("INVENTOR_ACTIVE_DOCUMENT", null);
        }
        Assert.Null(Retriever<InventorRetriever>(test).GetDocument(Window("Inventor", "Inventor")));
    }

    [Fact]
    public void VisioGivesTheActiveWindowsCaption()
    {
        using var test = new TestHost();
        Environment.SetEnvironmentVariable("VISIO_ACTIVE_WINDOW_CAPTION", "/drawings/plan.vsdx");
        try
        {
            var document = Retriever<VisioRetriever>(test).GetDocument(Window("visio", "plan - Visio"));
            Assert.Equal(("plan.vsdx", "/drawings/plan.vsdx", "visio"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VISIO_ACTIVE_WINDOW_CAPTION", null);
        }
        Assert.Null(Retriever<VisioRetriever>(test).GetDocument(Window("VISIO", "Visio")));
    }
}
