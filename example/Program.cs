using System.Globalization;
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

// example [--content DIR] [--assembly DIR] document | status | dayview TIMELINE.json FROM TO | activities TIMELINE.json FROM TO
var arguments = args.ToList();
string Option(string name, string variable, string fallback)
{
    var index = arguments.IndexOf(name);
    if (index < 0)
        return Environment.GetEnvironmentVariable(variable) ?? fallback;
    var value = arguments[index + 1];
    arguments.RemoveRange(index, 2);
    return value;
}

var context = new PluginContext
{
    Spec = "Example",
    ContentDir = Path.GetFullPath(Option("--content", "PLUGINS_CONTENT_DIR", "content")),
    AssemblyDir = Path.GetFullPath(Option("--assembly", "PLUGINS_ASSEMBLY_DIR", AppContext.BaseDirectory)),
};
if (arguments.Count == 0)
{
    Console.Error.WriteLine("usage: example [--content DIR] [--assembly DIR] document | status | dayview TIMELINE.json FROM TO | activities TIMELINE.json FROM TO");
    return 2;
}

var host = new ExampleHost(context, Console.Out);
switch (arguments[0])
{
    case "document":
        foreach (var (line, application) in ReadWindows())
            foreach (var retriever in host.Services.GetServices<IDocumentRetreiver>())
                Report(line, retriever, () => retriever.GetDocument(application) is { } document
                    ? $"{document.DocumentGroupName}\t{document.DocumentName}\t{document.DocumentType}"
                    : null);
        return 0;
    case "status":
        foreach (var (line, application) in ReadWindows())
            foreach (var provider in host.Services.GetServices<IApplicationStatusProvider>())
                Report(line, provider, () => provider.GetApplicationStatus(
                    new ActiveProcess { ProcessName = application.ProcessName, Product = application.Product, ProductMajorPart = application.ProductMajorPart },
                    application.WindowHandle)?.ToString());
        return 0;
    case "dayview" or "activities" when arguments.Count == 4:
        var timeline = host.LoadTimeline(File.ReadAllText(arguments[1]));
        var from = DateTime.Parse(arguments[2], CultureInfo.InvariantCulture);
        var to = DateTime.Parse(arguments[3], CultureInfo.InvariantCulture);
        try
        {
            Print(arguments[0] == "dayview" ? host.LoadDayView(timeline, from, to) : host.FetchActivities(timeline, from, to));
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ExampleHost.Describe(ex));
            return 1;
        }
    default:
        Console.Error.WriteLine("unknown command: " + string.Join(" ", arguments));
        return 2;
}

static void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities.OrderBy(a => a.StartTime))
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm}\t{activity.EndTime:yyyy-MM-dd HH:mm}\t{activity.Group?.DisplayName}\t{activity.DisplayName}{(activity.IsActive ? "" : "\tinactive")}");
}

static IEnumerable<(string line, ApplicationInfo application)> ReadWindows()
{
    for (string line; (line = Console.ReadLine()) != null;)
    {
        if (line.Trim().Length == 0)
            continue;
        var parts = line.Split('\t');
        string Part(int index) => parts.Length > index && parts[index].Length > 0 ? parts[index] : null;
        yield return (line, new ApplicationInfo
        {
            ProcessName = Part(0),
            WindowTitle = Part(1) ?? "",
            ProcessId = Part(2) is { } id ? int.Parse(id) : null,
            WindowHandle = Part(3) is { } handle ? nint.Parse(handle) : 0,
            Product = Part(4) ?? "",
            ProductMajorPart = Part(5) is { } major ? int.Parse(major) : null,
        });
    }
}

static void Report(string line, object source, Func<string> ask)
{
    string answer;
    try
    {
        answer = ask();
    }
    catch (Exception ex)
    {
        answer = "error: " + ExampleHost.Describe(ex);
    }
    if (answer != null)
        Console.WriteLine($"{line.Split('\t')[0]}\t{source.GetType().Name}\t{answer}");
}
