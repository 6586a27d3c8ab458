/*
 * Stores a Party Finder recruitment preset as a serializable template and loads it into the game's
 * Recruit Members editor over several framework ticks. TryApplyAndOpen or TryOpenRecruitmentEditor
 * checks the game state, sets the single operationRunning gate and schedules
 * EnsureRecruitmentEditor, which opens the Party Finder browser if needed and then the editor from
 * it. With a template, ApplyToOpenEditor selects the category and duty, writes the values, cancels
 * the editor and reopens it so the game shows them, and verification follows. Each step polls with
 * bounded retries and ends in Complete or Fail, which clear the gate and report a message.
 */
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Addon.Lifecycle;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using FFXIVClientStructs.FFXIV.Component.GUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace ZeroTweaks.Modules
{
    /// <summary>
    /// One fully captured native Recruit Members configuration.
    /// </summary>
    [Serializable]
    public sealed class PartyFinderTemplate
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every new instance, including
        /// each clone, gets a fresh id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "New Party Finder";
        public string Comment { get; set; } = string.Empty;
        public uint SelectedCategory { get; set; }
        public ushort SelectedDutyId { get; set; }
        public byte Objective { get; set; }
        public bool BeginnerFriendly { get; set; }
        public byte CompletionStatus { get; set; }
        public byte DutyFinderSettingFlags { get; set; }
        public byte LootRule { get; set; }
        public ushort Password { get; set; } = 10000;
        public byte LanguageFlags { get; set; }
        public byte NumberOfSlotsInMainParty { get; set; } = 8;
        public bool LimitRecruitingToWorld { get; set; }
        public bool OnePlayerPerJob { get; set; }
        public byte NumberOfGroups { get; set; } = 1;
        public ushort AverageItemLevel { get; set; }
        public bool AverageItemLevelEnabled { get; set; }
        /// <summary>
        /// One 64-bit flag value per recruitment slot; Normalize drops entries past the 48th but
        /// does not pad a short list.
        /// </summary>
        public List<ulong> SlotFlags { get; set; } = new();
        public int NativeCaptureVersion { get; set; }

        /// <summary>
        /// Produces an independent copy with a new Id. SlotFlags is copied into a new list, so
        /// editing the clone's slots leaves the source untouched. Without a name the copy is called
        /// the old name plus " Copy".
        /// </summary>
        public PartyFinderTemplate Clone(string? name = null) => new()
        {
            Name = name ?? Name + " Copy",
            Comment = Comment,
            SelectedCategory = SelectedCategory,
            SelectedDutyId = SelectedDutyId,
            Objective = Objective,
            BeginnerFriendly = BeginnerFriendly,
            CompletionStatus = CompletionStatus,
            DutyFinderSettingFlags = DutyFinderSettingFlags,
            LootRule = LootRule,
            Password = Password,
            LanguageFlags = LanguageFlags,
            NumberOfSlotsInMainParty = NumberOfSlotsInMainParty,
            LimitRecruitingToWorld = LimitRecruitingToWorld,
            OnePlayerPerJob = OnePlayerPerJob,
            NumberOfGroups = NumberOfGroups,
            AverageItemLevel = AverageItemLevel,
            AverageItemLevelEnabled = AverageItemLevelEnabled,
            SlotFlags = SlotFlags.ToList(),
            NativeCaptureVersion = NativeCaptureVersion
        };

        /// <summary>
        /// Repairs a template in place before it is applied. A blank Id or Name is replaced, and
        /// the slot list is capped at 48 entries. Main-party slots are clamped to 1–48 and groups
        /// to 1–6; for example, a saved NumberOfGroups of 0 becomes 1 and 9 becomes 6.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Id))
                Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(Name))
                Name = "Party Finder Template";
            SlotFlags ??= new List<ulong>();
            if (SlotFlags.Count > 48)
                SlotFlags.RemoveRange(48, SlotFlags.Count - 48);
            NumberOfSlotsInMainParty = Math.Clamp(NumberOfSlotsInMainParty, (byte)1, (byte)48);
            NumberOfGroups = Math.Clamp(NumberOfGroups, (byte)1, (byte)6);
        }
    }

    /// <summary>
    /// Loads and saves native Recruit Members criteria. No packet, account data,
    /// world player query, or server submission is involved.
    /// </summary>
    internal sealed unsafe partial class PartyFinderTemplateService : IDisposable
    {
        /// <summary>
        /// Byte limit for the listing comment, measured in UTF-8 bytes rather than characters;
        /// TrimUtf8 applies such a limit.
        /// </summary>
        internal const int MaximumCommentBytes = 191;
        private const int SlotCount = 48;
        /// <summary>
        /// Callback value fired on the browser addon to open Recruit Members.
        /// </summary>
        private const int RecruitMembersCallback = 14;
        /// <summary>
        /// Callback value fired on the editor addon to close it without creating a listing.
        /// </summary>
        private const int CancelCriteriaCallback = 1;
        /// <summary>
        /// Operation codes passed to FireRecruitmentOperation: 12 takes a category index and 13
        /// takes a duty list index.
        /// </summary>
        private const int SelectCategoryOperation = 12;
        private const int SelectDutyOperation = 13;
        internal const int CurrentCaptureVersion = 2;
        /// <summary>
        /// Upper bound on duty indices probed in one category, so the search ends even if the
        /// published id never settles.
        /// </summary>
        private const int MaximumDutyListEntries = 512;
        private const string RecruitmentUpdateSignature =
            "48 89 5C 24 ?? 55 56 57 41 54 41 55 41 56 41 57 48 8D AC 24 ?? ?? ?? ?? B8 ?? ?? ?? ?? E8 ?? ?? ?? ?? 48 2B E0 48 8B 05 ?? ?? ?? ?? 48 33 C4 48 89 85 ?? ?? ?? ?? 48 8B D9";
        /// <summary>
        /// Cancelled on Dispose so tick callbacks that are still queued are dropped.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Gate allowing one multi-tick operation at a time. It is set when an operation is
        /// scheduled and cleared only by Complete, Fail or Dispose.
        /// </summary>
        private bool operationRunning;
        private bool disposed;

        /// <summary>
        /// Starts applying a template and returns true once the first step is scheduled, not when
        /// the values are loaded. The final result arrives later through report. The checks run in
        /// order, and the first one that fails returns false with a message and schedules nothing.
        /// </summary>
        public bool TryApplyAndOpen(PartyFinderTemplate template, Action<string> report, out string message)
        {
            if (operationRunning)
            {
                message = "Another Party Finder template action is still running.";
                return false;
            }

            var agent = AgentLookingForGroup.Instance();
            if (agent is null || !agent->IsActivatable())
            {
                message = "Party Finder cannot be opened in the current game state.";
                return false;
            }

            // A nonzero own listing id means the player already has a listing up. The browser is
            // shown so they can close that listing themselves.
            if (agent->OwnListingId != 0)
            {
                // Keep the user's active search untouched. It is safer to ask for a
                // manual close than to overwrite their current active listing.
                agent->Show();
                message = "Close your currently active Party Finder listing before loading a template.";
                return false;
            }

            if (updateRecruitmentValues == 0)
            {
                message = "The native recruitment selector is unavailable for this game version. " +
                          "ZeroTweaks was not able to load the preset.";
                return false;
            }

            // Normalize changes the caller's template in place. The scheduled steps then work on a
            // clone, so edits to the original during the ticks that follow cannot change what is
            // written.
            template.Normalize();
            var snapshot = template.Clone(template.Name);
            operationRunning = true;
            message = "Opening the native Recruit Members editor...";
            // The one-tick delay moves the first step out of the caller's current frame and onto
            // the framework tick.
            Schedule(() => EnsureRecruitmentEditor(snapshot, report, 0), 1, report);
            return true;
        }

        /// <summary>
        /// Opens the editor with no preset, so the player can set it up by hand and capture it.
        /// Unlike TryApplyAndOpen, it does not refuse when a listing is active.
        /// </summary>
        public bool TryOpenRecruitmentEditor(Action<string> report, out string message)
        {
            if (operationRunning)
            {
                message = "Another Party Finder template action is still running.";
                return false;
            }

            var agent = AgentLookingForGroup.Instance();
            if (agent is null || !agent->IsActivatable())
            {
                message = "Party Finder cannot be opened in the current game state.";
                return false;
            }

            operationRunning = true;
            message = "Opening the native Recruit Members editor...";
            Schedule(() => EnsureRecruitmentEditor(null, report, 0), 1, report);
            return true;
        }

        /// <summary>
        /// Works out which native window is currently open and takes the next step. If the editor
        /// is open, it completes or moves on to applying. If the browser is open, it fires the
        /// Recruit Members callback and waits. Otherwise it shows the agent on the first attempt
        /// only and polls again.
        /// </summary>
        private void EnsureRecruitmentEditor(PartyFinderTemplate? template, Action<string> report,
                                             int attempt)
        {
            if (IsAddonVisible("LookingForGroupCondition"))
            {
                if (template is null)
                {
                    Complete(report,
                        "Recruit Members is open. Configure it and capture the template while this editor remains visible.");
                    return;
                }

                // A template was chosen from the result list after the editor was
                // already open. Applying immediately risks the native game resetting
                // it while the browser remains active, so leave it as a native dynamic-
                // option cancel and then reopen this exact editor with the preset.
                Schedule(() => ApplyToOpenEditor(template, report), 10, report);
                return;
            }

            var agent = AgentLookingForGroup.Instance();
            if (agent is null)
            {
                Fail(report, "The native Party Finder agent became unavailable.");
                return;
            }

            if (IsAddonVisible("LookingForGroup"))
            {
                if (!OpenCriteriaFromBrowser())
                {
                    RetryOpeningEditor(template, report, attempt);
                    return;
                }
                Schedule(() => WaitForRecruitmentEditor(template, report, 0), 5, report);
                return;
            }

            // Show is called only on attempt 0. Later attempts just poll, so the window is not
            // toggled over and over while it opens.
            if (attempt == 0)
                agent->Show();
            RetryOpeningEditor(template, report, attempt);
        }

        private void RetryOpeningEditor(PartyFinderTemplate? template, Action<string> report,
                                        int attempt)
        {
            // Up to 41 checks, 5 ticks apart, about 200 ticks before giving up.
            if (attempt >= 40)
            {
                Fail(report, "Could not open Recruit Members automatically. Open Party Finder once and try again.");
                return;
            }
            Schedule(() => EnsureRecruitmentEditor(template, report, attempt + 1), 5, report);
        }

        /// <summary>
        /// Polls every 5 ticks until the editor becomes visible after the browser callback. A null
        /// template completes here, and a template moves on to ApplyToOpenEditor after a 10-tick
        /// settle.
        /// </summary>
        private void WaitForRecruitmentEditor(PartyFinderTemplate? template, Action<string> report,
                                              int attempt)
        {
            if (IsAddonVisible("LookingForGroupCondition"))
            {
                if (template is null)
                {
                    Complete(report,
                        "Recruit Members is open. Configure it and capture the template while this editor remains visible.");
                    return;
                }
                Schedule(() => ApplyToOpenEditor(template, report), 10, report);
                return;
            }

            if (attempt >= 40)
            {
                Fail(report, "Party Finder opened, but the Recruit Members editor did not.");
                return;
            }
            Schedule(() => WaitForRecruitmentEditor(template, report, attempt + 1), 5, report);
        }

        /// <summary>
        /// Writes the preset into the open editor. The editor is checked again because it may have
        /// closed during the delay. After the category and duty are selected and the values
        /// written, firing Cancel closes the editor without listing anything, and its reopening
        /// displays the written values.
        /// </summary>
        private void ApplyToOpenEditor(PartyFinderTemplate template, Action<string> report)
        {
            var agent = AgentLookingForGroup.Instance();
            var editor = GetAddon("LookingForGroupCondition");
            if (agent is null || editor is null || !editor->IsVisible)
            {
                Fail(report, "Recruit Members closed before the preset was loaded.");
                return;
            }

            if (!TrySelectCategoryAndDuty(agent, template, out var error))
            {
                Fail(report, error);
                return;
            }

            WriteTemplate(agent, template);
            editor->FireCallbackInt(CancelCriteriaCallback);
            Schedule(() => WaitForEditorClose(template, report, 0), 5, report);
        }

        /// <summary>
        /// Waits for the editor to close after Cancel, then reopens it from the browser. One
        /// attempt counter covers both the wait for the close and the retries while the browser is
        /// missing. For example, if the editor closes on attempt 30, only 10 attempts remain for
        /// the browser.
        /// </summary>
        private void WaitForEditorClose(PartyFinderTemplate template, Action<string> report, int attempt)
        {
            if (!IsAddonVisible("LookingForGroupCondition"))
            {
                if (!OpenCriteriaFromBrowser())
                {
                    if (attempt < 40)
                    {
                        Schedule(() => WaitForEditorClose(template, report, attempt + 1), 5, report);
                        return;
                    }
                    Fail(report, "The preset was written, but Recruit Members could not be reopened to display it.");
                    return;
                }
                Schedule(() => WaitForReopenedEditor(template, report, 0), 5, report);
                return;
            }

            if (attempt >= 40)
            {
                Fail(report, "The recruitment editor did not finish refreshing.");
                return;
            }
            Schedule(() => WaitForEditorClose(template, report, attempt + 1), 5, report);
        }

        /// <summary>
        /// Once the editor is visible again, waits 10 more ticks before VerifyAppliedTemplate reads
        /// back the values.
        /// </summary>
        private void WaitForReopenedEditor(PartyFinderTemplate template, Action<string> report,
                                           int attempt)
        {
            if (IsAddonVisible("LookingForGroupCondition"))
            {
                Schedule(() => VerifyAppliedTemplate(template, report), 10, report);
                return;
            }

            if (attempt >= 40)
            {
                Fail(report, "The preset was written, but Recruit Members did not reopen.");
                return;
            }

            Schedule(() => WaitForReopenedEditor(template, report, attempt + 1), 5, report);
        }

        /// <summary>
        /// Selects native category and duty values with the same native operation used
        /// by the game. This populates backing lookup fields without closing Recruit
        /// Members, firing the Cancel callback, or creating a listing.
        /// </summary>
        private bool TrySelectCategoryAndDuty(AgentLookingForGroup* agent, PartyFinderTemplate template,
                                              out string error)
        {
            error = string.Empty;

            var category = template.SelectedCategory;
            if (category != 0 && !BitOperations.IsPow2(category))
            {
                error = "The saved Party Finder category is invalid.";
                return false;
            }

            var categoryIndex = category == 0 ? 0 : (uint)BitOperations.TrailingZeroCount(category);
            FireRecruitmentOperation(agent, SelectCategoryOperation, categoryIndex);

            // Duty id 0 means no duty was saved, so only the category is selected.
            if (template.SelectedDutyId == 0)
                return true;

            // A misleading index still publishes a different duty id, while a wrong
            // category leaves the active id unchanged. A short stable repeat therefore
            // proves that the saved duty no longer exists in this category.
            uint previousDutyId = uint.MaxValue;
            // Counts how many times in a row the latest duty id has repeated.
            int stableRepeatedProbes = 0;
            // Steps through the duty list, reading the published id after each selection. For
            // example, with the readings 5, 7, 7, 7, 7, the second 7 sets the count to 1 and the
            // fourth 7 reaches 3, so the search stops and fails. A reading equal to the saved id
            // succeeds at once.
            for (uint index = 0; index < MaximumDutyListEntries; ++index)
            {
                FireRecruitmentOperation(agent, SelectDutyOperation, index);
                var dutyId = agent->ContentUI.LookupInfo.Id;
                if (dutyId == template.SelectedDutyId)
                    return true;

                if (dutyId == previousDutyId)
                {
                    ++stableRepeatedProbes;
                    if (stableRepeatedProbes >= 3)
                        break;
                }
                else
                {
                    // A new id resets the run. Because the starting value is uint.MaxValue, the
                    // first reading starts a run rather than adding to one.
                    previousDutyId = dutyId;
                    stableRepeatedProbes = 0;
                }
            }

            error = $"Duty #{template.SelectedDutyId} was not found inside the saved " +
                    "category. Capture this preset again from the open Recruit Members editor.";
            return false;
        }

        /// <summary>
        /// Returns false only when the browser is missing or hidden. True means the callback was
        /// fired, not that the editor opened, so callers still poll for it.
        /// </summary>
        private static bool OpenCriteriaFromBrowser()
        {
            var browser = GetAddon("LookingForGroup");
            if (browser is null || !browser->IsVisible)
                return false;

            // The native browser's dynamic Recruit Members item fires callback 14.
            // Match FFXIV's actual handler rather than manually parsing its bitmaps.
            browser->FireCallbackInt(RecruitMembersCallback);
            return true;
        }

        /// <summary>
        /// Looks up the addon by name through the plugin's GameGui service and returns a null
        /// pointer when none is found.
        /// </summary>
        private static AtkUnitBase* GetAddon(string name) =>
            Plugin.GameGui.GetAddonByName<AtkUnitBase>(name);

        private static bool IsAddonVisible(string name)
        {
            var addon = GetAddon(name);
            return addon is not null && addon->IsVisible;
        }

        /// <summary>
        /// Queues the action on the framework tick after delayTicks ticks. The disposed flag is
        /// checked both when queuing and when running, because the service may be disposed in
        /// between. An exception is logged and turned into Fail, so the operation gate is still
        /// cleared.
        /// </summary>
        private void Schedule(Action action, int delayTicks, Action<string> report)
        {
            if (disposed)
                return;

            Plugin.Framework.RunOnTick(() =>
            {
                if (disposed)
                    return;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Plugin.Log.Error(ex, "Party Finder template action failed.");
                    Fail(report, "ZeroTweaks could not complete the native Party Finder action. " +
                                 "See the Dalamud log for details.");
                }
            }, delayTicks: delayTicks, cancellationToken: lifetime.Token);
        }

        /// <summary>
        /// Complete and Fail both end the current operation: they clear the gate and then send the
        /// message to the caller's report callback.
        /// </summary>
        private void Complete(Action<string> report, string message)
        {
            operationRunning = false;
            report(message);
        }

        private void Fail(Action<string> report, string message)
        {
            operationRunning = false;
            report(message);
        }

        /// <summary>
        /// Cuts a string to at most maximumBytes of UTF-8 without splitting a character. Whole
        /// runes are added until the next one would go over the limit. For example, "aé" with a
        /// limit of 2 gives "a", because 'é' needs 2 bytes and 1 + 2 &gt; 2. A null or empty value,
        /// or a limit of zero or less, returns an empty string.
        /// </summary>
        public static string TrimUtf8(string? value, int maximumBytes)
        {
            if (string.IsNullOrEmpty(value) || maximumBytes <= 0)
                return string.Empty;
            if (Encoding.UTF8.GetByteCount(value) <= maximumBytes)
                return value;

            var builder = new StringBuilder(value.Length);
            var count = 0;
            foreach (var rune in value.EnumerateRunes())
            {
                var size = rune.Utf8SequenceLength;
                if (count + size > maximumBytes)
                    break;
                builder.Append(rune);
                count += size;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Safe to call more than once. It marks the service disposed, clears the gate and cancels
        /// the token, so no queued step runs after disposal.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            operationRunning = false;
            lifetime.Cancel();
            lifetime.Dispose();
        }
    }
}
