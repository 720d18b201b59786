using ManicTime.Client.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using UIAComWrapper;
using Plugins.Common;

namespace ManicTime.Client.Plugins.Yandex
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Independent)]
    public class Yandex15UrlRetriever : IDocumentRetreiver
    {
        private readonly IAutomationDocumentRetreiver automationRetreiver;

        public Yandex15UrlRetriever(ILoggerFactory loggerFactory)
        {
            automationRetreiver = new AutomationYandexDocumentRetreiver(loggerFactory);
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (ProcessMatcher.IsYandexProcess(application.ProcessName, application.Product, application.ProductMajorPart))
            {
                var document = automationRetreiver.GetDocumentFromProcess(application.WindowHandle);
                if(document != null)
                {
                    return document;
                }
            }
            return null;
        }
    }

    public class AutomationYandexDocumentRetreiver : IAutomationDocumentRetreiver
    {
        private readonly AutomationUrlRetreiverHelper urlHelper;
        private readonly AutomationPath automationPath;
        private readonly ILogger<AutomationYandexDocumentRetreiver> logger;
        public AutomationYandexDocumentRetreiver(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<AutomationYandexDocumentRetreiver>();
            urlHelper = new AutomationUrlRetreiverHelper();

            automationPath = new AutomationPath(new[] {
                new AutomationNodeRule(UIAComWrapper.ControlType.Custom),
                new AutomationNodeRule(UIAComWrapper.ControlType.Custom),
                new AutomationNodeRule(UIAComWrapper.ControlType.Custom),
                new AutomationNodeRule(UIAComWrapper.ControlType.ToolBar),
                new AutomationNodeRule(UIAComWrapper.ControlType.Group),
            }, logger, true);
        }

        public DocumentInfo? GetDocumentFromProcess(nint windowHandle)
        {
            var url = automationPath.GetUrlValue(windowHandle);
            if (url != null)
            {
                return new DocumentInfo()
                {
                    DocumentGroupName = url.Host,
                    DocumentName = url.ToString(),
                    DocumentType = StringResources.GetStringResource(19304)
                };
            }
            return null;
        }

        public bool TestRules(nint windowHandle)
        {
            return true;
        }
    }
}
