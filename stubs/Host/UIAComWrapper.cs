// Plain stand-in for UIAComWrapper (Windows UI Automation), which no registry serves and which needs Windows: no
// window has an automation element here, so FromHandle finds none. Only the members that the parts call.
namespace UIAComWrapper
{
    public class ControlType
    {
        private ControlType(string programmaticName) => ProgrammaticName = programmaticName;

        public string ProgrammaticName { get; }

        public static readonly ControlType Custom = new("ControlType.Custom");
        public static readonly ControlType ToolBar = new("ControlType.ToolBar");
        public static readonly ControlType Group = new("ControlType.Group");
    }

    public class AutomationElement
    {
        public AutomationElementInformation Current { get; init; }

        public IReadOnlyList<AutomationElement> Children { get; init; } = [];

        public static AutomationElement FromHandle(nint windowHandle) => null;
    }

    public class AutomationElementInformation
    {
        public string Name { get; init; }

        public ControlType ControlType { get; init; }
    }
}
