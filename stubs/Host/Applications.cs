// Plain stand-ins for the COM applications that the document trackers and the Outlook calendar ask for. There is
// no COM here: MarshalEx.GetActiveObject finds these classes by their ProgId. The open Inventor document and the
// active Visio window's caption come from INVENTOR_ACTIVE_DOCUMENT and VISIO_ACTIVE_WINDOW_CAPTION.
using System.Runtime.InteropServices;

namespace Inventor
{
    [ProgId("Inventor.Application")]
    public class Application
    {
        public Document ActiveDocument { get; } = new(Environment.GetEnvironmentVariable("INVENTOR_ACTIVE_DOCUMENT"));
    }

    public class Document(string fullFileName)
    {
        public string FullFileName { get; } = fullFileName;
    }
}

namespace Visio
{
    [ProgId("Visio.Application")]
    public class Application
    {
        public Window ActiveWindow { get; } = new(Environment.GetEnvironmentVariable("VISIO_ACTIVE_WINDOW_CAPTION"));
    }

    public class Window(string caption)
    {
        public string Caption { get; } = caption;
    }
}

namespace Outlook
{
    /// <summary>The importer reads a hidden string before it names any member, so none is here.</summary>
    [ProgId("Outlook.Application")]
    public class Application
    {
    }
}

namespace Plugins
{
    /// <summary>
    /// Stand-in for the COM runtime's release of objects, which this platform refuses: the document trackers in the
    /// Plugins namespaces release what GetActiveObject gave them here. A stand-in application holds nothing to release.
    /// </summary>
    public static class Marshal
    {
        public static int FinalReleaseComObject(object o) => 0;

        public static int ReleaseComObject(object o) => 0;
    }
}
