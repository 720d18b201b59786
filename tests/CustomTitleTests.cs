using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    private static ApplicationInfo Window(string process, string title, nint handle = 1) =>
        new() { ProcessName = process, WindowTitle = title, ProcessId = 10, WindowHandle = handle };

    private static CustomTitleRetreiver Retriever(TestHost test, string rules)
    {
        var retriever = test.Host.Services.GetServices<IDocumentRetreiver>().OfType<CustomTitleRetreiver>().Single();
        File.WriteAllText(retriever.GetLocalRulesFilePath(), rules);
        return retriever;
    }

    [Fact]
    public void DocumentComesFromTheFirstMatchingRuleOfTheProcess()
    {
        using var test = new TestHost();
        var retriever = Retriever(test, string.Join(Environment.NewLine,
            "# comment\tline",
            "notepad\t^(.*) - Notepad$",
            "winword\t^(.*) - Word$\t^(.*) - Word$\t\t$1.docx",
            "excel\t^(.*) - Excel$\t\tBook: $1",
            "excel\t^(.*) \\| Sheets$"));

        var notepad = retriever.GetDocument(Window("Notepad", "notes.txt - Notepad"));
        Assert.Equal(("notes.txt", "notes.txt", "CustomTitle"), (notepad.DocumentGroupName, notepad.DocumentName, notepad.DocumentType));

        var word = retriever.GetDocument(Window("winword", "report - Word", 2));
        Assert.Equal(("report", "report.docx"), (word.DocumentGroupName, word.DocumentName));

        var excel = retriever.GetDocument(Window("excel", "budget - Excel", 3));
        Assert.Equal(("Book: budget", "Book: budget"), (excel.DocumentGroupName, excel.DocumentName));

        // The replacement rule doesn't match, so the next rule of the process is tried.
        Assert.Equal("plan", retriever.GetDocument(Window("excel", "plan | Sheets", 4)).DocumentName);
        Assert.Null(retriever.GetDocument(Window("notepad", "Untitled", 5)));
        Assert.Null(retriever.GetDocument(Window("calc", "Calculator", 6)));
    }

    [Fact]
    public void RulesAreReadAgainAfterTheLocalRulesFileChanges()
    {
        using var test = new TestHost();
        var retriever = Retriever(test, "notepad\t^(.*) - Notepad$");
        Assert.Equal("a.txt", retriever.GetDocument(Window("notepad", "a.txt - Notepad")).DocumentName);

        // The watcher may take a moment to start on its subfolders, so the change is made again until it is seen.
        DocumentInfo document = null;
        for (var attempt = 0; attempt < 40 && document?.DocumentName != "b.txt"; attempt++)
        {
            File.WriteAllText(retriever.GetLocalRulesFilePath(), "notepad\t^Editing (.*) - Notepad$");
            Thread.Sleep(250);
            document = retriever.GetDocument(Window("notepad", "Editing b.txt - Notepad", 2));
        }
        Assert.Equal("b.txt", document?.DocumentName);
    }

    [Fact]
    public void WatcherStopsWhileItsChangeIsHandled()
    {
        using var test = new TestHost();
        var file = Path.Combine(test.ContentDir, "content", "CustomTitle.Mapping.txt");
        var watcher = new CustomTitleFileWatcher(file);
        // The retriever stops the watcher under the lock that its change handler takes.
        var stopped = new TaskCompletionSource<bool>();
        watcher.Changed += (_, _) => stopped.TrySetResult(Task.Run(watcher.Stop).Wait(TimeSpan.FromSeconds(5)));
        watcher.Start();
        for (var attempt = 0; attempt < 40 && !stopped.Task.IsCompleted; attempt++)
        {
            File.WriteAllText(file, "");
            Thread.Sleep(250);
        }
        Assert.True(stopped.Task.Wait(TimeSpan.FromSeconds(10)) && stopped.Task.Result);
    }
}
