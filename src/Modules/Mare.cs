/*
 * Switches Lightless off inside content types the user has checked and back on after leaving them,
 * by sending chat commands through MessageRelay. The constructor seeds one checkbox per content
 * type from the game's ContentFinderCondition sheet, merged with saved configuration.
 * CheckCurrentContentType reacts to territory changes: it turns Lightless off at once for a
 * checked type, or schedules a restore on the framework after eight seconds. isMareCurrentlyOff
 * reflects only commands sent from this class, and Dispose sends a final restore if it is still
 * set.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Bindings.ImGui;
using Lumina.Excel.Sheets;
using Dalamud.Plugin.Services;
using ZeroTweaks.Helper;
using ZeroTweaks.Windows;

namespace ZeroTweaks.Modules;

/// <summary>
/// 	Handles the module for Lightless XIV.
/// </summary>
public sealed class Mare : IDisposable
{
    private readonly List<ContentFinderCondition> contentFinderConditions;
    private readonly Configuration configuration;
    private readonly IFramework framework;
    /// <summary>
    /// Maps a content type name to whether Lightless is turned off there. Keys compare
    /// case-sensitively.
    /// </summary>
    private readonly Dictionary<string, bool> contentTypeAutoDisableSettings;
    /// <summary>
    /// The pending delayed restore, or null when none is scheduled.
    /// </summary>
    private CancellationTokenSource? delayedToggleCancellation;
    /// <summary>
    /// A tracked state, not queried from Lightless, that is set only when this class sends a toggle
    /// command.
    /// </summary>
    private bool isMareCurrentlyOff;
    private bool disposed;

    public Mare(IDataManager dataManager, IFramework framework, Configuration configuration)
    {
        this.framework = framework;
        this.configuration = configuration;
        contentFinderConditions = dataManager.GetExcelSheet<ContentFinderCondition>().ToList();
        // Copied so that edits stay local until SaveSettings. A missing saved dictionary starts
        // empty.
        contentTypeAutoDisableSettings = new(configuration.DisabledContentTypes ?? []);
        var shouldSave = false;
        
        foreach (var contentFinderCondition in contentFinderConditions)
        {
            var contentType = contentFinderCondition.ContentType.Value;
            // Rows without a content type or with a blank name are skipped, and existing keys keep
            // their saved value. New types start unchecked.
            if (!contentType.Equals(default(ContentType)) && 
                !string.IsNullOrWhiteSpace(contentType.Name.ToString()) && 
                !contentTypeAutoDisableSettings.ContainsKey(contentType.Name.ToString()))
            {
                contentTypeAutoDisableSettings.Add(contentType.Name.ToString(), false);
                shouldSave = true;
            }
        }
        
        // Saves only when a type was added, so an unchanged list does not rewrite the
        // configuration.
        if (shouldSave)
        {
            SaveSettings();
        }
    }
    
    private void SaveSettings()
    {
        // Persist the disabled content types to configuration
        configuration.DisabledContentTypes = new(this.contentTypeAutoDisableSettings);
        configuration.Save();
    }
    
    public void ToggleMareOn()
    {
        // While the module is disabled, nothing is sent and the tracked state stays unchanged.
        if (!configuration.EnableMareModule) return;
        MessageRelay.SendMessage("/light toggle on");
        this.isMareCurrentlyOff = false;
    }
    
    public void ToggleMareOff()
    {
        if (!configuration.EnableMareModule) return;
        MessageRelay.SendMessage("/light toggle off");
        this.isMareCurrentlyOff = true;
    }

    public void Draw()
    {
        LootUi.DrawSectionHeader(
            "Manual control",
            isMareCurrentlyOff ? "Lightless is currently tracked as off." : "Lightless is currently tracked as on.",
            isMareCurrentlyOff ? LootTheme.Waiting : LootTheme.Success);

        if (LootUi.PrimaryButton("Turn Lightless On"))
        {
            this.ToggleMareOn();
        }
        ImGui.SameLine();
        if (LootUi.DangerButton("Turn Lightless Off"))
        {
            this.ToggleMareOff();
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();

        LootUi.DrawSectionHeader(
            "Content-type rules",
            "Lightless is disabled when entering a selected content type and restored after leaving it.",
            LootTheme.Greed);

        // The keys are sorted for a stable order and copied to a list, because the loop writes to
        // the dictionary while iterating.
        foreach (var key in contentTypeAutoDisableSettings.Keys.OrderBy(key => key).ToList())
        {
            if (string.IsNullOrEmpty(key)) continue;
            var autoDisableForType = contentTypeAutoDisableSettings[key];
            var changedTypeSetting = ImGui.Checkbox(key, ref autoDisableForType);
            if (changedTypeSetting)
            {
                contentTypeAutoDisableSettings[key] = autoDisableForType;
                SaveSettings();
            }
        }
    }

    public float GetSettingsPanelHeight()
    {
        var meaningfulTypeCount = contentTypeAutoDisableSettings.Keys.Count(key => !string.IsNullOrWhiteSpace(key));
        // A fixed 220 for headers and buttons plus 34 per content type, with at least one row. For
        // example, 12 types give 220 + 408 = 628.
        return 220 + (Math.Max(1, meaningfulTypeCount) * 34);
    }
    
    public void CheckCurrentContentType(ContentFinderCondition currentCondition)
    {
        // A default condition means no duty content, so an off state set by a rule is restored
        // after the delay.
        if (currentCondition.Equals(default(ContentFinderCondition)))
        {
            if (this.isMareCurrentlyOff) ScheduleMareToggleOn();
            return;
        }

        var contentType = currentCondition.ContentType.Value;
        // A content type that fails to resolve is looked up under the key Unknown, which matches
        // only if saved configuration holds it.
        var currentContentTypeString = contentType.Equals(default(ContentType)) ? "Unknown" : contentType.Name.ToString();
        var hasSetting = contentTypeAutoDisableSettings.TryGetValue(currentContentTypeString, out var autoDisableForType);
        
        if (hasSetting && autoDisableForType)
        {
            // Drops any restore still pending from a previous territory so it cannot switch
            // Lightless back on inside checked content.
            this.CancelDelayedToggle();
            if (!this.isMareCurrentlyOff)
            {
                Plugin.Log.Debug($"Entering disabled content type: {currentContentTypeString}. Turning Lightless off.");
                this.ToggleMareOff();
            }
        }
        else
        {
            // Content type not configured or disabled, restore Mare if it was disabled
            if (this.isMareCurrentlyOff)
            {
                Plugin.Log.Debug($"Leaving disabled content type: {currentContentTypeString}. Scheduling Lightless activation.");
                this.ScheduleMareToggleOn();
            }
        }
    }

    private void ScheduleMareToggleOn()
    {
        // Each call replaces the prior pending restore, so repeated calls restart the eight-second
        // wait.
        CancelDelayedToggle();
        delayedToggleCancellation = new CancellationTokenSource();
        _ = this.ToggleMareOnAfterDelayAsync(delayedToggleCancellation.Token);
    }

    private async Task ToggleMareOnAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Give the new territory time to settle before sending the chat command.
            await framework.RunOnTick(
                () =>
                {
                    // Rechecked when the delay ends, because the module may have been disabled,
                    // disposed or already restored in the meantime.
                    if (!this.disposed && this.configuration.EnableMareModule && this.isMareCurrentlyOff)
                    {
                        this.ToggleMareOn();
                    }
                },
                TimeSpan.FromSeconds(8),
                cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Plugin.Log.Error(exception, "Could not restore Lightless after the territory change.");
        }
    }

    private void CancelDelayedToggle()
    {
        if (delayedToggleCancellation is null)
        {
            return;
        }

        // Cancels before disposing so the pending RunOnTick sees the cancellation. Clearing the
        // field makes a later call do nothing.
        delayedToggleCancellation.Cancel();
        delayedToggleCancellation.Dispose();
        delayedToggleCancellation = null;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        this.CancelDelayedToggle();
        if (this.isMareCurrentlyOff)
        {
            // The integration owns this single-message state. Restore Mare if the
            // integration is disabled or the plugin unloads while a rule is active.
            try
            {
                // Sent directly rather than through ToggleMareOn, so the restore happens even when
                // EnableMareModule is false.
                MessageRelay.SendMessage("/light toggle on");
                this.isMareCurrentlyOff = false;
                Plugin.Log.Debug("Restored Lightless while disabling the integration.");
            }
            catch (Exception exception)
            {
                Plugin.Log.Error(exception, "Could not restore Lightless while disabling the integration.");
            }
        }

        // Set even when the restore fails, so Dispose does its work only once.
        disposed = true;
    }
}
