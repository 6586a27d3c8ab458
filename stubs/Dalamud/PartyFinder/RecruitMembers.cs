// Stand-in for the game and Dalamud (neither is available here): the Recruit Members editor's settings and the
// game's recruitment update routine that the signature scanner finds.
using System.Runtime.InteropServices;
using System.Text;
using Dalamud.Game.Gui.PartyFinder.Types;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;

namespace HostStandIn;

public static unsafe partial class PartyFinderBoard
{
    /// <summary>The code signature of the game's recruitment update routine.</summary>
    private const string RecruitmentUpdateSignature =
        "48 89 5C 24 ?? 55 56 57 41 54 41 55 41 56 41 57 48 8D AC 24 ?? ?? ?? ?? B8 ?? ?? ?? ?? E8 ?? ?? ?? ?? 48 2B E0 48 8B 05 ?? ?? ?? ?? 48 33 C4 48 89 85 ?? ?? ?? ?? 48 8B D9";
    private const int SelectCategoryOperation = 12;
    private const int SelectDutyOperation = 13;
    private const int MaximumCommentBytes = 191;

    /// <summary>The player's own listing becomes active (0: none), as after posting Recruit Members.</summary>
    public static void SetOwnListing(ulong listingId)
    {
        Agent->OwnListingId = listingId;
        HostOutput.WriteLine(listingId == 0
            ? "[game] Your Party Finder listing has ended."
            : $"[game] Your Party Finder listing {listingId} is active.");
    }

    /// <summary>
    /// The player sets a field in the open Recruit Members editor: comment, category (DutyCategory name), duty
    /// (name or row id), password (0-9999 or none), objective, completion, loot, dutyfinder (flag names or the raw
    /// byte), languages (raw byte), slots (main party size), slot ("&lt;n&gt; &lt;jobs&gt;", 1-based, e.g. "2 WHM SCH"
    /// or "2 any"), groups, itemlevel (0 turns it off), beginners, oneperjob, worldonly (on|off). Also
    /// "open"/"close" (the player opens or closes the editor) and "listing &lt;id&gt;" (own active listing, 0 ends it).
    /// </summary>
    public static void Recruit(string field, string value)
    {
        try
        {
            SetRecruitmentField(field, value);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            HostOutput.WriteLine($"[host] Recruit Members: {field} cannot be \"{value}\": {ex.Message}");
        }
    }

    private static void SetRecruitmentField(string field, string value)
    {
        var agent = Agent;
        value = value.Trim();
        switch (field.ToLowerInvariant())
        {
            case "listing":
                SetOwnListing(ulong.Parse(value));
                return;
            case "open":
                Show();
                OpenEditor();
                return;
            case "close":
                CloseEditor();
                return;
        }

        if (!IsEditorShown)
        {
            HostOutput.WriteLine("[host] Recruit Members is not open (open it first, e.g. with \"recruit open\").");
            return;
        }

        ref var settings = ref agent->Recruitment;
        switch (field.ToLowerInvariant())
        {
            case "comment":
                settings.Comment.SetString(TrimComment(value));
                break;
            case "category":
                settings.SelectedCategory = (uint)PartyFinderData.ParseEnum<DutyCategory>(value);
                break;
            case "duty":
                var duty = PartyFinderData.FindDuty(value);
                settings.SelectedDutyId = (ushort)duty;
                agent->ContentUI.LookupInfo.Id = duty;
                value = $"{PartyFinderData.DutyName(duty, DutyCategory.None)} (#{duty})";
                break;
            case "password":
                settings.Password = value.Equals("none", StringComparison.OrdinalIgnoreCase) ? (ushort)10000 : ushort.Parse(value);
                break;
            case "objective":
                settings.Objective = (byte)PartyFinderData.ParseEnum<ObjectiveFlags>(value);
                break;
            case "completion":
                settings.CompletionStatus = (byte)PartyFinderData.ParseEnum<ConditionFlags>(value);
                break;
            case "loot":
                settings.LootRule = (byte)PartyFinderData.ParseEnum<LootRuleFlags>(value);
                break;
            case "dutyfinder":
                settings.DutyFinderSettingFlags = (byte)PartyFinderData.ParseEnum<DutyFinderSettingsFlags>(value);
                break;
            case "languages":
                settings.LanguageFlags = byte.Parse(value);
                break;
            case "slots":
                settings.NumberOfSlotsInMainParty = byte.Parse(value);
                break;
            case "slot":
                var parts = value.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                var slot = int.Parse(parts[0]) - 1;
                if (slot is < 0 or >= 48)
                    throw new ArgumentOutOfRangeException(nameof(value), "Slots are numbered 1 to 48.");
                settings.SlotFlags[slot] = (ulong)PartyFinderData.ParseJobs(parts.Length > 1 ? parts[1] : "any");
                break;
            case "groups":
                settings.NumberOfGroups = byte.Parse(value);
                break;
            case "itemlevel":
                settings.AverageItemLevel = ushort.Parse(value);
                settings.AverageItemLevelEnabled = settings.AverageItemLevel > 0;
                break;
            case "beginners":
                settings.BeginnerFriendly = IsOn(value);
                break;
            case "oneperjob":
                settings.OnePlayerPerJob = IsOn(value);
                break;
            case "worldonly":
                settings.LimitRecruitingToWorld = IsOn(value);
                break;
            default:
                HostOutput.WriteLine($"[host] Recruit Members has no field \"{field}\".");
                return;
        }

        HostOutput.WriteLine($"[game] Recruit Members: {field} set to {value}.");
    }

    /// <summary>The address of the game routine with that code signature, else 0.</summary>
    internal static nint FindRoutine(string signature) =>
        signature == RecruitmentUpdateSignature
            ? (nint)(delegate* unmanaged<AgentLookingForGroup*, int, uint, void>)&UpdateRecruitment
            : 0;

    /// <summary>
    /// The game's recruitment update: operation 12 selects the category with that index (its bit position, 0 none),
    /// operation 13 the duty at that index of the selected category (duties in row order) and publishes its id in
    /// ContentUI.LookupInfo.Id; an index out of range changes nothing.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void UpdateRecruitment(AgentLookingForGroup* agent, int operation, uint index)
    {
        try
        {
            if (operation == SelectCategoryOperation && index < 32 &&
                Enum.IsDefined(typeof(DutyCategory), index == 0 ? 0 : 1u << (int)index))
            {
                agent->Recruitment.SelectedCategory = index == 0 ? 0 : 1u << (int)index;
            }
            else if (operation == SelectDutyOperation)
            {
                var duties = PartyFinderData.DutiesOf((DutyCategory)agent->Recruitment.SelectedCategory);
                if (index < duties.Count)
                {
                    agent->Recruitment.SelectedDutyId = (ushort)duties[(int)index];
                    agent->ContentUI.LookupInfo.Id = duties[(int)index];
                }
            }
        }
        catch (Exception ex)
        {
            HostOutput.WriteLine($"[host] The recruitment update failed: {ex.Message}");
        }
    }

    private static void SetDefaultRecruitment()
    {
        ref var settings = ref agent->Recruitment;
        settings.Objective = (byte)ObjectiveFlags.None;
        settings.CompletionStatus = (byte)ConditionFlags.None;
        settings.Password = 10000;
        settings.NumberOfSlotsInMainParty = 8;
        settings.NumberOfGroups = 1;
        for (var slot = 0; slot < 48; slot++)
            settings.SlotFlags[slot] = (ulong)PartyFinderData.AllJobs;
        settings.Comment.SetString(string.Empty);
    }

    private static string TrimComment(string value)
    {
        while (Encoding.UTF8.GetByteCount(value) > MaximumCommentBytes)
            value = value[..^1];
        return value;
    }

    private static bool IsOn(string value) => value.ToLowerInvariant() is "on" or "true" or "yes" or "1";
}
