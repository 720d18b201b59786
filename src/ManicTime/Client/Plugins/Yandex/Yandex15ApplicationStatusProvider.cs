using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Diagnostics.CodeAnalysis;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.Yandex
{
    public class Yandex15ApplicationStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            if (!ProcessMatcher.IsYandexProcess(process.ProcessName, process.Product, process.ProductMajorPart))
            {
                return null;
            }
            return IsTitleWithoutSuffix(windowHandle) ? ApplicationStatus.Away : ApplicationStatus.Active;
        }

        private static bool IsTitleWithoutSuffix(nint windowHandle)
        {
            AutomationElement automationElement = AutomationElement.FromHandle(windowHandle);
            if (automationElement == null || string.IsNullOrEmpty(automationElement.Current.Name))
            {
                return false;
            }

            return !automationElement.Current.Name.EndsWith(StringResources.GetStringResource(19269), StringComparison.OrdinalIgnoreCase);
        }
    }
}
