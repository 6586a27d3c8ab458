/*
 * Tracks Need/Greed loot drops by merging parsed chat lines with periodic reads of the game's
 * native loot table, and pushes snapshots of that state to a RollWindow and a LootHistoryStore.
 * Chat handlers only parse and enqueue events, and the framework Update handler drains that queue,
 * applies each event to the list of drops, syncs the native loot timers every 250 ms, advances
 * drops by time, and refreshes the window once per frame if anything changed. A drop moves from
 * Open to Revealing to Resolved. Resolving freezes its rolls, fills in passes for party members
 * who did not roll, and records it in the history store. Changes of the BoundByDuty condition
 * bracket each duty: entering schedules a delayed party reload and starts a new history entry, and
 * leaving resolves whatever is still open as Unclaimed. Update work waits until a one-time
 * initialization tick has run.
 */
using Dalamud.Bindings.ImGui;
using Dalamud.Game;
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Party;
using Dalamud.Game.DutyState;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling.Payloads;
using Dalamud.Interface.Style;
using ClientStructsLoot = FFXIVClientStructs.FFXIV.Client.Game.UI.Loot;
using LuminaTerritoryType = Lumina.Excel.Sheets.TerritoryType;
using ZeroTweaks.Windows;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZeroTweaks.Modules;

public sealed class Roll : IDisposable {
    /// <summary>
    /// Fallback five-minute window for drops first seen in chat, and the upper clamp for the
    /// remaining time read from the native loot table.
    /// </summary>
    private static readonly TimeSpan LootDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A drop whose native slot has vanished is only resolved after it has stayed missing for at
    /// least this long across syncs, so a slot that reappears briefly does not resolve it.
    /// </summary>
    private static readonly TimeSpan NativeLootDisappearGrace = TimeSpan.FromSeconds(5);
    /// <summary>
    /// OnChatMessage accepts only these two log kinds and ignores every other message before
    /// parsing.
    /// </summary>
    private const XivChatType LootNoticeChatType = (XivChatType)62;
    private const XivChatType LootRollChatType = (XivChatType)65;

    private readonly Dalamud.Plugin.Services.IChatGui chatGui;
    private readonly Dalamud.Plugin.Services.IPartyList partyList;
    private readonly RollWindow rollWindow;
    private readonly Dalamud.Plugin.Services.IClientState clientState;
    private readonly Dalamud.Plugin.Services.ICondition condition;
    private readonly Dalamud.Plugin.Services.IFramework framework;
    private readonly Dalamud.Plugin.Services.IDataManager dataManager;
    private readonly Dalamud.Plugin.Services.IDutyState dutyState;
    private readonly Configuration configuration;
    private readonly LootHistoryStore historyStore;
    /// <summary>
    /// Holds events parsed in OnChatMessage until OnFrameworkUpdate drains them. Chat handling
    /// itself never changes drop state.
    /// </summary>
    private readonly ConcurrentQueue<ParsedLootEvent> queuedEvents = new();
    /// <summary>
    /// Drops in creation order with rising DropId. Every lookup orders by DropId, so a match always
    /// picks the oldest qualifying drop.
    /// </summary>
    private readonly List<LootDropState> drops = [];
    /// <summary>
    /// Item info cached by item name, compared case-insensitively. Entries with ItemId 0 record a
    /// failed lookup.
    /// </summary>
    private readonly Dictionary<string, LootItemInfo> itemInfoCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<uint, LootItemInfo> itemInfoById = [];
    /// <summary>
    /// Names from the last LoadPartyMembers call. The comparison is ordinal, so chat names must be
    /// normalized to the exact same spelling to match.
    /// </summary>
    private readonly HashSet<string> allPartyMembers = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancels the pending initialization tick when the module is disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new();
    /// <summary>
    /// Holds the source for the most recently scheduled party reload until CancelPartyMemberReload
    /// cancels, disposes and clears it.
    /// </summary>
    private CancellationTokenSource? partyReloadCancellation;
    /// <summary>
    /// Throttle timestamps start at MinValue so the first cleanup and the first native sync run on
    /// the first eligible frame.
    /// </summary>
    private DateTimeOffset nextCleanupAt = DateTimeOffset.MinValue;
    private DateTimeOffset nextNativeLootSyncAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Pre-incremented on use, so the first drop gets id 1.
    /// </summary>
    private long nextDropId;
    /// <summary>
    /// Last non-blank name read on the framework thread. GetLocalPlayerName falls back to it when
    /// called elsewhere.
    /// </summary>
    private string localPlayerName = string.Empty;
    /// <summary>
    /// Set only by the initialization tick. Until then OnFrameworkUpdate does nothing, and chat
    /// events simply accumulate in the queue.
    /// </summary>
    private bool initialized;
    private bool disposed;

    public Roll(
        Dalamud.Plugin.Services.IChatGui chatGui,
        Dalamud.Plugin.Services.IPartyList partyList,
        RollWindow rollWindow,
        Dalamud.Plugin.Services.IClientState clientState,
        Dalamud.Plugin.Services.ICondition condition,
        Dalamud.Plugin.Services.IFramework framework,
        Dalamud.Plugin.Services.IDataManager dataManager,
        Dalamud.Plugin.Services.IDutyState dutyState,
        Configuration configuration
    ) {
        this.chatGui = chatGui;
        this.partyList = partyList;
        this.rollWindow = rollWindow;
        this.clientState = clientState;
        this.condition = condition;
        this.framework = framework;
        this.dataManager = dataManager;
        this.dutyState = dutyState;
        this.configuration = configuration;
        this.historyStore = new LootHistoryStore(
            Plugin.PluginInterface.GetPluginConfigDirectory(),
            configuration.LootHistoryMaxDuties);

        // Handlers are attached before initialization, so chat lines arriving early are parsed and
        // queued and then processed once initialized is set.
        chatGui.ChatMessage += OnChatMessage;
        condition.ConditionChange += OnConditionChanged;
        dutyState.DutyCompleted += OnDutyCompleted;
        framework.Update += OnFrameworkUpdate;
        // Fire-and-forget: the task catches its own exceptions, including cancellation from
        // Dispose.
        _ = InitializeOnFrameworkThreadAsync(lifetimeCancellation.Token);
    }

    private async Task InitializeOnFrameworkThreadAsync(CancellationToken cancellationToken) {
        try {
            // Runs on the next framework tick, because the local player name is only read from the
            // object table on the framework thread.
            await framework.RunOnTick(() => {
                if (disposed) return;

                GetLocalPlayerName();
                LoadPartyMembers();
                // If the plugin loads while already inside a duty, no ConditionChange will fire
                // for that entry, so the duty history is started here instead.
                if (condition[ConditionFlag.BoundByDuty]) {
                    StartDutyHistory();
                }

                // Set before UpdateWindow so the first window push already reflects a module that
                // processes updates.
                initialized = true;
                UpdateWindow();
            }, default, 0, cancellationToken);
        }
        catch (OperationCanceledException) {
            // Plugin is shutting down.
        }
        catch (Exception ex) {
            Plugin.Log.Error(ex, "Could not initialize the loot tracker on the framework thread.");
        }
    }

    private void OnChatMessage(IHandleableChatMessage chatMessage) {
        // Returns early after disposal or for any log kind other than the two accepted ones.
        if (disposed || chatMessage.LogKind is not (
            LootNoticeChatType or
            LootRollChatType)) {
            return;
        }

        // Passes the receive time, so events carry when this module saw the line.
        if (!LootChatParser.TryParse(chatMessage.Message.TextValue, DateTimeOffset.UtcNow, out ParsedLootEvent lootEvent)) {
            return;
        }

        // When the message links an item, its id is attached. IsSameItem then compares ids instead
        // of names whenever the drop also knows its id.
        ItemPayload? itemPayload = chatMessage.Message.Payloads.OfType<ItemPayload>().FirstOrDefault();
        if (itemPayload != null) {
            lootEvent = lootEvent with { ItemId = itemPayload.ItemId };
        }

        // Only enqueues. HandleEvent runs later inside OnFrameworkUpdate.
        queuedEvents.Enqueue(lootEvent);
    }

    private void OnFrameworkUpdate(Dalamud.Plugin.Services.IFramework _) {
        if (disposed || !initialized) return;

        bool changed = false;
        // Each event is guarded separately, so a failing event is logged and the rest of the queue
        // is still processed in the same frame.
        while (queuedEvents.TryDequeue(out ParsedLootEvent lootEvent)) {
            try {
                changed |= HandleEvent(lootEvent);
            }
            catch (Exception ex) {
                Plugin.Log.Error(ex, $"Could not process loot event {lootEvent.Kind}.");
            }
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Native timers are synced before the time checks below, so expiry compares against the
        // game's timer whenever one is visible.
        changed |= SynchronizeNativeLootState(now);

        // Only drops whose timing came from the native loot table expire by clock. Chat-only drops
        // have a guessed OpenedAt and stay Open until native sync or a chat event moves them.
        foreach (LootDropState drop in drops.Where(drop => drop.Phase == LootDropPhase.Open && drop.HasReliableOpenedAt && now >= drop.ExpiresAt)) {
            drop.Phase = LootDropPhase.Revealing;
            changed = true;
        }

        // Ten seconds past expiry, a Revealing drop whose pending rolls are all Pass resolves as
        // AllPassed, dated at its ExpiresAt. All on an empty list is true, so a drop with no rolls
        // at all also qualifies.
        List<LootDropState> expiredUntouched = drops
            .Where(drop => drop.Phase == LootDropPhase.Revealing
                && drop.HasReliableOpenedAt
                && now >= drop.ExpiresAt.AddSeconds(10)
                && drop.PendingRolls.All(roll => roll.RollType.Equals("Pass", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        foreach (LootDropState drop in expiredUntouched) {
            ResolveDrop(drop, LootResolution.AllPassed, null, drop.ExpiresAt);
            changed = true;
        }

        changed |= RemoveExpiredCompletedDrops(now);

        if (changed) {
            UpdateWindow();
        }
    }

    /// <summary>
    /// Each kind maps to one handler, and self variants are flagged so they use the local name.
    /// Unknown kinds report no change.
    /// </summary>
    private bool HandleEvent(ParsedLootEvent lootEvent) {
        return lootEvent.Kind switch {
            ParsedLootEventKind.ItemAdded => HandleItemAdded(lootEvent),
            ParsedLootEventKind.Roll => HandleRoll(lootEvent, isSelf: false),
            ParsedLootEventKind.SelfRoll => HandleRoll(lootEvent, isSelf: true),
            ParsedLootEventKind.LotCast => HandleLotCast(lootEvent, isSelf: false),
            ParsedLootEventKind.SelfLotCast => HandleLotCast(lootEvent, isSelf: true),
            ParsedLootEventKind.Obtained => HandleObtained(lootEvent),
            ParsedLootEventKind.Lost => HandleLost(lootEvent),
            _ => false
        };
    }

    private bool HandleItemAdded(ParsedLootEvent lootEvent) {
        // Notices without an item name are ignored.
        if (string.IsNullOrWhiteSpace(lootEvent.ItemName)) return false;

        string itemName = ResolveItemName(lootEvent.ItemName, lootEvent.ItemId);
        // Reuses the oldest unresolved drop of the same item that has not yet had its notice, such
        // as one created earlier by native sync or a fallback. With two identical items, the
        // second notice finds the first already flagged and creates a new drop.
        LootDropState? existingDrop = drops
            .Where(drop => drop.Phase != LootDropPhase.Resolved
                && !drop.HasItemAddedNotice
                && IsSameItem(drop, itemName, lootEvent.ItemId))
            .OrderBy(drop => drop.DropId)
            .FirstOrDefault();
        if (existingDrop != null) {
            existingDrop.HasItemAddedNotice = true;
            RefreshItemInfo(existingDrop, lootEvent.ItemId);
            OpenWindowIfConfigured(LootAutoOpenMode.WhenItemAppears);
            return true;
        }

        // A chat-created drop gets the receive time as OpenedAt and a five-minute expiry.
        // HasReliableOpenedAt stays false, so the clock will not advance it until native sync
        // corrects the timing.
        LootDropState drop = new() {
            DropId = ++nextDropId,
            ItemName = itemName,
            ItemInfo = GetItemInfo(itemName, lootEvent.ItemId),
            OpenedAt = lootEvent.OccurredAt,
            ExpiresAt = lootEvent.OccurredAt.Add(LootDuration),
            HasReliableOpenedAt = false,
            HasItemAddedNotice = true,
            Phase = LootDropPhase.Open,
            Resolution = LootResolution.Pending,
            PartySnapshot = CreatePartySnapshot()
        };

        drops.Add(drop);
        OpenWindowIfConfigured(LootAutoOpenMode.WhenItemAppears);
        return true;
    }

    private bool HandleRoll(ParsedLootEvent lootEvent, bool isSelf) {
        string playerName = isSelf ? GetLocalPlayerName() : NormalizeChatName(lootEvent.PlayerName);
        // Picks the oldest unresolved drop of this item on which the player has no roll yet, so a
        // second roll by the same player lands on the next copy. If none exists, a fallback drop
        // is created.
        LootDropState drop = FindDropForPlayerEvent(lootEvent.ItemName, lootEvent.ItemId, playerName, includeLotCasts: false)
            ?? CreateFallbackDrop(lootEvent.ItemName, lootEvent.OccurredAt, lootEvent.ItemId);
        RefreshItemInfo(drop, lootEvent.ItemId);

        // A chat-reported Pass is tagged Reported to tell it apart from passes inferred at
        // resolution.
        PassSource source = lootEvent.RollType.Equals("Pass", StringComparison.OrdinalIgnoreCase)
            ? PassSource.Reported
            : PassSource.None;
        RollEntry entry = new(playerName, lootEvent.RollType, drop.ItemName, lootEvent.RollValue, source);
        // A player has at most one roll per drop. The roller is also counted among lot casters,
        // which feeds the everyone-cast-lots check during native sync.
        AddOrReplaceRoll(drop.PendingRolls, entry);
        drop.LotCastMembers.Add(playerName);

        // The local player's roll is kept separately. A roll from anyone else means results are
        // being shown, so an Open drop moves to Revealing.
        if (isSelf) {
            drop.OwnRoll = entry;
            OpenWindowIfConfigured(LootAutoOpenMode.WhenPlayerRolls);
        }
        else if (drop.Phase == LootDropPhase.Open) {
            drop.Phase = LootDropPhase.Revealing;
        }

        return true;
    }

    private bool HandleLotCast(ParsedLootEvent lootEvent, bool isSelf) {
        string playerName = isSelf ? GetLocalPlayerName() : NormalizeChatName(lootEvent.PlayerName);
        // With includeLotCasts true, a player who already cast lots on one copy of an item is
        // matched to the next copy.
        LootDropState drop = FindDropForPlayerEvent(lootEvent.ItemName, lootEvent.ItemId, playerName, includeLotCasts: true)
            ?? CreateFallbackDrop(lootEvent.ItemName, lootEvent.OccurredAt, lootEvent.ItemId);
        RefreshItemInfo(drop, lootEvent.ItemId);

        bool added = drop.LotCastMembers.Add(playerName);
        if (isSelf) {
            OpenWindowIfConfigured(LootAutoOpenMode.WhenPlayerRolls);
        }

        // Returns false for a repeated lot cast, so a duplicate line does not trigger a window
        // refresh.
        return added;
    }

    private bool HandleObtained(ParsedLootEvent lootEvent) {
        // Awards go to the oldest unresolved drop of the item. An award with no matching drop is
        // ignored.
        LootDropState? drop = FindOldestActiveDrop(lootEvent.ItemName, lootEvent.ItemId);
        if (drop == null) return false;
        RefreshItemInfo(drop, lootEvent.ItemId);

        string winner = NormalizeChatName(lootEvent.PlayerName);
        if (winner.Equals("You", StringComparison.OrdinalIgnoreCase)) {
            winner = GetLocalPlayerName();
        }

        ResolveDrop(drop, LootResolution.Awarded, winner, lootEvent.OccurredAt);
        OpenWindowIfConfigured(LootAutoOpenMode.WhenResolved);
        return true;
    }

    private bool HandleLost(ParsedLootEvent lootEvent) {
        LootDropState? drop = FindOldestActiveDrop(lootEvent.ItemName, lootEvent.ItemId);
        if (drop == null) return false;
        RefreshItemInfo(drop, lootEvent.ItemId);

        // A Lost line resolves the drop as AllPassed with no winner.
        ResolveDrop(drop, LootResolution.AllPassed, null, lootEvent.OccurredAt);
        OpenWindowIfConfigured(LootAutoOpenMode.WhenResolved);
        return true;
    }

    private void ResolveDrop(
        LootDropState drop,
        LootResolution resolution,
        string? winnerName,
        DateTimeOffset resolvedAt
    ) {
        // Resolving is one-shot: a second call neither rewrites the rolls nor records the drop
        // again.
        if (drop.Phase == LootDropPhase.Resolved) return;

        // FinalRolls is rebuilt from PendingRolls, keeping one entry per player.
        drop.FinalRolls.Clear();
        foreach (RollEntry entry in drop.PendingRolls) {
            AddOrReplaceRoll(drop.FinalRolls, entry);
        }

        // Unclaimed drops keep only the rolls actually seen. Other resolutions add inferred passes
        // for everyone who did not roll.
        if (resolution != LootResolution.Unclaimed) {
            MarkMissingRollsAsPasses(drop);
        }

        drop.WinnerName = winnerName;
        drop.ResolvedAt = resolvedAt;
        drop.Resolution = resolution;
        drop.Phase = LootDropPhase.Resolved;
        // Recorded after every field is set, so the history store receives the drop in its final
        // state.
        historyStore.RecordDrop(drop, GetLocalPlayerName());
        rollWindow.UpdateHistory(historyStore.Duties);
    }

    private void MarkMissingRollsAsPasses(LootDropState drop) {
        // Prefers the party captured when the drop was created and falls back to the current
        // party. With eight snapshot members and three rolls, five Pass entries with value -1 and
        // PassSource.Inferred are added.
        IEnumerable<string> members = drop.PartySnapshot.Count > 0 ? drop.PartySnapshot : allPartyMembers;
        foreach (string member in members) {
            if (drop.FinalRolls.Any(roll => roll.PlayerName.Equals(member, StringComparison.Ordinal))) {
                continue;
            }

            drop.FinalRolls.Add(new RollEntry(member, "Pass", drop.ItemName, -1, PassSource.Inferred));
        }
    }

    private LootDropState? FindDropForPlayerEvent(string itemName, uint itemId, string playerName, bool includeLotCasts) {
        string normalizedItemName = LootChatParser.NormalizeItemName(itemName);
        return drops
            .Where(drop => drop.Phase != LootDropPhase.Resolved && IsSameItem(drop, normalizedItemName, itemId))
            .OrderBy(drop => drop.DropId)
            .FirstOrDefault(drop => {
                bool hasRoll = drop.PendingRolls.Any(roll => roll.PlayerName.Equals(playerName, StringComparison.Ordinal));
                bool hasLotCast = includeLotCasts && drop.LotCastMembers.Contains(playerName);
                return !hasRoll && !hasLotCast;
            });
    }

    /// <summary>
    /// Unlike FindDropForPlayerEvent, this ignores who has rolled and simply returns the oldest
    /// unresolved drop of the item.
    /// </summary>
    private LootDropState? FindOldestActiveDrop(string itemName, uint itemId) {
        string normalizedItemName = LootChatParser.NormalizeItemName(itemName);
        return drops
            .Where(drop => drop.Phase != LootDropPhase.Resolved && IsSameItem(drop, normalizedItemName, itemId))
            .OrderBy(drop => drop.DropId)
            .FirstOrDefault();
    }

    /// <summary>
    /// Used when a roll or lot cast refers to no known drop. It builds the same unreliable-timing
    /// drop as HandleItemAdded, but without the item-added flag.
    /// </summary>
    private LootDropState CreateFallbackDrop(string itemName, DateTimeOffset firstObservedAt, uint itemId = 0) {
        string normalizedItemName = ResolveItemName(itemName, itemId);
        LootDropState drop = new() {
            DropId = ++nextDropId,
            ItemName = normalizedItemName,
            ItemInfo = GetItemInfo(normalizedItemName, itemId),
            OpenedAt = firstObservedAt,
            ExpiresAt = firstObservedAt.Add(LootDuration),
            HasReliableOpenedAt = false,
            Phase = LootDropPhase.Open,
            Resolution = LootResolution.Pending,
            PartySnapshot = CreatePartySnapshot()
        };

        drops.Add(drop);
        return drop;
    }

    /// <summary>
    /// Reloads the party if no names are cached. The local name is then added, so the local player
    /// is counted even when the party list holds no entry for them, unless the name is still
    /// "Unknown".
    /// </summary>
    private HashSet<string> CreatePartySnapshot() {
        if (allPartyMembers.Count == 0) {
            LoadPartyMembers();
        }

        HashSet<string> snapshot = new(allPartyMembers, StringComparer.Ordinal);
        string localName = GetLocalPlayerName();
        if (!localName.Equals("Unknown", StringComparison.Ordinal)) {
            snapshot.Add(localName);
        }
        return snapshot;
    }

    /// <summary>
    /// Replaces an existing entry for the same player in place, keeping its position, and appends
    /// otherwise.
    /// </summary>
    private static void AddOrReplaceRoll(List<RollEntry> rolls, RollEntry entry) {
        int existingIndex = rolls.FindIndex(roll => roll.PlayerName.Equals(entry.PlayerName, StringComparison.Ordinal));
        if (existingIndex >= 0) {
            rolls[existingIndex] = entry;
        }
        else {
            rolls.Add(entry);
        }
    }

    /// <summary>
    /// Opens the window only when the configured mode equals this trigger. It never closes the
    /// window.
    /// </summary>
    private void OpenWindowIfConfigured(LootAutoOpenMode trigger) {
        if (configuration.LootAutoOpenMode == trigger && !rollWindow.IsOpen) {
            rollWindow.IsOpen = true;
        }
    }

    private bool RemoveExpiredCompletedDrops(DateTimeOffset now) {
        // Cleanup is off when retention is zero or less, and otherwise runs at most once per
        // second.
        if (configuration.LootCompletedDropRetentionMinutes <= 0 || now < nextCleanupAt) return false;

        nextCleanupAt = now.AddSeconds(1);
        TimeSpan retention = TimeSpan.FromMinutes(configuration.LootCompletedDropRetentionMinutes);
        // Drops resolved longer ago than the retention period are removed. Returns true only if at
        // least one drop was removed.
        return drops.RemoveAll(drop => drop.Phase == LootDropPhase.Resolved
            && drop.ResolvedAt.HasValue
            && now - drop.ResolvedAt.Value >= retention) > 0;
    }

    /// <summary>
    /// Rebuilds the set from scratch, skipping blank names.
    /// </summary>
    private void LoadPartyMembers() {
        allPartyMembers.Clear();
        foreach (IPartyMember partyMember in partyList) {
            string name = partyMember.Name.TextValue;
            if (!string.IsNullOrWhiteSpace(name)) {
                allPartyMembers.Add(name);
            }
        }
    }

    private void OnConditionChanged(ConditionFlag flag, bool value) {
        if (flag != ConditionFlag.BoundByDuty) return;

        // Entering a duty only schedules a delayed reload. Leaving cancels that reload, resolves
        // every open drop as Unclaimed, then closes the duty's history entry and refreshes the
        // window.
        if (value) {
            SchedulePartyMemberReload();
        }
        else {
            CancelPartyMemberReload();
            ResolveOutstandingDropsAfterDutyExit();
            historyStore.EndCurrentDuty();
            rollWindow.UpdateHistory(historyStore.Duties);
            UpdateWindow();
        }
    }

    private void OnDutyCompleted(IDutyStateEventArgs eventArgs) {
        // Completed duties that this check classifies as normal trials do not trigger the
        // WhenDutyCompleted auto-open.
        if (IsNormalTrialWithoutLoot(eventArgs)) {
            return;
        }

        OpenWindowIfConfigured(LootAutoOpenMode.WhenDutyCompleted);
    }

    /// <summary>
    /// Returns true only for content that is not high-end and is flagged TrialRoulette. A default
    /// row or any lookup failure returns false, so the window may still open.
    /// </summary>
    private static bool IsNormalTrialWithoutLoot(IDutyStateEventArgs eventArgs) {
        try {
            Lumina.Excel.Sheets.ContentFinderCondition content = eventArgs.ContentFinderCondition.Value;
            if (content.Equals(default(Lumina.Excel.Sheets.ContentFinderCondition))) {
                return false;
            }

            return !content.HighEndDuty && content.TrialRoulette;
        }
        catch (Exception ex) {
            Plugin.Log.Debug(ex, "Could not determine whether the completed duty was a normal trial.");
            return false;
        }
    }

    private void ResolveOutstandingDropsAfterDutyExit() {
        List<LootDropState> outstanding = drops
            .Where(drop => drop.Phase != LootDropPhase.Resolved)
            .ToList();
        if (outstanding.Count == 0) return;

        // All outstanding drops share one resolution timestamp.
        DateTimeOffset resolvedAt = DateTimeOffset.UtcNow;
        foreach (LootDropState drop in outstanding) {
            ResolveDrop(drop, LootResolution.Unclaimed, null, resolvedAt);
        }

        OpenWindowIfConfigured(LootAutoOpenMode.WhenResolved);
    }

    private void SchedulePartyMemberReload() {
        // Cancels any earlier reload first, so only the latest scheduled reload can run.
        CancelPartyMemberReload();
        partyReloadCancellation = new CancellationTokenSource();
        _ = ReloadPartyMembersAfterDelayAsync(partyReloadCancellation.Token);
    }

    private async Task ReloadPartyMembersAfterDelayAsync(CancellationToken cancellationToken) {
        try {
            // Runs ten seconds after duty entry. ResetRolls discards drops left from before the
            // duty, without recording them, before the party and duty history are restarted.
            await framework.RunOnTick(() => {
                if (disposed) return;

                ResetRolls();
                LoadPartyMembers();
                StartDutyHistory();
                UpdateWindow();
            }, TimeSpan.FromSeconds(10), 0, cancellationToken);
        }
        catch (OperationCanceledException) {
            // Duty exited before the delay elapsed.
        }
        catch (Exception ex) {
            Plugin.Log.Error(ex, "Could not reload the party after entering a duty.");
        }
    }

    /// <summary>
    /// The duty is identified by the current territory id.
    /// </summary>
    private void StartDutyHistory() {
        uint territoryId = clientState.TerritoryType;
        string dutyName = ResolveDutyName(territoryId);
        historyStore.StartDuty(territoryId, dutyName);
        rollWindow.UpdateHistory(historyStore.Duties);
    }

    /// <summary>
    /// Tries the ContentFinderCondition name for the territory, then the territory's place name,
    /// and finally the text "Territory " followed by the id.
    /// </summary>
    private string ResolveDutyName(uint territoryId) {
        Lumina.Excel.Sheets.ContentFinderCondition content = dataManager
            .GetExcelSheet<Lumina.Excel.Sheets.ContentFinderCondition>()
            .FirstOrDefault(row => row.TerritoryType.RowId == territoryId);
        if (!content.Equals(default(Lumina.Excel.Sheets.ContentFinderCondition))) {
            string? contentName = content.Name.ExtractText();
            if (!string.IsNullOrWhiteSpace(contentName)) {
                return contentName;
            }
        }

        if (dataManager.GetExcelSheet<LuminaTerritoryType>().TryGetRow(territoryId, out LuminaTerritoryType territory)) {
            string? placeName = territory.PlaceName.Value.Name.ExtractText();
            if (!string.IsNullOrWhiteSpace(placeName)) {
                return placeName;
            }
        }

        return $"Territory {territoryId}";
    }

    private unsafe bool SynchronizeNativeLootState(DateTimeOffset now) {
        // Throttled to one sync every 250 ms. The next time is set before the try, so a failing
        // sync is retried after the same interval.
        if (now < nextNativeLootSyncAt) return false;
        nextNativeLootSyncAt = now.AddMilliseconds(250);

        try {
            ClientStructsLoot* nativeLoot = ClientStructsLoot.Instance();
            if (nativeLoot == null) return false;

            bool changed = false;
            HashSet<ulong> visibleNativeLootKeys = [];
            for (int index = 0; index < nativeLoot->Items.Length; index++) {
                FFXIVClientStructs.FFXIV.Client.Game.UI.LootItem nativeItem = nativeLoot->Items[index];
                // Skips empty slots and slots whose timer is NaN, infinite or negative.
                if (nativeItem.ItemId == 0 || !float.IsFinite(nativeItem.Time) || nativeItem.Time < 0) continue;

                // Packs the chest object id into the high 32 bits and the chest item index into
                // the low 32 bits. This key identifies the same slot across syncs; for example,
                // object 0x10 with index 2 gives 0x0000001000000002.
                ulong nativeKey = ((ulong)nativeItem.ChestObjectId << 32) | nativeItem.ChestItemIndex;
                visibleNativeLootKeys.Add(nativeKey);

                string itemName = GetItemName(nativeItem.ItemId);
                // A slot whose item has no readable name is still counted as visible, but no drop
                // is created for it.
                if (string.IsNullOrWhiteSpace(itemName)) continue;

                LootDropState? existing = drops.FirstOrDefault(candidate => candidate.NativeLootKey == nativeKey);
                // A drop already bound to this slot stays resolved, even while the slot is still
                // visible.
                if (existing?.Phase == LootDropPhase.Resolved) continue;

                // Otherwise the oldest unbound, unresolved drop with the same item id or an
                // equivalent name is adopted, which links a chat-created drop to its native slot.
                existing ??= drops
                    .Where(candidate => candidate.Phase != LootDropPhase.Resolved
                        && candidate.NativeLootKey == null
                        && (candidate.ItemInfo.ItemId == nativeItem.ItemId
                            || LootChatParser.AreItemNamesEquivalent(candidate.ItemName, itemName)))
                    .OrderBy(candidate => candidate.DropId)
                    .FirstOrDefault();

                // Remaining time is clamped to 0–300 s. The total uses MaxTime, clamped between
                // the remaining time and one hour, or 300 s when MaxTime is unusable. For example,
                // Time 120 and MaxTime 300 give ExpiresAt = now+120 s and OpenedAt = now−180 s.
                double remainingSeconds = Math.Clamp(nativeItem.Time, 0d, LootDuration.TotalSeconds);
                double totalSeconds = float.IsFinite(nativeItem.MaxTime) && nativeItem.MaxTime > 0
                    ? Math.Clamp(nativeItem.MaxTime, remainingSeconds, TimeSpan.FromHours(1).TotalSeconds)
                    : LootDuration.TotalSeconds;
                DateTimeOffset expiresAt = now.AddSeconds(remainingSeconds);
                DateTimeOffset openedAt = expiresAt.AddSeconds(-totalSeconds);

                if (existing == null) {
                    existing = new LootDropState {
                        DropId = ++nextDropId,
                        ItemName = itemName,
                        ItemInfo = GetItemInfo(itemName, nativeItem.ItemId),
                        OpenedAt = openedAt,
                        ExpiresAt = expiresAt,
                        HasReliableOpenedAt = true,
                        NativeLootKey = nativeKey,
                        Phase = LootDropPhase.Open,
                        Resolution = LootResolution.Pending,
                        PartySnapshot = CreatePartySnapshot()
                    };
                    drops.Add(existing);
                    OpenWindowIfConfigured(LootAutoOpenMode.WhenItemAppears);
                    changed = true;
                    continue;
                }

                if (existing.NativeLootKey != nativeKey) {
                    existing.NativeLootKey = nativeKey;
                    changed = true;
                }

                // A slot visible again clears the missing mark, restarting the grace period if it
                // vanishes later.
                if (existing.NativeMissingSince.HasValue) {
                    existing.NativeMissingSince = null;
                    changed = true;
                }

                changed |= RefreshItemInfo(existing, nativeItem.ItemId);
                // Timing already taken from the native table is left alone while it differs by
                // under 0.75 s, so small timer drift does not report a change on every sync.
                if (existing.HasReliableOpenedAt && Math.Abs((existing.ExpiresAt - expiresAt).TotalSeconds) < 0.75) {
                    continue;
                }

                existing.OpenedAt = openedAt;
                existing.ExpiresAt = expiresAt;
                existing.HasReliableOpenedAt = true;
                changed = true;
            }

            List<LootDropState> disappeared = drops
                .Where(drop => drop.Phase != LootDropPhase.Resolved
                    && drop.NativeLootKey.HasValue
                    && !visibleNativeLootKeys.Contains(drop.NativeLootKey.Value))
                .ToList();
            foreach (LootDropState drop in disappeared) {
                // The first sync that misses a bound slot only records the time. Resolution waits
                // until the slot has been missing for the grace period.
                if (!drop.NativeMissingSince.HasValue) {
                    drop.NativeMissingSince = now;
                    continue;
                }

                if (now - drop.NativeMissingSince.Value < NativeLootDisappearGrace) continue;

                // AllPassed needs either at least one roll with every roll a Pass, or, inside a
                // duty, every snapshot member having cast lots with no non-Pass roll. Anything
                // else resolves as Unclaimed, dated now.
                bool allRollsPassed = drop.PendingRolls.Count > 0
                    && drop.PendingRolls.All(roll => roll.RollType.Equals("Pass", StringComparison.OrdinalIgnoreCase));
                bool someoneRolled = drop.PendingRolls.Any(roll => !roll.RollType.Equals("Pass", StringComparison.OrdinalIgnoreCase));
                bool everyoneCastLots = drop.PartySnapshot.Count > 0 && drop.PartySnapshot.All(member => drop.LotCastMembers.Contains(member));
                bool everyonePassedInDuty = condition[ConditionFlag.BoundByDuty] && everyoneCastLots && !someoneRolled;
                LootResolution resolution = allRollsPassed || everyonePassedInDuty
                    ? LootResolution.AllPassed
                    : LootResolution.Unclaimed;
                ResolveDrop(drop, resolution, null, now);
                OpenWindowIfConfigured(LootAutoOpenMode.WhenResolved);
                changed = true;
            }

            return changed;
        }
        catch (Exception ex) {
            // Any failure is logged and treated as no change for this frame.
            Plugin.Log.Warning(ex, "Could not synchronize the native Need/Greed loot timer.");
            return false;
        }
    }

    /// <summary>
    /// Returns an empty string when the item sheet has no row for the id.
    /// </summary>
    private string GetItemName(uint itemId) {
        if (!dataManager.GetExcelSheet<Lumina.Excel.Sheets.Item>().TryGetRow(itemId, out Lumina.Excel.Sheets.Item row)) {
            return string.Empty;
        }
        return row.Name.ExtractText();
    }

    /// <summary>
    /// When an id is known and its sheet name is readable, that name wins over the chat text.
    /// Otherwise the chat name is normalized.
    /// </summary>
    private string ResolveItemName(string itemName, uint itemId) {
        if (itemId > 0) {
            string resolvedName = GetItemName(itemId);
            if (!string.IsNullOrWhiteSpace(resolvedName)) return resolvedName;
        }

        return LootChatParser.NormalizeItemName(itemName);
    }

    /// <summary>
    /// When both sides know an item id, only the ids are compared. Otherwise the names are compared
    /// through the parser's equivalence check.
    /// </summary>
    private static bool IsSameItem(LootDropState drop, string itemName, uint itemId) {
        if (itemId > 0 && drop.ItemInfo.ItemId > 0) {
            return drop.ItemInfo.ItemId == itemId;
        }

        return LootChatParser.AreItemNamesEquivalent(drop.ItemName, itemName);
    }

    /// <summary>
    /// Returns true only when the id, icon or description differ from what the drop already holds.
    /// </summary>
    private bool RefreshItemInfo(LootDropState drop, uint itemId) {
        LootItemInfo resolved = GetItemInfo(drop.ItemName, itemId);
        if (drop.ItemInfo.ItemId == resolved.ItemId
            && drop.ItemInfo.IconId == resolved.IconId
            && drop.ItemInfo.Description.Equals(resolved.Description, StringComparison.Ordinal)) {
            return false;
        }

        drop.ItemInfo = resolved;
        return true;
    }

    /// <summary>
    /// Lookup order: the id cache, then the name cache if the cached entry matches the id or no id
    /// was given, then the sheet row by id, and finally a scan of the whole sheet for an equivalent
    /// name. An unmatched result (row 0) is cached as empty info under the name.
    /// </summary>
    private LootItemInfo GetItemInfo(string itemName, uint itemId = 0) {
        if (itemId > 0 && itemInfoById.TryGetValue(itemId, out LootItemInfo cachedById)) {
            return cachedById;
        }

        if (itemInfoCache.TryGetValue(itemName, out LootItemInfo cached)
            && (itemId == 0 || cached.ItemId == itemId)) {
            return cached;
        }

        Lumina.Excel.Sheets.Item row;
        if (itemId > 0
            && dataManager.GetExcelSheet<Lumina.Excel.Sheets.Item>().TryGetRow(itemId, out Lumina.Excel.Sheets.Item rowById)) {
            row = rowById;
        }
        else {
            row = dataManager.GetExcelSheet<Lumina.Excel.Sheets.Item>()
                .FirstOrDefault(row => LootChatParser.AreItemNamesEquivalent(row.Name.ExtractText(), itemName));
        }
        LootItemInfo result = row.RowId == 0
            ? new LootItemInfo()
            : new LootItemInfo {
                ItemId = row.RowId,
                IconId = row.Icon,
                Description = row.Description.ExtractText()
            };

        itemInfoCache[itemName] = result;
        if (result.ItemId > 0) {
            itemInfoById[result.ItemId] = result;
        }
        return result;
    }

    /// <summary>
    /// "You" maps to the local player. A two-word name has its second word cut before the first
    /// uppercase letter after its first character, so "Ab CdEf" becomes "Ab Cd". Any other shape is
    /// returned trimmed.
    /// </summary>
    private string NormalizeChatName(string fullName) {
        string trimmed = fullName.Trim();
        if (trimmed.Equals("You", StringComparison.OrdinalIgnoreCase)) {
            return GetLocalPlayerName();
        }

        string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return trimmed;

        string surname = parts[1];
        for (int index = 1; index < surname.Length; index++) {
            if (char.IsUpper(surname[index])) {
                return parts[0] + " " + surname[..index];
            }
        }

        return trimmed;
    }

    private string GetLocalPlayerName() {
        // The object table is only read on the framework thread. Calls from elsewhere return the
        // cached name, or "Unknown" if no name has been seen yet.
        if (framework.IsInFrameworkUpdateThread) {
            string? currentName = Plugin.ObjectTable.LocalPlayer?.Name.TextValue;
            if (!string.IsNullOrWhiteSpace(currentName)) {
                localPlayerName = currentName;
            }
        }

        return string.IsNullOrWhiteSpace(localPlayerName) ? "Unknown" : localPlayerName;
    }

    /// <summary>
    /// Clears drops, both item caches and any queued chat events, then pushes the empty state to
    /// the window. Duty history is left untouched.
    /// </summary>
    public void ResetRolls() {
        drops.Clear();
        itemInfoCache.Clear();
        itemInfoById.Clear();
        while (queuedEvents.TryDequeue(out _)) { }
        UpdateWindow();
    }

    private void UpdateWindow() {
        // The window receives clones, so it never holds references to drops this module keeps
        // mutating.
        rollWindow.UpdateDrops(drops.Select(drop => drop.Clone()).ToList(), GetLocalPlayerName());
        rollWindow.UpdateHistory(historyStore.Duties);
    }

    /// <summary>
    /// Safe to call when nothing is pending. It cancels, disposes and clears the source so a later
    /// schedule starts fresh.
    /// </summary>
    private void CancelPartyMemberReload() {
        if (partyReloadCancellation == null) return;
        partyReloadCancellation.Cancel();
        partyReloadCancellation.Dispose();
        partyReloadCancellation = null;
    }

    public void Dispose() {
        if (disposed) return;
        // The flag is set first, so queued ticks and handlers that still run afterwards return
        // immediately.
        disposed = true;

        lifetimeCancellation.Cancel();
        CancelPartyMemberReload();
        historyStore.EndCurrentDuty();
        chatGui.ChatMessage -= OnChatMessage;
        condition.ConditionChange -= OnConditionChanged;
        dutyState.DutyCompleted -= OnDutyCompleted;
        framework.Update -= OnFrameworkUpdate;
        lifetimeCancellation.Dispose();
    }
}
