/*
 * Holds the plugin's persisted settings as a serializable object that implements Dalamud's plugin
 * configuration interface, and Save writes the whole object back through the plugin interface.
 * Migrate brings settings loaded at an older Version up to date by running numbered steps in
 * ascending order, each setting the fields tied to that version and then raising Version. After
 * the steps it clamps the notification sound id and swaps null collections for empty ones. It then
 * normalizes the search options, presets and templates, and returns whether any step or the clamp
 * changed something.
 */
using Dalamud.Configuration;
using System;
using System.Collections.Generic;
using ZeroTweaks;
using ZeroTweaks.Modules;
using ZeroTweaks.UiBuilder;

namespace ZeroTweaks;

[Serializable]
public class Configuration : IPluginConfiguration
{
    public const string Endpoint = "https://api.openai.com/v1/chat/completions";
    public const string Model = "gpt-4o";
    /// <summary>
    /// Defaults to 16, the last step Migrate knows, so a freshly created configuration skips every
    /// step; a new step added to Migrate needs this default raised too, or new installs would run
    /// it.
    /// </summary>
    public int Version { get; set; } = 16;

    public string ApiKey { get; set; } = "";
    public string SystemPrompt { get; set; } = "You are a helpful assistant running inside a game plugin. Keep responses short and clear.";
    public bool RemoveLineBreaks { get; set; } = false;
    public bool ShowAdditionalInfo { get; set; } = false;
    public bool ShowPrompt { get; set; }
    /// <summary>
    /// Has no initializer, so it starts at 0, and no migration step assigns it.
    /// </summary>
    public int MaxTokens { get; set; }
    public bool EnableLootRollTracker { get; set; } = false;
    public bool LootWindowAutoOpen { get; set; } = true;
    public LootAutoOpenMode LootAutoOpenMode { get; set; } = LootAutoOpenMode.WhenItemAppears;
    public float LootWindowOpacity { get; set; } = 0.82f;
    public bool LootWindowAdaptiveOpacity { get; set; } = true;
    public bool LootWindowBackgroundBlur { get; set; } = true;
    public bool LootWindowShowTitleBar { get; set; } = true;
    public bool LootWindowCollapseCompletedDrops { get; set; } = true;
    public int LootCompletedCollapseDelaySeconds { get; set; } = 8;
    public int LootCompletedDropRetentionMinutes { get; set; } = 5;
    public int LootHistoryMaxDuties { get; set; } = 50;
    public bool LootWindowShowCountdown { get; set; } = true;
    public bool LootWindowAnimations { get; set; } = true;
    public LootDisplayMode LootDisplayMode { get; set; }
    public bool LootWindowReducedMotion { get; set; } = false;
    public bool EnablePartyFinderGilScanner { get; set; } = false;
    public bool PartyFinderGilNotifications { get; set; } = true;
    public bool PartyFinderGilNotificationSound { get; set; } = false;
    /// <summary>
    /// Step 9 derives this from the older boolean, and Migrate clamps it to 0–16 on every call.
    /// </summary>
    public int PartyFinderGilNotificationSoundId { get; set; }
    public int PartyFinderGilMinimumReward { get; set; } = 0;
    public PartyFinderListingOpenMode PartyFinderGilOpenMode { get; set; }
    public PartyFinderSearchOptions PartyFinderSearch { get; set; } = new();
    public bool EnablePartyFinderSearch { get; set; } = false;
    public bool PartyFinderSearchDebugLogging { get; set; } = false;
    public bool PartyFinderSearchDebugAnonymize { get; set; } = true;
    public bool PartyFinderSearchShowRejected { get; set; } = true;
    public List<PartyFinderSearchPreset> PartyFinderSearchPresets { get; set; } = new();
    public List<PartyFinderTemplate> PartyFinderTemplates { get; set; } = new();
    public ZeroTweaksVisualTheme VisualTheme { get; set; }
    public bool ShowDtrBarEntry { get; set; } = false;
    public bool DtrShowLabel { get; set; } = true;
    public bool DtrShowPartyFinderMatches { get; set; } = true;
    public bool DtrShowPartyFinderSearchMatches { get; set; } = true;
    public bool DtrShowActiveLoot { get; set; } = true;
    public bool DtrShowEnabledModules { get; set; } = false;
    public bool DtrUseStatusColors { get; set; } = true;
    public bool DtrRightClickQuickMenu { get; set; } = true;
    public DtrClickAction DtrClickAction { get; set; }
    public List<UiBuilderProject> UiBuilderProjects { get; set; } = new();
    public List<UiBuilderElementTemplate> UiBuilderTemplates { get; set; } = new();
    public bool EnableMareModule { get; set; }
    public Dictionary<string, bool> DisabledContentTypes { get; set; } = new();

    public void Save()
    {
        // Persists the whole object, Version included, so the next load skips the migration steps
        // already applied.
        Plugin.PluginInterface.SavePluginConfig(this);
    }

    public bool Migrate()
    {
        // Set by any step that runs and by the sound id clamp; the null guards and Normalize calls
        // at the end never set it.
        var changed = false;

        // The steps are separate ifs, not else-if, so one call runs every step above the stored
        // version in order; for example, stored Version 9 runs steps 10 through 16 and finishes at
        // 16.
        if (Version < 2)
        {
            // Settings older than version 2 only had the on/off flag, so it is mapped onto the new
            // mode: true becomes WhenPlayerRolls and false becomes Never, not the
            // WhenItemAppears default new installs get.
            LootAutoOpenMode = LootWindowAutoOpen ? LootAutoOpenMode.WhenPlayerRolls : LootAutoOpenMode.Never;
            LootCompletedCollapseDelaySeconds = 8;
            LootWindowShowCountdown = true;
            LootWindowAnimations = true;
            Version = 2;
            changed = true;
        }

        if (Version < 3)
        {
            // Replaces only a null list with an empty one; an existing list with projects is kept
            // as is.
            UiBuilderProjects ??= new List<UiBuilderProject>();
            Version = 3;
            changed = true;
        }

        if (Version < 4)
        {
            PartyFinderGilNotifications = true;
            PartyFinderGilMinimumReward = 0;
            Version = 4;
            changed = true;
        }

        if (Version < 5)
        {
            // Overwrites whatever open mode was stored, not only an unset value.
            PartyFinderGilOpenMode = PartyFinderListingOpenMode.Direct;
            Version = 5;
            changed = true;
        }

        if (Version < 6)
        {
            // Any theme stored before version 6 is replaced with ZeroLoot.
            VisualTheme = ZeroTweaksVisualTheme.ZeroLoot;
            Version = 6;
            changed = true;
        }

        if (Version < 7)
        {
            ShowDtrBarEntry = false;
            Version = 7;
            changed = true;
        }

        if (Version < 8)
        {
            PartyFinderGilNotificationSound = false;
            DtrShowLabel = true;
            DtrShowPartyFinderMatches = true;
            DtrShowActiveLoot = true;
            DtrShowEnabledModules = false;
            DtrUseStatusColors = true;
            DtrRightClickQuickMenu = true;
            // Step 8 resets every DTR display option at once, discarding earlier values for these
            // fields.
            DtrClickAction = DtrClickAction.Dashboard;
            UiBuilderTemplates ??= new List<UiBuilderElementTemplate>();
            Version = 8;
            changed = true;
        }

        if (Version < 9)
        {
            // Turns the old on/off sound flag into an id: enabled becomes 1 and disabled becomes
            // 0, so the previous choice carries over.
            PartyFinderGilNotificationSoundId = PartyFinderGilNotificationSound ? 1 : 0;
            Version = 9;
            changed = true;
        }

        if (Version < 10)
        {
            PartyFinderTemplates ??= new List<PartyFinderTemplate>();
            Version = 10;
            changed = true;
        }

        if (Version < 11)
        {
            // This step changes no field; it only advances Version and marks the result as
            // changed.
            Version = 11;
            changed = true;
        }

        if (Version < 12)
        {
            PartyFinderSearch ??= new PartyFinderSearchOptions();
            DtrShowPartyFinderSearchMatches = true;
            Version = 12;
            changed = true;
        }

        if (Version < 13)
        {
            // Same null guard as step 12; a non-null options object is left untouched.
            PartyFinderSearch ??= new PartyFinderSearchOptions();
            Version = 13;
            changed = true;
        }

        if (Version < 14)
        {
            PartyFinderSearchDebugLogging = false;
            Version = 14;
            changed = true;
        }

        if (Version < 15)
        {
            PartyFinderSearchDebugAnonymize = true;
            PartyFinderSearchPresets ??= new List<PartyFinderSearchPreset>();
            Version = 15;
            changed = true;
        }

        if (Version < 16)
        {
            PartyFinderSearchShowRejected = true;
            Version = 16;
            changed = true;
        }

        // Runs on every call, whatever the version: a stored 20 becomes 16 and a stored -3 becomes
        // 0, and either case sets changed.
        var clampedSoundId = Math.Clamp(PartyFinderGilNotificationSoundId, 0, 16);
        if (clampedSoundId != PartyFinderGilNotificationSoundId)
        {
            PartyFinderGilNotificationSoundId = clampedSoundId;
            changed = true;
        }

        // These guards also run for configurations already at version 16, so the Normalize calls
        // and loops below never see a null options object or list.
        UiBuilderProjects ??= new List<UiBuilderProject>();
        UiBuilderTemplates ??= new List<UiBuilderElementTemplate>();
        PartyFinderTemplates ??= new List<PartyFinderTemplate>();
        PartyFinderSearch ??= new PartyFinderSearchOptions();
        PartyFinderSearchPresets ??= new List<PartyFinderSearchPreset>();
        // Must follow the null guard above, which ensures PartyFinderSearch is not null here.
        PartyFinderSearch.Normalize();
        // Null entries are skipped by the conditional call but stay in the list.
        foreach (var preset in PartyFinderSearchPresets) preset?.Normalize();
        foreach (var template in PartyFinderTemplates) template?.Normalize();

        // Reports only version steps and the sound id clamp, so a caller deciding whether to Save
        // would not see changes made by Normalize.
        return changed;
    }
}
