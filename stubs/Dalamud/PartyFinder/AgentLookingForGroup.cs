// Stand-in for FFXIVClientStructs' Party Finder agent (the game and Dalamud are not available here).
using FFXIVClientStructs.FFXIV.Client.System.String;
using HostStandIn;

namespace FFXIVClientStructs.FFXIV.Client.UI.Agent;

/// <summary>The game's Party Finder agent: the browser's state and the Recruit Members settings, in native memory.</summary>
public unsafe struct AgentLookingForGroup
{
    /// <summary>The player's own active listing (0 when none).</summary>
    public ulong OwnListingId;
    /// <summary>How many listings the browser's current page shows.</summary>
    public int NumberOfListingsDisplayed;
    /// <summary>The duty the Recruit Members duty list last selected.</summary>
    public ContentData ContentUI;
    /// <summary>The Recruit Members settings.</summary>
    public RecruitmentSettings Recruitment;

    public static AgentLookingForGroup* Instance() => PartyFinderBoard.Agent;

    /// <summary>Whether the Party Finder can be opened now.</summary>
    public readonly bool IsActivatable() => PartyFinderBoard.Activatable;

    /// <summary>Whether the Party Finder browser is shown.</summary>
    public readonly bool IsAddonShown() => PartyFinderBoard.IsBrowserShown;

    /// <summary>Opens the browser on page 1 and requests its listings.</summary>
    public void Show() => PartyFinderBoard.Show();

    /// <summary>Closes the browser (and Recruit Members).</summary>
    public void Hide() => PartyFinderBoard.Hide();

    /// <summary>Requests the current page's listings again; false when the game refuses.</summary>
    public bool RequestListingsUpdate() => PartyFinderBoard.RequestListingsUpdate();

    /// <summary>Opens the listing's detail window; false when the listing is unknown.</summary>
    public bool OpenListing(ulong listingId) => PartyFinderBoard.OpenListing(listingId);

    public struct ContentData
    {
        public LookupData LookupInfo;
    }

    public struct LookupData
    {
        /// <summary>The ContentFinderCondition row id.</summary>
        public uint Id;
    }

    /// <summary>The Recruit Members settings as the editor shows and the listing uses them.</summary>
    public struct RecruitmentSettings
    {
        /// <summary>One DutyCategory bit.</summary>
        public uint SelectedCategory;
        /// <summary>The ContentFinderCondition row id (0 none).</summary>
        public ushort SelectedDutyId;
        public byte Objective;
        public byte CompletionStatus;
        public byte DutyFinderSettingFlags;
        public byte LootRule;
        public byte LanguageFlags;
        public byte NumberOfSlotsInMainParty;
        public byte NumberOfGroups;
        public bool BeginnerFriendly;
        public bool LimitRecruitingToWorld;
        public bool OnePlayerPerJob;
        public bool AverageItemLevelEnabled;
        public ushort AverageItemLevel;
        /// <summary>10000 and above means no password.</summary>
        public ushort Password;
        /// <summary>The job bits each slot accepts.</summary>
        public fixed ulong SlotFlags[48];
        public Utf8String Comment;
    }
}
