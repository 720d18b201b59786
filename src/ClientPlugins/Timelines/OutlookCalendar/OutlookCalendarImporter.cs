/*
 * Reads appointments from Outlook through late-bound COM reflection and turns them into Activity
 * objects, each assigned a Group, for the window from..to. It can also list Outlook's calendar
 * folders for selection. GetEvents connects to a running Outlook instance, or starts one, and
 * builds an OutlookGroups list from the Outlook categories. It then walks each requested calendar
 * folder, filtering items to the window and turning each kept item into an activity. OutlookGroups
 * carries one default group per calendar, and SetDefaultGroup must run before GetGroup. Every COM
 * object obtained is released with Marshal.ReleaseComObject once it is no longer needed.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Common.Win32.COM;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Group list made from Outlook categories, plus a single default group that is swapped for
    /// each calendar being read.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        public Group DefaultGroup { get; private set; }

        /// <summary>
        /// Removes the previous default before adding the new one, so the list holds at most one
        /// calendar default at a time. On the first call DefaultGroup is null, nothing matches it,
        /// and only the add happens.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(DefaultGroup))
            {
                this.Remove(DefaultGroup);
            }
            DefaultGroup = defaultGroup;
            this.Add(DefaultGroup);
        }

        /// <summary>
        /// Maps an Outlook category color index to a packed color through ColorHelper. Indexes 0 to
        /// 25 each have a fixed RGB triple. Any other value throws ArgumentOutOfRangeException,
        /// which escapes GetEvents' category loop because only COMException is caught there.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // http://msdn.microsoft.com/en-us/library/bb208194(v=office.14).aspx
            switch (outlookColor)
            {
                /* Microsoft Outlook categories colors :
                    None
                    Red Category
                    Orange Category
                    Peach Category
                    Yellow Category
                    Green Category
                    Teal Category
                    Olive Category
                    Blue Category
                    Purple Category
                    Maroon Category
                    Steel Category
                    Dark Steel Category
                    Gray Category
                    Dark Gray Category
                    Black Category
                    Dark Red Category
                    Dark Orange Category
                    Dark Peach Category
                    Dark Yellow Category
                    Dark Green Category
                    Dark Teal Category
                    Dark Olive Category
                    Dark Blue Category
                    Dark Purple Category
                    Dark Maroon Category
                 */
                case 0: return ColorHelper.RgbValuesToColor(252, 161, 163); // None
                case 1: return ColorHelper.RgbValuesToColor(255, 224, 183); // Red Category
                case 2: return ColorHelper.RgbValuesToColor(255, 178, 122); // Orange Category
                case 3: return ColorHelper.RgbValuesToColor(255, 227, 148); // Peach Category
                case 4: return ColorHelper.RgbValuesToColor(255, 251, 146); // Yellow Category
                case 5: return ColorHelper.RgbValuesToColor(220, 255, 145); // Green Category
                case 6: return ColorHelper.RgbValuesToColor(147, 255, 145); // Teal Category
                case 7: return ColorHelper.RgbValuesToColor(161, 255, 211); // Olive Category
                case 8: return ColorHelper.RgbValuesToColor(145, 255, 255); // Blue Category
                case 9: return ColorHelper.RgbValuesToColor(178, 229, 255); // Purple Category
                case 10: return ColorHelper.RgbValuesToColor(165, 171, 255); // Maroon Category
                case 11: return ColorHelper.RgbValuesToColor(186, 147, 255); // Steel Category
                case 12: return ColorHelper.RgbValuesToColor(219, 162, 255); // Dark Steel Category
                case 13: return ColorHelper.RgbValuesToColor(255, 145, 255); // Gray Category
                case 14: return ColorHelper.RgbValuesToColor(254, 148, 194); // Dark Gray Category
                case 15: return ColorHelper.RgbValuesToColor(192, 192, 192); // Black Category
                case 16: return ColorHelper.RgbValuesToColor(180, 180, 180); // Dark Red Category
                case 17: return ColorHelper.RgbValuesToColor(163, 161, 253); // Dark Orange Category
                case 18: return ColorHelper.RgbValuesToColor(170, 232, 152); // Dark Peach Category
                case 19: return ColorHelper.RgbValuesToColor(200, 255, 183); // Dark Yellow Category
                case 20: return ColorHelper.RgbValuesToColor(148, 192, 161); // Dark Green Category
                case 21: return ColorHelper.RgbValuesToColor(148, 167, 174); // Dark Teal Category
                case 22: return ColorHelper.RgbValuesToColor(170, 199, 209); // Dark Olive Category
                case 23: return ColorHelper.RgbValuesToColor(163, 209, 253); // Dark Blue Category
                case 24: return ColorHelper.RgbValuesToColor(184, 186, 255); // Dark Purple Category
                case 25: return ColorHelper.RgbValuesToColor(253, 190, 255); // Dark Maroon Category
                // Values outside 0..25 are rejected rather than given a fallback color.
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Picks the group for an item's semicolon-separated category string. It throws if no
        /// default group has been set yet.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception($"{nameof(DefaultGroup)} is null");
            }

            // Items without categories fall back to the current calendar's default group.
            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            // Only the first non-empty category is used. For example "Work; Travel" gives "Work".
            // A string made only of separators leaves no entries, so First throws.
            var categoryName = categories.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).First().Trim();

            // The match is exact and case-sensitive on DisplayName. The default group is in the
            // list too, so a category that equals the calendar name resolves to it.
            var group = this.FirstOrDefault(g => g.DisplayName == categoryName);

            return group ?? DefaultGroup;
        }
    }

    public static class OutlookCalendarImporter
    {

        /// <summary>
        /// Returns the activities from every calendar in outlookCalendars, clipped to from..to.
        /// When useCategories is true, groups come from Outlook categories; otherwise each distinct
        /// subject gets its own group. getNewGroup and getNewActivity supply the empty instances
        /// that are filled in.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object application = null;
            try
            {
                try
                {
                    try
                    {
                        // The first attempt attaches to an Outlook instance that is already
                        // running.
                        application = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        // Only a FileNotFoundException whose message mentions the COM class
                        // factory is logged and retried once. Any other such exception propagates.
                        if (!ex.Message.Contains("Retrieving the COM class factory"))
                        {
                            throw;
                        }
                        ApplicationLog.WriteError(ex);
                        application = MarshalEx.GetActiveObject("Outlook.Application"); // retry
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    application = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }
                var session = application.GetType().InvokeMember(StringResources.GetStringResource(16449), BindingFlags.GetProperty, null, application, new object[0]);

                var events = new List<Activity>();

                var groups = new OutlookGroups();
                var ns = application.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, application, new object[] { "MAPI" });
                // Categories are read only to seed the group list. A COMException here is ignored,
                // and items then fall back to the calendar default group.
                try
                {
                    var outlookCategories = (System.Collections.IEnumerable)ns.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, ns, new object[0]);
                    foreach (object category in outlookCategories)
                    {
                        var g = getNewGroup();

                        g.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, category, new object[0]));
                        g.DisplayName = category.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, category, new object[0]).ToString();
                        g.DisplayKey = g.DisplayName;
                        g.SourceId = g.DisplayName;
                        // Each category group uses its name as display name, display key and
                        // source id, so GetGroup can find it by name.
                        groups.Add(g);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookCategories);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
                // Outlook Restrict filter for items that start at or before to and end at or after
                // from, with dates in the current culture's "g" format. For a window of 9:00 to
                // 17:00, an item from 8:00 to 9:30 passes the filter.
                var filter = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";
                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A calendar with no id is opened through the namespace. Otherwise the folder
                    // is looked up by id on the session object.
                    var folder = outlookCalendar.OutlookCalendarId == null ? 
                        ns.GetType().InvokeMember(StringResources.GetStringResource(17297), BindingFlags.InvokeMethod, null, ns, new object[] { ResourceTables.GetInt(76) }) : 
                        session.GetType().InvokeMember("GetFolderFromID", BindingFlags.InvokeMethod, null, session, new object[] { outlookCalendar.OutlookCalendarId });

                    var folderItems = folder.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, folder, null);

                    folderItems.GetType().InvokeMember(StringResources.GetStringResource(17362), BindingFlags.InvokeMethod, null, folderItems, new object[] { StringResources.GetStringResource(17369), false });

                    // IncludeRecurrences is set before Restrict so recurring appointments are
                    // expanded into individual occurrences in the filtered collection.
                    folderItems.GetType().InvokeMember("IncludeRecurrences", BindingFlags.SetProperty, null, folderItems, new object[] { true });

                    var restrictedItems = folderItems.GetType().InvokeMember("Restrict", BindingFlags.InvokeMethod, null, folderItems, new object[] { filter });

                    var item = restrictedItems.GetType().InvokeMember(StringResources.GetStringResource(17355), BindingFlags.InvokeMethod, null, restrictedItems, null);

                    // Each calendar gets its own default group, colored and named from the
                    // calendar settings, with the calendar id as SourceId (null for the calendar
                    // opened without an id).
                    var group = getNewGroup();
                    group.Color = outlookCalendar.Color;
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    groups.SetDefaultGroup(group);

                    // The subject-to-group cache is rebuilt for every calendar, so the same
                    // subject in two calendars yields two separate groups.
                    var cachedGroups = new Dictionary<string, Group>();

                    while (item != null)
                    {
                        var start = (DateTime)item.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, item, null);
                        var end = (DateTime)item.GetType().InvokeMember("End", BindingFlags.GetProperty, null, item, null);
                        var allDayEvent = (bool)item.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, item, null);

                        // A timed item is kept only if it overlaps the window and has positive
                        // length. An item where start equals end is skipped.
                        var isInRange = !allDayEvent && start <= to && end >= from && start < end;
                        // Items outside the range are skipped, except all-day items whose
                        // unshifted start is not after the window's shifted start date. Those
                        // all-day items are kept.
                        if (!isInRange && (!allDayEvent || DateTimeHelper.FromUnshiftedDateTime(start) > from.AsStartDate(dayStartShift)))
                        {
                            // The item is released before GetNext fetches the following item,
                            // which keeps only one item reference held at a time.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                            item = restrictedItems.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, restrictedItems, null);
                            continue;
                        }

                        var name = item.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, item, null).ToString();
                        var details = item.GetType().InvokeMember(StringResources.GetStringResource(17172), BindingFlags.GetProperty, null, item, null).ToString();
                        var location = item.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, item, null).ToString();
                        var sourceId = item.GetType().InvokeMember(StringResources.GetStringResource(17182), BindingFlags.GetProperty, null, item, null).ToString();
                        var body = item.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, item, null).ToString();

                        var a = getNewActivity();
                        a.SourceId = sourceId;
                        // The location, when present, is appended after a comma, followed by a
                        // resource suffix.
                        a.DisplayName = name + (string.IsNullOrEmpty(location) ? "" : ", " + location + StringResources.GetStringResource(17195));

                        var categories = item.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, item, null).ToString();
                        if (useCategories)
                        {
                            a.Group = groups.GetGroup(categories);
                        }
                        else
                        {
                            var groupName = name;

                            // The cache key is the lowercased subject, while the group keeps the
                            // casing of the first subject seen. For example "Standup" followed by
                            // "standup" share one group shown as "Standup".
                            if (!cachedGroups.ContainsKey(groupName.ToLower())) // Important: Lowercase because of the case-insensitive outlook events
                            {
                                var g = getNewGroup();
                                g.DisplayName = groupName;
                                g.DisplayKey = g.DisplayName;
                                g.Color = RandomColorGenerator.GetRandomColor(groupName);
                                g.SourceId = groupName;
                                cachedGroups.Add(groupName.ToLower(), g);
                            }
                            a.Group = cachedGroups[groupName.ToLower()];
                        }

                        // Combines the two texts into four cases: both empty gives "", only body
                        // gives body, only details gives prefix plus details, and both give prefix
                        // plus details, a newline and body.
                        a.TooltipDescription = (string.IsNullOrEmpty(details) && string.IsNullOrEmpty(body)) ?
                            "" :
                            (string.IsNullOrEmpty(details)) ? body :
                            (string.IsNullOrEmpty(body)) ? StringResources.GetStringResource(17197) + details : StringResources.GetStringResource(17197) + details + Environment.NewLine + body;
                        // DetailsDescription is computed from the combined text before the next
                        // line overwrites TooltipDescription, so the two lines must stay in this
                        // order.
                        a.DetailsDescription = a.DisplayName.GetPluginDetailsDescription(a.TooltipDescription);
                        a.TooltipDescription = a.DisplayName.GetPluginTooltipDescription(a.TooltipDescription);


                        if (!allDayEvent)
                        {
                            // Timed items are clipped to the window. An item from 8:00 to 9:30 in
                            // a 9:00 to 17:00 window becomes 9:00 to 9:30.
                            a.StartTime = from > start ? from : start;
                            a.EndTime = to < end ? to : end;
                        }
                        else
                        {
                            // All-day items span the whole window and are marked inactive.
                            a.StartTime = from;
                            a.EndTime = to;
                            a.IsActive = false;
                        }
                        events.Add(a);

                        System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                        item = restrictedItems.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, restrictedItems, null);
                    }
                    // The per-calendar collections are released in reverse order of acquisition
                    // once iteration ends.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(restrictedItems);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folderItems);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
                return events.ToArray();
            }
            finally
            {
                // The application object is released even when reading fails. It stays null only
                // if both attach and create failed.
                if (application != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(application);
                }
            }
        }

        /// <summary>
        /// Lists the calendar folders across all stores for the user to pick from. It always
        /// creates Outlook from its ProgID and throws InvalidOperationException when that ProgID is
        /// not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            var outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType == null)
            {
                throw new InvalidOperationException(nameof(outlookType) + " cannot be null.");
            }
            var outlookObj = Activator.CreateInstance(outlookType);
            try
            {
                var ns = outlookObj.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlookObj, new object[] { "MAPI" });
                var nsFolders = ns.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, ns, null);
                var outlookCalendarFolders = new List<OutlookCalendarFolder>();
                // The walk starts at the namespace's top-level folders with level 1 and an empty
                // name prefix.
                GetMAPIFolders(outlookCalendarFolders, "", nsFolders, 1);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(nsFolders);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
                return outlookCalendarFolders;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookObj);
            }
        }

        /// <summary>
        /// Appends calendar folders under subFolders to the list, naming each by its slash-joined
        /// path. It descends into a folder's children when that folder is a calendar, or when it
        /// sits at level 1, the top level.
        /// </summary>
        private static void GetMAPIFolders(List<OutlookCalendarFolder> outlookCalendarFolders, string rootNameBase, object subFolders, int subLevel)
        {
            object folder = subFolders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, subFolders, null);
            while (folder != null)
            {
                try
                {
                    var defaultItemType = folder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, folder, null);
                    var name = folder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, folder, null);
                    // DefaultItemType 1 is Outlook's appointment item type, which marks a calendar
                    // folder.
                    if ((int)defaultItemType == 1)
                    {
                        var storeId = folder.GetType().InvokeMember("StoreID", BindingFlags.GetProperty, null, folder, null);
                        // The id stored is the folder's StoreID property. The name is prefixed
                        // with the parent path, as in "Mailbox/Calendar".
                        outlookCalendarFolders.Add(new OutlookCalendarFolder
                        {                            
                            Name = (string.IsNullOrEmpty(rootNameBase)) ? name.ToString() : (rootNameBase + "/" + (name == null ? "" : name.ToString())),
                            Id = storeId.ToString()
                        });
                    }

                    var subFoldersNext = folder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, folder, null);
                    // Example walk: "Mailbox" at level 1 is descended. "Mailbox/Calendar" at level
                    // 2 is added and descended. "Mailbox/Inbox" at level 2 is neither added nor
                    // descended.
                    if ((int)defaultItemType == 1 || subLevel <= 1)
                    {
                        GetMAPIFolders(outlookCalendarFolders, (string.IsNullOrEmpty(rootNameBase)) ? name.ToString() : (rootNameBase + "/" + (name == null ? "" : name.ToString())), subFoldersNext, subLevel + 1);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(subFoldersNext);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                    // Advancing in finally keeps the loop moving even after a folder throws, and
                    // releasing the folder first avoids holding it while the walk goes on.
                    folder = subFolders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, subFolders, null);
                }
            }
        }


    }
}
