/*
 * Turns the plugin Configuration into indented JSON for export and backup, and imports such JSON
 * into the live Configuration instance. TryImport parses and migrates the incoming settings, then
 * backs up the current ones with TryBackup. It stops if that backup fails, so the current settings
 * are overwritten only after a copy of them has been written to disk. Both Try methods catch every
 * exception and report the outcome through their return value and out text.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ZeroTweaks.Modules;

public static class ConfigurationTransferService
{
    public static string Export(Configuration configuration)
    {
        return JsonConvert.SerializeObject(configuration, Formatting.Indented);
    }

    public static bool TryBackup(Configuration configuration, string reason, out string backupPath)
    {
        backupPath = string.Empty;

        try
        {
            var backupDirectory = Path.Combine(Plugin.PluginInterface.GetPluginConfigDirectory(), "backups");
            Directory.CreateDirectory(backupDirectory);

            // Any character other than a letter, digit, '-' or '_' becomes '-', so "before
            // import!" becomes before-import-. An empty or blank reason becomes backup.
            var safeReason = string.IsNullOrWhiteSpace(reason)
                ? "backup"
                : new string(reason.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-').ToArray());
            backupPath = Path.Combine(
                backupDirectory,
                $"config-v{configuration.Version}-{safeReason}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}.json");

            File.WriteAllText(backupPath, Export(configuration));
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.Warning(exception, "Could not create a ZeroTweaks configuration backup.");
            return false;
        }
    }

    public static bool TryImport(string json, Configuration target, out string status)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                status = "The clipboard does not contain configuration JSON.";
                return false;
            }

            // Malformed JSON throws here and ends in the catch below. The literal null
            // deserializes to null and takes the branch that follows.
            var importedConfiguration = JsonConvert.DeserializeObject<Configuration>(json);
            if (importedConfiguration == null)
            {
                status = "The configuration JSON is empty or invalid.";
                return false;
            }

            // The imported copy is migrated before the current settings are touched, so a failure
            // at this point leaves target unchanged.
            importedConfiguration.Migrate();

            if (!TryBackup(target, "before-import", out var backupPath))
            {
                status = "Import stopped because the current configuration could not be backed up.";
                return false;
            }

            // Copying through a JSON round-trip keeps the existing target instance, so code
            // holding a reference to it sees the new values. Lists are replaced, not appended to.
            JsonConvert.PopulateObject(Export(importedConfiguration), target,
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            // The live instance is migrated again after it has been filled, and then saved.
            target.Migrate();
            target.Save();
            status = $"Configuration imported. Previous settings: {backupPath}";
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.Warning(exception, "Could not import ZeroTweaks configuration JSON.");
            status = "Import failed: " + exception.Message;
            return false;
        }
    }
}
