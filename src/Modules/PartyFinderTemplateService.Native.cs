/*
 * Captures the game's Recruit Members settings into a template and loads them back through the
 * agent that holds them. TryCapture copies each field and the per-slot job flags out of
 * AgentLookingForGroup.Recruitment while the editor is visible. WriteTemplate copies a template
 * straight into that native struct, and FireRecruitmentOperation calls the game's own update
 * routine, whose address the constructor finds by signature scan, for category and duty changes.
 * VerifyAppliedTemplate then reads the struct again and reports every field that no longer
 * matches. Capturing is refused while operationRunning is set, and any recruitment operation needs
 * the scanned address to be nonzero.
 */
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using System;
using System.Collections.Generic;

namespace ZeroTweaks.Modules
{
    /// <summary>
    /// The native half of the template service: finding the recruitment routine, and reading,
    /// writing and checking the agent's Recruit Members settings.
    /// </summary>
    internal sealed unsafe partial class PartyFinderTemplateService
    {
        /// <summary>
        /// Address of the game's recruitment update routine; 0 when the signature was not found,
        /// which leaves capturing available but refuses loading.
        /// </summary>
        private readonly nint updateRecruitmentValues;

        /// <summary>
        /// The signature scan runs once per service instance. On a miss the field stays 0 and only
        /// a warning is logged, so a missed scan does not stop construction.
        /// </summary>
        public PartyFinderTemplateService()
        {
            if (Plugin.SigScanner.TryScanText(RecruitmentUpdateSignature, out var address))
                updateRecruitmentValues = address;
            else
                Plugin.Log.Warning("The native Party Finder recruitment routine was not found. Templates can be captured but not loaded.");
        }

        /// <summary>
        /// Reads the open Recruit Members editor into a new template. The editor has to be visible,
        /// because its settings are only complete while it is open.
        /// </summary>
        public bool TryCapture(string name, out PartyFinderTemplate template, out string status)
        {
            // The out parameter gets an empty template first, so each early return below still
            // hands back a non-null value.
            template = new PartyFinderTemplate();
            // operationRunning is shared with the other template actions, and while it is set no
            // capture reads the agent.
            if (operationRunning)
            {
                status = "Another Party Finder template action is still running.";
                return false;
            }

            // An existing agent is not enough on its own. The LookingForGroupCondition addon has
            // to be visible too, or the method returns false with a hint and reads nothing.
            var agent = AgentLookingForGroup.Instance();
            if (agent is null || !IsAddonVisible("LookingForGroupCondition"))
            {
                status = "Open Recruit Members first and keep it visible while capturing.";
                return false;
            }

            // This is a ref local into the agent's struct, so every read below sees the live
            // native values rather than an earlier copy.
            ref var settings = ref agent->Recruitment;
            // The capture always stores exactly SlotCount flags, one per native slot, whatever the
            // party size setting holds.
            var slotFlags = new List<ulong>(SlotCount);
            for (var slot = 0; slot < SlotCount; ++slot)
                slotFlags.Add(settings.SlotFlags[slot]);

            // A blank or whitespace name falls back to "Party Finder Template", and any other name
            // is trimmed, so "  Raid  " is stored as "Raid". The comment is cut to
            // MaximumCommentBytes by TrimUtf8, and NativeCaptureVersion records which capture
            // format produced the template.
            template = new PartyFinderTemplate
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Party Finder Template" : name.Trim(),
                Comment = TrimUtf8(settings.Comment.ToString(), MaximumCommentBytes),
                SelectedCategory = settings.SelectedCategory,
                SelectedDutyId = settings.SelectedDutyId,
                Objective = settings.Objective,
                BeginnerFriendly = settings.BeginnerFriendly,
                CompletionStatus = settings.CompletionStatus,
                DutyFinderSettingFlags = settings.DutyFinderSettingFlags,
                LootRule = settings.LootRule,
                Password = settings.Password,
                LanguageFlags = settings.LanguageFlags,
                NumberOfSlotsInMainParty = settings.NumberOfSlotsInMainParty,
                LimitRecruitingToWorld = settings.LimitRecruitingToWorld,
                OnePlayerPerJob = settings.OnePlayerPerJob,
                NumberOfGroups = settings.NumberOfGroups,
                AverageItemLevel = settings.AverageItemLevel,
                AverageItemLevelEnabled = settings.AverageItemLevelEnabled,
                SlotFlags = slotFlags,
                NativeCaptureVersion = CurrentCaptureVersion
            };
            // Normalize runs on the built template before it is returned, and the status line uses
            // the name as it stands after that step.
            template.Normalize();
            status = $"Captured \"{template.Name}\" from Recruit Members.";
            return true;
        }

        /// <summary>
        /// Writes every template value into the agent's settings. Slots the template has no flags
        /// for keep their current native value.
        /// </summary>
        private static void WriteTemplate(AgentLookingForGroup* agent, PartyFinderTemplate template)
        {
            // Writes go through a ref local into the agent's struct, so each assignment lands in
            // native memory at once. This method performs no checks of its own and leaves them to
            // VerifyAppliedTemplate.
            ref var settings = ref agent->Recruitment;
            settings.SelectedCategory = template.SelectedCategory;
            settings.SelectedDutyId = template.SelectedDutyId;
            settings.Objective = template.Objective;
            settings.BeginnerFriendly = template.BeginnerFriendly;
            settings.CompletionStatus = template.CompletionStatus;
            settings.DutyFinderSettingFlags = template.DutyFinderSettingFlags;
            settings.LootRule = template.LootRule;
            settings.Password = template.Password;
            settings.LanguageFlags = template.LanguageFlags;
            settings.NumberOfSlotsInMainParty = template.NumberOfSlotsInMainParty;
            settings.LimitRecruitingToWorld = template.LimitRecruitingToWorld;
            settings.OnePlayerPerJob = template.OnePlayerPerJob;
            settings.NumberOfGroups = template.NumberOfGroups;
            settings.AverageItemLevel = template.AverageItemLevel;
            settings.AverageItemLevelEnabled = template.AverageItemLevelEnabled;
            // The comment gets the same TrimUtf8 limit as on capture, so an overlong comment is
            // cut before SetString stores it.
            settings.Comment.SetString(TrimUtf8(template.Comment, MaximumCommentBytes));
            // The bound is the smaller of SlotCount and the template's list. A template with 3
            // flags writes slots 0 to 2 and leaves the others as they were, and entries past
            // SlotCount are ignored.
            for (var slot = 0; slot < SlotCount && slot < template.SlotFlags.Count; ++slot)
                settings.SlotFlags[slot] = template.SlotFlags[slot];
        }

        /// <summary>
        /// Calls the game's recruitment update routine with one operation (12 selects a category by
        /// index, 13 the duty at an index of the selected category).
        /// </summary>
        private void FireRecruitmentOperation(AgentLookingForGroup* agent, int operation, uint index)
        {
            // A call through address 0 is never attempted, because the missing routine surfaces
            // here as an InvalidOperationException. Otherwise the address is cast to an unmanaged
            // function pointer that takes the agent, the operation code and the index and returns
            // nothing.
            if (updateRecruitmentValues == 0)
                throw new InvalidOperationException("The native recruitment routine is unavailable.");

            ((delegate* unmanaged<AgentLookingForGroup*, int, uint, void>)updateRecruitmentValues)(
                agent, operation, index);
        }

        /// <summary>
        /// Reads the reopened editor's values back and reports success only when every written
        /// value is still there; otherwise it names the values that differ.
        /// </summary>
        private void VerifyAppliedTemplate(PartyFinderTemplate template, Action<string> report)
        {
            // The agent and the addon are looked up afresh at check time. If either is gone, the
            // check reports a failure rather than success.
            var agent = AgentLookingForGroup.Instance();
            if (agent is null || !IsAddonVisible("LookingForGroupCondition"))
            {
                Fail(report, "Recruit Members closed before the loaded preset could be checked.");
                return;
            }

            ref var settings = ref agent->Recruitment;
            // Each AddDifference call appends an entry only when its two values differ, so an
            // empty list after all checks means every value held.
            var differences = new List<string>();
            AddDifference(differences, "category", template.SelectedCategory, settings.SelectedCategory);
            AddDifference(differences, "duty", template.SelectedDutyId, settings.SelectedDutyId);
            // The expected comment is trimmed the same way WriteTemplate trimmed it, so a comment
            // that was cut on write does not count as a difference.
            AddDifference(differences, "comment", TrimUtf8(template.Comment, MaximumCommentBytes),
                settings.Comment.ToString());
            AddDifference(differences, "objective", template.Objective, settings.Objective);
            AddDifference(differences, "beginners", template.BeginnerFriendly, settings.BeginnerFriendly);
            AddDifference(differences, "completion", template.CompletionStatus, settings.CompletionStatus);
            AddDifference(differences, "duty finder settings", template.DutyFinderSettingFlags,
                settings.DutyFinderSettingFlags);
            AddDifference(differences, "loot rule", template.LootRule, settings.LootRule);
            AddDifference(differences, "password", template.Password, settings.Password);
            AddDifference(differences, "languages", template.LanguageFlags, settings.LanguageFlags);
            AddDifference(differences, "party slots", template.NumberOfSlotsInMainParty,
                settings.NumberOfSlotsInMainParty);
            AddDifference(differences, "world limit", template.LimitRecruitingToWorld,
                settings.LimitRecruitingToWorld);
            AddDifference(differences, "one player per job", template.OnePlayerPerJob, settings.OnePlayerPerJob);
            AddDifference(differences, "groups", template.NumberOfGroups, settings.NumberOfGroups);
            AddDifference(differences, "item level", template.AverageItemLevel, settings.AverageItemLevel);
            AddDifference(differences, "item level enabled", template.AverageItemLevelEnabled,
                settings.AverageItemLevelEnabled);
            // Only the slots WriteTemplate could have written are compared. Labels count from 1,
            // so index 0 is reported as "slot 1 jobs".
            for (var slot = 0; slot < SlotCount && slot < template.SlotFlags.Count; ++slot)
                AddDifference(differences, $"slot {slot + 1} jobs", template.SlotFlags[slot], settings.SlotFlags[slot]);

            // Complete and Fail both go through the same report callback. The failure text lists
            // every differing label, joined by commas.
            if (differences.Count == 0)
                Complete(report, $"Loaded \"{template.Name}\" into Recruit Members and verified every value.");
            else
                Fail(report, $"Loaded \"{template.Name}\", but these values differ in Recruit Members: " +
                             string.Join(", ", differences) + ".");
        }

        /// <summary>
        /// The IEquatable&lt;T&gt; constraint compares each field by value without boxing. T is
        /// inferred per call, so both arguments must have the same type.
        /// </summary>
        private static void AddDifference<T>(List<string> differences, string label, T expected, T actual)
            where T : IEquatable<T>
        {
            // An entry reads like "loot rule (expected 1, found 0)", built from each value's
            // ToString.
            if (!expected.Equals(actual))
                differences.Add($"{label} (expected {expected}, found {actual})");
        }
    }
}
