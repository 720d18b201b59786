/*
 * Prepares the custom-title plugin when it is constructed. It first applies the current settings
 * to the jump-list retriever. It then moves any rules file left in the data directory to the
 * retriever's local rules path, and writes a default rules file there if none exists. Finally it
 * subscribes to later settings changes. File errors are logged rather than thrown, and Dispose
 * releases the subscription and the retriever.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _subscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;

        var snapshot = appSettings.GetSnapshot();
        // The current snapshot is applied directly, so the retriever is configured before any
        // change notification arrives.
        OnSettingsChanged(snapshot);
        // Migration runs before OnRulesChanged, so a default file is written only when no rules
        // file was moved in.
        MigratePluginsFilesFromDataDirToGlobal(
            Path.Combine(snapshot.DataDir(), "Plugins.CustomTitle", "CustomTitle.Mapping.txt"),
            _customTitleRetreiver.GetLocalRulesFilePath());

        OnRulesChanged(_customTitleRetreiver.GetLocalRulesFilePath());
        _subscription = appSettings.SafeSubscribe(OnSettingsChanged);
    }

    private void OnSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        // A missing setting comes back as null, and GetValueOrDefault turns it into false, which
        // disables recent documents.
        var enableRecentDocuments = snapshot.Get<bool?>(StringResources.GetStringResource(24854));
        
        _jumpListRecentFileRetriever.SetIsEnabled(enableRecentDocuments.GetValueOrDefault());
    }

    private void MigratePluginsFilesFromDataDirToGlobal(
        string dataDirRulesFilePath,
        string targetRulesFilePath)
    {
        try
        {
            if (!File.Exists(dataDirRulesFilePath))
                return;

            // An old file that still holds the default text has nothing worth keeping, so it is
            // deleted instead of moved.
            if (File.ReadAllText(dataDirRulesFilePath) == Resource.DefaultString)
            {
                File.Delete(dataDirRulesFilePath);
                return;
            }

            // An absent target takes the old file. A target holding the default text is replaced.
            // A customized target is left alone, and the old file stays where it is.
            if (!File.Exists(targetRulesFilePath))
            {
                EnsureDirectoryExists(targetRulesFilePath);
                File.Move(dataDirRulesFilePath, targetRulesFilePath);
            }
            else if (File.ReadAllText(targetRulesFilePath) == Resource.DefaultString)
            {
                File.Delete(targetRulesFilePath);
                File.Move(dataDirRulesFilePath, targetRulesFilePath);
            }
        }
        catch (Exception exception)
        {
            // Errors are swallowed, so a failed migration does not stop the plugin from being
            // constructed.
            ApplicationLog.WriteError(exception);
        }
    }

    private void OnRulesChanged(string rulesFilePath)
    {
        try
        {
            // An existing rules file is never overwritten; only a missing one gets the default
            // text.
            if (!File.Exists(rulesFilePath))
            {
                EnsureDirectoryExists(rulesFilePath);
                File.WriteAllText(rulesFilePath, Resource.DefaultString);
                ApplicationLog.WriteInfo(StringResources.GetStringResource(24878), rulesFilePath);
            }
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }
    }

    private static void EnsureDirectoryExists(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // GetDirectoryName returns null for a root path, and that case skips directory creation.
        if (directory is not null && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);
    }

    public void Dispose()
    {
        _subscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
