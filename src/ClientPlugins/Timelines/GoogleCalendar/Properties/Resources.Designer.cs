namespace ClientPlugins.Timelines.GoogleCalendar.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("ClientPlugins.Timelines.GoogleCalendar.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture { get; set; }
        
        internal static string ApplicationName => ResourceManager.GetString("ApplicationName", Culture);
        
        internal static string ClientId => ResourceManager.GetString("ClientId", Culture);
        
        internal static string ClientSecret => ResourceManager.GetString("ClientSecret", Culture);
        
        internal static string DefaultTimelineTitle => ResourceManager.GetString("DefaultTimelineTitle", Culture);
        
        internal static string ErrorMinimumOneCalendar => ResourceManager.GetString("ErrorMinimumOneCalendar", Culture);
        
        internal static string IncorrectClientSecretFile => ResourceManager.GetString("IncorrectClientSecretFile", Culture);
        
        internal static string TitleText => ResourceManager.GetString("TitleText", Culture);
    }
}
