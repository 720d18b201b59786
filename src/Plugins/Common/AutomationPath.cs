using System;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common
{
    public interface IAutomationDocumentRetreiver
    {
        DocumentInfo? GetDocumentFromProcess(nint windowHandle);

        bool TestRules(nint windowHandle);
    }

    /// <summary>
    /// One step down the automation tree: a child of the given control type.
    /// </summary>
    public class AutomationNodeRule
    {
        public AutomationNodeRule(ControlType controlType)
        {
            ControlType = controlType;
        }

        public ControlType ControlType { get; }
    }

    /// <summary>
    /// Follows the rules' control types down from the window's automation element and reads the URL of the element where the path ends.
    /// </summary>
    public class AutomationPath
    {
        private readonly AutomationNodeRule[] rules;
        private readonly ILogger logger;
        private readonly bool firstMatchOnly;
        private readonly AutomationUrlRetreiverHelper urlHelper = new AutomationUrlRetreiverHelper();

        /// <param name="firstMatchOnly">Follow only the first child that matches each rule, rather than every matching child.</param>
        public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool firstMatchOnly)
        {
            this.rules = rules;
            this.logger = logger;
            this.firstMatchOnly = firstMatchOnly;
        }

        public Uri? GetUrlValue(nint windowHandle)
        {
            try
            {
                var element = AutomationElement.FromHandle(windowHandle);
                var end = element == null ? null : Follow(element, 0);
                return end == null ? null : urlHelper.GetUrl(end.Current.Name);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Reading the URL of window {WindowHandle} failed.", windowHandle);
                return null;
            }
        }

        private AutomationElement? Follow(AutomationElement element, int ruleIndex)
        {
            if (ruleIndex == rules.Length)
                return element;

            var matches = element.Children.Where(child => child.Current.ControlType == rules[ruleIndex].ControlType);
            foreach (var child in firstMatchOnly ? matches.Take(1) : matches)
            {
                var end = Follow(child, ruleIndex + 1);
                if (end != null)
                    return end;
            }
            return null;
        }
    }

    public class AutomationUrlRetreiverHelper
    {
        /// <summary>
        /// The address shown in a browser's address bar as a URL; an address without a scheme is taken as http.
        /// </summary>
        public Uri? GetUrl(string? address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return null;
            address = address.Trim();
            if (!address.Contains("://"))
                address = "http://" + address;
            return Uri.TryCreate(address, UriKind.Absolute, out var url) ? url : null;
        }
    }
}
