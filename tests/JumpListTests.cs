using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

/// <summary>Jump lists written as the shell writes them, in a Recent\AutomaticDestinations folder of the test's own.</summary>
public sealed class JumpListTests : IDisposable
{
    private readonly string configHome = Directory.CreateTempSubdirectory("jumplists-").FullName;
    private readonly string folder;

    public JumpListTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations");
        Directory.CreateDirectory(folder);
    }

    public void Dispose() => Directory.Delete(configHome, true);

    private void WriteJumpList(string appId, params (string path, DateTime lastModified)[] entries)
    {
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        writer.Write(3);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (path, lastModified) in entries)
        {
            var fixedPart = new byte[130];
            BitConverter.GetBytes(lastModified.ToFileTime()).CopyTo(fixedPart, 0x64);
            BitConverter.GetBytes((ushort)path.Length).CopyTo(fixedPart, 0x80);
            writer.Write(fixedPart);
            writer.Write(Encoding.Unicode.GetBytes(path));
            writer.Write(0);
        }
        using var root = RootStorage.Create(Path.Combine(folder, appId + ".automaticDestinations-ms"));
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }

    private static JumpListRecentFileRetriever Retriever()
    {
        var retriever = new JumpListRecentFileRetriever();
        retriever.SetIsEnabled(true);
        return retriever;
    }

    [Fact]
    public void NewestEntryWhoseFileNameMatchesWins()
    {
        var now = DateTime.Now;
        WriteJumpList("aaa", ("/docs/report.docx", now.AddHours(-3)), ("/old/report.docx.bak", now));
        WriteJumpList("bbb", ("/work/report.docx", now.AddHours(-1)), ("/work/my report.docx", now));

        Assert.Equal(("/work/report.docx", true), Retriever().GetRecentFilePathDocument("report.docx", 1));
        Assert.Equal((null, true), Retriever().GetRecentFilePathDocument("notes.txt", 1));
    }

    [Fact]
    public void TheProcessesOwnJumpListIsTriedFirst()
    {
        var now = DateTime.Now;
        WriteJumpList("aaa", ("/a/plan.vsdx", now.AddHours(-2)), ("/a/only-in-a.txt", now.AddHours(-2)));
        var retriever = Retriever();
        Assert.Equal("/a/only-in-a.txt", retriever.GetRecentFilePathDocument("only-in-a.txt", 7).path);

        WriteJumpList("bbb", ("/b/plan.vsdx", now));
        Assert.Equal("/a/plan.vsdx", retriever.GetRecentFilePathDocument("plan.vsdx", 7).path);
        Assert.Equal("/b/plan.vsdx", retriever.GetRecentFilePathDocument("plan.vsdx", 8).path);
    }

    [Fact]
    public void FailedLookupsAreRetriedUntilTheCountPassesSevenThenCached()
    {
        using var test = new TestHost();
        test.Host.Services.GetRequiredService<JumpListRecentFileRetriever>().SetIsEnabled(true);
        var retriever = test.Host.Services.GetRequiredService<CustomTitleRetreiver>();
        File.WriteAllText(retriever.GetLocalRulesFilePath(), "notepad\t^(.*) - Notepad$");
        DocumentInfo Read(string title) => retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = title, ProcessId = 3, WindowHandle = 9 });

        for (var i = 0; i < 7; i++)
            Assert.Equal("a.txt", Read("a.txt - Notepad").DocumentName);
        WriteJumpList("aaa", ("/docs/a.txt", DateTime.Now));
        Assert.Equal("/docs/a.txt", Read("a.txt - Notepad").DocumentName);

        for (var i = 0; i < 8; i++)
            Read("b.txt - Notepad");
        WriteJumpList("bbb", ("/docs/b.txt", DateTime.Now));
        Assert.Equal("b.txt", Read("b.txt - Notepad").DocumentName);
    }
}
