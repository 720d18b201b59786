using Example;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Tests;

/// <summary>The plug-ins as the example host joins them, over a fresh content folder.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(TextWriter errors = null)
    {
        ContentDir = Directory.CreateTempSubdirectory("plugins-test-").FullName;
        Directory.CreateDirectory(Path.Combine(ContentDir, "content"));
        Host = new ExampleHost(new PluginContext { Spec = "Tests", ContentDir = Path.Combine(ContentDir, "content"), AssemblyDir = ContentDir }, errors ?? TextWriter.Null);
    }

    public string ContentDir { get; }
    public ExampleHost Host { get; }

    public void Dispose() => Directory.Delete(ContentDir, true);
}
