// Stand-in for the host's COM helpers. There is no COM here: an application "is running" when a loaded class carries
// its ProgId (the stand-ins for Inventor, Visio and Outlook), and its members are read through reflection.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                var type = types.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                if (type != null)
                    return Activator.CreateInstance(type);
            }
            throw new COMException("Operation unavailable: " + progId + " is not running.", MK_E_UNAVAILABLE);
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsReflectionDynamicWrapper(object target) => new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
