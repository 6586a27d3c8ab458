// Stand-in for the game and Dalamud (neither is available here): the game's Party Finder board, its browser window
// (LookingForGroup) and the Recruit Members editor (LookingForGroupCondition), all in plain native memory.
using System.Runtime.InteropServices;
using System.Text.Json;
using Dalamud.Game.Gui.PartyFinder;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace HostStandIn;

/// <summary>
/// The game's listing board: opening the Party Finder or a refresh sends the current page (50 a page) as listing
/// events in batches of 10, the last numbered 0; the browser's Next Page (callback 22 or a click) and Previous Page
/// buttons move between pages; callback 14 opens Recruit Members and the editor's callback 1 closes it.
/// </summary>
public static unsafe partial class PartyFinderBoard
{
    /// <summary>Listings a page shows.</summary>
    public const int PageSize = 50;
    private const int BatchSize = 10;
    private const int NextPageCallback = 22;
    private const int RecruitMembersCallback = 14;
    private const int CloseEditorCallback = 1;
    private const uint PreviousButtonNodeId = 41;
    private const uint NextButtonNodeId = 42;

    private static readonly object SyncRoot = new();
    private static readonly List<StandInListing> Board = [];
    private static readonly Dictionary<ulong, StandInListing> Known = [];
    private static AgentLookingForGroup* agent;
    private static AddonLookingForGroup* browser;
    private static AtkUnitBase* editor;
    private static int page = 1;

    internal static event PartyFinderListingEventDelegate? ReceiveListing;

    /// <summary>Whether the game lets the Party Finder open (default true).</summary>
    public static bool Activatable { get; set; } = true;

    /// <summary>How many pages the board has (at least 1).</summary>
    public static int PageCount
    {
        get
        {
            lock (SyncRoot)
                return Math.Max(1, (Board.Count + PageSize - 1) / PageSize);
        }
    }

    internal static AgentLookingForGroup* Agent
    {
        get
        {
            EnsureMemory();
            return agent;
        }
    }

    internal static bool IsBrowserShown => browser != null && browser->AtkUnitBase.IsVisible;

    private static bool IsEditorShown => editor != null && editor->IsVisible;

    /// <summary>One listing arrives (a ReceiveListing event, batch 0); it can be opened afterwards.</summary>
    public static void ReceiveOne(string json)
    {
        if (TryRead(() => StandInListing.FromJson(JsonDocument.Parse(json).RootElement)) is not { } listing)
            return;
        lock (SyncRoot)
            Known[listing.Id] = listing;
        ReceiveListing?.Invoke(listing, new ListingEventArgs(0, true));
    }

    /// <summary>The board holds the listings of the JSON file (an array, or an object with "listings").</summary>
    public static void LoadFile(string path)
    {
        if (TryRead(() => File.ReadAllText(path)) is { } json)
            Load(json);
    }

    /// <summary>The board holds the listings of the JSON text (an array, or an object with "listings").</summary>
    public static void Load(string json)
    {
        var loaded = TryRead(() =>
        {
            var root = JsonDocument.Parse(json).RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("listings", out var listings))
                root = listings;
            return root.EnumerateArray().Select(StandInListing.FromJson).ToArray();
        });
        if (loaded is null)
            return;
        lock (SyncRoot)
        {
            Board.Clear();
            Board.AddRange(loaded);
            foreach (var listing in loaded)
                Known[listing.Id] = listing;
        }

        HostOutput.WriteLine($"[host] The Party Finder board holds {loaded.Length} listings ({PageCount} pages).");
    }

    /// <summary>Empties the board, closes the windows and clears the agent's memory (for tests).</summary>
    public static void Reset()
    {
        lock (SyncRoot)
        {
            Board.Clear();
            Known.Clear();
        }

        EnsureMemory();
        browser->AtkUnitBase.IsVisible = false;
        editor->IsVisible = false;
        page = 1;
        Activatable = true;
        *agent = default;
        SetDefaultRecruitment();
    }

    /// <summary>The address of the named native window while it is open, else 0.</summary>
    internal static nint FindAddon(string name)
    {
        EnsureMemory();
        return name switch
        {
            "LookingForGroup" when IsBrowserShown => (nint)browser,
            "LookingForGroupCondition" when IsEditorShown => (nint)editor,
            _ => 0,
        };
    }

    internal static void Show()
    {
        EnsureMemory();
        if (IsBrowserShown)
            return;
        browser->AtkUnitBase.IsVisible = true;
        page = 1;
        HostOutput.WriteLine("[game] Party Finder opened.");
        SendPage();
    }

    /// <summary>Closes the browser and the editor (the agent's Hide, or the player closing the window).</summary>
    public static void Hide()
    {
        EnsureMemory();
        CloseEditor();
        if (!IsBrowserShown)
            return;
        browser->AtkUnitBase.IsVisible = false;
        HostOutput.WriteLine("[game] Party Finder closed.");
    }

    internal static bool RequestListingsUpdate()
    {
        EnsureMemory();
        if (!Activatable)
            return false;
        if (!IsBrowserShown)
        {
            Show();
            return true;
        }

        SendPage();
        return true;
    }

    internal static bool OpenListing(ulong listingId)
    {
        StandInListing? listing;
        lock (SyncRoot)
            Known.TryGetValue(listingId, out listing);
        if (listing is null || listing.SecondsRemaining == 0)
        {
            HostOutput.WriteLine($"[game] Party Finder listing {listingId} could not be opened: it is no longer listed.");
            return false;
        }

        HostOutput.WriteLine($"[game] Party Finder listing {listingId} opened: {listing.Summary}");
        return true;
    }

    internal static void FireCallback(nint addon, int value)
    {
        if (addon == (nint)browser && IsBrowserShown)
        {
            if (value == NextPageCallback)
                MovePage(+1);
            else if (value == RecruitMembersCallback)
                OpenEditor();
        }
        else if (addon == (nint)editor && IsEditorShown && value == CloseEditorCallback)
        {
            CloseEditor();
        }
    }

    internal static void ReceiveEvent(nint addon, AtkEventType eventType, int eventParam)
    {
        if (addon != (nint)browser || !IsBrowserShown || eventType != AtkEventType.ButtonClick)
            return;
        if (eventParam == PreviousButtonNodeId && browser->PreviousPageButton->IsEnabled)
            MovePage(-1);
        else if (eventParam == NextButtonNodeId && browser->NextPageButton->IsEnabled)
            MovePage(+1);
    }

    /// <summary>Runs the reading; a bad file or listing is answered with one [host] line and gives null.</summary>
    private static T? TryRead<T>(Func<T> read) where T : class
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException
                                       or IOException or UnauthorizedAccessException or OverflowException)
        {
            HostOutput.WriteLine($"[host] Party Finder listings could not be read: {ex.Message}");
            return null;
        }
    }

    private static void MovePage(int step)
    {
        if (page + step < 1 || page + step > PageCount)
            return;
        page += step;
        SendPage();
    }

    /// <summary>Shows the current page in the browser and sends its listings in batches, the last numbered 0.</summary>
    private static void SendPage()
    {
        StandInListing[] shown;
        int count;
        lock (SyncRoot)
        {
            Board.RemoveAll(listing => listing.SecondsRemaining == 0);
            count = Board.Count;
            page = Math.Clamp(page, 1, Math.Max(1, (count + PageSize - 1) / PageSize));
            shown = Board.Skip((page - 1) * PageSize).Take(PageSize).ToArray();
        }

        var pages = Math.Max(1, (count + PageSize - 1) / PageSize);
        agent->NumberOfListingsDisplayed = shown.Length;
        browser->PreviousPageButton->IsEnabled = page > 1;
        browser->NextPageButton->IsEnabled = page < pages;
        var first = (page - 1) * PageSize + 1;
        browser->CurrentPageTextNode->NodeText.SetString(
            shown.Length == 0 ? string.Empty : $"{first}-{first + shown.Length - 1} of {count}");
        HostOutput.WriteLine($"[game] Party Finder shows page {page} of {pages} ({shown.Length} listings).");

        var batches = shown.Chunk(BatchSize).ToArray();
        for (var index = 0; index < batches.Length; index++)
        {
            var batchNumber = index == batches.Length - 1 ? 0 : index + 1;
            foreach (var listing in batches[index])
                ReceiveListing?.Invoke(listing, new ListingEventArgs(batchNumber, true));
        }
    }

    private static void OpenEditor()
    {
        if (IsEditorShown)
            return;
        editor->IsVisible = true;
        HostOutput.WriteLine("[game] Recruit Members opened.");
    }

    private static void CloseEditor()
    {
        if (!IsEditorShown)
            return;
        editor->IsVisible = false;
        HostOutput.WriteLine("[game] Recruit Members closed.");
    }

    private static T* Allocate<T>() where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));

    private static void EnsureMemory()
    {
        lock (SyncRoot)
        {
            if (agent != null)
                return;

            browser = Allocate<AddonLookingForGroup>();
            browser->PreviousPageButton = Allocate<AtkComponentButton>();
            browser->PreviousPageButton->AtkComponentBase.OwnerNode = Allocate<AtkResNode>();
            browser->PreviousPageButton->AtkComponentBase.OwnerNode->NodeId = PreviousButtonNodeId;
            browser->NextPageButton = Allocate<AtkComponentButton>();
            browser->NextPageButton->AtkComponentBase.OwnerNode = Allocate<AtkResNode>();
            browser->NextPageButton->AtkComponentBase.OwnerNode->NodeId = NextButtonNodeId;
            browser->CurrentPageTextNode = Allocate<AtkTextNode>();
            editor = Allocate<AtkUnitBase>();
            agent = Allocate<AgentLookingForGroup>();
            SetDefaultRecruitment();
        }
    }
}
