/*
 * Exercises PartyFinderSearchMatcher.TryMatch with a baseline candidate and options that pass,
 * then changes one input per case to see which members are assigned and which reason text comes
 * back. The party comes from CreateManualParty: the unknown id 999 is left out, but the members
 * keep their list positions (Manual 1 and Manual 3). A slot mask is the OR of the catalog masks of
 * the jobs it takes, and 0 is a slot that takes no job.
 */
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>Whether a listing fits the saved search for a job list, and why not.</summary>
public class PartyFinderSearchMatcherTests
{
    private const uint Pld = 19, War = 21, Whm = 24;

    // Paladin and White Mage, as the Manual job source builds them.
    private static readonly IReadOnlyList<PartyFinderSearchPartyMember> Party =
        PartyFinderSearchJobCatalog.CreateManualParty([Pld, 999, Whm]);

    /// <summary>
    /// Fails the test at once if the catalog lacks the job, so a mistyped id cannot silently become
    /// an empty slot mask.
    /// </summary>
    private static ulong Mask(uint jobId)
    {
        Assert.True(PartyFinderSearchJobCatalog.TryGet(jobId, out var job));
        return job.Mask;
    }

    // A 5-minute minimum is met by exactly 300 seconds; None is an objective bit of its own.
    private static PartyFinderSearchOptions Options() => new()
    {
        MinimumRemainingMinutes = 5,
        AllowedObjectives = [PartyFinderSearchObjective.None],
    };

    /// <summary>
    /// With Options() and Party this passes. 300 seconds is exactly the 5-minute minimum, and the
    /// middle mask is 0, so PLD fits slot one and WHM slot three.
    /// </summary>
    private static PartyFinderSearchCandidate Candidate() => new(
        Category: "Raids",
        Description: "Savage clear party, chill",
        IsDataCenter: true,
        BeginnersWelcome: false,
        MinimumItemLevel: 700,
        OpenSlots: 2,
        RemainingSeconds: 300,
        SlotMasks: [Mask(Pld) | Mask(War), 0, Mask(Whm)]);

    [Fact]
    public void Every_job_of_the_list_fits_its_own_open_slot()
    {
        var matched = PartyFinderSearchMatcher.TryMatch(Options(), Party, Candidate(), out var members, out var reason);

        Assert.True(matched, reason);
        Assert.Equal(new[] { "Manual 1 (PLD)", "Manual 3 (WHM)" }, members);
        Assert.Equal("All 2 configured job(s) fit separate open slots.", reason);
    }

    [Fact]
    public void Two_jobs_competing_for_one_slot_fail_every_member_but_match_any_member()
    {
        // Slot one takes PLD or WHM and slot two only WAR, so both configured jobs need slot one
        // and no assignment gives each its own slot. AnyMember instead reports every member that
        // fits some slot.
        var candidate = Candidate() with { SlotMasks = [Mask(Pld) | Mask(Whm), Mask(War)] };

        Assert.False(PartyFinderSearchMatcher.TryMatch(Options(), Party, candidate, out var none, out var reason));
        Assert.Empty(none);
        Assert.Equal("The configured jobs cannot be assigned to separate compatible open slots.", reason);

        var anyMember = Options();
        anyMember.PartyMode = PartyFinderSearchPartyMode.AnyMember;
        Assert.True(PartyFinderSearchMatcher.TryMatch(anyMember, Party, candidate, out var members, out _));
        Assert.Equal(new[] { "Manual 1 (PLD)", "Manual 3 (WHM)" }, members);
    }

    [Fact]
    public void A_job_gives_up_its_first_slot_when_a_later_job_needs_it()
    {
        // The Paladin's first pick, the open slot, is the only one left for the Healer or Warrior.
        var party = PartyFinderSearchJobCatalog.CreateManualParty([Pld, War, Whm]);
        // A greedy pick fails here: if PLD keeps slot one, WAR takes slot two and WHM has nothing
        // left. The match needs PLD moved to slot three.
        var candidate = Candidate() with
        {
            OpenSlots = 3,
            SlotMasks = [Mask(Pld) | Mask(War) | Mask(Whm), Mask(War) | Mask(Whm), Mask(Pld)],
        };

        Assert.True(PartyFinderSearchMatcher.TryMatch(Options(), party, candidate, out var members, out var reason), reason);
        Assert.Equal(3, members.Count);
    }

    [Fact]
    public void One_player_per_job_drops_present_jobs_for_any_member()
    {
        var options = Options();
        options.PartyMode = PartyFinderSearchPartyMode.AnyMember;
        // With One Player per Job and PLD already in the listing, AnyMember drops PLD and still
        // matches with WHM.
        var candidate = Candidate() with { OnePlayerPerJob = true, JobsPresentJobIds = [Pld] };

        Assert.True(PartyFinderSearchMatcher.TryMatch(options, Party, candidate, out var members, out _));
        Assert.Equal(new[] { "Manual 3 (WHM)" }, members);
    }

    [Theory]
    [InlineData("no party", "No configured search jobs.")]
    [InlineData("open slots", "Only 2 open slots; 3 required.")]
    [InlineData("remaining time", "The remaining-time filter was not met.")]
    [InlineData("item level", "The listing's required average item level is below the configured minimum.")]
    [InlineData("world only", "The listing is not World-only.")]
    [InlineData("category", "Category 'Raids' is not selected.")]
    [InlineData("objective", "Objective 'None' is not selected.")]
    [InlineData("silence echo", "The Silence Echo requirement was not met.")]
    [InlineData("required keyword", "The required/excluded keyword filters were not met.")]
    [InlineData("excluded keyword", "The required/excluded keyword filters were not met.")]
    [InlineData("job present", "One Player per Job is enabled and these jobs are already present: PLD")]
    [InlineData("no slot masks", "The listing has no non-empty open slot masks.")]
    public void A_listing_that_does_not_fit_is_rejected_with_the_reason(string filter, string expectedReason)
    {
        // Each case starts from the passing baseline and changes a single input, so the reason
        // points at that one filter.
        var options = Options();
        var candidate = Candidate();
        var party = Party;
        switch (filter)
        {
            case "no party": party = []; break;
            case "open slots": options.MinimumOpenSlots = 3; break;
            // One second short of the 300 a 5-minute minimum needs.
            case "remaining time": candidate = candidate with { RemainingSeconds = 299 }; break;
            case "item level": options.MinimumItemLevelRequirement = 710; break;
            case "world only": options.AreaMode = PartyFinderSearchAreaMode.WorldOnly; break;
            case "category": options.AllowedCategories = ["High-end Duty"]; break;
            case "objective": options.AllowedObjectives = [PartyFinderSearchObjective.Practice]; break;
            case "silence echo": options.SilenceEcho = PartyFinderSearchFlagRequirement.Required; break;
            // Only "savage" appears in the description (as "Savage"), and the listing fails while
            // "prog" is missing.
            case "required keyword": options.RequiredKeywords = "savage; prog"; break;
            // Commas and newlines separate keywords as semicolons do, and "CHILL" hits "chill" in
            // the description, so case is ignored.
            case "excluded keyword": options.ExcludedKeywords = "farm,\nCHILL"; break;
            // WAR is present too, but only PLD is named, since WAR is not a configured job.
            case "job present": candidate = candidate with { OnePlayerPerJob = true, JobsPresentJobIds = [Pld, War] }; break;
            case "no slot masks": candidate = candidate with { SlotMasks = [0, 0] }; break;
        }

        Assert.False(PartyFinderSearchMatcher.TryMatch(options, party, candidate, out var members, out var reason));
        Assert.Empty(members);
        Assert.Equal(expectedReason, reason);
    }
}
