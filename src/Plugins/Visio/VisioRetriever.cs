/*
 * Reads the active window caption from the running "Visio.Application" COM object and returns it
 * as document info for processes named VISIO. Each successful result is cached by window title.
 * When the COM server rejects a call as busy, the cached entry for that title is returned instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.Visio;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.UntilProcessExists)]
public class VisioRetriever : DocumentRetreiverBase
{
   const string visioProcessName = "VISIO";
   /// <summary>
   /// This is the HRESULT for a busy server that rejects the call. It is compared as uint because
   /// ErrorCode is a signed int.
   /// </summary>
   const uint rpcServerCallRetryLater = 0x8001010A;
   /// <summary>
   /// Keyed by window title, and entries are never removed.
   /// </summary>
   readonly Dictionary<string, DocumentInfo> documentInfosCache = [];

   protected override bool CheckForProcess(ApplicationInfo application)
   {
      return string.Equals(application.ProcessName, visioProcessName, StringComparison.OrdinalIgnoreCase);
   }

   protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
   {
      try
      {
         var documentInfo = HandleRequest();
         if (documentInfo != null)
         {
            documentInfosCache[application.WindowTitle] = documentInfo;
         }
         return documentInfo;
      }
      catch (COMException ex) when ((uint)ex.ErrorCode == rpcServerCallRetryLater)
      {
         // Only the busy error falls back. A title never cached yields null, and other exceptions
         // propagate.
         return documentInfosCache.TryGetValue(application.WindowTitle, out var cached) ? cached : null;
      }
   }

   DocumentInfo? HandleRequest()
   {
      dynamic? visio = null;
      try
      {
         visio = MarshalEx.GetActiveObject("Visio.Application");
         dynamic? activeWindow = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(visio).ActiveWindow;
         dynamic? fullName = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(activeWindow).Caption;
         // A null or empty caption means there is no document window to report.
         if (string.IsNullOrEmpty(fullName))
         {
            return null;
         }

         // GetFileName keeps the text after the last separator, so C:\Plans\a.vsdx gives a.vsdx.
         return new DocumentInfo
         {
            DocumentGroupName = Path.GetFileName(fullName),
            DocumentName = fullName,
            DocumentType = "visio"
         };
      }
      finally
      {
         if (visio != null)
         {
            // Runs even after an exception, so no COM reference is held between requests.
            Marshal.FinalReleaseComObject(visio);
         }
      }
   }
}
